/*
 * Holds one snapshot of an ILut's digital gain, gamma and offset. StoreState copies them in and
 * RestoreState writes them back, so StoreState must come first, or the fields' default 0.0 values
 * are written. ResetToDefault sets gain 1, offset 0 and gamma 1 without touching the snapshot.
 */
using Fei.Applications.SAL.Imaging;

namespace AutoFunctionLibrarySem.AutoFunctions.Helpers
{
    internal class LutStorage
    {
        private class Lut
        {
            public double DigitalGain { get; set; }
            public double DigitalGamma { get; set; }
            public double DigitalOffset { get; set; }
        }
			
        private readonly Lut lut = new Lut();

		public void StoreState(ILut lut)
		{
            this.lut.DigitalGain = lut.DigitalGain;
            this.lut.DigitalGamma = lut.DigitalGamma;
            this.lut.DigitalOffset = lut.DigitalOffset;
		}

	    public void RestoreState(ILut lut)
		{
		    lut.DigitalGain = this.lut.DigitalGain;
		    lut.DigitalGamma = this.lut.DigitalGamma;
		    lut.DigitalOffset = this.lut.DigitalOffset;
		}

	    public static void ResetToDefault(ILut lut)
	    {
	        lut.DigitalGain = 1.0;
	        lut.DigitalOffset = 0.0;
	        lut.DigitalGamma = 1.0;
	    }
	}
}
