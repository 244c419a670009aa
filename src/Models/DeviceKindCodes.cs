namespace TELROTIA.Models
{
    /// <summary>
    /// Device kind codes reported in GBDR "Kind". Codes ending in 1 are self-contained kinds,
    /// those ending in 2 direct-read ones.
    /// </summary>
    public enum DeviceKindCodes
    {
        CDOM_V1 = 111,
        PH_V1 = 112,
        C1 = 121,
        C1D = 122,
        CT = 141,
        CTD = 142,
        CTS = 151,
        CTDS = 152,
        CTO = 161,
        CTDO = 162
    }
}
