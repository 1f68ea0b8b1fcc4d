/*
 * Collects (x, y) points and fits y = a*x^2 + b*x + c by least squares. Every coefficient call
 * first rebuilds the power sums over all points. It then solves the 3x3 normal equations by
 * Cramer's rule, dividing one determinant by the determinant of the sums matrix. With fewer than
 * three distinct x values that determinant is 0, so the terms come out as NaN or infinity.
 */
using System.Collections.Generic;

namespace AutoFunctionLibrarySem.Infrastructure.Utilities
{
    /// <summary>
    /// Least-squares fit of y = a*x^2 + b*x + c over all added points, solved from the normal
    /// equations by Cramer's rule.
    /// </summary>
    public class QuadraticLeastSquareRegression
    {
        /// <summary>
        /// Points are kept in insertion order; a repeated point counts once per time it is added.
        /// </summary>
        private readonly List<KeyValuePair<double, double>> points = new List<KeyValuePair<double, double>>();

        public void AddPoints(double x, double y)
        {
            points.Add(new KeyValuePair<double, double>(x, y));
        }

        public double aTerm()
        {
            Sums(out var s, out var d);
            // Cramer's rule with the first column replaced by d. For (0,0), (1,1) and (2,4), s =
            // [3,3,5,9,17] and d = [5,9,17]; both determinants are 4, so a = 1.
            return Determinant(d[2], s[3], s[2], d[1], s[2], s[1], d[0], s[1], s[0]) / Determinant(s);
        }

        public double bTerm()
        {
            Sums(out var s, out var d);
            return Determinant(s[4], d[2], s[2], s[3], d[1], s[1], s[2], d[0], s[0]) / Determinant(s);
        }

        private double cTerm()
        {
            Sums(out var s, out var d);
            return Determinant(s[4], s[3], d[2], s[3], s[2], d[1], s[2], s[1], d[0]) / Determinant(s);
        }

        /// <summary>
        /// Each term redoes Sums, so one prediction passes over the points three times.
        /// </summary>
        public double getPredictedY(double x)
        {
            return aTerm() * x * x + bTerm() * x + cTerm();
        }

        /// <summary>
        /// s[k] = sum of x^k (k = 0..4), d[k] = sum of x^k * y (k = 0..2).
        /// </summary>
        private void Sums(out double[] s, out double[] d)
        {
            s = new double[5];
            d = new double[3];
            foreach (var p in points)
            {
                // xk runs through 1, x, x^2, x^3 and x^4; only the first three powers are also
                // weighted by y into d.
                double xk = 1;
                for (int k = 0; k < 5; k++)
                {
                    s[k] += xk;
                    if (k < 3) d[k] += xk * p.Value;
                    xk *= p.Key;
                }
            }
        }

        private static double Determinant(double[] s)
        {
            // The normal matrix is [[s4,s3,s2],[s3,s2,s1],[s2,s1,s0]].
            return Determinant(s[4], s[3], s[2], s[3], s[2], s[1], s[2], s[1], s[0]);
        }

        private static double Determinant(double m11, double m12, double m13, double m21, double m22, double m23, double m31, double m32, double m33)
        {
            // Cofactor expansion along the first row.
            return m11 * (m22 * m33 - m23 * m32) - m12 * (m21 * m33 - m23 * m31) + m13 * (m21 * m32 - m22 * m31);
        }
    }
}
