using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using ApogeeHub.Stubs;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: Xunit.TestFramework("ApogeeHub.Tests.Sandbox", "ApogeeHub.Tests")]

namespace ApogeeHub.Tests
{
    // Runs before any test class is built (Mono may initialize Station as soon as a method that reads it is compiled):
    // a temporary folder stands in for LocalApplicationData (XDG_DATA_HOME under Mono), and both server settings
    // point at the stand-in on a free loopback port.
    public sealed class Sandbox : XunitTestFramework
    {
        public const string Reader = "reader-token";
        /// <summary>
        /// A unique folder per run, so caches from earlier runs are never seen.
        /// </summary>
        public static readonly string Home = Path.Combine(Path.GetTempPath(), "apogee-hub-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string Served = Path.Combine(Home, "served");
        public static readonly string Repo = FindRepo(AppDomain.CurrentDomain.BaseDirectory);
        private static readonly ReleaseServer server;

        static Sandbox()
        {
            // Must be set before Station's static initializer reads the data folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);
            Directory.CreateDirectory(Served);
            // Port 0 lets the system choose a free port. The listener is stopped again so the
            // server can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = new ReleaseServer(Served, port, Reader);
            Environment.SetEnvironmentVariable("APOGEE_NINE_ORIGIN", server.Address);
            Environment.SetEnvironmentVariable("APOGEE_NINE_CATALOG", server.Address + "/release.json");
        }

        public Sandbox(IMessageSink sink) : base(sink) { }

        private static string FindRepo(string folder)
        {
            // Walks upward to the first folder containing stubs. Reaching the root makes
            // Path.Combine throw on null.
            return Directory.Exists(Path.Combine(folder, "stubs")) ? folder : FindRepo(Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar)));
        }
    }
}
