using System.Runtime.InteropServices;

namespace FECommandProvider
{
    /// <summary>
    /// contains functions regarding the profile of this phone (silence, vibrate, etc)
    /// </summary>
    public class SoundProfile
    {
        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report the native failure reason after a
        /// call.
        /// </summary>
        [DllImport("aygshell.dll", SetLastError = true)]
        protected static extern uint SndSetSound(
            SoundEvent seSoundEvent,
            SoundFileInfo pSoundFileInfo,
             bool fSuppressUI);
        
        [DllImport("aygshell.dll", SetLastError = true)]
        protected static extern uint SndGetSound(
            SoundEvent seSoundEvent,
            SoundFileInfo pSoundFileInfo);

        /// <summary>
        /// Sets the current sound profile
        /// </summary>
        /// <param name="t">The profile to configure the phone's sounds</param>
        static public void SetProfile(SoundType t)
        {
            SoundFileInfo s = new SoundFileInfo();
            // Only the profile type is set; the remaining fields keep their defaults.
            s.sstType = t;
            // SoundEvent.All applies the profile to every sound event; true suppresses the native
            // UI.
            SndSetSound(SoundEvent.All, s, true);
        }

        /// <summary>
        /// Gets the current sound profile
        /// </summary>
        /// <returns>current profiile</returns>
        static public SoundType GetProfile()
        {           
            SoundFileInfo s = new SoundFileInfo(); 
            SndGetSound(SoundEvent.All, s);            
            return (s.sstType);
        }
    }
}
