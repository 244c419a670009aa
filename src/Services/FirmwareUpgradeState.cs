namespace TELROTIA.Services
{
    /// <summary>Steps of a firmware upgrade session, as SerialService reports them.</summary>
    public enum FirmwareUpgradeState
    {
        /// <summary>The device announced its reset (02 03).</summary>
        ResetNotice,
        /// <summary>The device's update request was accepted and 05 01 sent.</summary>
        UpdateAccepted,
        /// <summary>One block was sent.</summary>
        BlockSent,
        /// <summary>The last block was sent.</summary>
        TransferComplete,
        /// <summary>The device already runs the file's version.</summary>
        AlreadyUpToDate,
        /// <summary>The device's major version differs from the file's.</summary>
        VersionIncompatible,
        Failed
    }
}
