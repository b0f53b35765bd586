/*
 * Designs a digital low-pass IIR filter of the given order. Analogue poles are placed evenly on
 * the unit circle, scaled to a pre-warped cutoff and mapped to the z-plane with the bilinear
 * transform. The roots are then multiplied out into numerator and denominator coefficients. The
 * constructor runs these steps in a fixed order, and each step reads fields the previous one
 * filled; getGain returns the real part of the response at DC.
 */
using System;
using System.Windows;
using System.Numerics;
namespace VIPSsurvey
{
    class MakeFilter
    {
        /// <summary>
        /// Order must not exceed this, because every pole and coefficient array is sized from it.
        /// </summary>
        private const int MAXORDER = 10;
        private const int MAXPOLES = (MAXORDER * 2);

        int order;
        int numpoles;

        Complex[] spoles = new Complex[MAXPOLES];
        Complex[] zpoles = new Complex[MAXPOLES];
        Complex[] zzeros = new Complex[MAXPOLES];

        double[] xcoeffs = new double[MAXPOLES + 1];
        double[] ycoeffs = new double[MAXPOLES + 1];

        Complex cmone = new Complex(-1.0, 0.0);
        Complex czero = new Complex(0.0, 0.0);
        Complex cone = new Complex(1.0, 0.0);
        Complex ctwo = new Complex(2.0, 0.0);
        Complex chalf = new Complex(0.5, 0.0);

        double raw_alpha1;
        double raw_alpha2;
        double warped_alpha1;
        double warped_alpha2;
        double chebrip;
        uint polemask;
        bool optsok;
        Complex dc_gain;
        Complex fc_gain;
        Complex hf_gain;
        uint opts;

        /// <summary>
        /// Only the ratio of freq to sampleFreq matters, so 10 over 100 gives raw_alpha1 0.1. Both
        /// band edges are set equal, which gives a single cutoff.
        /// </summary>
        public MakeFilter(int ord, float freq, float sampleFreq)
        {
            order = ord;
            raw_alpha1 = freq / sampleFreq;
            polemask = 0xffffffff; // Use all
            raw_alpha2 = raw_alpha1;
            compute_s();
            normalize();
            compute_z();
            expandpoly();
        }

        public double getGain()
        {
            return dc_gain.Real;
        }
        public double[] getXCoeff()
        {
            return xcoeffs;
        }
        public double[] getYCoeff()
        {
            return ycoeffs;
        }
        /* compute S-plane poles */

        private void compute_s()
        {
            numpoles = 0;

            for (int i = 0; i < 2 * order; i++)
            {
                // Odd orders put poles at multiples of pi/order and even orders shift them by half
                // a step. Only left-half-plane poles are kept, so order 2 keeps angles 3pi/4 and
                // 5pi/4 and order 1 keeps just -1.
                Complex q = new Complex(0, (((order & 1) == 1) ? i * Math.PI / order : (i + 0.5) * Math.PI / order));
                choosepole(Complex.Exp(q));
            }
        }

        private void choosepole(Complex z)
        {

            if (z.Real < 0.0)
            {
                // Each left-half pole consumes one bit of polemask, and with all bits set every
                // such pole is used.
                if ((polemask & 1) == 1) spoles[numpoles++] = z;
                polemask >>= 1;
            }
        }
        private void normalize()
        {
            // Pre-warps the cutoff for the bilinear transform: alpha 0.1 becomes tan(0.1pi)/pi,
            // about 0.1034, and the poles are scaled by 2pi times that, about 0.650.
            warped_alpha1 = Math.Tan(Math.PI * raw_alpha1) / Math.PI;
            warped_alpha2 = Math.Tan(Math.PI * raw_alpha2) / Math.PI;


            Complex w1 = new Complex(2.0 * Math.PI * warped_alpha1, 0.0);
            Complex w2 = new Complex(2.0 * Math.PI * warped_alpha2, 0.0);

            for (int i = 0; i < numpoles; i++)
                spoles[i] = Complex.Multiply(spoles[i], w1);
        }

        /* compute Z-plane poles from S-plane poles mapping function */

        private void compute_z()
        {
            for (int i = 0; i < numpoles; i++)
            {
                Complex bot = Complex.Add(ctwo, spoles[i]);
                Complex top = Complex.Subtract(ctwo, spoles[i]);
                // Applies the mapping z = (2 + s) / (2 - s), and every zero is placed at z = -1.
                zpoles[i] = Complex.Divide(bot, top);
                zzeros[i] = cmone;
            }
        }
        /* given N ,
           compute A(z) = (1+z)^N,
           return the coefficients of the expansion  */

        private void expandpoly()
        {
            Complex[] topcoeffs = new Complex[MAXPOLES + 1];
            Complex[] botcoeffs = new Complex[MAXPOLES + 1];

            expand(ref zzeros, ref topcoeffs);
            expand(ref zpoles, ref botcoeffs);

            // The gains are the response at z = 1 (DC), at the cutoff point on the unit circle and
            // at z = -1.
            dc_gain = evaluate(topcoeffs, botcoeffs, numpoles, cone);

            Complex ca = new Complex(0.0, Math.PI * (raw_alpha1 + raw_alpha2));
            Complex fct = Complex.Exp(ca);
            fc_gain = evaluate(topcoeffs, botcoeffs, numpoles, fct);
            hf_gain = evaluate(topcoeffs, botcoeffs, numpoles, cmone);

            for (int i = 0; i <= numpoles; i++)
            {
                // Both sets are divided by the leading denominator coefficient, which is 1 after
                // expand. The denominator is also negated, so ycoeffs[numpoles] comes out as -1.
                xcoeffs[i] = topcoeffs[i].Real / botcoeffs[numpoles].Real;
                ycoeffs[i] = -(botcoeffs[i].Real / botcoeffs[numpoles].Real);
            }
        }


        /* expand a complex polynomial who's roots are pz[] 
                  into a conventional polynomial, returning coeffs[]. */

        private void expand(ref Complex[] pz, ref Complex[] coeffs)
        {
            int i;

            // Starts from the polynomial 1 and multiplies in one (z - root) factor per pole;
            // coeffs[i] holds the z^i term.
            coeffs[0] = cone;
            for (i = 0; i < numpoles; ++i)
                coeffs[i + 1] = czero;

            for (i = 0; i < numpoles; ++i)
                multin(pz[i], coeffs);

            for (i = 0; i <= numpoles; ++i)
            {
                if (Math.Abs(coeffs[i].Imaginary) > 0.0000000001)
                {
                }
            }

        }
        /* multiply factor (z-w) into coeffs */

        private void multin(Complex w, Complex[] coeffs)
        {

            Complex neww = Complex.Negate(w);

            // Runs from the top index down so that coeffs[i - 1] still holds its old value when it
            // is read.
            for (int i = numpoles; i >= 1; --i)
            {
                coeffs[i] = Complex.Add(Complex.Multiply(neww, coeffs[i]), coeffs[i - 1]);
            }
            coeffs[0] = Complex.Multiply(neww, coeffs[0]);
        }

        /* evaluate response, substituting for z */
        Complex evaluate(Complex[] topco, Complex[] botco, int np, Complex z)
        {
            return (Complex.Divide(eval(topco, np, z), eval(botco, np, z)));
        }
        Complex eval(Complex[] coeffs, int np, Complex z)
        {
            Complex sum = czero;

            // Uses Horner's rule, starting from the highest power.
            for (int i = np; i >= 0; --i)
                sum = Complex.Add(Complex.Multiply(sum, z), coeffs[i]);

            return sum;
        }
    }
}
