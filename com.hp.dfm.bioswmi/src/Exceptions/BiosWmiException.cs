/*
 * Defines the exception hierarchy for firmware WMI calls. BiosWmiMethodError carries the firmware
 * return code, and each subclass fixes that code to one BiosMethodReturnCodes value. A handler can
 * therefore catch BiosWmiMethodError alone and read MethodError. BiosWmiSettingNotFound sits
 * beside that branch and carries no code. No class is given for Success.
 */
using System;

namespace com.hp.dfm.bioswmi.Exceptions
{
    public class BiosWmiException : Exception
    {
        public BiosWmiException(string message) : base(message) { }
    }

    public class BiosWmiSettingNotFound : BiosWmiException
    {
        public BiosWmiSettingNotFound(string message) : base(message) { }
    }

    /// <summary>
    /// A firmware method refused the call; MethodError is its return code.
    /// </summary>
    public class BiosWmiMethodError : BiosWmiException
    {
        /// <summary>
        /// Nullable, so a BiosWmiMethodError built directly may carry no return code at all.
        /// </summary>
        public BiosMethodReturnCodes? MethodError { get; }

        public BiosWmiMethodError(string message, BiosMethodReturnCodes? methodError) : base(message)
        {
            MethodError = methodError;
        }
    }

    public class BiosWmiNotSupported : BiosWmiMethodError
    {
        /// <summary>
        /// Each subclass below differs only in the fixed code it passes up. For example, this one
        /// always reports NotSupported, value 1.
        /// </summary>
        public BiosWmiNotSupported(string message) : base(message, BiosMethodReturnCodes.NotSupported) { }
    }

    public class BiosWmiUnspecifiedError : BiosWmiMethodError
    {
        public BiosWmiUnspecifiedError(string message) : base(message, BiosMethodReturnCodes.UnspecifiedError) { }
    }

    public class BiosWmiTimeoutError : BiosWmiMethodError
    {
        public BiosWmiTimeoutError(string message) : base(message, BiosMethodReturnCodes.Timeout) { }
    }

    public class BiosWmiFailedError : BiosWmiMethodError
    {
        public BiosWmiFailedError(string message) : base(message, BiosMethodReturnCodes.Failed) { }
    }

    public class BiosWmiInvalidParameterError : BiosWmiMethodError
    {
        public BiosWmiInvalidParameterError(string message) : base(message, BiosMethodReturnCodes.InvalidParameter) { }
    }

    public class BiosWmiAccessDeniedError : BiosWmiMethodError
    {
        public BiosWmiAccessDeniedError(string message) : base(message, BiosMethodReturnCodes.AccessDenied) { }
    }
}
