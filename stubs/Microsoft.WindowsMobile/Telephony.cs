// Stand-in for Microsoft.WindowsMobile.Telephony: there is no phone line, so Talk writes the number
// it was asked to dial to standard error.
using System;

namespace Microsoft.WindowsMobile.Telephony
{
	public class Phone
	{
		public void Talk(string phoneNumber, bool showPrompt)
		{
			Console.Error.WriteLine("Phone.Talk number=" + phoneNumber.TrimEnd('\0') + " prompt=" + showPrompt);
		}
	}
}
