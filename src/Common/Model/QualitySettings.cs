namespace elnoTo.Common
{
    /// <summary>Whether a conversion aims at a file size or at a quality (QualityValue holds the number).</summary>
    public enum QualitySettings
    {
        Quality = 0,
        Size = 1
    }
}
