namespace AutoFunctionLibrarySem.AutoFunctions.AutoSourceTilt_Maps.Utilities
{
    using AutoFunctionLibrarySem.Infrastructure.Logging;

    internal partial class SpotCharacteristicsEstimator
    {
        // Iterative method for threshold computation
        // Based on ISODATA method
        // The result is kept at or above minThreshold, so an all-black image thresholds to an
        // empty image and is reported as a wrong image.
        private unsafe byte IsoDataThreshold(byte* data, uint dataLen, byte minThreshold, byte initThreshold)
        {
            byte prevThr = initThreshold;
            byte curThr = initThreshold;
            byte prevprev;

            int i = 0;
            do
            {
                ++i;
                prevprev = prevThr;
                prevThr = curThr;
                double sum1 = 0;
                int n1 = 0;
                double sum2 = 0;
                int n2 = 0;

                for (int x = 0; x < dataLen; x++)
                {
                    if (data[x] <= prevThr)
                    {
                        n1++;
                        sum1 += data[x];
                    }
                    else
                    {
                        n2++;
                        sum2 += data[x];
                    }
                }

                double cnt = 0;
                if (n1 != 0)
                {
                    sum1 /= n1;
                    cnt += 1;
                }
                if (n2 != 0)
                {
                    sum2 /= n2;
                    cnt += 1;
                }

                curThr = (byte)((sum1 + sum2) / cnt + 0.5);
            } while (curThr != prevThr && curThr != prevprev && i < dataLen);

            if (i == dataLen)
            {
                Logger.Log(Severity.Warning, "IsoDataThreshold cycling detected! ({0} elements)", dataLen);
            }

            return prevThr < minThreshold ? minThreshold : prevThr;
        }
    }
}
