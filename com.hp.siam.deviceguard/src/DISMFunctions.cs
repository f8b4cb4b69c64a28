/*
 * Wraps the native DISM API to turn Windows optional features on or off and to read whether a
 * feature is installed. One shared instance is created on the first GetInstance call. Its
 * constructor calls DismInitialize at most once per process, tracked by a process ID stored on
 * DeviceGuardFunctions, then opens a session kept in a static field. Both feature methods pass
 * that session to the native calls, and enabling or disabling also passes a shared event handle.
 * Dispose closes the session, so feature calls belong between the first GetInstance and Dispose.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;

namespace com.hp.siam.deviceguard
{
    public class DISMFunctions : IDisposable
    {
        /// <summary>
        /// Static, so the session and event are shared by the one cached instance; Dispose closes
        /// the session but leaves these fields set.
        /// </summary>
        private static DeviceGuardFunctions.DismSession session;
        private static EventWaitHandle eventHandle;
        private static DISMFunctions instance = null;
        private bool disposedValue = false;

        /// <summary>
        /// Builds the instance on first call and returns the cached one afterwards; if the
        /// constructor throws, instance stays null and the next call tries again.
        /// </summary>
        public static DISMFunctions GetInstance()
        {
            if (instance == null)
            {
                instance = new DISMFunctions();
            }
            return instance;
        }
        private DISMFunctions()
        {
            // Manual-reset and created unsignaled; this class never sets it, but passes it to
            // every enable and disable call.
            eventHandle = new EventWaitHandle(false, EventResetMode.ManualReset);

            try
            {
#region INITIALIZE_DISM_CONTEXT
                int iRetval;
                // DismInitialize runs only when the stored process ID differs from the current
                // one. The ID is stored before the call, so a later construction in the same
                // process skips initialization even if this attempt failed.
                if (DeviceGuardFunctions.iProcessID != System.Diagnostics.Process.GetCurrentProcess().Id)
                {
                    DeviceGuardFunctions.iProcessID = System.Diagnostics.Process.GetCurrentProcess().Id;

                    State.logger.verbose("DISMFunctions(), calling DismInitialize() first time, iProceddID : {0}", DeviceGuardFunctions.iProcessID);
                    iRetval = DeviceGuardFunctions.DismNativeMethods.DismInitialize(1, null, null);
                    if (iRetval != 0)
                    {
                        State.logger.error("DISMFunctions(), error in DismInitialize(), iRetVal = '{0}'", iRetval);
                        throw new Exception();
                    }
                    State.logger.verbose("DISMFunctions(), success in DismInitialize(), iRetVal = '{0}'", iRetval);
                }
                else if(DeviceGuardFunctions.iProcessID == System.Diagnostics.Process.GetCurrentProcess().Id)
                {
                    State.logger.verbose("DISMFunctions(), DismInitialize() already called for iProceddID : {0}", DeviceGuardFunctions.iProcessID);
                }

                // On success the session handle is written to the static session field that every
                // feature method uses.
                iRetval = DeviceGuardFunctions.DismNativeMethods.DismOpenSession("DISM_{53BFAE52-B167-4E2F-A258-0A37B57FF845}", null, null, out session);
                if (iRetval != 0)
                {
                    State.logger.error("DISMFunctions(), error in DismOpenSession(), iRetVal = '{0}'", iRetval);
                    throw new Exception();
                }
                State.logger.verbose("DISMFunctions(), success in DismOpenSession(), iRetVal = '{0}'", iRetval);
#endregion
            }
            catch (Exception ex)
            {
                // Failures are logged and rethrown, so GetInstance propagates them and caches no
                // instance.
                State.logger.error(ex.Message);
                throw;
            }
        }

        public bool SetWindowsFeature(string featureName, bool value)
        {
            uint retVal = 0;
            // An empty source path list; its length, 0, is passed as the path count.
            string[] pluginPaths = { };

            if (true == value)
            {
                // A null identifier with package identifier 0 selects the feature by name alone.
                // The true argument after the path count is EnableAll, which also enables the
                // feature's parent features. No progress callback is passed.
                retVal = DeviceGuardFunctions.DismNativeMethods.DismEnableFeature(
                    session,
                    featureName,
                    null,
                    0,
                    false,
                    pluginPaths,
                    (uint)pluginPaths.Length,
                    true,
                    eventHandle.SafeWaitHandle,
                    null,
                    IntPtr.Zero);
            }
            else
            {
                retVal = (uint)DeviceGuardFunctions.DismNativeMethods.DismDisableFeature(
                    session,
                    featureName,
                    null,
                    false,
                    eventHandle.SafeWaitHandle,
                    null,
                    IntPtr.Zero);
            }

            // Plain success (0) and the reboot-required code both count as success, so a true
            // result can still require a restart before the change applies.
            switch (retVal)
            {
                case 0:
                case (uint)DeviceGuardFunctions.DismErrors.DISM_ERROR_SUCCESS_REBOOT_REQUIRED:
                    State.logger.verbose(String.Format("DismDisableFeature {0}, success", featureName));
                    return true;
            }

            // Any other code is only logged and reported as false; no exception is raised.
            State.logger.verbose(String.Format("DismDisableFeature {0}, fail (error code = {1})", featureName, retVal));
            return false;
        }

        /// <summary>
        /// Returns true only when DISM returned feature info. featureValue is true only for the
        /// Installed state, so every other state, including pending ones, reads as false.
        /// </summary>
        public bool GetWindowsFeature(string featureName, out bool featureValue)
        {
            featureValue = false;
            IntPtr pDismFeatureInfo = new IntPtr();
            try
            {
                int iRetVal = DeviceGuardFunctions.DismNativeMethods.DismGetFeatureInfo(session, featureName, "", DeviceGuardFunctions.DismPackageIdentifier.None, out pDismFeatureInfo);
                // Success is judged by the returned pointer alone; iRetVal is not checked.
                if (pDismFeatureInfo != IntPtr.Zero)
                {
                    DeviceGuardFunctions.DismNativeMethods.DismFeatureInfo info =
                        (DeviceGuardFunctions.DismNativeMethods.DismFeatureInfo)Marshal.PtrToStructure(pDismFeatureInfo, typeof(DeviceGuardFunctions.DismNativeMethods.DismFeatureInfo));
                    // The structure has already been copied by PtrToStructure, so freeing the
                    // native buffer here leaves info usable, while the pointer must not be read
                    // again.
                    DeviceGuardFunctions.DismNativeMethods.DismDelete(pDismFeatureInfo);

                    if (info.FeatureState == DeviceGuardFunctions.DismNativeMethods.DismPackageFeatureState.Installed)
                    {
                        featureValue = true;
                    }
                    else
                    {
                        featureValue = false;
                    }
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                // Any exception, including one from marshaling, yields false with featureValue
                // false.
                featureValue = false;
                return false;
            }
            return true;
        }
        /// <summary>
        /// The session is closed only when disposing is true; disposedValue keeps a second Dispose
        /// on this instance from closing it again.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    DeviceGuardFunctions.DismNativeMethods.DismCloseSession(session.DangerousGetHandle());
                }
                disposedValue = true;
            }
        }
        public void Dispose()
        {
            Dispose(true);
        }
    }
}
