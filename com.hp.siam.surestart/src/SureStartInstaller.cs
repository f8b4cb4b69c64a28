/*
 * Lets installer tooling pick up this assembly's WMI management installer through RunInstaller,
 * adding only entry and exit tracing around the base commit step.
 */
using System.Collections.Generic;
using System.Management.Instrumentation;
using System.ComponentModel;

namespace com.hp.siam.surestart
{
    [RunInstaller(true)]
    public class SureStartInstaller : DefaultManagementInstaller
    {
        protected override void OnCommitting(System.Collections.IDictionary savedState)
        {
            State.logger.tracein();

            base.OnCommitting(savedState);

            State.logger.traceout();
        }
    }
}
