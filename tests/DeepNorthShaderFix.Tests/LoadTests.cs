/*
 * Starts the plugin inside a Session and checks that loading writes the default config and
 * installs one Harmony patch per patch class under the mod's GUID. It also checks that disposal
 * removes every such patch, and that the config is still written when server sync setup logs an
 * error.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using caldebex.DeepNorthShaderFix;
using HarmonyLib;
using Xunit;

namespace DeepNorthShaderFix.Tests
{
    public class LoadTests
    {
        /// <summary>
        /// Counts patched methods whose Harmony patch info lists the mod's GUID among its owners,
        /// so patches from other mods are not counted.
        /// </summary>
        private static int OwnedPatches() =>
            Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(DeepNorthShaderFixPlugin.ModGUID));

        [Fact]
        public void LoadWritesTheConfigAppliesEveryPatchAndOnDestroyRemovesThem()
        {
            using (var session = new Session())
            {
                session.Host.RunFor(0.2);
                string cfg = File.ReadAllText(session.ConfigPath);
                Assert.Contains("World radius = 10000", cfg);
                Assert.Contains("Lock Configuration = True", cfg);
                int patchClasses = typeof(DeepNorthShaderFixPlugin).Assembly.GetTypes()
                    .Count(t => t.GetCustomAttributes<HarmonyPatch>().Any());
                Assert.Equal(patchClasses, OwnedPatches());
                Assert.Empty(session.Errors);
            }

            // Disposing the session must have unpatched every method.
            Assert.Equal(0, OwnedPatches());
        }

        [Fact]
        public void LoadWritesTheConfigWhenServerSyncSetupFails()
        {
            using var session = new Session(start: false);
            // The lock value yes is written before start, and the test expects a [ConfigSync]
            // error while the default radius is still written.
            File.WriteAllText(session.ConfigPath, "[1 - General]\nLock Configuration = yes\n");
            session.Start();
            Assert.Contains(session.Errors, line => line.Contains("[ConfigSync]"));
            Assert.Contains("World radius = 10000", File.ReadAllText(session.ConfigPath));
        }
    }
}
