/*
 * Answers which measured quantities a device kind code supplies, checked against ten known
 * DeviceKindCodes values. Any code outside that set counts as supporting everything: each Has
 * query and SupportsExtraSensors return true for it.
 */
namespace TELROTIA.Models
{
    public static class DeviceTypeCapabilities
    {
        public static bool IsKnownKind(int kind)
        {
            switch (kind)
            {
                case (int)DeviceKindCodes.CDOM_V1:
                case (int)DeviceKindCodes.PH_V1:
                case (int)DeviceKindCodes.C1:
                case (int)DeviceKindCodes.C1D:
                case (int)DeviceKindCodes.CT:
                case (int)DeviceKindCodes.CTD:
                case (int)DeviceKindCodes.CTS:
                case (int)DeviceKindCodes.CTDS:
                case (int)DeviceKindCodes.CTO:
                case (int)DeviceKindCodes.CTDO:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Among known kinds, CDOM_V1, PH_V1, CT, CTD, CTO and CTDO report pressure; C1, C1D, CTS
        /// and CTDS return false.
        /// </summary>
        public static bool HasPressure(int kind)
        {
            if (!IsKnownKind(kind))
                return true;
            return kind == (int)DeviceKindCodes.CDOM_V1 || kind == (int)DeviceKindCodes.PH_V1 ||
                   kind == (int)DeviceKindCodes.CT || kind == (int)DeviceKindCodes.CTD ||
                   kind == (int)DeviceKindCodes.CTO || kind == (int)DeviceKindCodes.CTDO;
        }

        /// <summary>
        /// The known kinds with conductivity are exactly CTS, CTDS, CTO and CTDO, the same set
        /// HasSalinity uses. The other six known kinds return false.
        /// </summary>
        public static bool HasConductivity(int kind)
        {
            if (!IsKnownKind(kind))
                return true;
            return kind == (int)DeviceKindCodes.CTS || kind == (int)DeviceKindCodes.CTDS ||
                   kind == (int)DeviceKindCodes.CTO || kind == (int)DeviceKindCodes.CTDO;
        }

        public static bool HasSalinity(int kind)
        {
            if (!IsKnownKind(kind))
                return true;
            return kind == (int)DeviceKindCodes.CTS || kind == (int)DeviceKindCodes.CTDS ||
                   kind == (int)DeviceKindCodes.CTO || kind == (int)DeviceKindCodes.CTDO;
        }

        /// <summary>
        /// Every known kind except CDOM_V1 and PH_V1 returns true.
        /// </summary>
        public static bool HasTemperature(int kind)
        {
            if (!IsKnownKind(kind))
                return true;
            switch (kind)
            {
                case (int)DeviceKindCodes.C1:
                case (int)DeviceKindCodes.C1D:
                case (int)DeviceKindCodes.CT:
                case (int)DeviceKindCodes.CTD:
                case (int)DeviceKindCodes.CTS:
                case (int)DeviceKindCodes.CTDS:
                case (int)DeviceKindCodes.CTO:
                case (int)DeviceKindCodes.CTDO:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// True for CTS, CTDS, CTO, CTDO and any unknown kind, since both checks share the
        /// unknown-kind fallback.
        /// </summary>
        public static bool HasTempAndSalinity(int kind)
        {
            return HasTemperature(kind) && HasSalinity(kind);
        }

        /// <summary>
        /// Of the known kinds, only CTO and CTDO carry extra sensors.
        /// </summary>
        public static bool SupportsExtraSensors(int kind)
        {
            if (!IsKnownKind(kind))
                return true;
            return kind == (int)DeviceKindCodes.CTO || kind == (int)DeviceKindCodes.CTDO;
        }
    }
}
