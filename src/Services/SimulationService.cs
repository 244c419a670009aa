/*
 * Produces synthetic CTD readings on a timer in one of three modes (profile descent, fixed-depth
 * mooring, near-surface) and raises DataGenerated with each point. Each Start method stops any
 * running timer, resets the tick counter, depth and start time, then starts a
 * System.Threading.Timer. Its callback takes _tickLock, derives depth and simulated elapsed time
 * from the tick count, and builds a point. Temperature and salinity come from a layered vertical
 * model held in _profile, which SetRegion replaces. Conductivity is solved back from salinity, and
 * sound velocity and density come from OceanographicCalculator.
 */
using TELROTIA.Models;
using System;
using System.Threading;

namespace TELROTIA.Services
{
    /// <summary>模拟设备服务 - 生成模拟CTD数据用于演示和测试</summary>
    public class SimulationService
    {
        /// <summary>
        /// Created by each Start method and disposed by Stop; null while idle.
        /// </summary>
        private Timer? _timer;
        /// <summary>
        /// Ticks since the current Start; every mode derives elapsed time from it, and profile mode
        /// also derives depth, so each Start resets it to 0.
        /// </summary>
        private int _tickCount;
        /// <summary>
        /// Wall-clock time at Start; each point's timestamp is this plus simulated elapsed time,
        /// not the real time of the tick.
        /// </summary>
        private DateTime _simStartTime;
        private double _simDepth, _simPressure;
        /// <summary>
        /// Cleared by Stop; ticks check it because a callback already queued when the timer is
        /// disposed can still run.
        /// </summary>
        private bool _isRunning;
        /// <summary>
        /// All draws happen inside tick callbacks, so they are serialised by _tickLock.
        /// </summary>
        private readonly Random _rng = new();
        /// <summary>Timer callbacks overlap while a subscriber is slow; ticks take this lock so they run one at a time.</summary>
        private readonly object _tickLock = new();

        public SimulationMode Mode { get; private set; }
        /// <summary>
        /// Setting this directly does not reload the layer model; only SetRegion replaces _profile.
        /// </summary>
        public SimulationRegion Region { get; set; }
        /// <summary>
        /// Profile mode stops once depth reaches this many metres.
        /// </summary>
        public double MaxDepth { get; set; } = 2000;
        public double DescentRate { get; set; } = 1.0;
        /// <summary>
        /// Used as the timer period at Start and in every tick's time arithmetic; changing it
        /// mid-run changes the time step but not the period already given to the timer.
        /// </summary>
        public int SampleIntervalMs { get; set; } = 200;
        public double MooringDepth { get; set; } = 500;
        /// <summary>
        /// Multiplies real sample time into simulated time: with 200 ms and 60, each tick advances
        /// timestamps by 12 s.
        /// </summary>
        public int TimeScale { get; set; } = 60;

        /// <summary>
        /// Raised on a thread-pool thread while _tickLock is held, so a slow handler delays the
        /// next tick.
        /// </summary>
        public event EventHandler<CTDDataPoint>? DataGenerated;
        public bool IsRunning => _isRunning;

        private RegionProfile _profile;

        public SimulationService()
        {
            // Loads the South China Sea layer model without assigning Region.
            _profile = GetRegionProfile(SimulationRegion.SouthChinaSea);
        }

        public void SetRegion(SimulationRegion region)
        {
            Region = region;
            _profile = GetRegionProfile(region);
        }

        public void StartProfile()
        {
            // Stopping first disposes any previous timer; a stale callback of another mode that
            // still runs returns on its Mode check.
            Stop();
            Mode = SimulationMode.Profile;
            _isRunning = true;
            _tickCount = 0;
            _simDepth = 0;
            _simPressure = 0;
            _simStartTime = DateTime.Now;
            // Due time 0 fires the first tick at once; that tick already reports depth DescentRate
            // × interval, not 0.
            _timer = new Timer(OnProfileTick, null, 0, SampleIntervalMs);
        }

        public void StartMooring()
        {
            Stop();
            Mode = SimulationMode.Mooring;
            _isRunning = true;
            _tickCount = 0;
            _simDepth = MooringDepth;
            // Overwritten on the first tick, which uses the 1.019716 factor.
            _simPressure = MooringDepth * 1.0; // simplified: ~1 dbar/m
            _simStartTime = DateTime.Now;
            _timer = new Timer(OnMooringTick, null, 0, SampleIntervalMs);
        }

        public void StartSurface()
        {
            Stop();
            Mode = SimulationMode.Surface;
            _isRunning = true;
            _tickCount = 0;
            // Surface ticks redraw depth uniformly in [2, 5) m.
            _simDepth = 2;
            _simPressure = 2;
            _simStartTime = DateTime.Now;
            _timer = new Timer(OnSurfaceTick, null, 0, SampleIntervalMs);
        }

        public void Stop()
        {
            // Stop does not take _tickLock; a tick already past its entry check finishes and still
            // raises its event.
            _timer?.Dispose();
            _timer = null;
            _isRunning = false;
        }

        private void OnProfileTick(object? state)
        {
            lock (_tickLock)
            {
                if (!_isRunning || Mode != SimulationMode.Profile) return;
                _tickCount++;
                // Elapsed time is scaled by TimeScale but depth below is not, so descent speed
                // follows real time.
                double elapsedSec = _tickCount * (SampleIntervalMs / 1000.0) * TimeScale;
                // With defaults depth grows 0.2 m per tick and reaches 2000 m after 10000 ticks,
                // about 33 minutes of real time, while timestamps advance 12 s per tick.
                _simDepth = Math.Min(_tickCount * (SampleIntervalMs / 1000.0) * DescentRate, MaxDepth);
                // Same depth-to-pressure factor as the other modes.
                _simPressure = _simDepth * 1.019716; // depth to pressure

                var point = GenerateProfileData(_simDepth, _simPressure, elapsedSec);
                DataGenerated?.Invoke(this, point);

                // The point at exactly MaxDepth is emitted before the timer is disposed.
                if (_simDepth >= MaxDepth)
                    Stop();
            }
        }

        private void OnMooringTick(object? state)
        {
            lock (_tickLock)
            {
                if (!_isRunning || Mode != SimulationMode.Mooring) return;
                _tickCount++;
                // With defaults each tick is 0.2 simulated minutes.
                double elapsedMin = _tickCount * (SampleIntervalMs / 1000.0) * TimeScale / 60.0;
                double elapsedHours = elapsedMin / 60.0;

                // Mooring simulation: slow depth oscillation plus noise
                _simDepth = MooringDepth + 5.0 * Math.Sin(elapsedMin * 0.1) + (_rng.NextDouble() * 2.0 - 1.0);
                // Depth from the line above stays within MooringDepth ±6 m: a ±5 m swing with a
                // period of 2π/0.1 ≈ 63 simulated minutes plus uniform noise in [-1, 1).
                _simPressure = _simDepth * 1.019716;

                var point = GenerateMooringData(_simDepth, _simPressure, elapsedHours);
                // Mooring mode never stops itself; it runs until Stop or another Start.
                DataGenerated?.Invoke(this, point);
            }
        }

        private void OnSurfaceTick(object? state)
        {
            lock (_tickLock)
            {
                if (!_isRunning || Mode != SimulationMode.Surface) return;
                _tickCount++;
                double elapsedSec = _tickCount * (SampleIntervalMs / 1000.0) * TimeScale;
                double elapsedMin = elapsedSec / 60.0;

                // Surface water: gentle depth variation, high noise
                _simDepth = 2.0 + (_rng.NextDouble() * 3.0);
                // Depth from the line above is independent per tick, so consecutive points jump
                // anywhere within [2, 5) m.
                _simPressure = _simDepth * 1.019716;

                var point = GenerateSurfaceData(_simDepth, _simPressure, elapsedMin);
                DataGenerated?.Invoke(this, point);
            }
        }

        /// <summary>
        /// Builds a profile point from the region's vertical model at the given depth, with small
        /// noise.
        /// </summary>
        private CTDDataPoint GenerateProfileData(double depth, double pressure, double elapsedSec)
        {
            double temp = GetProfileTemperature(depth);
            double conductivity = GetProfileConductivity(temp, depth);
            double salinity = GetProfileSalinity(depth);
            // Sound velocity and density use the values before noise is added below.
            double soundVel = OceanographicCalculator.SoundVelocity(temp, pressure, salinity);
            double density = OceanographicCalculator.Density(temp, salinity);

            // Add noise
            double noise = (_rng.NextDouble() - 0.5) * 0.01;
            // Noise lies in [-0.005, 0.005) and is scaled down further for conductivity and
            // salinity.
            temp += noise;
            conductivity += noise * 0.05;
            salinity += noise * 0.005;

            // Filtered fields carry the same rounded values as raw ones; battery ADC falls in
            // 3750–3849 and voltage in [3.8, 3.9).
            return new CTDDataPoint
            {
                Timestamp = _simStartTime.AddSeconds(elapsedSec),
                Temperature = Math.Round(temp, 4),
                TemperatureFiltered = Math.Round(temp, 4),
                Conductivity = Math.Round(conductivity, 4),
                ConductivityFiltered = Math.Round(conductivity, 4),
                Depth = Math.Round(depth, 2),
                DepthFiltered = Math.Round(depth, 2),
                Salinity = Math.Round(salinity, 4),
                SalinityFiltered = Math.Round(salinity, 4),
                SoundVelocity = Math.Round(soundVel, 2),
                Density = Math.Round(density, 3),
                BatteryADC = (ushort)(3800 + _rng.Next(-50, 50)),
                BatteryChargeFlag = 1,
                BatteryVoltage = 3.8 + _rng.NextDouble() * 0.1
            };
        }

        /// <summary>
        /// Builds a mooring point: the model value at the current depth plus tidal harmonics in
        /// temperature and salinity.
        /// </summary>
        private CTDDataPoint GenerateMooringData(double depth, double pressure, double elapsedHours)
        {
            // Tidal signal: ~12.4 hour M2 tide + 24h diurnal + 12h semidiurnal
            double m2 = Math.Sin(elapsedHours * 2 * Math.PI / 12.4);     // M2 semidiurnal tide
            // Periods are in hours, matching elapsedHours.
            double k1 = Math.Sin(elapsedHours * 2 * Math.PI / 24.0);     // K1 diurnal tide
            double s2 = Math.Sin(elapsedHours * 2 * Math.PI / 12.0);     // S2 semidiurnal tide

            // Base values follow the oscillating depth from OnMooringTick, so the ±6 m depth swing
            // also moves them through the layer model.
            double tempBase = GetProfileTemperature(depth);
            double salBase = GetProfileSalinity(depth);
            double condBase = GetProfileConductivity(tempBase, depth);

            // Combined tidal signal with amplitudes
            double tempTidal = tempBase + 0.3 * k1 + 0.15 * m2 + 0.05 * Math.Sin(elapsedHours * 2 * Math.PI / 6.0)
                + (_rng.NextDouble() - 0.5) * 0.02;
            // Temperature above adds K1 (0.3), M2 (0.15) and a 6 h term (0.05) plus noise of
            // ±0.01, a departure of at most about 0.51; salinity here mixes M2, S2 and the 6 h
            // term.
            double salTidal = salBase + 0.1 * m2 + 0.05 * s2 + 0.03 * Math.Sin(elapsedHours * 2 * Math.PI / 6.0)
                + (_rng.NextDouble() - 0.5) * 0.005;
            // Conductivity is solved from the tidal salinity and temperature so the three fields
            // agree through OceanographicCalculator.
            double condTidal = EstimateConductivityFromSalinity(salTidal, tempTidal, pressure);

            double soundVel = OceanographicCalculator.SoundVelocity(tempTidal, pressure, salTidal);
            double density = OceanographicCalculator.Density(tempTidal, salTidal);

            // Battery ADC falls in 3620–3779 and charge flag 2 is reported throughout.
            return new CTDDataPoint
            {
                Timestamp = _simStartTime.AddHours(elapsedHours),
                Temperature = Math.Round(tempTidal, 4),
                TemperatureFiltered = Math.Round(tempTidal, 4),
                Conductivity = Math.Round(condTidal, 4),
                ConductivityFiltered = Math.Round(condTidal, 4),
                Depth = Math.Round(depth, 2),
                DepthFiltered = Math.Round(depth, 2),
                Salinity = Math.Round(salTidal, 4),
                SalinityFiltered = Math.Round(salTidal, 4),
                SoundVelocity = Math.Round(soundVel, 2),
                Density = Math.Round(density, 3),
                BatteryADC = (ushort)(3700 + _rng.Next(-80, 80)),
                BatteryChargeFlag = 2, // charging
                BatteryVoltage = 3.7 + _rng.NextDouble() * 0.15
            };
        }

        /// <summary>
        /// Builds a surface point directly from the region's surface values rather than the depth
        /// model.
        /// </summary>
        private CTDDataPoint GenerateSurfaceData(double depth, double pressure, double elapsedMin)
        {
            // Surface water: diurnal warming/cooling, higher noise
            double diurnal = Math.Sin(elapsedMin * 2 * Math.PI / 1440); // 24h diurnal cycle
            // Temperature swings ±1.5 over 1440 simulated minutes; with defaults (12 s per tick)
            // one cycle takes 7200 ticks, 24 real minutes.
            double temp = _profile.SurfaceTemp + 1.5 * diurnal + (_rng.NextDouble() - 0.5) * 0.05;
            double sal = _profile.SurfaceSalinity + 0.2 * diurnal + (_rng.NextDouble() - 0.5) * 0.01;
            double cond = EstimateConductivityFromSalinity(sal, temp, pressure);
            double soundVel = OceanographicCalculator.SoundVelocity(temp, pressure, sal);
            double density = OceanographicCalculator.Density(temp, sal);

            // Battery ADC falls in 3870–3929.
            return new CTDDataPoint
            {
                Timestamp = _simStartTime.AddMinutes(elapsedMin),
                Temperature = Math.Round(temp, 4),
                TemperatureFiltered = Math.Round(temp, 4),
                Conductivity = Math.Round(cond, 4),
                ConductivityFiltered = Math.Round(cond, 4),
                Depth = Math.Round(depth, 2),
                DepthFiltered = Math.Round(depth, 2),
                Salinity = Math.Round(sal, 4),
                SalinityFiltered = Math.Round(sal, 4),
                SoundVelocity = Math.Round(soundVel, 2),
                Density = Math.Round(density, 3),
                BatteryADC = (ushort)(3900 + _rng.Next(-30, 30)),
                BatteryChargeFlag = 1,
                BatteryVoltage = 3.9 + _rng.NextDouble() * 0.08
            };
        }

        /// <summary>
        /// Three layers: a uniform mixed layer, a thermocline that decays exponentially toward
        /// DeepTemp, and a slow deep trend.
        /// </summary>
        private double GetProfileTemperature(double depth)
        {
            var p = _profile;
            double d = depth;
            // The mixed layer returns SurfaceTemp with noise of ±0.05, regardless of depth.
            if (d <= p.MixedLayerDepth)
                return p.SurfaceTemp + (_rng.NextDouble() - 0.5) * 0.1;
            if (d <= p.ThermoclineBottom)
            {
                double frac = (d - p.MixedLayerDepth) / (p.ThermoclineBottom - p.MixedLayerDepth);
                // Drop reaches about 95% of the surface-to-deep difference at the thermocline
                // bottom; South China Sea at 425 m gives frac 0.5, drop 24.3 × 0.777 ≈ 18.9,
                // temperature ≈ 9.6.
                double drop = (p.SurfaceTemp - p.DeepTemp) * (1 - Math.Exp(-3 * frac));
                return p.SurfaceTemp - drop;
            }
            // Below thermocline - near freezing deep ocean
            double deepFrac = Math.Min((d - p.ThermoclineBottom) / 3000.0, 1.0);
            // Below the thermocline the value starts at DeepTemp and moves halfway toward 1.5 over
            // the next 3000 m, then stays there; South China Sea reaches 2.85.
            return p.DeepTemp - (p.DeepTemp - 1.5) * deepFrac * 0.5;
        }

        /// <summary>
        /// Salinity layers: surface value with ±0.01 noise, a dip toward a minimum through the
        /// thermocline, then a blend toward DeepSalinity.
        /// </summary>
        private double GetProfileSalinity(double depth)
        {
            var p = _profile;
            double d = depth;
            if (d <= p.MixedLayerDepth)
                return p.SurfaceSalinity + (_rng.NextDouble() - 0.5) * 0.02;
            if (d <= p.ThermoclineBottom)
            {
                double frac = (d - p.MixedLayerDepth) / (p.ThermoclineBottom - p.MixedLayerDepth);
                // Salinity minimum near thermocline bottom for tropical areas
                double minSal = p.SurfaceSalinity - p.SalinityMinDelta;
                // At frac 1 this gives minSal plus 30% of the distance from minSal to
                // DeepSalinity.
                return p.SurfaceSalinity + (minSal - p.SurfaceSalinity) * Math.Sin(frac * Math.PI * 0.5) + (p.DeepSalinity - minSal) * Math.Pow(frac, 2) * 0.3;
            }
            double deepFrac = Math.Min((d - p.ThermoclineBottom) / 3000.0, 1.0);
            // Linear blend from the minimum salinity to DeepSalinity over 3000 m below the
            // thermocline, constant beyond.
            return (p.SurfaceSalinity - p.SalinityMinDelta) * (1 - deepFrac) + p.DeepSalinity * deepFrac;
        }

        /// <summary>
        /// Recomputes salinity itself, so in the mixed layer it takes a fresh noise draw separate
        /// from the caller's salinity.
        /// </summary>
        private double GetProfileConductivity(double temperature, double depth)
        {
            double sal = GetProfileSalinity(depth);
            double pressure = depth * 1.019716;
            return EstimateConductivityFromSalinity(sal, temperature, pressure);
        }

        /// <summary>
        /// Inverts OceanographicCalculator.ConductivityToSalinity by proportional correction: each
        /// pass scales the estimate by target salinity over the salinity it yields.
        /// </summary>
        private static double EstimateConductivityFromSalinity(double salinity, double temperature, double pressure)
        {
            // Inverse UNESCO: estimate conductivity from salinity
            // Using approximate inverse: C ≈ S/35 * C_sw(15°C, 0dbar) * (corrections)
            // Simplified iterative approach
            double condEstimate = salinity * 1.226 + 1.9; // initial guess S/35*42.9
            // Up to five passes, ending early once within 0.001; S = 35 starts from 35 × 1.226 +
            // 1.9 = 44.81.
            for (int i = 0; i < 5; i++)
            {
                double calcSal = OceanographicCalculator.ConductivityToSalinity(condEstimate, temperature, pressure);
                if (Math.Abs(calcSal - salinity) < 0.001) break;
                // The 0.1 floor keeps the ratio finite when the calculated salinity is zero or
                // negative.
                double ratio = salinity / Math.Max(calcSal, 0.1);
                condEstimate *= ratio;
            }
            // Returns the last estimate even if five passes did not converge.
            return condEstimate;
        }

        /// <summary>
        /// Any region not listed falls through to the generic profile.
        /// </summary>
        private RegionProfile GetRegionProfile(SimulationRegion region) => region switch
        {
            SimulationRegion.SouthChinaSea => new()
            {
                SurfaceTemp = 28.5, SurfaceSalinity = 33.8, DeepTemp = 4.2, DeepSalinity = 34.6,
                MixedLayerDepth = 50, ThermoclineBottom = 800, SalinityMinDelta = 0.5
            },
            SimulationRegion.EastChinaSea => new()
            {
                SurfaceTemp = 22.0, SurfaceSalinity = 32.5, DeepTemp = 8.0, DeepSalinity = 34.2,
                MixedLayerDepth = 30, ThermoclineBottom = 400, SalinityMinDelta = 1.5
            },
            SimulationRegion.PacificTropical => new()
            {
                SurfaceTemp = 29.0, SurfaceSalinity = 35.0, DeepTemp = 1.5, DeepSalinity = 34.7,
                MixedLayerDepth = 80, ThermoclineBottom = 1000, SalinityMinDelta = 0.4
            },
            SimulationRegion.Arctic => new()
            {
                SurfaceTemp = -1.5, SurfaceSalinity = 31.0, DeepTemp = 0.5, DeepSalinity = 34.9,
                MixedLayerDepth = 20, ThermoclineBottom = 200, SalinityMinDelta = 0.2
            },
            _ => new()
            {
                SurfaceTemp = 20.0, SurfaceSalinity = 35.0, DeepTemp = 4.0, DeepSalinity = 35.0,
                MixedLayerDepth = 50, ThermoclineBottom = 500, SalinityMinDelta = 0.5
            }
        };

        /// <summary>
        /// Depths are in metres; ThermoclineBottom must exceed MixedLayerDepth or the thermocline
        /// fraction divides by zero.
        /// </summary>
        private class RegionProfile
        {
            public double SurfaceTemp, SurfaceSalinity;
            public double DeepTemp, DeepSalinity;
            public double MixedLayerDepth, ThermoclineBottom, SalinityMinDelta;
        }
    }
}
