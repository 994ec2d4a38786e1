namespace elnoTo.Common
{
    /// <summary>Why a track was deleted, passed along with the delete request.</summary>
    public enum DeleteReason
    {
        None = 0
    }
}
