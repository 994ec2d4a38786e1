/*
 * Names the two license levels, full and trial.
 */
namespace AddLibraryToiTunes
{
    public enum LicenseType
    {
        Full = 1,
        /// <summary>
        /// Being zero, Trial is the default for any unset LicenseType.
        /// </summary>
        Trial = 0
    }
}
