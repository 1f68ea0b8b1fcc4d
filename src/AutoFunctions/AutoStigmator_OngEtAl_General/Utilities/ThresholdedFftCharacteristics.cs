namespace AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_OngEtAl_General.Utilities
{
    public class ThresholdedFftCharacteristics
    {
        public byte Threshold { get; }
        public double Ax { get; private set; }
        public double Ay { get; private set; }
        public double R { get; private set; }
        public double Delta { get; private set; }
        public double DeltaS12 { get; private set; }
        public double DeltaS34 { get; private set; }
        public double DeltaR12 { get; private set; }
        public double DeltaR34 { get; private set; }

        internal readonly PixelCountsInOctants pixelCountsOverFocus = new PixelCountsInOctants();
        internal readonly PixelCountsInOctants pixelCountsUnderFocus = new PixelCountsInOctants();

        public ThresholdedFftCharacteristics(byte threshold)
        {
            this.Threshold = threshold;
        }

        public void Compute(bool swapAxes, bool swapXPolarity, bool swapYPolarity)
        {
            double totalCountOfOf = pixelCountsOverFocus.Sum();
            double totalCountOfUf = pixelCountsUnderFocus.Sum();

            // Put into percentages
            double R1ofPerc = (pixelCountsOverFocus.R1 + pixelCountsOverFocus.R2) / totalCountOfOf * 100d;
            double R1ufPerc = (pixelCountsUnderFocus.R1 + pixelCountsUnderFocus.R2) / totalCountOfUf * 100d;
            double R3ofPerc = (pixelCountsOverFocus.R3 + pixelCountsOverFocus.R4) / totalCountOfOf * 100d;
            double R3ufPerc = (pixelCountsUnderFocus.R3 + pixelCountsUnderFocus.R4) / totalCountOfUf * 100d;
            double S1ofPerc = (pixelCountsOverFocus.S1 + pixelCountsOverFocus.S2) / totalCountOfOf * 100d;
            double S1ufPerc = (pixelCountsUnderFocus.S1 + pixelCountsUnderFocus.S2) / totalCountOfUf * 100d;
            double S3ofPerc = (pixelCountsOverFocus.S3 + pixelCountsOverFocus.S4) / totalCountOfOf * 100d;
            double S3ufPerc = (pixelCountsUnderFocus.S3 + pixelCountsUnderFocus.S4) / totalCountOfUf * 100d;

            // Note for the future: I literally dont think that compensating for different counts makes much sense.
            // When the levels are more focused vs unfocused, it seems like just the overall brightness
            // caused a difference in the percentage (because the count is equal).
            // We simply want to check the center of mass of segment charges.
            // Also, no real difference in result - not required and not implemented.

            DeltaR12 = R1ofPerc - R1ufPerc;
            DeltaR34 = R3ofPerc - R3ufPerc;
            DeltaS12 = S1ofPerc - S1ufPerc;
            DeltaS34 = S3ofPerc - S3ufPerc;

            // Symmetric swap
            if (swapAxes)
            {
                double temp = DeltaR12;
                DeltaR12 = DeltaS12;
                DeltaS12 = temp;

                temp = DeltaR34;
                DeltaR34 = DeltaS34;
                DeltaS34 = temp;
            }

            // Asymmetric swap - only for single axis at a time
            if (swapXPolarity)
            {
                double temp = DeltaR12;
                DeltaR12 = DeltaR34;
                DeltaR34 = temp;
            }

            if (swapYPolarity)
            {
                double temp = DeltaS12;
                DeltaS12 = DeltaS34;
                DeltaS34 = temp;
            }

            // A non-zero value is reported only when the two deltas have opposite signs. Example:
            // DeltaR12 = -4 and DeltaR34 = 6 give Ax = 5, while same-signed deltas give 0.
            if (DeltaR12 * DeltaR34 < 0)
            {
                Ax = (DeltaR34 - DeltaR12) / 2;
            }
            else
            {
                Ax = 0;
            }

            if (DeltaS12 * DeltaS34 < 0)
            {
                Ay = (DeltaS12 - DeltaS34) / 2;
            }
            else
            {
                Ay = 0;
            }

            // Defocus FFT source: http://ultramicroscopy.org/pdf/4d_stem/hill-STEM%202013_paper.pdf -> all dark: in focus, lighter is out of focus.
            // And for 100% contrast, assume we arent flooded with electrons at usual WDs (~negligible) - so if it didnt work, the image is vague.
            R = (totalCountOfOf - totalCountOfUf) / (totalCountOfOf + totalCountOfUf);

            // The 10 multiplier weights the defocus term against the astigmatism terms.
            Delta = (System.Math.Abs(Ax) + System.Math.Abs(Ay) + 10d * System.Math.Abs(R)) / 3d;
        }

        public bool IsUseful()
        {
            double averagePixelCount = (pixelCountsOverFocus.Sum() + pixelCountsUnderFocus.Sum()) / 2d;
            // Requires an average of at least 200 bright pixels per image across both FFTs.
            return averagePixelCount >= 200;
        }
    }
}
