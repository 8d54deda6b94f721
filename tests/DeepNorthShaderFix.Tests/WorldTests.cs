/*
 * Checks the world-size patches. These cover the Deep North edge, the wave-fade transpiler's
 * constant replacement and count warning, and resizing saved exploration to the minimap texture.
 * They also cover refusing unsupported saved sizes, minimap dimensions taken from Expand World
 * Size's config, and the MapDiag log lines.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using caldebex.DeepNorthShaderFix;
using ExpandWorldSize;
using HarmonyLib;
using Host;
using UnityEngine;
using Xunit;

namespace DeepNorthShaderFix.Tests
{
    public class WorldTests
    {
        private static Session WithExpandWorldSize(float radius)
        {
            var session = new Session(start: false);
            // Writes Expand World Size's own config before start, so the radius comes from that
            // mod's file.
            File.WriteAllText(Path.Combine(session.Root, "config", "expand_world_size.cfg"), $"[1. General]\nWorld radius = {radius}\n");
            session.Start();
            return session;
        }

        [Fact]
        public void TheDeepNorthEdgeMovesWithTheRadius()
        {
            using (new Session())
            {
                // At the default radius the fade is zero at 15900 and positive at 16100, and at
                // 20000 the same edge sits between 31900 and 32100.
                Assert.Equal(0f, WorldGenerator.DeepNorthWaveFade(0, 15900));
                Assert.True(WorldGenerator.DeepNorthWaveFade(0, 16100) > 0f);
            }

            using (new Session(20000f))
            {
                Assert.Equal(0f, WorldGenerator.DeepNorthWaveFade(0, 31900));
                Assert.True(WorldGenerator.DeepNorthWaveFade(0, 32100) > 0f);
                Assert.Equal(Heightmap.Biome.Mountain, new WorldGenerator().GetBiome(0, 20000));
            }
        }

        [Fact]
        public void TheTranspilerReplacesWhatItFindsAndWarnsOnAnotherCount()
        {
            using var session = new Session();
            // There are three matching constants where the transpiler expects two: 4000f, 12000.0
            // and 4000.0 become calls to YOffset, MinDistanceWide and YOffsetWide, while 5f is
            // left alone.
            var code = new List<CodeInstruction> { new(OpCodes.Ldc_R4, 4000f), new(OpCodes.Ldc_R8, 12000.0), new(OpCodes.Ldc_R8, 4000.0), new(OpCodes.Ldc_R4, 5f) };
            var result = ((IEnumerable<CodeInstruction>)AccessTools.Method(typeof(DeepNorthWaveFadePatch), "Transpiler").Invoke(null, new object[] { code })).ToList();
            Assert.Equal(new[] { "YOffset", "MinDistanceWide", "YOffsetWide" }, result.Take(3).Select(i => ((System.Reflection.MethodInfo)i.operand).Name));
            Assert.Equal(OpCodes.Ldc_R4, result[3].opcode);
            // The count mismatch only logs a warning, and the replacements still happen.
            Assert.Contains(session.Log, l => l.Contains("DeepNorthWaveFade: expected 2 constants, replaced 3"));
        }

        [Fact]
        public void SavedExplorationSizesTheMapBeforeVanillaReadsIt()
        {
            using var session = WithExpandWorldSize(20000f);
            var minimap = session.Game.LoadWorld("Saved", Game.SavedExploration(7, 4096, i => i % 3 == 0));
            Assert.Equal(4096, minimap.m_mapTexture.width);
            // With i % 3 == 0, cells 0 and 4095 are explored and cell 1 is not, so the 4096 saved
            // cells keep their places.
            Assert.True(minimap.m_explored[0] && !minimap.m_explored[1] && minimap.m_explored[4095]);
            Assert.Contains(session.Log, l => l.Contains("Loaded profile exploration: savedSize=4096 finalSize=4096"));

            // A 1024 save is scaled to the existing 4096 texture, so each saved cell covers four
            // in a row: saved cell 0 marks 0 to 3, and 4 stays unexplored.
            minimap.SetMapData(Game.SavedExploration(6, 1024, i => i == 0));
            Assert.Contains(session.Log, l => l.Contains("Loaded profile exploration: savedSize=1024 finalSize=4096"));
            Assert.True(minimap.m_explored[0] && minimap.m_explored[3] && !minimap.m_explored[4]);
        }

        [Fact]
        public void AnUnsupportedSavedSizeThrowsBeforeVanillaRuns()
        {
            using var session = new Session();
            var minimap = session.Game.LoadWorld("Refused", Game.SavedExploration(7, 2048, _ => false));
            // SystemInfo is static, so maxTextureSize is reset in finally for the other tests.
            SystemInfo.maxTextureSize = 1024;
            try
            {
                Assert.Throws<InvalidDataException>(() => minimap.SetMapData(Game.SavedExploration(7, 2048, _ => true)));
            }
            finally
            {
                SystemInfo.maxTextureSize = 16384;
            }

            // A saved size of 0 is refused too, and neither refused load marks any cell explored.
            Assert.Throws<InvalidDataException>(() => minimap.SetMapData(Game.SavedExploration(6, 0, _ => true)));
            Assert.DoesNotContain(true, minimap.m_explored);
        }

        [Fact]
        public void ConfigReadyAppliesTheMinimapDimensionsOnceAMinimapExists()
        {
            using var session = WithExpandWorldSize(15000f);
            Assert.True(MapGeneration.ConfigReady());
            var minimap = new Minimap();
            minimap.Awake();
            minimap.GenerateWorldMap();
            // 3072 equals 2048 × 15000 / 10000.
            Assert.Equal(3072, minimap.m_textureSize);
            // Assert.Single checks that the dimensions are applied exactly once.
            Assert.Single(session.Log, l => l.Contains("Applied EWS minimap dimensions before generation"));
        }

        [Fact]
        public void MapDiagnosticsReportTheMapWorldAndPatches()
        {
            using var session = new Session();
            session.Game.LoadWorld("Diag", Game.SavedExploration(7, 2048, _ => false));
            string[] lines = session.Log.Where(l => l.StartsWith("[Warning:DeepNorthShaderFix] [MapDiag")).ToArray();
            foreach (string step in new[] { "WorldGenerator.Initialize world=Diag", "Minimap.Awake ->", "Minimap.GenerateWorldMap called ->" })
                Assert.Contains(lines, l => l.Contains(step) && l.Contains("world=Diag menu=False biome@15k=")
                    && l.Contains("biomeHeightPatch=[prefix 1 postfix 0 transpiler 0: expand_world_size]"));
        }
    }
}
