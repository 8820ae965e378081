using System;
using System.Threading;

namespace BelteNo
{
    /// <summary>
    /// Drives the vibrator through the LED API. Any LED number of 666 or more means there is no
    /// vibrator, and then Start and Stop do nothing.
    /// </summary>
    public class Vibrator
    {
        public static int VibratorLedNumber = 666;
        private Timer myTimer;
        
        //Use sync lock
        private static object SynchRoot=new object();

        public void Dispose()
        {
            myTimer.Dispose();
        }

        public Vibrator()
        {
            myTimer = new Timer(new TimerCallback(Timeout), null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);            
            // This overwrites a static field, so every Vibrator instance shares the last number
            // found.
            VibratorLedNumber = Leds.GetVibratorLedNum();
            if (VibratorLedNumber == 667)
            {
                //Implement a cfg file in the root dir to get the lednumber
                string cfg = Config.ConfigProvider.GetConfig(Config.ConfigProvider.AppPath + "\\cfg\\vibrator.xml", "ledNumber");
                if (cfg != "")
                {
                    // int.Parse throws if the configured value is not an integer.
                    VibratorLedNumber = int.Parse(cfg);
                }
            }     
        }
        public void Start()
		{
			// Int32.MaxValue means vibrate with no timer, which lasts until Stop is called.
			Start(Int32.MaxValue);
		}
        public void Stop()
        {
            if (VibratorLedNumber < 666)
            {
                Leds.Off(VibratorLedNumber);
            }
        }
        public void Start(int timeout)
        {
            if (VibratorLedNumber < 666)
            {
                Leds.NLED_SETTINGS_INFO info = new Leds.NLED_SETTINGS_INFO();
			    info.LedNum =VibratorLedNumber;
			    info.OnOffBlink = 0x1;

				// Any other timeout re-arms the one-shot timer so that Timeout stops the vibrator
				// after that many milliseconds. Calling again restarts the countdown, and a call
				// with no timeout disarms it.
				lock(SynchRoot)
				{
					//just restart it
					myTimer.Change(timeout != Int32.MaxValue ? timeout : System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
				}
				Leds.SetLedStatus(info);
            }
        }
        /// <summary>
        /// Timer callback, run on a pool thread. It takes the same lock as the code that re-arms
        /// the timer.
        /// </summary>
        public void Timeout(object o)
        {
			lock(SynchRoot)
			{
				Stop();
			}
        }
    }
}
