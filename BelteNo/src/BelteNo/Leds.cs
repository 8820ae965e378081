/*
 * Switches notification LEDs through the NLED functions in coredll.dll and finds the LED whose
 * supports info reports an lCycleAdjust of -1, which Vibrator uses as its vibrator number. The
 * info ID constants go in the first argument and select which structure is read or written.
 */
using System.Runtime.InteropServices;

namespace BelteNo
{
	public class Leds
	{
		public const int NLED_COUNT_INFO_ID = 0;
		public const int NLED_SUPPORTS_INFO_ID = 1;
		public const int NLED_SETTINGS_INFO_ID = 2;
		public struct NLED_COUNT_INFO
		{
			public  int cLeds;
		}
		public struct NLED_SETTINGS_INFO
		{
			public int LedNum;
			public int OnOffBlink;
			public int TotalCycleTime;
			public int OnTime;
			public int OffTime;
			public int MetaCycleOn;
			public int MetaCycleoff;
		}
		public struct NLED_SUPPORTS_INFO
		{
			public int Lednum;
			public int lCycleAdjust;
			public bool fAdjustTotalCycleTime;
			public bool fAdjustOnTime;
			public bool fAdjustOffTime;
			public bool fMetaCycleOn;
			public bool fMetaCycleOff;
		}
		[DllImport("coredll.dll", SetLastError=true)]
		private static extern bool NLedGetDeviceInfo(uint h, ref NLED_COUNT_INFO pOutput);
		[DllImport("coredll.dll", SetLastError=true)]
		private static extern bool NLedGetDeviceInfo(uint h, ref NLED_SUPPORTS_INFO pOutput);
		[DllImport("coredll.dll", SetLastError=true)]
		private static extern bool NLedSetDevice(uint h, ref NLED_SETTINGS_INFO pOutput);
		public static void On(int id)
		{
			NLED_SETTINGS_INFO info =  new NLED_SETTINGS_INFO();
			info.LedNum =id;
			info.OnOffBlink = 0x2;
			// Only LedNum and OnOffBlink are set; the other timing fields stay zero.
			NLedSetDevice(NLED_SETTINGS_INFO_ID, ref info);
		}
		public static void SetLedStatus(NLED_SETTINGS_INFO cfg)
		{
			NLedSetDevice(NLED_SETTINGS_INFO_ID, ref cfg);
		}
		public static void Off(int id)
		{
			NLED_SETTINGS_INFO info = new NLED_SETTINGS_INFO();
			info.LedNum =id;
			info.OnOffBlink = 0x0;
			NLedSetDevice(NLED_SETTINGS_INFO_ID, ref info);
		}
		public static int GetVibratorLedNum()
		{
			NLED_COUNT_INFO pOutputCount = new NLED_COUNT_INFO();
			int cLedsCount = 0;
			// Returned unchanged when the count query fails or no LED matches; Vibrator compares
			// against this value to fall back to its config file.
			int foundNum = 667;

			NLED_SUPPORTS_INFO pOutput = new NLED_SUPPORTS_INFO();

			if(NLedGetDeviceInfo(NLED_COUNT_INFO_ID, ref pOutputCount))
			{
				cLedsCount = pOutputCount.cLeds;
			}

			// Scans from the highest LED index downward, so when several match, the highest one is
			// returned.
			for(int i=cLedsCount-1;i>=0;i--)
			{
				pOutput.Lednum = i;
				NLedGetDeviceInfo(NLED_SUPPORTS_INFO_ID, ref pOutput);
				if(pOutput.lCycleAdjust == -1)
				{
					foundNum = i;
					break;
				}
			}
		return foundNum;
		}
    }
}
