using System.Threading;
using AutoFunctionLibrarySem.Infrastructure;
using Fei.Applications.SAL;
using Fei.Common.Metadata;
using Logger = AutoFunctionLibrarySem.Infrastructure.Logging.Logger;

namespace AutoFunctionLibrarySem.AutoFunctions.Helpers
{
    /// <summary>
    /// The retry helpers unlock a locked session to reach the detector and always lock it again
    /// afterwards.
    /// </summary>
    internal static class DetectorHelper
    {
        /// <summary>
        /// Platform and SAL have a problem that causes asynchronous notifications of the async
        /// end getting processed before they should. The UI uses notification locking to prevent
        /// performing things while the acquisition is still in progress, but our detector listener
        /// doesn't do it and reports OFF to the SAL.DetectorManager query preceeded by a failed UI
        /// lock query. We don't know the fix, so we hack the problem here.
        /// </summary>
        public static Detector GetDetectorHACKProblemWithPlatformAndSAL(BeamType beamType, int quadIndex)
        {
            Detector detector = null;
            try
            {
               // The first failure is retried only when the session was locked; otherwise the
               // original exception is rethrown.
               detector = SalAccess.Get.Imaging.DetectorManager.GetAttachedDetector(beamType, quadIndex);
            }
            catch (System.Exception)
            {
                if (BeamStateHelper.IsUILocked(true))
                {
                    try
                    {
                        // try several times - we are not sure when the detector will be unlocked again
                        try { detector = SalAccess.Get.Imaging.DetectorManager.GetAttachedDetector(beamType, quadIndex); }
                        catch (System.Exception)
                        {
                            Thread.Sleep(200);
                            try { detector = SalAccess.Get.Imaging.DetectorManager.GetAttachedDetector(beamType, quadIndex); }
                            catch (System.Exception)
                            {
                                Thread.Sleep(500);
                                detector = SalAccess.Get.Imaging.DetectorManager.GetAttachedDetector(beamType, quadIndex);
                            }
                        }
                    }
                    finally
                    {
                        // The session is locked again whether or not the retries succeeded.
                        BeamStateHelper.LockUI();
                    }
                }
                else
                {
                    throw;
                }
            }
            return detector;
        }

        /// <summary>
        /// Platform and SAL have a problem that causes asynchronous notifications of the async
        /// end getting processed before they should. The UI uses notification locking to prevent
        /// performing things while the acquisition is still in progress, but our detector listener
        /// doesn't do it and reports OFF to the SAL.DetectorManager query preceeded by a failed UI
        /// lock query. We don't know the fix, so we hack the problem here.
        /// </summary>
        public static void SetDetectorHACKProblemWithPlatformAndSAL(BeamType beam, Detector detector, int quadIndex)
        {
            try
            {
                // Same retry pattern as the getter: unlock, retry three times with growing pauses,
                // then lock again.
                SalAccess.Get.Imaging.DetectorManager.SetDetector(beam, detector, quadIndex);
            }
            catch (System.Exception)
            {
                if (BeamStateHelper.IsUILocked(true))
                {
                    try
                    {
                        try { SalAccess.Get.Imaging.DetectorManager.SetDetector(beam, detector, quadIndex); }
                        catch (System.Exception)
                        {
                            Thread.Sleep(200);
                            try { SalAccess.Get.Imaging.DetectorManager.SetDetector(beam, detector, quadIndex); }
                            catch (System.Exception)
                            {
                                Thread.Sleep(500);
                                SalAccess.Get.Imaging.DetectorManager.SetDetector(beam, detector, quadIndex);
                            }
                        }
                    }
                    finally
                    {
                        BeamStateHelper.LockUI();
                    }
                }
                else
                {
                    throw;
                }
            }
        }
    }
}
