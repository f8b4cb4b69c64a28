using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using com.hp.siam.management;

namespace com.hp.siam
{
    /// <summary>
    /// Process-wide state shared by the providers: the logger, the managed mode and the provider
    /// registered by the first bind.
    /// </summary>
    public static class State
    {
        public static readonly Logger logger = new Logger();
        public static readonly ManagedMode managedMode = new ManagedMode();

        public static bool IsRegistered { get; private set; }
        public static string RegisteredProviderCorrelationIdentifier { get; private set; } = string.Empty;

        public static void Register(string identifier, string name, string version, string publisher, string correlationId, Guid implementation)
        {
            logger.information("Registering provider {0} ({1}) version {2} from {3}, correlation id {4}, implementation {5}",
                name, identifier, version, publisher, correlationId, implementation);
            RegisteredProviderCorrelationIdentifier = correlationId;
            IsRegistered = true;
        }

        /// <summary>
        /// Instrumentation changes are allowed only while the registered provider is managed.
        /// </summary>
        public static bool IsI1Allowed
        {
            get { return IsRegistered && managedMode.IsManaged(RegisteredProviderCorrelationIdentifier); }
        }
    }

    /// <summary>
    /// Writes through System.Diagnostics.Trace. The text is formatted only when arguments are
    /// given, so callers may pass text holding braces as the format.
    /// </summary>
    public class Logger
    {
        static string Format(string format, object[] args)
        {
            return args == null || args.Length == 0 ? format : string.Format(format, args);
        }

        static void Write(string level, string text)
        {
            Trace.WriteLine(string.Format("{0:o} [{1}] {2}", DateTime.Now, level, text));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void tracein(string format = "", params object[] args)
        {
            Write("TRACEIN", new StackFrame(1).GetMethod().Name + " " + Format(format, args));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void traceout(string format = "", params object[] args)
        {
            Write("TRACEOUT", new StackFrame(1).GetMethod().Name + " " + Format(format, args));
        }

        public void verbose(string format, params object[] args) { Write("VERBOSE", Format(format, args)); }
        public void information(string format, params object[] args) { Write("INFORMATION", Format(format, args)); }
        public void warning(string format, params object[] args) { Write("WARNING", Format(format, args)); }
        public void error(string format, params object[] args) { Write("ERROR", Format(format, args)); }
    }
}
