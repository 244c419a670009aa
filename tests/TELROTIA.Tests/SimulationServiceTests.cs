/*
 * Runs SimulationService in its profile, mooring and surface modes with a 10 ms sample interval
 * and checks the depth and temperature of the points raised by DataGenerated. Points arrive from
 * the service's own thread, so every access to a collected list is locked.
 */
using TELROTIA.Models;
using TELROTIA.Services;
using Xunit;

namespace TELROTIA.Tests
{
    public class SimulationServiceTests
    {
        /// <summary>
        /// Collects points until count have arrived or ten seconds pass, then stops. The result of
        /// Wait is ignored, so callers check the count themselves. The copy is taken under the lock
        /// so it cannot race a handler that is still adding.
        /// </summary>
        private static List<CTDDataPoint> Run(SimulationService sim, Action start, int count)
        {
            var points = new List<CTDDataPoint>();
            using var enough = new ManualResetEventSlim();
            sim.DataGenerated += (_, p) =>
            {
                lock (points)
                {
                    points.Add(p);
                    if (points.Count >= count) enough.Set();
                }
            };
            start();
            enough.Wait(TimeSpan.FromSeconds(10));
            sim.Stop();
            lock (points) return points.ToList();
        }

        [Fact]
        public void ProfileDeepensToMaxDepthAndStops()
        {
            // A fast DescentRate with MaxDepth 5 ends the profile quickly. The loop waits until
            // the service stops by itself or ten seconds pass.
            var sim = new SimulationService { MaxDepth = 5, DescentRate = 100, SampleIntervalMs = 10 };
            var points = new List<CTDDataPoint>();
            sim.DataGenerated += (_, p) => { lock (points) points.Add(p); };

            sim.StartProfile();
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (sim.IsRunning && DateTime.UtcNow < deadline) Thread.Sleep(10);

            Assert.False(sim.IsRunning);
            lock (points)
            {
                // The last point sits exactly at MaxDepth, and depth never decreases from one
                // point to the next.
                Assert.Equal(5, points[^1].Depth);
                Assert.True(points.Zip(points.Skip(1)).All(p => p.Second.Depth >= p.First.Depth));
            }
        }

        [Fact]
        public void MooringStaysNearMooringDepth()
        {
            var sim = new SimulationService { MooringDepth = 300, SampleIntervalMs = 10 };
            var points = Run(sim, sim.StartMooring, 20);
            Assert.True(points.Count >= 20);
            // Every depth must stay within 6 of the mooring depth of 300.
            Assert.All(points, p => Assert.InRange(p.Depth, 294, 306));
        }

        [Fact]
        public void RegionSetsTheSurfaceWater()
        {
            // Each region gets a fresh service, so nothing carries over between the two averages.
            double MeanSurfaceTemperature(SimulationRegion region)
            {
                var sim = new SimulationService { SampleIntervalMs = 10 };
                sim.SetRegion(region);
                return Run(sim, sim.StartSurface, 10).Average(p => p.Temperature);
            }

            Assert.InRange(MeanSurfaceTemperature(SimulationRegion.Arctic), -3.5, 0.5);
            Assert.InRange(MeanSurfaceTemperature(SimulationRegion.SouthChinaSea), 26.5, 30.5);
        }
    }
}
