/*
 * Easing curves that map a progress value t, normally from 0 to 1, onto an eased value, with one
 * nested static class per curve family. Most families define In and derive Out as its mirror 1 -
 * In(1 - t), and InOut by running In on each half of the range at half height. Bounce and Elastic
 * go the other way and build In from Out. Elastic also takes a period p and a phase divisor s, and
 * offers overloads that bind these into a Func.
 */
using System;

namespace EVVONEX.Core.Math.Easing {
    public static class Ease {
        public static double Linear(double t)
        {
            return t;
        }

        /// <summary>
        /// Sine and Elastic read this value, so TAU / 4 is a quarter turn and TAU / p is one
        /// oscillation per p units of t.
        /// </summary>
        public static double TAU = System.Math.PI * 2;

        public static class Quadratic
        {
            public static double In(double t)
            {
                return t * t;
            }
            public static double Out(double t)
            {
                return 1 - In(1 - t);
            }
            public static double InOut(double t)
            {
                // Both halves meet at 0.5 at t = 0.5. For example, t = 0.25 gives In(0.5) / 2 =
                // 0.125, and t = 0.75 gives 1 - In(0.5) / 2 = 0.875.
                return t < .5 ? In(t * 2) / 2 : 1 - In((1 - t) * 2) / 2;
            }
        }

        public static class Cubic
        {
            public static double In(double t)
            {
                return t * t * t;
            }
            public static double Out(double t)
            {
                return 1 - In(1 - t);
            }
            public static double InOut(double t)
            {
                return t < .5 ? In(t * 2) / 2 : 1 - In((1 - t) * 2) / 2;
            }
        }

        public static class Quartic
        {
            public static double In(double t)
            {
                return t * t * t * t;
            }
            public static double Out(double t)
            {
                return 1 - In(1 - t);
            }
            public static double InOut(double t)
            {
                return t < .5 ? In(t * 2) / 2 : 1 - In((1 - t) * 2) / 2;
            }
        }
        public static class Quintic
        {
            public static double In(double t)
            {
                return t * t * t * t * t;
            }
            public static double Out(double t)
            {
                return 1 - In(1 - t);
            }
            public static double InOut(double t)
            {
                return t < .5 ? In(t * 2) / 2 : 1 - In((1 - t) * 2) / 2;
            }
        }
        public static class Exponential
        {
            public static double In(double t)
            {
                // Zero is special-cased because 2^(10 * (0 - 1)) is 2^-10, about 0.001, not 0. At
                // t = 1 the formula gives 2^0 = 1, and Out(1) = 1 - In(0) is exactly 1.
                return t == 0.0 ? t : System.Math.Pow(2, 10 * (t - 1));
            }
            public static double Out(double t)
            {
                return 1 - In(1 - t);
            }
            public static double InOut(double t)
            {
                return t < .5 ? In(t * 2) / 2 : 1 - In((1 - t) * 2) / 2;
            }
            /// <summary>
            /// Applies Out on each half, so the curve is fast, then slow at the middle, then fast
            /// again; t = 0.25 gives Out(0.5) / 2.
            /// </summary>
            public static double OutIn(double t)
            {
                return t < .5 ? Out(t * 2) / 2 : 1 - Out((1 - t) * 2) / 2;
            }
        }
        public static class Circle
        {
            public static double In(double t)
            {
                // Equals 1 - sqrt(1 - t²), which runs from 0 to 1 over 0..1; for |t| > 1 Math.Sqrt
                // gets a negative argument and the result is NaN.
                return -1 * (System.Math.Sqrt(1 - t * t) - 1);
            }
            public static double Out(double t)
            {
                return 1 - In(1 - t);
            }
            public static double InOut(double t)
            {
                return t < .5 ? In(t * 2) / 2 : 1 - In((1 - t) * 2) / 2;
            }
        }
        public static class Sine
        {
            public static double In(double t)
            {
                // Equals 1 - cos(t·π/2): t = 0 gives 0, and t = 1 gives 1 up to floating-point
                // rounding.
                return 1 - System.Math.Cos(t * TAU / 4);
            }
            public static double Out(double t)
            {
                return 1 - In(1 - t);
            }
            public static double InOut(double t)
            {
                return t < .5 ? In(t * 2) / 2 : 1 - In((1 - t) * 2) / 2;
            }
        }
        public static class Elastic
        {
            public static double In(double t, double p, double s)
            {
                return 1 - Out(1 - t, p, s);
            }
            public static double Out(double t, double p, double s)
            {
                // t == 1 returns exactly 1; otherwise a sine of period p, shifted by p / s, decays
                // by 2^(-10t) around 1. At t = 0 the sine term is sin(-TAU / s); with the default
                // s = 4 that is -1, so Out(0) = 0, while other s values do not start at 0.
                return t == 1.0 ? t : System.Math.Pow(2, -10 * t) * System.Math.Sin((t - p / s) * TAU / p) + 1;
            }
            public static double InOut(double t, double p, double s)
            {
                return t < .5 ? In(t * 2, p, s) / 2 : 1 - In((1 - t) * 2, p, s) / 2;
            }

            /// <summary>
            /// A call with a single argument such as Elastic.In(0.5) resolves to this overload and
            /// returns a Func with p = 0.5, not an eased value. Only three arguments select the
            /// double-returning version.
            /// </summary>
            public static Func<double, double> In(double p = 0.3, double s = 4)
            {
                return (t) => In(t, p, s);
            }
            public static Func<double, double> Out(double p = 0.3, double s = 4)
            {
                return (t) => Out(t, p, s);
            }
            public static Func<double, double> InOut(double p = 0.3, double s = 4)
            {
                return (t) => InOut(t, p, s);
            }
        }
        public static class Bounce
        {
            public static double In(double t)
            {
                return 1 - Out(1 - t);
            }
            public static double Out(double t)
            {
                // Four parabolic arcs with the same coefficient 121/16 = 7.5625 and breakpoints at
                // 4/11, 8/11 and 10/11. Each arc is 1 at its edges and bottoms out at 0.75, 0.9375
                // and 0.984375. For example, t = 1 gives 7.5625·(1/22)² + 0.984375 = 1.
                if (t < 4 / 11.0)
                {
                    return (121 * t * t) / 16.0;
                }
                if (t < 8 / 11.0)
                {
                    t -= 6 / 11.0;
                    return 7.5625 * t * t + 0.75;
                }
                if (t < 10 / 11.0)
                {
                    t -= 9 / 11.0;
                    return 7.5625 * t * t + 0.9375;
                }
                t -= 21 / 22.0;
                return 7.5625 * t * t + 0.984375;
            }
            public static double InOut(double t)
            {
                return t < .5 ? In(t * 2) / 2 : 1 - In((1 - t) * 2) / 2;
            }
        }
        public static class Back
        {
            public static double In(double t)
            {
                // Equals t²(2.70158t - 1.70158), which dips below zero before rising; t = 0.5
                // gives about -0.088, and t = 1 gives exactly 1.
                return t * t * ((2.70158) * t - 1.70158);
            }
            public static double Out(double t)
            {
                return 1 - In(1 - t);
            }
            public static double InOut(double t)
            {
                return t < .5 ? In(t * 2) / 2 : 1 - In((1 - t) * 2) / 2;
            }
        }
    }
}
