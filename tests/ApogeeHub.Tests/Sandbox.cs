using System;
using System.IO;

namespace ApogeeHub.Tests
{
    // Station's paths come from LocalApplicationData (XDG_DATA_HOME under Mono): every test class derives from this,
    // so a temporary folder stands in for it before Station is first touched.
    public abstract class Sandboxed
    {
        protected static readonly string Home = Path.Combine(Path.GetTempPath(), "apogee-hub-tests-" + Guid.NewGuid().ToString("N"));
        protected static readonly string Repo = FindRepo(AppDomain.CurrentDomain.BaseDirectory);

        static Sandboxed()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);
        }

        private static string FindRepo(string folder)
        {
            return Directory.Exists(Path.Combine(folder, "stubs")) ? folder : FindRepo(Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar)));
        }
    }
}
