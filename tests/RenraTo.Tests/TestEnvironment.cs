using System.Runtime.CompilerServices;

namespace RenraTo.Tests
{
    /// <summary>
    /// Points the per-user data folder (where DeviceDbService keeps its database) at a fresh
    /// temporary folder before any test touches it.
    /// </summary>
    internal static class TestEnvironment
    {
        public static readonly string DataHome =
            Path.Combine(Path.GetTempPath(), "renrato-tests-" + Guid.NewGuid().ToString("N"));

        [ModuleInitializer]
        internal static void Init()
        {
            Directory.CreateDirectory(DataHome);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        }
    }
}
