namespace com.hp.dfm.bioswmi
{
    /// <summary>
    /// Return codes of the firmware interface's methods.
    /// </summary>
    public enum BiosMethodReturnCodes
    {
        Success = 0,
        NotSupported = 1,
        UnspecifiedError = 2,
        Timeout = 3,
        Failed = 4,
        InvalidParameter = 5,
        AccessDenied = 6
    }
}
