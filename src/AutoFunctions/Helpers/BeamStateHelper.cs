/*
 * Wraps beam and session calls: setting the horizontal field width with failures logged rather
 * than thrown, reading landing energy with a fallback to high voltage, and querying, locking and
 * unlocking the connection's session. LockUI and UnLockUI share one static lock object, so the two
 * don't interleave on this helper, and both log and swallow exceptions. IsUILocked can unlock the
 * session as a side effect.
 */
using System;
using AutoFunctionLibrarySem.Infrastructure;
using AutoFunctionLibrarySem.Infrastructure.Logging;
using Fei.Applications.SAL.Beams;
using Fei.Common.Quantities;

namespace AutoFunctionLibrarySem.AutoFunctions.Helpers
{
    internal static class BeamStateHelper
    {
        /// <summary>
        /// Serializes LockUI and UnLockUI across threads.
        /// </summary>
        private static readonly object UILock = new object();

        /// <summary>
        /// A failure is logged with the algorithm name, value and beam and then swallowed, so the
        /// caller continues with whatever HFW the beam still has.
        /// </summary>
        public static void SetHorizontalFieldWidthCatchErrors(string algorithmName, IBeam beam, Length newValue)
        {
            try
            {
                beam.HorizontalFieldWidth.TargetValue = newValue;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex,
                    "{0} - algorithm requested to set HFW {1} on {2}, but setting the HFW failed", algorithmName,
                    newValue, beam);
            }
        }

        /// <summary>
        /// Returns the landing energy target only when the beam supports deceleration and both it
        /// and the landing energy are available. An exception while reading is logged and falls
        /// through to the high-voltage target.
        /// </summary>
        public static double GetCurrentLandingEnergyOrHV(IBeam beam)
        {
            if (beam is IBeamDeceleration)
            {
                var beamDeceleration = (IBeamDeceleration)beam;
                if (beamDeceleration.IsAvailable)
                {
                    try
                    {
                        if (beamDeceleration.LandingEnergy.IsAvailable)
                            return (double)beamDeceleration.LandingEnergy.TargetValue;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException(ex, "Error while reading HV using the LE.");
                    }
                }
            }
            return (double)beam.HighVoltage.TargetValue;
        }

        /// <summary>
        /// Returns the state read before any unlock, so true with unlockByThisQuery set means the
        /// session was locked and has now been unlocked.
        /// </summary>
        public static bool IsUILocked(bool unlockByThisQuery)
        {
            var isLocked = SalAccess.GetConnection.IsLocked;
            if (isLocked && unlockByThisQuery)
                SalAccess.GetConnection.UnlockSession();
            return isLocked;
        }

        public static void LockUI()
        {
            lock (UILock)
            {
                try
                {
                    // The client app name is set before the session is locked.
                    SalAccess.GetConnection.SetClientAppName("AutoFunctionLibrary");
                    SalAccess.GetConnection.LockSession();
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex, "Error while trying to lock the session");
                }
            }
        }

        public static void UnLockUI()
        {
            lock (UILock)
            {
                try
                {
                    SalAccess.GetConnection.UnlockSession();
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex, "Error while trying to unlock the session");
                }
            }
        }
    }
}
