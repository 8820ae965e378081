using Microsoft.WindowsMobile.Status;

namespace FECommandProvider
{
	/// <summary>
	/// One watched state and how many subscriptions share it.
	/// </summary>
	public class SuscribedEvent
	{
		public RegistryState state;
		public int Suscribers;

		public void Dispose()
		{
			if (state != null)
			{
				state.Dispose();
				state = null;
			}
		}
	}
}
