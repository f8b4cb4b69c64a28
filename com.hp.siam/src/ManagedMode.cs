using System;
using Microsoft.Win32;
using com.hp.siam.models;

namespace com.hp.siam.management
{
    /// <summary>
    /// Keeps each provider's managed mode in the registry, a DWORD named by the provider id under
    /// HKLM\SOFTWARE\com.hp.siam\ManagedMode: 1 managed, 0 not.
    /// </summary>
    public class ManagedMode
    {
        const string KEY = @"SOFTWARE\com.hp.siam\ManagedMode";

        /// <summary>
        /// The directive's ManagedMode parameter says Enable or Disable, in any letter case. Any
        /// other value, a missing one or an empty provider id changes nothing and returns false.
        /// </summary>
        public bool SetComponentManagedMode(SiamExec exec, string providerId)
        {
            var parameter = exec.Parameters == null ? null : exec.Parameters.Find(p => p.Name == "ManagedMode");
            string value = parameter == null || parameter.Value == null ? "" : parameter.Value.ToUpper();
            if (string.IsNullOrEmpty(providerId) || (value != "ENABLE" && value != "DISABLE"))
            {
                State.logger.warning("SetComponentManagedMode refused for '{0}'", providerId);
                return false;
            }

            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KEY))
            {
                key.SetValue(providerId, value == "ENABLE" ? 1 : 0, RegistryValueKind.DWord);
            }
            return true;
        }

        public bool IsManaged(string providerId)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KEY))
            {
                return key != null && !string.IsNullOrEmpty(providerId) && Convert.ToInt32(key.GetValue(providerId, 0)) == 1;
            }
        }
    }
}
