namespace com.hp.siam
{
    /// <summary>
    /// The result of one item of a SIAM document. The parts spell success both OK and Success.
    /// </summary>
    public enum ItemDispositionCode
    {
        OK = 0,
        Success = 0,
        OperationFailed = 1,
        UNRECOGNIZED_ITEM = 2,
        NotExist = 3,
        NotSupported = 4,
        NotPreset = 5,
        SystemCallFailure = 6,
        TimedOutWaiting = 7,
        PermissionDenied = 8,
        DependencyError = 9
    }
}
