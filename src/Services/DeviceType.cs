namespace TELROTIA.Services
{
    /// <summary>The protocol family a port is opened for.</summary>
    public enum DeviceType
    {
        Unknown,
        CTD,
        Logger
    }
}
