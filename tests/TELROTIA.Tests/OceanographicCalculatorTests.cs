using TELROTIA.Services;
using Xunit;

namespace TELROTIA.Tests
{
    /// <summary>
    /// UNESCO check values (1983). The calculator takes ITS-90 temperatures and converts them to
    /// IPTS-68 itself (x 1.00024), so the IPTS-68 check temperatures are converted back here.
    /// </summary>
    public class OceanographicCalculatorTests
    {
        private static double T90(double t68) => t68 / 1.00024;

        [Theory]
        [InlineData(1.0, 15.0, 0.0, 35.0)]
        [InlineData(1.888091, 40.0, 10000.0, 40.0)]
        public void SalinityMatchesPss78CheckValues(double ratio, double t68, double pressure, double salinity)
        {
            Assert.Equal(salinity, OceanographicCalculator.ConductivityToSalinity(ratio * 42.914, T90(t68), pressure), 3);
        }

        [Theory]
        [InlineData(5.0, 0.0, 999.96675)]
        [InlineData(5.0, 35.0, 1027.67547)]
        [InlineData(25.0, 35.0, 1023.34306)]
        public void DensityAtSurfaceMatchesEos80CheckValues(double t68, double salinity, double density)
        {
            Assert.Equal(density, OceanographicCalculator.Density(T90(t68), salinity), 3);
        }

        [Fact]
        public void SoundVelocityMatchesChenMilleroCheckValue()
        {
            Assert.Equal(1731.995, OceanographicCalculator.SoundVelocity(T90(40), 10000, 40), 2);
        }
    }
}
