using System;
using System.IO;

namespace VDCore.Tests
{
    /// <summary>
    /// Points the per-user data folders (LocalApplicationData, ApplicationData) of this test run
    /// at a temporary folder, so the data files the program writes stay out of the real profile.
    /// </summary>
    internal static class TestData
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "telmelin-tests-" + Guid.NewGuid().ToString("N"));

        static TestData()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "local"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "roaming"));
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
