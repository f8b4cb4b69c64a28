namespace com.hp.siam
{
    /// <summary>
    /// The result of one item of a SIAM document. The parts spell success both OK and Success.
    /// The failures carry the value of the firmware or internal code that BiosPublicWmi maps to
    /// them, so a disposition cast back to int maps to itself and names its own SubcodeInfo.
    /// </summary>
    public enum ItemDispositionCode
    {
        OK = 0,
        Success = 0,
        OperationFailed = 1,
        UNRECOGNIZED_ITEM = 2,
        TimedOutWaiting = 3,
        SystemCallFailure = 4,
        PermissionDenied = 6,
        NotExist = -1,
        DependencyError = -2,
        NotSupported = -3,
        NotPreset = -6
    }
}
