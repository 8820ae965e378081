using Plugin;

namespace Platform
{
	/// <summary>
	/// Utility class for checking what platform the application is run on
	/// </summary>
	internal class PlatformDetection
	{

        /// <summary>
        /// Is the application run on a Smartphone device?
        /// </summary>
        public static bool IsSmartphone()
		{

            // Exact, case-sensitive match. Any other platform string makes both checks false.
            return PInvoke.GetPlatformType() == "SmartPhone";
		}
		
        /// <summary>
        /// Is the application run on a PocketPC device?
        /// </summary>
        public static bool IsPocketPC()
		{
            return PInvoke.GetPlatformType() == "PocketPC";
		}
	}
}
