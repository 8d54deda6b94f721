/*
 * Tests reloading after config file edits. Edits in quick succession are merged into one reload
 * after a quiet period, and edits shortly after the plugin's own reload are dropped. A client does
 * not reload, while a server does.
 */
using System.Collections.Generic;
using System.Diagnostics;
using caldebex.DeepNorthShaderFix;
using Xunit;

namespace DeepNorthShaderFix.Tests
{
    public class ReloadTests
    {
        private static float Radius => DeepNorthShaderFixPlugin.WorldRadius.Value;

        [Fact]
        public void AnEditInTheMainMenuIsReloadedOnceAfterTheQuietPeriod()
        {
            using var session = new Session();
            session.Host.RunFor(0.3);
            var seen = new List<float>();
            // Records the radius at every SettingChanged, so merged edits show up as a single
            // entry.
            DeepNorthShaderFixPlugin.WorldRadius.SettingChanged += (_, _) => seen.Add(Radius);
            foreach (float radius in new[] { 12000f, 14000f })
            {
                Session.Edit(session.ConfigPath, radius);
                session.Host.RunFor(0.3);
            }

            Session.Edit(session.ConfigPath, 20000f);
            var clock = Stopwatch.StartNew();
            Assert.True(session.Host.RunUntil(() => seen.Count > 0, 5));
            // The reload lands 0.7 to 2 seconds after the last edit, and the 12000 and 14000
            // edits, written 0.3 seconds apart, never reach the setting.
            Assert.InRange(clock.Elapsed.TotalSeconds, 0.7, 2.0);
            session.Settle();
            Assert.Equal(new[] { 20000f }, seen);
            Assert.True(Session.AllPatched());

            // Events in the second after the plugin's own reload are dropped.
            session.Host.RunFor(1.1);
            // The test expects the edited 500000 to be read back as 100000.
            Session.Edit(session.ConfigPath, 500000f);
            Assert.True(session.Host.RunUntil(() => Radius == 100000f, 5));
            session.Host.RunFor(1.1);
            Session.Edit(session.ConfigPath, 10000f);
            Assert.True(session.Host.RunUntil(() => Radius == 10000f, 5));
            session.Settle();
            Assert.True(Session.AllVanilla());
        }

        [Fact]
        public void AClientDoesNotReloadButAServerDoes()
        {
            using var session = new Session();
            // While a ZNet built with false exists, the edit is not applied within 1.5 seconds,
            // but once one built with true exists the same edit is.
            _ = new ZNet(false);
            session.Host.RunFor(0.3);
            Session.Edit(session.ConfigPath, 20000f);
            session.Host.RunFor(1.5);
            Assert.Equal(10000f, Radius);

            _ = new ZNet(true);
            Session.Edit(session.ConfigPath, 20000f);
            Assert.True(session.Host.RunUntil(() => Radius == 20000f, 5));
        }
    }
}
