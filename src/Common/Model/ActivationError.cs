namespace elnoTo.Common
{
    /// <summary>The result of a licence activation (None: activated).</summary>
    public enum ActivationError
    {
        None = 0,
        Success = None,
        InvalidKey = 1,
        /// <summary>The licence server refused the activation.</summary>
        Refused = 2,
        /// <summary>The licence server could not be reached.</summary>
        ServerUnavailable = 3
    }
}
