namespace elnoTo.Common
{
    /// <summary>The result of tagging a file (None: no error).</summary>
    public enum TaggingError
    {
        None = 0,
        Success = None,
        Nerror = None,
        NotFound = 1,
        FileNotFound = 2,
        FileMissing = 3,
        FatalError = 4,
        TaggingFailed = 5,
        NoEqualAccess = 6,
        ResolutieChange = 7,
        ErrorCheckingATL = 8,
        PropertiesExceptionOccured = 9,
        UnknownError = 10
    }
}
