/*
 * Reports one firmware upgrade step: the state is fixed at construction, and block progress,
 * request index, version, error flags and message are optional initializers.
 */
using System;

namespace TELROTIA.Services;

public class FirmwareUpgradeEventArgs : EventArgs
{
    public FirmwareUpgradeState State { get; }
    public int CurrentBlock { get; init; }
    public int TotalBlocks { get; init; }
    public int ProgressPercent { get; init; }
    public int RequestIndex { get; init; }
    /// <summary>
    /// Has no default, unlike the two strings below, so it is null unless set.
    /// </summary>
    public string ErrorMessage { get; init; }
    public string DeviceVersion { get; init; } = string.Empty;
    public string DeviceErrorFlags { get; init; } = string.Empty;

    public FirmwareUpgradeEventArgs(FirmwareUpgradeState state)
    {
        State = state;
    }
}
