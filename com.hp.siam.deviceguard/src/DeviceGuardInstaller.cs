/*
 * Extends the default management installer only to trace entry and exit around its commit step.
 */
using System.Management;
using System.Management.Instrumentation;
using System.Configuration.Install;
using com.hp.siam;
using System.ComponentModel;
using System.Collections;

namespace com.hp.siam.deviceguard
{
    [RunInstaller(true)]
    public class DeviceGuardInstaller : DefaultManagementInstaller
    {
        protected override void OnCommitting(IDictionary savedState)
        {
            State.logger.tracein();
            // Base commit work runs between the two trace calls.
            base.OnCommitting(savedState);
            State.logger.traceout();
        }
    }
}
