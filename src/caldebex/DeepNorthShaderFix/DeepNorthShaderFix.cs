/*
 * Makes world generation and a compiled shader follow a configured world radius, and logs minimap
 * state along the way. A Harmony transpiler swaps two constants in the deep-north wave fade for
 * calls that scale them from the radius. Other patches log generator and minimap state, and resize
 * the minimap texture from saved profile data before that data is applied. On the shader side, the
 * Direct3D 11 programs are unpacked from a shader object, their float immediates near 12000 and
 * ±4000 are rewritten, and the DXBC checksums are recomputed. The programs are then recompressed
 * and checked, the object is rebuilt, its dependencies are remapped, and it is written into a
 * one-file bundle copied from a template.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace caldebex.DeepNorthShaderFix
{
    // The wave's Y offset and minimum distance are constants in the generator method.
    // They are replaced with calls that scale them from the configured world radius.
    [HarmonyPatch(typeof(WorldGenerator), nameof(WorldGenerator.DeepNorthWaveFade))]
    internal static class DeepNorthWaveFadePatch
    {
        /// <summary>
        /// Compared against the raw ldc.r4 and ldc.r8 operands. Both values are exact in float and
        /// double, so an equality test finds them.
        /// </summary>
        private const double VanillaYOffset = 4000.0;
        private const double VanillaMinDistance = 12000.0;
        /// <summary>
        /// Only used for the warning below; a different count still returns the changed code.
        /// </summary>
        private const int ExpectedReplacements = 2;

        /// <summary>
        /// At radius 10000 these give 4000 and 12000, the values they replace; at radius 20000 they
        /// give 8000 and 24000. Float and double variants exist so each call pushes the same type
        /// as the constant it replaces.
        /// </summary>
        public static float YOffset() => DeepNorthShaderFixPlugin.WorldRadius.Value * 2.0f / 5.0f;
        public static double YOffsetWide() => DeepNorthShaderFixPlugin.WorldRadius.Value * 2.0 / 5.0;
        public static float MinDistance() => DeepNorthShaderFixPlugin.WorldRadius.Value * 6.0f / 5.0f;
        public static double MinDistanceWide() => DeepNorthShaderFixPlugin.WorldRadius.Value * 6.0 / 5.0;

        /// <summary>
        /// Resolved once when the class is first used, then reused for every matching instruction.
        /// </summary>
        private static readonly MethodInfo YOffsetSingle =
            SymbolExtensions.GetMethodInfo(() => YOffset());
        private static readonly MethodInfo YOffsetDouble =
            SymbolExtensions.GetMethodInfo(() => YOffsetWide());
        private static readonly MethodInfo MinDistanceSingle =
            SymbolExtensions.GetMethodInfo(() => MinDistance());
        private static readonly MethodInfo MinDistanceDouble =
            SymbolExtensions.GetMethodInfo(() => MinDistanceWide());

        /// <summary>
        /// Edits instructions in place and only changes opcode and operand, so labels and exception
        /// blocks attached to them stay where they were. Every matching constant in the method is
        /// replaced, not only the first.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            int replaced = 0;
            foreach (var instruction in code)
            {
                var replacement = GetReplacement(instruction);
                if (replacement == null)
                    continue;
                // A call with no arguments that returns a value leaves the stack as the constant
                // load did, so no surrounding instruction needs to change.
                instruction.opcode = OpCodes.Call;
                instruction.operand = replacement;
                replaced++;
            }
            if (replaced != ExpectedReplacements)
                DeepNorthShaderFixPlugin.Log.LogWarning($"DeepNorthWaveFade: expected {ExpectedReplacements} constants, replaced {replaced}");
            return code;
        }

        /// <summary>
        /// Returns null for any other opcode, operand type or value, which leaves that instruction
        /// untouched.
        /// </summary>
        private static MethodInfo? GetReplacement(CodeInstruction instruction)
        {
            if (instruction.opcode == OpCodes.Ldc_R4 &&
                instruction.operand is float single)
            {
                if (single == VanillaYOffset) return YOffsetSingle;
                if (single == VanillaMinDistance) return MinDistanceSingle;
            }
            else if (instruction.opcode == OpCodes.Ldc_R8 &&
                instruction.operand is double wide)
            {
                if (wide == VanillaYOffset) return YOffsetDouble;
                if (wide == VanillaMinDistance) return MinDistanceDouble;
            }
            return null;
        }
    }

    internal static class MapDiagnostics
    {
        private const float ProbeDistance = 15000.0f;
        /// <summary>
        /// Looked up by its full parameter list, including the by-ref Color, so this resolves one
        /// specific overload; it is only used to report which patches sit on it.
        /// </summary>
        private static readonly MethodBase BiomeHeightMethod =
            AccessTools.Method(typeof(WorldGenerator), "GetBiomeHeight", new[] { typeof(Heightmap.Biome), typeof(float), typeof(float), typeof(Color).MakeByRefType(), typeof(bool), typeof(bool) });
        private static readonly MethodBase BaseHeightMethod =
            AccessTools.Method(typeof(WorldGenerator), "GetBaseHeight");

        public static void Log(string message)
        {
            // Logged at warning level with the real time since startup, so diagnostic lines can be
            // ordered against each other.
            DeepNorthShaderFixPlugin.Log.LogWarning($"[MapDiag {Time.realtimeSinceStartup:0.00}s] {message}");
        }

        public static string Describe()
        {
            // The texture width is reported as -1 while the map texture does not exist yet.
            string minimap = Minimap.instance == null
                ? "minimap=null"
                : $"textureSize={Minimap.instance.m_textureSize} pixelSize={Minimap.instance.m_pixelSize} maxZoom={Minimap.instance.m_maxZoom} mapTexture={(Minimap.instance.m_mapTexture != null ? Minimap.instance.m_mapTexture.width : -1)}";
            var generator = WorldGenerator.instance;
            // Returns early without probing when no generator exists yet.
            if (generator == null) return minimap + " generator=null";
            var biome = generator.GetBiome(0, ProbeDistance, 0.02f, false);
            float height = generator.GetBiomeHeight(biome, 0, ProbeDistance, out _, false, true);
            return minimap +
                $" world={generator.m_world?.m_name} menu={generator.m_world?.m_menu} biome@15k={biome} height@15k={height:0.###}" +
                $" biomeHeightPatch=[{Patches(BiomeHeightMethod)}] baseHeightPatch=[{Patches(BaseHeightMethod)}]";
        }

        private static string Patches(MethodBase method)
        {
            // GetPatchInfo returns null for a method with no patches, which is shown as "none";
            // otherwise the counts of each patch kind and the owner ids are listed.
            var info = Harmony.GetPatchInfo(method);
            if (info == null) return "none";
            return $"prefix {info.Prefixes.Count} postfix {info.Postfixes.Count} transpiler {info.Transpilers.Count}: {string.Join(",", info.Owners)}";
        }
    }

    [HarmonyPatch(typeof(WorldGenerator), nameof(WorldGenerator.Initialize))]
    internal static class MapDiagnosticsInitializePatch
    {
        /// <summary>
        /// Runs after the other postfixes, so the log shows the state they leave behind.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(World world)
        {
            MapDiagnostics.Log($"WorldGenerator.Initialize world={world.m_name} menu={world.m_menu} -> {MapDiagnostics.Describe()}");
        }
    }

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.Awake))]
    internal static class MapDiagnosticsAwakePatch
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix()
        {
            MapDiagnostics.Log("Minimap.Awake -> " + MapDiagnostics.Describe());
        }
    }

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.GenerateWorldMap))]
    internal static class MapDiagnosticsGeneratePatch
    {
        /// <summary>
        /// Runs before the other prefixes, so the log shows the state before any of them change it.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix()
        {
            MapDiagnostics.Log("Minimap.GenerateWorldMap called -> " + MapDiagnostics.Describe());
        }
    }

    // Reads the saved minimap size from the profile data before vanilla restores it and
    // sizes the texture to match, ahead of ExpandWorldSize. Saved data of version 7 and
    // later is compressed.
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.SetMapData))]
    internal static class MinimapLoadExplorationPatch
    {
        [HarmonyPriority(Priority.First)]
        [HarmonyBefore("expand_world_size")]
        private static void Prefix(Minimap __instance, byte[] data, out int __state)
        {
            var reader = new ZPackage(data);
            if (reader.ReadInt() >= 7)
                reader = reader.ReadCompressedPackage();
            // Rejects sizes of zero or less and sizes above the GPU texture limit; the exception
            // leaves SetMapData before the original body runs.
            int size = reader.ReadInt();
            if (size <= 0 || size > SystemInfo.maxTextureSize)
                throw new InvalidDataException($"Unsupported saved minimap size: {size}");

            // Hands the saved size to the postfix, which only logs it.
            __state = size;
            // The resize happens in the prefix, so the texture already has the saved size when the
            // original method body runs.
            ExpandWorldSize.MapGeneration.UpdateTextureSize(__instance, size);
        }

        private static void Postfix(Minimap __instance, int __state)
        {
            // Called after the original body; its return value is ignored here.
            ExpandWorldSize.MinimapAwake.Refresh(__instance);
            MapDiagnostics.Log($"Loaded profile exploration: savedSize={__state} finalSize={__instance.m_textureSize} pixelSize={__instance.m_pixelSize}");
        }
    }

    [HarmonyPatch(typeof(ExpandWorldSize.MapGeneration), nameof(ExpandWorldSize.MapGeneration.ConfigReady))]
    internal static class MinimapConfigReadyPatch
    {
        // Once the configuration is ready, apply the ExpandWorldSize minimap dimensions.
        private static void Postfix(bool __result)
        {
            // Does nothing when ConfigReady returned false or no minimap exists yet.
            if (!__result || Minimap.instance == null)
                return;
            if (ExpandWorldSize.MinimapAwake.Refresh(Minimap.instance))
                MapDiagnostics.Log("Applied EWS minimap dimensions before generation -> " + MapDiagnostics.Describe());
        }
    }

    /// <summary>
    /// Parsed view of a program table inside a shader object. It holds a platform count, that many
    /// platform ids, three tables of offsets, compressed lengths and decompressed lengths, each
    /// with one row per platform, then a byte length followed by the compressed blob. The data
    /// after the blob continues at the next 4-byte boundary.
    /// </summary>
    internal sealed class ShaderBlob
    {
        public int[] Platforms = Array.Empty<int>();
        public uint[][] Offsets = Array.Empty<uint[]>();
        public uint[][] CompressedLengths = Array.Empty<uint[]>();
        public uint[][] DecompressedLengths = Array.Empty<uint[]>();
        /// <summary>
        /// Absolute index of the first blob byte; offsets in Offsets are relative to it.
        /// </summary>
        public int BlobStart;
        public int BlobLength;
        /// <summary>
        /// Index just after the platform ids; RebuildObject replaces everything from here up to
        /// SuffixStart.
        /// </summary>
        public int ArraysStart;

        /// <summary>
        /// For example, BlobStart 100 and BlobLength 37 end at 137, so the suffix starts at 140.
        /// </summary>
        public int SuffixStart => Align4(BlobStart + BlobLength);

        /// <summary>
        /// Tries every 4-byte aligned position and returns the first one that passes all of
        /// TryRead's checks; throws if none does.
        /// </summary>
        public static ShaderBlob Find(byte[] data)
        {
            for (int position = 0; position + 16 <= data.Length; position += 4)
            {
                var blob = TryRead(data, position, data.Length);
                if (blob != null) return blob;
            }
            throw new InvalidDataException("Shader program blob not found");
        }

        /// <summary>
        /// Returns null as soon as any field is out of range. Every read is checked against end, so
        /// a wrong position never reads past the array.
        /// </summary>
        private static ShaderBlob? TryRead(byte[] b, int p, int end)
        {
            int platforms = ReadInt(b, p);
            // Bounds of 1–8 platforms and platform ids of 0–40 are plausibility limits that reject
            // most offsets quickly.
            if (platforms < 1 || platforms > 8) return null;
            int cursor = p + 4;
            if (cursor + 4 * platforms > end) return null;
            var platformIds = new int[platforms];
            for (int i = 0; i < platforms; i++)
            {
                platformIds[i] = ReadInt(b, cursor);
                if (platformIds[i] < 0 || platformIds[i] > 40) return null;
                cursor += 4;
            }

            int arrays = cursor;
            // The offsets table sets the row lengths; the two length tables must match it row by
            // row.
            var offsets = ReadArrays(b, ref cursor, end, platforms, null);
            if (offsets == null) return null;
            var compressed = ReadArrays(b, ref cursor, end, platforms, offsets);
            if (compressed == null) return null;
            var decompressed = ReadArrays(b, ref cursor, end, platforms, offsets);
            if (decompressed == null) return null;
            if (cursor + 4 > end) return null;
            int length = ReadInt(b, cursor);
            int blob = cursor + 4;
            // Computed in long so that a large length cannot wrap around and pass the bounds test.
            if (length <= 0 || blob + (long)length > end) return null;
            // Each program must lie inside the blob, and its compressed length may not exceed the
            // LZ4 worst-case bound of n + n/255 + 16 for its decompressed length n.
            for (int i = 0; i < platforms; i++)
                for (int j = 0; j < offsets[i].Length; j++)
                    if ((long)offsets[i][j] + compressed[i][j] > length ||
                        compressed[i][j] > decompressed[i][j] + decompressed[i][j] / 255 + 16)
                        return null;
            return new ShaderBlob
            {
                Platforms = platformIds,
                Offsets = offsets,
                CompressedLengths = compressed,
                DecompressedLengths = decompressed,
                BlobStart = blob,
                BlobLength = length,
                ArraysStart = arrays
            };
        }

        /// <summary>
        /// Reads one table: an outer count that must equal count, then for each row a length from 1
        /// to 100000 and that many values. When shape is given, each row must match its length. On
        /// null the caller drops the whole attempt, so a partly advanced pos does no harm.
        /// </summary>
        private static uint[][]? ReadArrays(byte[] b, ref int pos, int end, int count, uint[][]? shape)
        {
            if (pos + 4 > end || ReadInt(b, pos) != count) return null;
            pos += 4;
            var result = new uint[count][];
            for (int i = 0; i < count; i++)
            {
                if (pos + 4 > end) return null;
                int n = ReadInt(b, pos);
                // 4L keeps the size check in long, so a huge n cannot overflow into a passing
                // value.
                if (n < 1 || n > 100000 || pos + 4 + 4L * n > end) return null;
                if (shape != null && shape[i].Length != n) return null;
                pos += 4;
                result[i] = new uint[n];
                for (int j = 0; j < n; j++)
                {
                    // The bits are kept as they are and only reinterpreted as unsigned.
                    result[i][j] = (uint)ReadInt(b, pos);
                    pos += 4;
                }
            }
            return result;
        }

        /// <summary>
        /// Rounds up to a multiple of 4: 137 becomes 140, and 140 stays 140.
        /// </summary>
        private static int Align4(int value) => (value + 3) & ~3;
        private static int ReadInt(byte[] b, int p) => BitConverter.ToInt32(b, p);
    }

    /// <summary>
    /// Reads the raw bytes of one shader object from a bundle, plus the external file list of its
    /// serialized file. The shader is found by looking up assetPath in the asset bundle container
    /// object and resolving the path id that lookup returns.
    /// </summary>
    internal sealed class ShaderSource
    {
        public string Name = "";
        public byte[] Object = Array.Empty<byte>();
        public List<string> Externals = new List<string>();

        public static ShaderSource Read(string bundlePath, string assetPath, string name)
        {
            using (var stream = File.OpenRead(bundlePath))
            using (var reader = new BundleReader(stream))
            {
                var node = reader.GetSerializedNode();
                // The header is read first because MetadataEnd needs it to know how many bytes to
                // read for parsing.
                byte[] prefix = reader.Read(node.Offset, SerializedFile.HeaderSize);
                var file = SerializedFile.Parse(reader.Read(node.Offset, SerializedFile.MetadataEnd(prefix)));
                var container = file.GetSingle(SerializedFile.AssetBundleClassId);
                // Object positions are relative to the data section, which sits DataOffset bytes
                // into the node.
                byte[] payload = reader.Read(node.Offset + file.DataOffset + container.ByteStart, (int)container.ByteSize);
                var target = file.GetByPathId(SerializedFile.FindContainerPathId(payload, assetPath));
                if (target.ClassId != SerializedFile.ShaderClassId)
                    throw new InvalidDataException(assetPath + " is not a shader");
                return new ShaderSource
                {
                    Name = name,
                    Object = reader.Read(node.Offset + file.DataOffset + target.ByteStart, (int)target.ByteSize),
                    Externals = file.Externals
                };
            }
        }
    }

    /// <summary>
    /// Holds a one-file bundle, the bytes of that file, their parse and the single shader object in
    /// it, which CreatePatchedBundle later replaces.
    /// </summary>
    internal sealed class ShaderTemplate
    {
        public BundleFile Bundle = new BundleFile();
        public byte[] Serialized = Array.Empty<byte>();
        public SerializedFile File = new SerializedFile();
        public SerializedObject Shader = new SerializedObject();

        public static ShaderTemplate Read(string bundlePath)
        {
            using (var stream = System.IO.File.OpenRead(bundlePath))
            using (var reader = new BundleReader(stream))
            {
                var bundle = BundleFile.Read(reader);
                if (bundle.Nodes.Count != 1)
                    throw new InvalidDataException("Unexpected template layout with " + bundle.Nodes.Count + " files");
                var node = bundle.Nodes[0];
                // Copies the node's bytes out of the bundle's data; offset and size are cast to
                // int.
                byte[] data = new byte[node.Size];
                Buffer.BlockCopy(bundle.Data, (int)node.Offset, data, 0, (int)node.Size);
                var file = SerializedFile.Parse(data);
                return new ShaderTemplate
                {
                    Bundle = bundle,
                    Serialized = data,
                    File = file,
                    Shader = file.GetSingle(SerializedFile.ShaderClassId)
                };
            }
        }
    }

    // Rewrites the Direct3D 11 programs of a shader in place: the distance constant
    // 12000 becomes 1.2 * radius and the vertical offset 4000 becomes 0.4 * radius.
    // The patched shader is then placed into a template bundle.
    internal static class ShaderPatcher
    {
        /// <summary>
        /// The radius at which Values gives back the original constants: 10000 × 1.2 = 12000 and
        /// 10000 × 0.4 = 4000.
        /// </summary>
        public const float VanillaRadius = 10000.0f;
        private const float VanillaYOffset = 4000.0f;
        private const float VanillaMinDistance = 12000.0f;
        private const float YOffsetFactor = 0.4f;
        private const float MinDistanceFactor = 1.2f;

        /// <summary>
        /// Only programs of this platform are decompressed and patched; others are copied with
        /// their original compressed bytes.
        /// </summary>
        private const int PlatformD3D11 = 4;
        private const uint ImmediateScalarToken = 16385;
        private const uint ImmediateVectorToken = 16386;
        /// <summary>
        /// Size of each dependency entry that RemapDependencies steps over; each entry starts with
        /// a file index.
        /// </summary>
        private const int PPtrSize = 12;

        /// <summary>
        /// The shader object is patched first. RemapDependencies then finds the blob again in the
        /// patched bytes, because program sizes and so the suffix position have changed. The result
        /// replaces the template's shader, and the bundle is written with one node at offset 0 that
        /// copies the template's header fields and node flags.
        /// </summary>
        public static byte[] CreatePatchedBundle(ShaderTemplate template, ShaderSource source, float radius)
        {
            byte[] patchedObject = PatchObject(source.Object, radius);
            RemapDependencies(patchedObject, source.Externals, template.File.Externals);
            byte[] serialized = SerializedFile.ReplaceObject(template.Serialized, template.File, template.Shader, patchedObject);
            var oldNode = template.Bundle.Nodes[0];
            var bundle = new BundleFile
            {
                Version = template.Bundle.Version,
                UnityVersion = template.Bundle.UnityVersion,
                UnityRevision = template.Bundle.UnityRevision,
                Flags = template.Bundle.Flags,
                Data = serialized
            };
            bundle.Nodes.Add(new BundleNode
            {
                Offset = 0,
                Size = serialized.Length,
                Flags = oldNode.Flags,
                Path = CreateCabName(source.Name, radius)
            });
            return bundle.Write();
        }

        /// <summary>
        /// Throws if a Direct3D 11 program does not decompress to its recorded size, if either kind
        /// of constant is missing from it, or if the shader has no Direct3D 11 program at all.
        /// </summary>
        private static byte[] PatchObject(byte[] shaderObject, float radius)
        {
            var blob = ShaderBlob.Find(shaderObject);
            var values = new Values(radius);
            bool patchedAny = false;
            var chunks = new byte[blob.Platforms.Length][][];
            for (int p = 0; p < blob.Platforms.Length; p++)
            {
                int platform = blob.Platforms[p];
                chunks[p] = new byte[blob.Offsets[p].Length][];
                for (int i = 0; i < blob.Offsets[p].Length; i++)
                {
                    int compressed = (int)blob.CompressedLengths[p][i];
                    int decompressed = (int)blob.DecompressedLengths[p][i];
                    var chunk = new byte[compressed];
                    Buffer.BlockCopy(shaderObject, blob.BlobStart + (int)blob.Offsets[p][i], chunk, 0, compressed);
                    chunks[p][i] = chunk;
                    if (platform != PlatformD3D11) continue;
                    var decompressedBytes = new byte[decompressed];
                    // The recorded decompressed length is the expected size; any other result
                    // count stops the patch.
                    if (Lz4.Decompress(chunk, 0, compressed, decompressedBytes, 0, decompressed) != decompressed)
                        throw new InvalidDataException("Shader program size mismatch");
                    int replaced = PatchDirect3D(decompressedBytes, values);
                    if (replaced <= 0)
                        throw new InvalidDataException("Direct3D 11 program could not be patched (code " + replaced + ")");
                    // The new compressed bytes may differ in length from the originals;
                    // RebuildObject recomputes every offset.
                    chunks[p][i] = EncodeVerified(decompressedBytes);
                    patchedAny = true;
                }
            }
            if (!patchedAny)
                throw new InvalidDataException("Shader has no Direct3D 11 program");
            return RebuildObject(shaderObject, blob, chunks);
        }

        /// <summary>
        /// Lays chunks out back to back in platform order, then program order. Chunks of 10, 20 and
        /// 5 bytes get offsets 0, 10 and 30, and a blob length of 35. The decompressed lengths are
        /// reused, because patching only overwrites floats in place. The bytes before ArraysStart
        /// and the suffix are copied unchanged.
        /// </summary>
        private static byte[] RebuildObject(byte[] shaderObject, ShaderBlob blob, byte[][][] chunks)
        {
            var tail = new List<byte>();
            uint offset = 0;
            var offsets = new uint[chunks.Length][];
            var sizes = new uint[chunks.Length][];
            for (int p = 0; p < chunks.Length; p++)
            {
                offsets[p] = new uint[chunks[p].Length];
                sizes[p] = new uint[chunks[p].Length];
                for (int i = 0; i < chunks[p].Length; i++)
                {
                    offsets[p][i] = offset;
                    sizes[p][i] = (uint)chunks[p][i].Length;
                    offset += sizes[p][i];
                }
            }
            WriteArrays(tail, offsets);
            WriteArrays(tail, sizes);
            WriteArrays(tail, blob.DecompressedLengths);
            tail.AddRange(BitConverter.GetBytes((int)offset));
            foreach (var platform in chunks)
                foreach (var chunk in platform)
                    tail.AddRange(chunk);
            while ((blob.ArraysStart + tail.Count & 3) != 0) tail.Add(0);

            int suffix = shaderObject.Length - blob.SuffixStart;
            var result = new byte[blob.ArraysStart + tail.Count + suffix];
            Buffer.BlockCopy(shaderObject, 0, result, 0, blob.ArraysStart);
            tail.CopyTo(result, blob.ArraysStart);
            Buffer.BlockCopy(shaderObject, blob.SuffixStart, result, blob.ArraysStart + tail.Count, suffix);
            return result;
        }

        /// <summary>
        /// Skips the keyword count and its entries after the suffix start, then rewrites each
        /// dependency's 1-based file index to point at the same path in the target's external list.
        /// For example, with source [A, B] and target [B, A], index 2 names B, which is at target
        /// position 0, so 1 is written. Index 0 means an object in the same file and is refused. A
        /// nonzero count after the dependencies is also refused.
        /// </summary>
        private static void RemapDependencies(byte[] shaderObject, List<string> sourceExternals, List<string> targetExternals)
        {
            var blob = ShaderBlob.Find(shaderObject);
            int p = blob.SuffixStart;
            int keywords = BitConverter.ToInt32(shaderObject, p);
            p += 4 + keywords * 4;
            int count = BitConverter.ToInt32(shaderObject, p);
            p += 4;
            for (int i = 0; i < count; i++, p += PPtrSize)
            {
                int file = BitConverter.ToInt32(shaderObject, p);
                if (file == 0) throw new InvalidDataException("Shader depends on an object inside its own bundle");
                if (file > sourceExternals.Count) throw new InvalidDataException("Invalid shader dependency file " + file);
                int target = targetExternals.IndexOf(sourceExternals[file - 1]);
                if (target < 0) throw new InvalidDataException("Shader dependency not available: " + sourceExternals[file - 1]);
                Buffer.BlockCopy(BitConverter.GetBytes(target + 1), 0, shaderObject, p, 4);
            }
            if (BitConverter.ToInt32(shaderObject, p) != 0)
                throw new InvalidDataException("Shader textures are not supported");
        }

        /// <summary>
        /// Round-trips the encoding and compares every byte, so a bad encoder output fails here
        /// rather than inside the game.
        /// </summary>
        private static byte[] EncodeVerified(byte[] program)
        {
            byte[] lz4 = Lz4.Encode(program);
            var check = new byte[program.Length];
            if (Lz4.Decompress(lz4, 0, lz4.Length, check, 0, check.Length) != program.Length)
                throw new InvalidDataException("LZ4 encode size mismatch");
            for (int i = 0; i < program.Length; i++)
                if (check[i] != program[i]) throw new InvalidDataException("LZ4 encode mismatch");
            return lz4;
        }

        /// <summary>
        /// Writes the same layout ReadArrays parses: the outer count, then each row's length and
        /// values.
        /// </summary>
        private static void WriteArrays(List<byte> list, uint[][] arrays)
        {
            list.AddRange(BitConverter.GetBytes(arrays.Length));
            foreach (var array in arrays)
            {
                list.AddRange(BitConverter.GetBytes(array.Length));
                foreach (var value in array) list.AddRange(BitConverter.GetBytes(value));
            }
        }

        /// <summary>
        /// Scans byte by byte for DXBC containers, skipping any hit whose size at +24 is below 32
        /// or runs past the buffer. The checksum is checked before any edit. Returns -2 on a
        /// mismatch, -3 if distance or offset constants never appear across all containers, and
        /// otherwise the total number replaced.
        /// </summary>
        private static int PatchDirect3D(byte[] program, Values values)
        {
            int distances = 0, offsets = 0;
            int dxbc = 0;
            while (dxbc + 32 <= program.Length)
            {
                if (program[dxbc] != 'D' || program[dxbc + 1] != 'X' || program[dxbc + 2] != 'B' || program[dxbc + 3] != 'C')
                {
                    dxbc++;
                    continue;
                }
                int size = BitConverter.ToInt32(program, dxbc + 24);
                if (size < 32 || dxbc + (long)size > program.Length) { dxbc++; continue; }
                if (!DxbcChecksum.Matches(program, dxbc, size))
                    return -2;

                int patched = 0;
                int chunks = BitConverter.ToInt32(program, dxbc + 28);
                for (int index = 0; index < chunks; index++)
                {
                    // The chunk offset table starts at +32, and its entries are relative to the
                    // container start.
                    int chunk = dxbc + BitConverter.ToInt32(program, dxbc + 32 + 4 * index);
                    if (!IsShaderCode(program, chunk)) continue;
                    // The chunk length excludes the 8-byte chunk header. Scanning starts 8 bytes
                    // into the chunk data and ends at the chunk end or the container end,
                    // whichever comes first.
                    int end = chunk + 8 + BitConverter.ToInt32(program, chunk + 4);
                    patched += PatchImmediates(program, chunk + 16, Math.Min(end, dxbc + size), values, ref distances, ref offsets);
                }
                // The checksum is only rewritten when something changed; afterwards the scan
                // continues after this container.
                if (patched > 0) DxbcChecksum.Write(program, dxbc, size);
                dxbc += size;
            }
            if (distances == 0 || offsets == 0) return -3;
            return distances + offsets;
        }

        private static bool IsShaderCode(byte[] program, int chunk) =>
            program[chunk] == 'S' && program[chunk + 1] == 'H' &&
            ((program[chunk + 2] == 'E' && program[chunk + 3] == 'X') ||
             (program[chunk + 2] == 'D' && program[chunk + 3] == 'R'));

        /// <summary>
        /// Does not decode instruction lengths. Every DWORD equal to a token value is taken as the
        /// start of an immediate operand. Its floats are handed to Values, and the per-kind
        /// counters are updated for PatchDirect3D's final check.
        /// </summary>
        private static int PatchImmediates(byte[] program, int start, int end, Values values, ref int distanceCount, ref int offsetCount)
        {
            int changed = 0;
            // Scan whole DWORDs. An immediate scalar token is followed by one float,
            // an immediate vector token by four.
            for (int position = start; position + 4 <= end;)
            {
                uint token = BitConverter.ToUInt32(program, position);
                int components = token == ImmediateScalarToken ? 1 : token == ImmediateVectorToken ? 4 : 0;
                position += 4;
                // Skips the operand if it would run past end; scanning resumes at the following
                // DWORD.
                if (components == 0 || position + 4L * components > end) continue;
                for (int i = 0; i < components; i++, position += 4)
                {
                    int replaced = values.ReplaceNear(program, position);
                    if (replaced == 1) distanceCount++;
                    else if (replaced == 2) offsetCount++;
                    if (replaced != 0) changed++;
                }
            }
            return changed;
        }

        /// <summary>
        /// Builds "CAB-" followed by the 32 hex digits of an MD5 hash of the name, a fixed marker
        /// and the radius. The "R" format keeps distinct radii as distinct strings.
        /// </summary>
        private static string CreateCabName(string name, float radius)
        {
            using (var md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(name + "|DeepNorthShaderFix|" + radius.ToString("R")));
                var result = new StringBuilder("CAB-");
                foreach (byte value in hash) result.Append(value.ToString("x2"));
                return result.ToString();
            }
        }

        private sealed class Values
        {
            private const float Tolerance = 50.0f;
            private readonly float _distance, _offset;
            public Values(float radius)
            {
                // Radius 20000 gives a distance of 24000 and an offset of 8000.
                _distance = radius * MinDistanceFactor;
                _offset = radius * YOffsetFactor;
            }
            // 0 = not a target constant, 1 = distance constant, 2 = vertical constant.
            public int ReplaceNear(byte[] program, int p)
            {
                float v = BitConverter.ToSingle(program, p);
                int type = Classify(v);
                if (type == 0) return 0;
                // Keeps the distance from the original constant and the sign. With radius 20000,
                // 12010 becomes 24010, 4000 becomes 8000, and -3990 becomes -8000 + 10 = -7990.
                float replacement = type == 1 ? _distance + (v - VanillaMinDistance)
                    : v > 0 ? _offset + (v - VanillaYOffset) : -_offset + (v + VanillaYOffset);
                var bytes = BitConverter.GetBytes(replacement);
                Buffer.BlockCopy(bytes, 0, program, p, 4);
                return type;
            }
            private static int Classify(float value)
            {
                // A tolerance of 50 means 11950–12050 is a distance and an absolute value of
                // 3950–4050 is an offset; the two ranges cannot overlap.
                if (Math.Abs(value - VanillaMinDistance) <= Tolerance) return 1;
                if (Math.Abs(Math.Abs(value) - VanillaYOffset) <= Tolerance) return 2;
                return 0;
            }
        }
    }

    // DXBC container checksum, an MD5 variant over the bytes after the checksum field.
    internal static class DxbcChecksum
    {
        /// <summary>
        /// The stored checksum is the 16 bytes after the 4-byte magic; hashing starts right after
        /// it, at +20.
        /// </summary>
        public static bool Matches(byte[] data, int offset, int size)
        {
            uint[] actual = Compute(data, offset, size);
            for (int i = 0; i < 4; i++)
                if (BitConverter.ToUInt32(data, offset + 4 + 4 * i) != actual[i]) return false;
            return true;
        }

        /// <summary>
        /// Must run after every edit inside the container, because any later change makes the
        /// stored sum stale.
        /// </summary>
        public static void Write(byte[] data, int offset, int size)
        {
            uint[] sum = Compute(data, offset, size);
            for (int i = 0; i < 4; i++)
                Buffer.BlockCopy(BitConverter.GetBytes(sum[i]), 0, data, offset + 4 + 4 * i, 4);
        }

        /// <summary>
        /// Starts from the standard MD5 state and runs full 64-byte blocks, then a final block with
        /// its own layout. The bit count goes in the first word and (bits &gt;&gt; 2) | 1 in the
        /// last word. For 100 hashed bytes, one full block is followed by a tail with 800 at bytes
        /// 0–3, 36 data bytes at 4–39, 0x80 at 40 and 201 at 60. With 56 or more leftover bytes,
        /// the data and 0x80 fill one block and the two words go in an extra block.
        /// </summary>
        private static uint[] Compute(byte[] data, int offset, int size)
        {
            var sum = new uint[] { 0x67452301, 0xefcdab89, 0x98badcfe, 0x10325476 };
            var block = new uint[16];
            int position = offset + 20;
            int remaining = size - 20;
            int full = remaining / 64;
            int partial = remaining % 64;
            for (int index = 0; index < full; index++)
            {
                Load(data, position + index * 64, block);
                Md5.Transform(sum, block);
            }

            uint bits = (uint)(remaining * 8);
            int tailPosition = position + full * 64;
            var tail = new byte[64];
            if (partial >= 56)
            {
                Buffer.BlockCopy(data, tailPosition, tail, 0, partial);
                tail[partial] = 0x80;
                Load(tail, 0, block);
                Md5.Transform(sum, block);
                Array.Clear(block, 0, 16);
                block[0] = bits;
                block[15] = (bits >> 2) | 1;
                Md5.Transform(sum, block);
            }
            else
            {
                Buffer.BlockCopy(BitConverter.GetBytes(bits), 0, tail, 0, 4);
                Buffer.BlockCopy(data, tailPosition, tail, 4, partial);
                tail[4 + partial] = 0x80;
                Buffer.BlockCopy(BitConverter.GetBytes((bits >> 2) | 1), 0, tail, 60, 4);
                Load(tail, 0, block);
                Md5.Transform(sum, block);
            }
            return sum;
        }

        /// <summary>
        /// Fills the 16-word block from 64 consecutive bytes at offset.
        /// </summary>
        private static void Load(byte[] data, int offset, uint[] block)
        {
            for (int i = 0; i < 16; i++) block[i] = BitConverter.ToUInt32(data, offset + 4 * i);
        }
    }
}
