/*
 * Converts seawater measurements with fixed polynomial formulas. It turns conductivity,
 * temperature and pressure into salinity, temperature and salinity into density, and temperature,
 * pressure and salinity into sound velocity. The three public methods are independent pure
 * functions that share only the private constant coefficients, so they can be called in any order
 * and from any thread. Each multiplies the incoming temperature by 1.00024 before evaluating its
 * polynomials. Inputs are not range-checked.
 */
using System;

namespace TELROTIA.Services
{
    public static class OceanographicCalculator
    {
        // 常量定义
        private const double a0 = 0.008;
        private const double a1 = -0.1692;
        private const double a2 = 25.3851;
        private const double a3 = 14.0941;
        private const double a4 = -7.0261;
        private const double a5 = 2.7081;
        /// <summary>
        /// b0 through b5 weight the same six powers of Rt, but inside DeltaS, the temperature
        /// correction term.
        /// </summary>
        private const double b0 = 0.0005;
        private const double b1 = -0.0056;
        private const double b2 = -0.0066;
        private const double b3 = -0.0375;
        private const double b4 = 0.0636;
        private const double b5 = -0.0144;
        /// <summary>
        /// c0 through c4 form the quartic in T that gives rt, d1 to d4 and e1 to e3 form the
        /// pressure correction Rp, and k sits in the DeltaS denominator.
        /// </summary>
        private const double c0 = 0.6766097;
        private const double c1 = 0.0200564;
        private const double c2 = 0.0001104259;
        private const double c3 = -6.9698e-07;
        private const double c4 = 0.00000000100310;
        private const double d1 = 0.03426;
        private const double d2 = 0.0004464;
        private const double d3 = 0.4215;
        private const double d4 = -0.003107;
        private const double e1 = 0.0000207;
        private const double e2 = -0.000000000637;
        private const double e3 = 3.989e-15;
        private const double k = 0.0162;

        // C:盐度-密度算法所用常量声明
        private const double A00 = 1.389;
        private const double A01 = -0.012620;
        private const double A02 = 0.00007164;
        private const double A03 = 0.000002006;
        private const double A04 = -0.00000003210;

        private const double A10 = 0.00009474200;
        private const double A11 = -0.00001258;
        private const double A12 = -6.4885e-08;
        private const double A13 = 1.0507e-08;
        private const double A14 = -2.0122e-10;

        private const double A20 = -3.9064e-07;
        private const double A21 = 0.00000000910410;
        private const double A22 = -0.00000000016002;
        private const double A23 = 0.0000000000079880;

        private const double A30 = 0.000000000110;
        private const double A31 = 0.00000000000664900;
        private const double A32 = -0.0000000000003389;

        private const double C00 = 1402.388;
        private const double C01 = 5.03711;
        private const double C02 = -0.0580852;
        private const double C03 = 0.0003342;
        private const double C04 = -0.00000147800;
        private const double C05 = 0.000000003146400;

        private const double C10 = 0.153563;
        private const double C11 = 0.00068982;
        private const double C12 = -0.0000081788;
        private const double C13 = 0.00000013621;
        private const double C14 = -6.1185e-10;

        private const double C20 = 0.0000312600;
        private const double C21 = -0.0000017107;
        private const double C22 = 0.000000025974;
        private const double C23 = -0.00000000025335;
        private const double C24 = 0.000000000001040500;

        private const double C30 = -0.0000000097729;
        private const double C31 = 0.00000000038504;
        private const double C32 = -0.0000000000023643;

        private const double B00 = -0.01922;
        private const double B01 = -0.00004420;
        private const double B10 = 0.00007363700;
        private const double B11 = 0.0000001794500;

        private const double D00 = 0.001727;
        private const double D10 = -0.0000079836;
        // End C:

        // 计算盐度
        public static double ConductivityToSalinity(double conductivity, double temperature, double pressure)
        {
            double P = pressure;
            double T = temperature * 1.00024;
            // R is the conductivity as a ratio to 42.914, so conductivity must be given in the
            // same unit as that constant; R is 1 when they are equal.
            double R = conductivity / 42.914;

            double rt = c0 + c1 * T + c2 * T * T + c3 * T * T * T + c4 * T * T * T * T;
            // Rp corrects R for pressure: at P = 0 the numerator vanishes and Rp is exactly 1.
            double Rp = 1 + (P * (e1 + e2 * P + e3 * P * P)) / (1 + d1 * T + d2 * T * T + (d3 + d4 * T) * R);
            // Rt divides out both the pressure correction and the temperature polynomial rt; a
            // negative conductivity makes Rt negative, every Math.Sqrt below then returns NaN, and
            // the result is NaN.
            double Rt = R / (Rp * rt);
            // DeltaS is zero when T is exactly 15 (an input of about 14.9964 before scaling), so
            // the result then reduces to the a-polynomial alone.
            double DeltaS = ((T - 15) / (1 + k * (T - 15))) * (b0 + b1 * Math.Sqrt(Rt) + b2 * Rt + b3 * Rt * Math.Sqrt(Rt) + b4 * Rt * Rt + b5 * Rt * Rt * Math.Sqrt(Rt));

            // Example: Rt = 1 with T = 15 gives 0.008 - 0.1692 + 25.3851 + 14.0941 - 7.0261 +
            // 2.7081 = 35.0; Rt = 0 leaves only a0 plus the b0 part of DeltaS.
            return a0 + a1 * Math.Sqrt(Rt) + a2 * Rt + a3 * Rt * Math.Sqrt(Rt) + a4 * Rt * Rt + a5 * Rt * Rt * Math.Sqrt(Rt) + DeltaS;
        }

        // 计算海水密度（P=0）C:
        public static double Density(double temperature, double salinity)
        {
            double t1 = temperature * 1.00024;//计算给出的是实用温度，需要转为热力学温度
            double s1 = salinity;
            // 计算海水密度 (P=0)
            double a = 999.842594 + 6.793952e-2 * t1 - 9.095290e-3 * Math.Pow(t1, 2)
                + 1.001685e-4 * Math.Pow(t1, 3) - 1.120083e-6 * Math.Pow(t1, 4)
                + 6.536332e-9 * Math.Pow(t1, 5);
            // Density is the pure-water polynomial a plus salinity terms in S (b), S^1.5 (c) and
            // S^2 (d); with salinity 0 and temperature 0 only a remains, giving 999.842594.
            double b = (0.824493 - 4.08990E-3 * t1 + 7.64380E-5 * Math.Pow(t1, 2)
                - 8.24670E-7 * Math.Pow(t1, 3) + 5.38750E-9 * Math.Pow(t1, 4)) * s1;
            // A negative salinity makes Math.Sqrt return NaN, and the whole sum becomes NaN.
            double c = (-5.72466E-3 + 1.02270E-4 * t1 - 1.65460E-6 * Math.Pow(t1, 2)) * s1 * Math.Sqrt(s1);
            double d = 4.83140E-4 * Math.Pow(s1, 2);
            return a + b + c + d;
        }

        public static double SoundVelocity(double temperature, double pressure, double salinity)
        {
            // ConductivityToSalinity uses pressure as given, but this method multiplies it by 0.1
            // before any pressure term.
            double p = pressure * 0.1;
            double t = temperature * 1.00024;
            double s = salinity;

            double A = A00 + A01 * t + A02 * (Math.Pow(t, 2)) + A03 * (Math.Pow(t, 3)) + A04 * Math.Pow(t, 4)
            + (A10 + A11 * t + A12 * Math.Pow(t, 2) + A13 * Math.Pow(t, 3) + A14 * Math.Pow(t, 4)) * p + (A20 + A21 * t + A22 * Math.Pow(t, 2) + A23 * Math.Pow(t, 3)) * Math.Pow(p, 2) + (A30 + A31 * t + A32 * Math.Pow(t, 2)) * Math.Pow(p, 3);
            // C is the pure-water sound speed as a polynomial in t with pressure terms up to p^3;
            // at t = 0 and p = 0 it is exactly C00 = 1402.388.
            double C = C00 + C01 * t + C02 * Math.Pow(t, 2) + C03 * Math.Pow(t, 3) + C04 * Math.Pow(t, 4) + C05 * Math.Pow(t, 5) + (C10 + C11 * t + C12 * Math.Pow(t, 2) + C13 * Math.Pow(t, 3) + C14 * Math.Pow(t, 4)) * p + (C20 + C21 * t + C22 * Math.Pow(t, 2) + C23 * Math.Pow(t, 3) + C24 * Math.Pow(t, 4)) * Math.Pow(p, 2) + (C30 + C31 * t + C32 * Math.Pow(t, 2)) * Math.Pow(p, 3);
            double B = B00 + B01 * t + (B10 + B11 * t) * p;
            double D = D00 + D10 * p;

            // Salinity enters as S, S^1.5 and S^2, so salinity 0 returns C alone.
            return C + A * s + B * s * Math.Sqrt(s) + D * s * s;
        }
    }
}
