/*
 * Tests the shader swap. At a non-default radius, five shader bundles are rebuilt into a cache
 * folder and every material is moved onto them. The tests also cover cache reuse, late materials,
 * a broken source, going back to 10000 and a non-D3D11 device. Patched bundles are read back with
 * the plugin's own BundleReader and SerializedFile. Each program is then LZ4-decompressed and
 * compared word by word against the source bundle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using caldebex.DeepNorthShaderFix;
using Host;
using SoftReferenceableAssets;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace DeepNorthShaderFix.Tests
{
    public class PoleShaderTests
    {
        [Fact]
        public void PatchesTheFiveShadersForTheRadiusAndMovesEveryMaterial()
        {
            using var session = new Session(20000f);
            session.Settle();
            session.Game.LoadWorld("Patched", Game.SavedExploration(7, 2048, _ => false));
            // Loading a world starts the swap, and AllPatched is polled until it holds or the wait
            // of 2 runs out.
            Assert.True(session.Host.RunUntil(Session.AllPatched, 2));

            string[] files = Directory.GetFiles(session.CacheFolder);
            Assert.Equal(5, files.Length);
            // A swapped material's shader reports the cache file it came from as SourceFile, so
            // each must be one of the five built files.
            foreach (var material in Session.Materials) Assert.Contains(material.shader.SourceFile, files);
            var terrain = Session.Materials.Single(m => m.name == "terrain");
            Assert.Equal(2010, terrain.renderQueue);
            Assert.Equal(new[] { 0.25f, 0.5f, 1f }, terrain.GetFloatArray(Game.DepthProperty));
            Assert.Equal(3010, Session.Materials.Single(m => m.name == "WaterSurface").renderQueue);
            Assert.Empty(session.Errors);

            foreach (var shader in ShaderBundles.Shaders)
            {
                // Cache files are named after the part of the shader name after the slash plus an
                // underscore, so Custom/Water picks the file starting with Water_.
                string file = files.Single(f => Path.GetFileName(f).StartsWith(shader.Name.Split('/')[1] + "_"));
                var source = ShaderSource.Read(Path.Combine(session.BundlesFolder, shader.Bundle), shader.Asset, shader.Name).Object;
                AssertPatchedFor20000(source, PatchedObject(file));
            }
        }

        /// <summary>The shader object inside a patched bundle, read with the plugin's own readers.</summary>
        internal static byte[] PatchedObject(string file)
        {
            using var reader = new BundleReader(File.OpenRead(file));
            var node = reader.GetSerializedNode();
            var serialized = reader.Read(node.Offset, (int)node.Size);
            var shader = SerializedFile.Parse(serialized).GetSingle(SerializedFile.ShaderClassId);
            // The shader's bytes start at the serialized file's DataOffset plus the object's
            // ByteStart and run for its ByteSize.
            return serialized.AsSpan((int)(SerializedFile.Parse(serialized).DataOffset + shader.ByteStart), (int)shader.ByteSize).ToArray();
        }

        private static byte[] Program(byte[] shaderObject, ShaderBlob blob, int platform, int index)
        {
            // Each program sits LZ4-compressed at BlobStart plus its offset, and the output buffer
            // is sized from the recorded decompressed length for that platform and index.
            var program = new byte[blob.DecompressedLengths[platform][index]];
            Lz4.Decompress(shaderObject, blob.BlobStart + (int)blob.Offsets[platform][index],
                (int)blob.CompressedLengths[platform][index], program, 0, program.Length);
            return program;
        }

        private static void AssertPatchedFor20000(byte[] source, byte[] patched)
        {
            ShaderBlob sourceBlob = ShaderBlob.Find(source), patchedBlob = ShaderBlob.Find(patched);
            // Index 0 is the D3D11 platform and index 1 the other one, so the loop below only
            // walks D3D11 programs.
            Assert.Equal(new[] { ShaderBundles.PlatformD3D11, ShaderBundles.PlatformOther }, patchedBlob.Platforms);
            var changes = new HashSet<(float, float)>();
            int keptDistances = 0;
            for (int i = 0; i < sourceBlob.Offsets[0].Length; i++)
            {
                byte[] before = Program(source, sourceBlob, 0, i), after = Program(patched, patchedBlob, 0, i);
                var checksums = new List<int>();
                for (int p = 0; p + 4 <= after.Length; p += 4)
                {
                    // A DXBC container's checksum changes whenever its content does, so it is
                    // verified against the size field at offset 24. Its 16 bytes after the magic
                    // are then excluded from the diff.
                    if (after.AsSpan(p, 4).SequenceEqual("DXBC"u8))
                    {
                        Assert.True(DxbcChecksum.Matches(after, p, BitConverter.ToInt32(after, p + 24)));
                        checksums.AddRange(Enumerable.Range(p + 4, 16));
                    }

                    float old = BitConverter.ToSingle(before, p), now = BitConverter.ToSingle(after, p);
                    // Only 4-aligned positions are tested against checksums, which covers the four
                    // aligned words that the 16-byte range holds.
                    if (old != now && !checksums.Contains(p)) changes.Add((old, now));
                    if (old == 12000f && now == 12000f) keptDistances++;
                }
            }

            // For 20000, the values 4000 and 12000 double, while 12010 and 3990 keep their 10
            // offset, giving 24010 and 7990; any other changed word breaks this set equality.
            Assert.Equal(new HashSet<(float, float)> { (12000f, 24000f), (4000f, 8000f), (-4000f, -8000f), (12010f, 24010f), (3990f, 7990f) }, changes);
            // The constants stored as data outside the code chunks stay.
            Assert.True(keptDistances > 0);
            byte[] Chunk(byte[] obj, ShaderBlob blob) =>
                obj.AsSpan(blob.BlobStart + (int)blob.Offsets[1][0], (int)blob.CompressedLengths[1][0]).ToArray();
            // The first program of the other platform keeps its compressed bytes unchanged, so
            // only D3D11 code is rewritten.
            Assert.Equal(Chunk(source, sourceBlob), Chunk(patched, patchedBlob));
        }

        [Fact]
        public void ASecondStartReusesTheCacheAndDeletesStaleFiles()
        {
            // Both sessions share one root, so the second start sees the first one's cache.
            string root = Path.Combine(Path.GetTempPath(), "dnsf-" + Guid.NewGuid().ToString("N"));
            Dictionary<string, DateTime> built;
            using (var first = new Session(20000f, root))
            {
                first.Settle();
                built = Directory.GetFiles(first.CacheFolder).ToDictionary(f => f, File.GetLastWriteTimeUtc);
                // This 8-byte bundle fits the cache naming pattern but matches no build, and the
                // second start must delete it.
                File.WriteAllBytes(Path.Combine(first.CacheFolder, "Water_0123456789abcdef.bundle"), new byte[8]);
            }

            using (var second = new Session(20000f, root))
            {
                second.Settle();
                Assert.Equal(built.Keys.OrderBy(f => f), Directory.GetFiles(second.CacheFolder).OrderBy(f => f));
                // Unchanged write times show that the second start reused the files instead of
                // rebuilding them.
                foreach (var file in built) Assert.Equal(file.Value, File.GetLastWriteTimeUtc(file.Key));
                Assert.True(Session.AllPatched());
            }

            Directory.Delete(root, true);
        }

        [Fact]
        public void NewMaterialsMoveAtInitializeOrAtTheNextRescan()
        {
            using var session = new Session(20000f);
            session.Settle();
            var heightmap = new Heightmap { m_material = new Material(Shader.Find("Custom/Heightmap")) };
            // Initialize moves the heightmap's material at once, without waiting for a scan.
            heightmap.Initialize();
            Assert.NotNull(heightmap.m_material.shader.SourceFile);

            var late = new Material(Shader.Find("Custom/Water"));
            // A failed load must leave the material unmoved even after 0.7 seconds, while a later
            // successful load of the same material gets it moved.
            Game.LoadAsset(late, LoadResult.Failure);
            session.Host.RunFor(0.7);
            Assert.Null(late.shader.SourceFile);
            Game.LoadAsset(late, LoadResult.Success);
            Assert.True(session.Host.RunUntil(() => late.shader.SourceFile != null, 2));

            // After ZNetScene.Awake, every material must end up patched within the wait.
            new ZNetScene().Awake();
            Assert.True(session.Host.RunUntil(Session.AllPatched, 2));
        }

        [Fact]
        public void ABrokenSourceKeepsItsVanillaShaderWhileTheOthersArePatched()
        {
            using var session = new Session(20000f, start: false);
            // 64 zero bytes replace the water source bundle, so reading it fails.
            File.WriteAllBytes(Path.Combine(session.BundlesFolder, "shaders_water"), new byte[64]);
            session.Start();
            session.Settle();
            Assert.Contains(session.Errors, e => e.Contains("Custom/Water") && e.Contains("keeping the vanilla shader"));
            // Only four of the five bundles are built, because the broken one is skipped.
            Assert.Equal(4, Directory.GetFiles(session.CacheFolder).Length);
            foreach (var material in Session.Materials)
                Assert.Equal(material.shader.name == "Custom/Water", material.shader.SourceFile == null);
        }

        [Fact]
        public void BackTo10000EveryMaterialIsVanillaAndTheBundlesAreUnloaded()
        {
            using var session = new Session(20000f);
            session.Settle();
            Assert.True(Session.AllPatched());
            // Setting the radius back to 10000 at runtime must revert every material and unload
            // every AssetBundle.
            DeepNorthShaderFixPlugin.WorldRadius.Value = 10000f;
            session.Settle();
            Assert.True(Session.AllVanilla());
            Assert.Empty(Resources.FindObjectsOfTypeAll<AssetBundle>());
        }

        [Fact]
        public void OnAnotherGraphicsDeviceNothingIsBuiltOrSwapped()
        {
            // On a Vulkan device nothing is built, so no cache folder is created.
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan;
            using var session = new Session(20000f);
            session.Host.RunFor(0.5);
            Assert.False(Directory.Exists(session.CacheFolder));
            Assert.True(Session.AllVanilla());
        }
    }
}
