/*
 * Holds one processed sample. For conductivity, temperature and depth it keeps a value, a filtered
 * value, an error code and a raw count, and it adds salinity, derived quantities, battery readings
 * and named extra sensors.
 */
using System;
using System.Collections.Generic;

namespace TELROTIA.Models
{
    public class CTDDataPoint
    {
        /// <summary>
        /// Defaults to the local time at which the object is constructed, unless a caller sets it.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.Now;
        public int SampleIndex { get; set; }

        public double Conductivity { get; set; }
        public double ConductivityFiltered { get; set; }
        public int ConductivityError { get; set; }
        public uint ConductivityAD { get; set; }

        public double Temperature { get; set; }
        public double TemperatureFiltered { get; set; }
        public int TemperatureError { get; set; }
        public uint TemperatureAD { get; set; }

        public double Depth { get; set; }
        public double DepthFiltered { get; set; }
        public int DepthError { get; set; }
        public uint DepthAD { get; set; }

        public double Salinity { get; set; }
        public double SalinityFiltered { get; set; }
        public int SalinityError { get; set; }

        public double SoundVelocity { get; set; }
        public double Density { get; set; }

        public ushort BatteryADC { get; set; }
        public int BatteryChargeFlag { get; set; }
        public double BatteryVoltage { get; set; }

        public Dictionary<string, double> ExtraSensors { get; set; } = new Dictionary<string, double>();

        /// <summary>
        /// True when any of the four error codes is nonzero; the battery and AD fields play no
        /// part.
        /// </summary>
        public bool HasError => ConductivityError != 0 || TemperatureError != 0 ||
                                DepthError != 0 || SalinityError != 0;
    }
}
