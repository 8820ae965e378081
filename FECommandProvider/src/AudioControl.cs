/*
 * Declares the sound events, numbered 0 to 5 with All as 0, and four ways a sound can play.
 */
namespace FECommandProvider {
    #region enums
    public enum SoundEvent
    {
        All = 0,
        RingLine1 = 1,
        RingLine2 = 2,
        KnownCallerLine1 = 3,
        RoamingLine1 = 4,
        RingVoip = 5,
    }

    public enum SoundType
    {
        On = 0,
        File = 1,
        Vibrate = 2,
        None = 3
    }
    #endregion
}
