using System;
using System.IO;
using elnoTo.Common;
using Xunit;

namespace elnoTo.Tests
{
    /// <summary>Points the program's data folder at a new temporary folder; tests that use it run one at a time.</summary>
    [CollectionDefinition("DataFolder", DisableParallelization = true)]
    public class DataFolder
    {
        public static string UseNew()
        {
            string folder = Path.Combine(Path.GetTempPath(), "elnoTo.Tests." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            ConfigurationStatic.UserSpecificDirectory = folder;
            return folder;
        }
    }
}
