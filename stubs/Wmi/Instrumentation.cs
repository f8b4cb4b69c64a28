// Stand-in for WMI and the firmware: the .NET Framework ships these in System.Core/System.Management and Mono's runtime lacks them, so they stand in here.
using System;
using System.Configuration.Install;

namespace System.Management.Instrumentation
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public sealed class ManagementEntityAttribute : Attribute
    {
        public string Name { get; set; }
        public bool Singleton { get; set; }
    }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed class ManagementQualifierAttribute : Attribute
    {
        public ManagementQualifierAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
        public object Value { get; set; }
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class ManagementBindAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class ManagementProbeAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class ManagementConfigurationAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class ManagementTaskAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class ManagementEnumeratorAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class ManagementKeyAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class ManagementNameAttribute : Attribute
    {
        public ManagementNameAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class InstanceNotFoundException : Exception
    {
    }

    /// <summary>
    /// Stands in for WMI's schema registration, which has nothing to register here.
    /// </summary>
    public class DefaultManagementInstaller : Installer
    {
    }
}
