using System;
using System.IO;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>The server stand-in (stubs/Server) run inside the test process, on the addresses that the game's
    /// netconfig.txt names, for the tests of the collection "server". Accounts live as long as the process,
    /// so every test signs up with an e-mail of its own.</summary>
    public sealed class ServerFixture : IDisposable
    {
        public const string Collection = "server";

        StandIn.Server.Program.Running server;

        public ServerFixture()
        {
            Up();
        }

        public bool Running => server != null;

        public void Up()
        {
            if (server == null) OffEngine(() => server = StandIn.Server.Program.Start(Arguments()));
        }

        /// <summary>Stops it (sockets cut, ports closed) until the next Up, for the "server down" paths.</summary>
        public void Down()
        {
            var running = server;
            server = null;
            if (running != null) OffEngine(running.Dispose);
        }

        // A test's thread carries the engine's SynchronizationContext, whose posts run only in frames: the server's own
        // awaits, waited for here, must not be resumed there.
        static void OffEngine(Action action)
        {
            var engine = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            try { action(); }
            finally { SynchronizationContext.SetSynchronizationContext(engine); }
        }

        public void Dispose() => Down();

        /// <summary>The netconfig.txt the game reads (its copy beside the build, as Resources.Load finds it).</summary>
        public static string NetconfigPath =>
            Path.Combine(Environment.GetEnvironmentVariable("UNITY_RESOURCES") ?? Path.Combine(AppContext.BaseDirectory, "Resources"), "netconfig.txt");

        public static string Setting(string key)
        {
            foreach (var raw in File.ReadAllLines(NetconfigPath))
            {
                var line = raw.Trim();
                int eq = line.IndexOf('=');
                if (!line.StartsWith("#") && eq > 0 && line.Substring(0, eq).Trim() == key) return line.Substring(eq + 1).Trim().Trim('"');
            }
            return "";
        }

        // The server listens where these settings point and accepts their apikey.
        static string[] Arguments() => new[] { "--netconfig", NetconfigPath };
    }

    [CollectionDefinition(ServerFixture.Collection)]
    public sealed class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
