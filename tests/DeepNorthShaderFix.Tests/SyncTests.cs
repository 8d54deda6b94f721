/*
 * Runs a dedicated server in a second dotnet process and connects Sessions to it as clients to
 * check config sync. Locked values reach clients without touching their files, and server edits
 * propagate. Clients revert when the server stops, an unlocked server leaves clients alone, and
 * versions that do not fit are refused on either side.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using caldebex.DeepNorthShaderFix;
using ExpandWorldSize;
using Xunit;

namespace DeepNorthShaderFix.Tests
{
    public class SyncTests
    {
        private static float Radius => DeepNorthShaderFixPlugin.WorldRadius.Value;

        /// <summary>The README's start as a dedicated server, in a second process.</summary>
        private sealed class Server : IDisposable
        {
            public readonly string Root = Path.Combine(Path.GetTempPath(), "dnsf-server-" + Guid.NewGuid().ToString("N"));
            public readonly int Port;
            private readonly List<string> _output = new();
            private readonly Process _process;

            public Server(float radius, bool locked)
            {
                Directory.CreateDirectory(Path.Combine(Root, "config"));
                // The lock and radius are written before the process starts, so the server has
                // them from its first load.
                File.WriteAllText(ConfigPath, $"[1 - General]\nLock Configuration = {locked}\nWorld radius = {radius}\n");
                var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
                // Port 0 is passed, and the port actually used is parsed from the server's output.
                foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "Host.dll"), "--root", Root, "--server", "0" })
                    start.ArgumentList.Add(arg);
                _process = Process.Start(start)!;
                _process.OutputDataReceived += (_, e) =>
                {
                    // Output lines arrive on another thread, so every access to _output takes the
                    // lock.
                    if (e.Data != null) lock (_output) _output.Add(e.Data);
                };
                _process.BeginOutputReadLine();
                Assert.True(WaitFor("listening on port"));
                lock (_output) Port = int.Parse(Regex.Match(string.Join("\n", _output), @"listening on port (\d+)").Groups[1].Value);
            }

            public string ConfigPath => Path.Combine(Root, "config", DeepNorthShaderFixPlugin.ModGUID + ".cfg");

            public int Count(string text)
            {
                lock (_output) return _output.Count(line => line.Contains(text));
            }

            public bool WaitFor(string text)
            {
                // Polls every 50 ms for up to 300 tries, which is about 15 seconds.
                for (int i = 0; i < 300; i++, Thread.Sleep(50))
                    if (Count(text) > 0) return true;
                return false;
            }

            public void Dispose()
            {
                if (_process.HasExited) return;
                // Standard input is closed and the process gets up to 20 seconds to exit before
                // its folder is deleted.
                _process.StandardInput.Close();
                _process.WaitForExit(20000);
                Directory.Delete(Root, true);
            }
        }

        /// <summary>Connects and runs the client until the server has accepted it or it is disconnected.</summary>
        private static bool Join(Session client, Server server)
        {
            // Counting joined lines first keeps earlier joins from counting for this client, and a
            // null ZNet.instance means the client was disconnected.
            int joined = server.Count("joined");
            new ZNet(false).Connect("127.0.0.1", server.Port);
            return client.Host.RunUntil(() => server.Count("joined") > joined || ZNet.instance == null, 10);
        }

        [Fact]
        public void AClientTakesTheServersValuesAndGetsItsOwnBackWhenTheServerStops()
        {
            using var server = new Server(20000f, true);
            using var client = new Session();
            Assert.True(Join(client, server));
            Assert.True(client.Host.RunUntil(() => Radius == 20000f, 10));
            client.Settle();
            Assert.True(Session.AllPatched());
            // The synced value lives only in memory, so the client's file still holds 10000.
            Assert.Contains("World radius = 10000", File.ReadAllText(client.ConfigPath));

            Session.Edit(server.ConfigPath, 15000f);
            Assert.True(client.Host.RunUntil(() => Radius == 15000f, 10));

            // Stopping the server disconnects the client, which then returns to its own 10000.
            server.Dispose();
            Assert.True(client.Host.RunUntil(() => ZNet.instance == null && Radius == 10000f, 10));
            client.Settle();
            Assert.True(Session.AllVanilla());
        }

        [Fact]
        public void WithTheLockOffAClientKeepsItsOwnValues()
        {
            using var server = new Server(20000f, false);
            using var client = new Session();
            Assert.True(Join(client, server));
            client.Host.RunFor(1);
            Assert.NotNull(ZNet.instance);
            // With the lock off, the client keeps 10000 while still connected.
            Assert.Equal(10000f, Radius);
        }

        [Fact]
        public void VersionsThatDoNotFitAreRefusedOnEitherSide()
        {
            using var server = new Server(20000f, true);
            using (var withoutMod = new Session(start: false))
            {
                // Only the EWS type is loaded into this session, so it joins without this plugin.
                withoutMod.Host.Load(typeof(EWS));
                Join(withoutMod, server);
                Assert.True(withoutMod.Host.RunUntil(() => ZNet.instance == null, 10));
            }

            Assert.True(server.WaitFor("disconnecting a client without the mod (server version 1.0.3)"));
            using (var old = new Session())
            {
                // A client version below the server's 1.0.3 makes the server refuse the client.
                DeepNorthShaderFixPlugin.ConfigSync.CurrentVersion = "1.0.0";
                Join(old, server);
                Assert.True(old.Host.RunUntil(() => ZNet.instance == null, 10));
            }

            Assert.True(server.WaitFor("disconnecting a client with version 1.0.0, below the required 1.0.3"));
            using var strict = new Session();
            // Raising the client's minimum above the server's version makes the client leave,
            // which the client logs.
            DeepNorthShaderFixPlugin.ConfigSync.MinimumRequiredVersion = "2.0.0";
            Join(strict, server);
            Assert.True(strict.Host.RunUntil(() => ZNet.instance == null, 10));
            Assert.Contains(strict.Log, l => l.Contains("leaving a server with version 1.0.3, below the required 2.0.0"));
        }
    }
}
