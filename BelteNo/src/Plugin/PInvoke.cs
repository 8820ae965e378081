using System.Runtime.InteropServices;
using System.Text;

namespace Plugin
{
	internal class PInvoke
	{
		private const uint SPI_GETPLATFORMTYPE = 257;

		[DllImport("coredll.dll")]
		private static extern bool SystemParametersInfo(uint uiAction, uint uiParam, StringBuilder pvParam, uint fWinIni);

		/// <summary>
		/// The device's platform type, such as "PocketPC" or "SmartPhone"; "" when it cannot be read.
		/// </summary>
		public static string GetPlatformType()
		{
			StringBuilder platform = new StringBuilder(50);
			if (!SystemParametersInfo(SPI_GETPLATFORMTYPE, (uint)platform.Capacity, platform, 0))
			{
				return "";
			}
			return platform.ToString();
		}
	}
}
