namespace elnoTo.Common
{
    /// <summary>A conversion keeps its preset's own quality (the default), or aims at the quality or file size in QualityValue.</summary>
    public enum QualitySettings
    {
        Preset = 0,
        Quality = 1,
        Size = 2
    }
}
