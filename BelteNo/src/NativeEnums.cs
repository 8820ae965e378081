/*
 * Declares three [Flags] integer enums of native values: screen element show/hide bits, power
 * event types and power state bits.
 */
using System;

[Flags]
public enum FullScreenFlags : int
{
    /// <summary>
    /// As a flags value, 0 is the empty combination.
    /// </summary>
    SwHide = 0,
    ShowTaskbar = 1,
    HideTaskbar = 2,
    ShowSipButton = 4,
    HideSipButton = 8,
    /// <summary>
    /// Numerically 9 equals ShowTaskbar | HideSipButton, so a combined value cannot tell the two
    /// apart.
    /// </summary>
    SwRestore = 9,
    ShowStartIcon = 16,
    HideStartIcon = 32,
}

[Flags]
internal enum PowerEventType : int
{
    PBT_TRANSITION = 1,
    PBT_RESUME = 2,
    PBT_POWERSTATUSCHANGE = 4,
    PBT_POWERINFOCHANGE = 8,
}

[Flags]
internal enum PowerState : int
{
    POWER_STATE_ON = 0x00010000,
    POWER_STATE_OFF = 0x00020000,
    POWER_STATE_CRITICAL = 0x00040000,
    POWER_STATE_BOOT = 0x00080000,
    POWER_STATE_IDLE = 0x00100000,
    POWER_STATE_SUSPEND = 0x00200000,
    POWER_STATE_RESET = 0x00800000,
}
