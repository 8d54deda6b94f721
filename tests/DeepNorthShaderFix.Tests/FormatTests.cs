/*
 * Writes the game's shader bundles once into a fresh temporary folder and runs the plugin's format
 * code against them: its LZ4 codec, its DXBC checksum compared with the separate one in
 * ShaderBundles, the shader patcher, the blob finder, the serialized-file rewriter and two private
 * PoleShaders helpers. Every test calls Template or Source for its own results before changing any
 * bytes or lists in them. The private helpers are reached by name through HarmonyLib's
 * AccessTools, so renaming one fails only when the test runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using caldebex.DeepNorthShaderFix;
using HarmonyLib;
using Xunit;

namespace DeepNorthShaderFix.Tests
{
    /// <summary>The rules the pole shader job rests on, on the game stand-in's bundles.</summary>
    public class FormatTests
    {
        /// <summary>
        /// A new GUID names the folder, so WriteIfMissing never finds an old manifest and always
        /// writes the files; nothing here deletes the folder afterwards.
        /// </summary>
        private static readonly string Bundles = CreateBundles();

        private static string CreateBundles()
        {
            string folder = Path.Combine(Path.GetTempPath(), "dnsf-formats-" + Guid.NewGuid().ToString("N"));
            ShaderBundles.WriteIfMissing(folder);
            return Path.Combine(folder, "SoftRef", "Bundles");
        }

        /// <summary>
        /// The heightmap bundle lists default resources before the shared file, so dependencies of
        /// shaders from other bundles must be remapped against it.
        /// </summary>
        private static ShaderTemplate Template() => ShaderTemplate.Read(Path.Combine(Bundles, "shaders_heightmap"));

        /// <summary>
        /// The index selects from ShaderBundles.Shaders: 1 is Custom/Vegetation in shaders_common
        /// and 4 is Custom/Water in shaders_water.
        /// </summary>
        private static ShaderSource Source(int index)
        {
            var shader = ShaderBundles.Shaders[index];
            return ShaderSource.Read(Path.Combine(Bundles, shader.Bundle), shader.Asset, shader.Name);
        }

        private static int IndexOf(byte[] data, byte[] pattern, int start = 0) => data.AsSpan(start).IndexOf(pattern) is var i and >= 0 ? start + i : -1;

        [Fact]
        public void Lz4RoundTripsAndRejectsMatchesOutOfRange()
        {
            // With seed 3, the first 2500 of every 5000 bytes repeat the pattern 0 to 6 and the
            // rest are random, so the encoder has to find matches to shrink the data.
            var random = new Random(3);
            var data = new byte[150000];
            for (int i = 0; i < data.Length; i++) data[i] = (byte)(i % 5000 < 2500 ? i % 7 : random.Next(256));
            byte[] encoded = Lz4.Encode(data);
            Assert.True(encoded.Length < data.Length);
            var decoded = new byte[data.Length];
            Assert.Equal(data.Length, Lz4.Decompress(encoded, 0, encoded.Length, decoded, 0, decoded.Length));
            Assert.Equal(data, decoded);
            Assert.Equal(new byte[] { 0 }, Lz4.Encode(Array.Empty<byte>()));

            // One literal, then a match at offset 1 overlapping its own output.
            var overlap = new byte[11];
            // Token 0x16 gives one literal and a match of 6 + 4 = 10 bytes; the literal 0x61 and
            // offset 1 (bytes 1, 0) follow, so 11 bytes come out, each match byte copying the one
            // just written.
            Assert.Equal(11, Lz4.Decompress(new byte[] { 0x16, 0x61, 1, 0 }, 0, 4, overlap, 0, 11));
            Assert.All(overlap, b => Assert.Equal(0x61, b));
            // The three inputs are offset 0, offset 2 when only one byte exists, and a token
            // promising five literals with one present.
            foreach (var bad in new[] { new byte[] { 0x10, 0x61, 0, 0 }, new byte[] { 0x10, 0x61, 2, 0 }, new byte[] { 0x50, 0x61 } })
                Assert.Throws<InvalidDataException>(() => Lz4.Decompress(bad, 0, bad.Length, new byte[32], 0, 32));
        }

        [Fact]
        public void DxbcChecksumAgreesWithTheFormatForEveryTailLength()
        {
            var random = new Random(5);
            // The hashed length, size - 20, runs from 0 to 129, so it covers short tails, tails of
            // 56 or more needing an extra block, and full blocks; the container starts at buffer
            // offset 8, which puts the checksum at bytes 12 to 27.
            for (int size = 20; size < 20 + 130; size++)
            {
                var buffer = new byte[size + 8];
                random.NextBytes(buffer);
                DxbcChecksum.Write(buffer, 8, size);
                uint[] expected = ShaderBundles.DxbcChecksum(buffer.AsSpan(8, size).ToArray());
                Assert.Equal(expected, Enumerable.Range(0, 4).Select(i => BitConverter.ToUInt32(buffer, 12 + 4 * i)));
                Assert.True(DxbcChecksum.Matches(buffer, 8, size));
                // The flipped last byte is hashed data, or at size 20 the checksum's own last
                // byte, so Matches must fail either way.
                buffer[^1] ^= 1;
                Assert.False(DxbcChecksum.Matches(buffer, 8, size));
            }
        }

        [Fact]
        public void PatchingRefusesAWrongChecksumOrAProgramMissingAConstant()
        {
            var template = Template();
            var broken = Source(4);
            // 20 bytes past the first "SHEX" tag lies inside that chunk's code, a hashed byte, so
            // the Water shader's checksum breaks and code -2 is expected.
            broken.Object[IndexOf(broken.Object, "SHEX"u8.ToArray()) + 20] ^= 1;
            Assert.Contains("code -2", Assert.Throws<InvalidDataException>(() => ShaderPatcher.CreatePatchedBundle(template, broken, 20000f)).Message);

            var missing = Source(4);
            // Every copy of 4000, -4000 and 3990 becomes 1, then every DXBC container, whose size
            // sits 24 bytes past its magic, gets a fresh checksum, so only the missing constants
            // cause code -3.
            foreach (float constant in new[] { 4000f, -4000f, 3990f })
            {
                byte[] bytes = BitConverter.GetBytes(constant);
                for (int p = IndexOf(missing.Object, bytes); p >= 0; p = IndexOf(missing.Object, bytes, p + 4))
                    BitConverter.GetBytes(1f).CopyTo(missing.Object, p);
            }

            for (int p = IndexOf(missing.Object, "DXBC"u8.ToArray()); p >= 0; p = IndexOf(missing.Object, "DXBC"u8.ToArray(), p + 4))
                DxbcChecksum.Write(missing.Object, p, BitConverter.ToInt32(missing.Object, p + 24));
            Assert.Contains("code -3", Assert.Throws<InvalidDataException>(() => ShaderPatcher.CreatePatchedBundle(template, missing, 20000f)).Message);
        }

        [Fact]
        public void TheBlobIsFoundPastTheShaderNameOrNotAtAll()
        {
            // Vegetation lists D3D11 with two programs and the other platform with one, giving
            // offset tables of lengths 2 and 1.
            var blob = ShaderBlob.Find(Source(1).Object);
            Assert.Equal(new[] { ShaderBundles.PlatformD3D11, ShaderBundles.PlatformOther }, blob.Platforms);
            Assert.Equal(new[] { 2, 1 }, blob.Offsets.Select(o => o.Length));
            Assert.Throws<InvalidDataException>(() => ShaderBlob.Find(new byte[256]));
        }

        [Fact]
        public void DependenciesAreRemappedToTheTemplatesExternalsOrRefused()
        {
            var template = Template();
            var vegetation = Source(1);
            byte[] bundle = ShaderPatcher.CreatePatchedBundle(template, vegetation, 20000f);
            using var reader = new BundleReader(new MemoryStream(bundle));
            var node = reader.GetSerializedNode();
            byte[] serialized = reader.Read(node.Offset, (int)node.Size);
            var file = SerializedFile.Parse(serialized);
            var shader = file.GetSingle(SerializedFile.ShaderClassId);
            byte[] patched = serialized.AsSpan((int)(file.DataOffset + shader.ByteStart), (int)shader.ByteSize).ToArray();
            // SuffixStart is at the keyword count, here 1, so p moves 4 + 4 bytes to the
            // dependency count, which the file index follows.
            int p = ShaderBlob.Find(patched).SuffixStart;
            p += 4 + 4 * BitConverter.ToInt32(patched, p);
            Assert.Equal(1, BitConverter.ToInt32(patched, p));
            // The vegetation bundle lists the shared file first, giving index 1, but the template
            // lists it second, so the patched object must carry 2.
            Assert.Equal(template.File.Externals.IndexOf(vegetation.Externals[0]) + 1, BitConverter.ToInt32(patched, p + 4));
            Assert.Equal(2, BitConverter.ToInt32(patched, p + 4));

            template.File.Externals.Remove(vegetation.Externals[0]);
            Assert.Contains("Shader dependency not available", Assert.Throws<InvalidDataException>(() => ShaderPatcher.CreatePatchedBundle(template, vegetation, 20000f)).Message);
        }

        [Fact]
        public void ReplacingAnObjectMovesTheObjectsAfterItAndTheFileSize()
        {
            var template = Template();
            // The AssetBundle object is stored after the shader, so resizing the shader must move
            // it.
            var after = template.File.GetSingle(SerializedFile.AssetBundleClassId);
            Assert.True(after.ByteStart > template.Shader.ByteStart);
            byte[] afterBytes = template.Serialized.AsSpan((int)(template.File.DataOffset + after.ByteStart), (int)after.ByteSize).ToArray();
            foreach (int delta in new[] { 13, -16 })
            {
                var replacement = Enumerable.Repeat((byte)0xAB, (int)template.Shader.ByteSize + delta).ToArray();
                byte[] result = SerializedFile.ReplaceObject(template.Serialized, template.File, template.Shader, replacement);
                // Objects start 8-byte aligned: a delta of 13 gives (13 + 7) & ~7 = 16, and a
                // delta of -16 gives -9 & ~7 = -16.
                long padding = (delta + 7) & ~7L;
                var parsed = SerializedFile.Parse(result);
                var moved = parsed.GetSingle(SerializedFile.AssetBundleClassId);
                Assert.Equal((uint)replacement.Length, parsed.GetSingle(SerializedFile.ShaderClassId).ByteSize);
                Assert.Equal(after.ByteStart + padding, moved.ByteStart);
                Assert.Equal(afterBytes, result.AsSpan((int)(parsed.DataOffset + moved.ByteStart), afterBytes.Length).ToArray());
                // In a version 22 header the big-endian file size sits at byte 24, and it must
                // equal the new length.
                int position = 24;
                Assert.Equal(result.Length, BundleReader.ReadInt64BE(result, ref position));
            }
        }

        [Fact]
        public void ManifestPathsTakeTheBundleLineAtMostThreeLinesAbove()
        {
            string manifest = Path.GetTempFileName();
            // One takes bundle a from the line just above, Two takes b from three lines up, and
            // Three's bundle is four lines up, so Three gets none; the indented lower-case last
            // entry replaces One's bundle with d, so keys ignore case.
            File.WriteAllLines(manifest, new[]
            {
                "bundle: a", "path in bundle: Assets/One.shader",
                "bundle: b", "asset: 1", "other: 2", "path in bundle: Assets/Two.shader",
                "bundle: c", "asset: 1", "other: 2", "other: 3", "path in bundle: Assets/Three.shader",
                "bundle: d", "  path in bundle: assets/one.shader",
            });
            var names = (Dictionary<string, string>)AccessTools.Method(typeof(PoleShaders), "ReadBundleNames").Invoke(null, new object[] { manifest });
            File.Delete(manifest);
            Assert.Equal("d", names["Assets/ONE.shader"]);
            Assert.Equal("b", names["Assets/Two.shader"]);
            Assert.False(names.ContainsKey("Assets/Three.shader"));
        }

        [Fact]
        public void TheCacheNameChangesWithTheRadiusAndTheSourceFile()
        {
            var target = ((Array)AccessTools.Field(typeof(PoleShaders), "Targets").GetValue(null)).GetValue(4);
            var cacheName = AccessTools.Method(typeof(PoleShaders), "CacheName");
            string source = Path.Combine(Bundles, "shaders_water"), template = Path.Combine(Bundles, "shaders_heightmap");
            string Name(float radius) => (string)cacheName.Invoke(null, new[] { target, source, template, radius });
            string name = Name(20000f);
            // The name is the target's prefix, 16 hex digits and .bundle; it repeats for equal
            // inputs, and it changes with half a unit of radius or with the source's last write
            // time.
            Assert.Matches(new Regex("^Water_[0-9a-f]{16}\\.bundle$"), name);
            Assert.Equal(name, Name(20000f));
            Assert.NotEqual(name, Name(20000.5f));
            File.SetLastWriteTimeUtc(source, DateTime.UtcNow.AddMinutes(1));
            Assert.NotEqual(name, Name(20000f));
        }
    }
}
