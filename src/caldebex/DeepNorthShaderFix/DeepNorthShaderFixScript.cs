/*
 * Rebuilds five of the game's terrain, vegetation, piece, rock and water shaders for a configured
 * world radius, and moves every material that uses them between the vanilla and the patched
 * versions. Awake registers a server-synced radius setting, applies the Harmony patches and queues
 * the first radius. Update then drives PoleShaders.Tick, which starts either the rebuild coroutine
 * or a throttled material rescan. Patched bundles are built on a worker task from the game's
 * SoftRef bundles and cached on disk under a hash-based name. They are then loaded back on the
 * main thread. A file watcher reloads the config once edits have settled, except on connected
 * clients.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ServerSync;
using UnityEngine;
using UnityEngine.Rendering;

namespace caldebex.DeepNorthShaderFix;

[BepInPlugin(ModGUID, ModName, ModVersion)]
[BepInDependency(ExpandWorldSizeGUID, BepInDependency.DependencyFlags.HardDependency)]
public class DeepNorthShaderFixPlugin : BaseUnityPlugin
{
    public const string ModGUID = "caldebex.DeepNorthShaderFix";
    public const string ModName = "DeepNorthShaderFix";
    /// <summary>
    /// ModVersion is both the ConfigSync minimum version and part of every cache key, so changing
    /// it gives every cached bundle a new name and lets the old ones be removed as stale.
    /// </summary>
    public const string ModVersion = "1.0.3";

    private const string ExpandWorldSizeGUID = "expand_world_size";

    /// <summary>
    /// These bounds feed the AcceptableValueRange of the World radius entry, so BepInEx clamps
    /// out-of-range values into 1000..100000.
    /// </summary>
    private const float MinRadius = 1000f;
    private const float MaxRadius = 100000f;

    internal static ManualLogSource Log;
    internal static ConfigEntry<float> WorldRadius;

    /// <summary>
    /// This is the quiet gap required before a reload; for example, events at 0, 0.3 and 0.5 s lead
    /// to a single reload at about 1.25 s.
    /// </summary>
    private const float ConfigReloadQuietSeconds = 0.75f;

    private readonly Harmony _harmony = new(ModGUID);

    internal static ConfigSync ConfigSync;

    private static ConfigEntry<bool> _serverConfigLocked;

    private FileSystemWatcher _configWatcher;

    /// <summary>
    /// Each watcher event moves _lastCfgWriteUtc forward, and _ignoreEventsUntilUtc drops events
    /// for one second after this plugin's own reload.
    /// </summary>
    private DateTime _lastCfgWriteUtc = DateTime.MinValue;
    private DateTime _ignoreEventsUntilUtc = DateTime.MinValue;
    /// <summary>
    /// This flag is true while a reload coroutine is pending, so a burst of events starts only one
    /// coroutine.
    /// </summary>
    private bool _reloadScheduled;

    private void Awake()
    {
        Log = Logger;

        // ConfigSync has to exist before Cfg runs so the radius entry gets registered with it; if
        // setup throws before ConfigSync is assigned, Cfg still binds the entry locally.
        bool syncReady = BeginConfigSetup();

        WorldRadius = Cfg("1 - General", "World radius", 10000f, new ConfigDescription(
            "Must be the same value as 'World radius' in expand_world_size.cfg. " +
            "If 'Stretch world' is not 1, use World radius divided by Stretch world. " +
            "10000 is vanilla and keeps the original terrain shader.",
            new AcceptableValueRange<float>(MinRadius, MaxRadius)));

        EndConfigSetup(syncReady);

        // Request only stores the value; the rebuild itself starts on the next Tick, whatever
        // changed the setting.
        WorldRadius.SettingChanged += (_, _) => PoleShaders.Request(WorldRadius.Value);
        _harmony.PatchAll();
        // The handler was attached after binding, so the value loaded from the file never raises
        // SettingChanged and has to be requested here.
        PoleShaders.Request(WorldRadius.Value);
    }

    /// <summary>
    /// Tick both starts its coroutines on this component and is the only thing that moves
    /// PoleShaders forward.
    /// </summary>
    private void Update() => PoleShaders.Tick(this);

    private void OnDestroy()
    {
        // Disposing the watcher first means no new reload gets scheduled while Harmony patches are
        // being removed.
        DisposeConfigWatcher();
        _harmony.UnpatchSelf();
    }

    private bool BeginConfigSetup()
    {
        // With autosave off, binding each entry does not rewrite the file; EndConfigSetup saves
        // once and turns autosave back on.
        Config.SaveOnConfigSet = false;

        try
        {
            ConfigSync = new ConfigSync(ModGUID)
                {
                    DisplayName = ModName,
                    CurrentVersion = ModVersion,
                    MinimumRequiredVersion = ModVersion,
                    ModRequired = true,
                };

            // The lock entry is bound directly rather than through Cfg, so it carries no sync
            // suffix, and ServerSync treats it as the locking entry.
            _serverConfigLocked = Config.Bind("1 - General", "Lock Configuration", true,
                new ConfigDescription(
                    "If true, the server locks synchronized configs.",
                    null,
                    new ConfigurationManagerAttributes { Browsable = false }));

            ConfigSync.AddLockingConfigEntry(_serverConfigLocked);
            return true;
        }
        catch (Exception ex)
        {
            Log.LogError("[ConfigSync] " + ex);
            // Returning false means no file watcher is created, but the radius entry is still
            // bound.
            return false;
        }
    }

    private void EndConfigSetup(bool syncReady)
    {
        Config.Save();

        Config.SaveOnConfigSet = true;

        if (syncReady)
        {
            SetupConfigWatcher();
        }
    }

    private ConfigEntry<T> Cfg<T>(string section, string key, T defaultValue,
        ConfigDescription description, bool synced = true)
    {
        // For example, the radius description ends in " [Synced with Server]"; the value range and
        // the tags are carried over unchanged.
        ConfigDescription extendedDescription = new(
            description.Description + (synced ? " [Synced with Server]" : " [Not Synced with Server]"),
            description.AcceptableValues, description.Tags);

        ConfigEntry<T> configEntry = Config.Bind(section, key, defaultValue, extendedDescription);

        // ConfigSync is null when setup failed, and then no sync registration happens; with synced
        // false the entry is registered but not synchronized.
        SyncedConfigEntry<T> syncedConfigEntry = ConfigSync?.AddConfigEntry(configEntry);
        if (syncedConfigEntry != null)
        {
            syncedConfigEntry.SynchronizedConfig = synced;
        }

        return configEntry;
    }

    private void SetupConfigWatcher()
    {
        // Disposing any earlier watcher first keeps two watchers from scheduling reloads at once.
        DisposeConfigWatcher();
        try
        {
            // Only this plugin's own cfg file name in the config folder is watched.
            _configWatcher =
                new FileSystemWatcher(Paths.ConfigPath, Path.GetFileName(Config.ConfigFilePath))
                    {
                        IncludeSubdirectories = false,
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite |
                                       NotifyFilters.CreationTime,
                        SynchronizingObject = ThreadingHelper.SynchronizingObject,
                    };
            _configWatcher.Changed += OnConfigFileChanged;
            // Created and Renamed are handled too, so a save that replaces the file rather than
            // writing into it also triggers a reload.
            _configWatcher.Created += OnConfigFileChanged;
            _configWatcher.Renamed += OnConfigFileChanged;
            _configWatcher.EnableRaisingEvents = true;
        }
        catch (Exception ex)
        {
            Log.LogError("[ConfigWatcher] " + ex);
            // Leaving the watcher null makes any pending reload coroutine stop without reloading.
            _configWatcher = null;
        }
    }

    private void DisposeConfigWatcher()
    {
        if (_configWatcher != null)
        {
            _configWatcher.EnableRaisingEvents = false;
            _configWatcher.Dispose();
            _configWatcher = null;
        }

        // Clearing the flag lets a new watcher schedule reloads; a coroutine that is still pending
        // sees a null or different watcher and does nothing.
        _reloadScheduled = false;
    }

    private void OnConfigFileChanged(object sender, FileSystemEventArgs e)
    {
        if (DateTime.UtcNow < _ignoreEventsUntilUtc)
        {
            return;
        }

        // Each event pushes the quiet period forward even when a reload is already scheduled.
        _lastCfgWriteUtc = DateTime.UtcNow;
        if (_reloadScheduled)
        {
            return;
        }

        _reloadScheduled = true;
        StartCoroutine(ReloadConfigAfterQuietPeriod());
    }

    private IEnumerator ReloadConfigAfterQuietPeriod()
    {
        // The loop checks once per frame until no event has arrived for ConfigReloadQuietSeconds.
        while ((DateTime.UtcNow - _lastCfgWriteUtc).TotalSeconds < ConfigReloadQuietSeconds)
        {
            yield return null;
        }

        _reloadScheduled = false;
        // The watcher is held locally so the finally block can tell whether it was replaced or
        // disposed during the reload.
        FileSystemWatcher watcher = _configWatcher;
        if (watcher == null)
        {
            yield break;
        }

        // The reload runs in the main menu (no ZNet) or on a server; a connected client skips it.
        if (ZNet.instance != null && !ZNet.instance.IsServer())
        {
            yield break;
        }

        // Events are off during Reload, and the one-second window that follows also drops
        // notifications that arrive late.
        watcher.EnableRaisingEvents = false;
        try
        {
            Config.Reload();
            _ignoreEventsUntilUtc = DateTime.UtcNow.AddSeconds(1);
        }
        catch (Exception e)
        {
            Log.LogError("[ConfigReload] " + e);
        }
        finally
        {
            // Events are turned back on only if the same watcher is still installed; a disposed
            // watcher is left alone.
            if (ReferenceEquals(_configWatcher, watcher))
            {
                watcher.EnableRaisingEvents = true;
            }
        }
    }

    /// <summary>
    /// This is passed as a config tag, and a configuration manager that reads Browsable hides the
    /// entry.
    /// </summary>
    private sealed class ConfigurationManagerAttributes
    {
        public bool? Browsable = false;
    }
}

internal static class PoleShaders
{
    /// <summary>
    /// The Heightmap bundle acts as the template and is passed with every target's source bundle to
    /// CreatePatchedBundle.
    /// </summary>
    private const string TemplateAssetPath = "Assets/Shaders/Heightmap.shader";

    private static readonly int DepthProperty = Shader.PropertyToID("_depth");

    /// <summary>
    /// Vanilla records the game's shader, while Patched, Bundle and File are set and cleared
    /// together by Swap for the currently loaded patched version.
    /// </summary>
    private sealed class ShaderTarget
    {
        public readonly string Name;
        public readonly string AssetPath;
        public Shader Vanilla;
        public Shader Patched;
        public AssetBundle Bundle;
        public string File;

        public ShaderTarget(string name, string assetPath)
        {
            Name = name;
            AssetPath = assetPath;
        }
    }

    /// <summary>
    /// Name has to equal shader.name for Classify and FindVanilla to match, and AssetPath is the
    /// key looked up in the manifest.
    /// </summary>
    private static readonly ShaderTarget[] Targets =
    {
        new("Custom/Heightmap", "Assets/Shaders/Heightmap.shader"),
        new("Custom/Vegetation", "Assets/Shaders/Vegetation.shader"),
        new("Custom/Piece", "Assets/Shaders/Piece.shader"),
        new("Custom/StaticRock", "Assets/Shaders/StaticRock.shader"),
        new("Custom/Water", "Assets/Shaders/Water.shader"),
    };

    /// <summary>
    /// This field must stay declared after Targets; static fields initialise in order, and
    /// CreateLookup would otherwise iterate a null array and fail the type initialiser.
    /// </summary>
    private static readonly Dictionary<string, ShaderTarget> TargetsByName = CreateLookup();

    private sealed class BuildResult
    {
        public readonly Dictionary<ShaderTarget, string> Files = new();
        public readonly List<string> Errors = new();
    }

    private const string SoftRefFolder = "SoftRef";
    private const string BundlesFolder = "Bundles";
    private const string ManifestFile = "manifest_extended";
    private const string BundlePrefix = "bundle:";
    private const string PathPrefix = "path in bundle:";

    private const string CacheExtension = ".bundle";
    private const string TempExtension = ".tmp";
    private const int CacheFormat = 2;
    private const float RescanInterval = 0.5f;

    /// <summary>
    /// KnownShaders maps each recognised shader object, vanilla or patched, to its target, while
    /// IgnoredShaders remembers non-target shaders so their names are not looked up again.
    /// </summary>
    private static readonly Dictionary<Shader, ShaderTarget> KnownShaders = new();
    private static readonly HashSet<Shader> IgnoredShaders = new();

    /// <summary>
    /// The patched shaders share their vanilla names, so OwnShaders keeps FindVanilla from picking
    /// them; RetiredFiles lists bundle files that stay loaded and so must survive cache cleanup.
    /// </summary>
    private static readonly HashSet<Shader> OwnShaders = new();
    private static readonly List<string> RetiredFiles = new();

    /// <summary>
    /// Both radius fields start equal, so no rebuild starts until Request stores a different value.
    /// </summary>
    private static float _requestedRadius = ShaderPatcher.VanillaRadius;
    private static float _appliedRadius = ShaderPatcher.VanillaRadius;
    private static bool _busy;
    private static bool _rescanRequested;
    private static float _nextRescan;

    public static void Request(float radius) => _requestedRadius = radius;

    public static void RequestRescan() => _rescanRequested = true;

    // Once per frame: start a rebuild when the radius changed, otherwise put materials created or
    // swapped after the last pass on the current shader.
    public static void Tick(MonoBehaviour host)
    {
        // Nothing runs unless the device is Direct3D 11; elsewhere requests are stored but never
        // applied.
        if (_busy || SystemInfo.graphicsDeviceType != GraphicsDeviceType.Direct3D11)
        {
            return;
        }

        // A radius change takes priority over a rescan, and a request that arrives during Apply is
        // picked up afterwards because Apply records the radius it actually built.
        if (_requestedRadius != _appliedRadius)
        {
            _busy = true;
            host.StartCoroutine(Apply(_requestedRadius));
        }
        else if (_rescanRequested && Time.unscaledTime >= _nextRescan)
        {
            _rescanRequested = false;
            _nextRescan = Time.unscaledTime + RescanInterval;
            // Without patched shaders there is nothing to swap to, so the rescan is skipped.
            if (HasPatched())
            {
                SwapMaterials();
            }
        }
    }

    public static void Ensure(Material material)
    {
        if (material == null) return;
        Shader sourceShader = material.shader;
        ShaderTarget target = Classify(sourceShader);
        if (target == null) return;
        Shader desired = Desired(target);
        // A null desired shader means neither a patched nor a vanilla shader is known yet, and the
        // material is left as it is.
        if (desired != null && sourceShader != desired)
        {
            Assign(material, desired);
        }
    }

    private static IEnumerator Apply(float radius)
    {
        Dictionary<ShaderTarget, PendingShader> loaded = new();

        // At the vanilla radius, loaded stays empty and Swap returns every target to its vanilla
        // shader.
        if (radius != ShaderPatcher.VanillaRadius)
        {
            string softRef = Path.Combine(Application.streamingAssetsPath, SoftRefFolder);
            string cacheFolder = Path.Combine(Paths.CachePath, "DeepNorthShaderFix");
            // The files in use are collected on the main thread before the task starts, so cache
            // cleanup cannot delete a bundle that is still loaded.
            string[] inUse = FilesInUse();
            // Build uses only file I/O and the values passed in, which lets it run off the main
            // thread.
            Task<BuildResult> build = Task.Run(() => Build(radius, softRef, cacheFolder, inUse));
            while (!build.IsCompleted) yield return null;

            BuildResult result = build.Result;
            foreach (string error in result.Errors)
                DeepNorthShaderFixPlugin.Log.LogError(error + " (keeping the vanilla shader)");

            // A failure here affects only that target, which falls back to vanilla in Swap.
            foreach (KeyValuePair<ShaderTarget, string> file in result.Files)
            {
                AssetBundleCreateRequest bundleRequest = AssetBundle.LoadFromFileAsync(file.Value);
                yield return bundleRequest;

                AssetBundle bundle = bundleRequest.assetBundle;
                if (bundle == null)
                {
                    DeepNorthShaderFixPlugin.Log.LogError(
                        file.Key.Name + ": Unity refused to load the patched shader bundle (keeping the vanilla shader)");
                    continue;
                }

                AssetBundleRequest assetRequest = bundle.LoadAllAssetsAsync<Shader>();
                yield return assetRequest;

                Shader shader = null;
                foreach (UnityEngine.Object asset in assetRequest.allAssets)
                {
                    // Only a shader whose name matches the target is accepted; if several match,
                    // the last one wins.
                    if (asset is Shader candidate && candidate.name == file.Key.Name) shader = candidate;
                }

                if (shader == null || !shader.isSupported)
                {
                    DeepNorthShaderFixPlugin.Log.LogError(
                        file.Key.Name + ": patched shader is missing or not supported by this GPU (keeping the vanilla shader)");
                    // Unload(true) frees both the bundle and the rejected shader.
                    bundle.Unload(true);
                    continue;
                }

                loaded[file.Key] = new PendingShader(bundle, shader, file.Value);
            }
        }

        Swap(loaded);
        // The radius this run built is recorded, not _requestedRadius, which may have changed in
        // the meantime.
        _appliedRadius = radius;
        _busy = false;
    }

    private readonly struct PendingShader
    {
        public readonly AssetBundle Bundle;
        public readonly string File;
        public readonly Shader Shader;

        public PendingShader(AssetBundle bundle, Shader shader, string file)
        {
            File = file;
            Bundle = bundle;
            Shader = shader;
        }
    }

    private static void Swap(Dictionary<ShaderTarget, PendingShader> loaded)
    {
        List<PendingShader> replaced = new();
        foreach (ShaderTarget target in Targets)
        {
            // The old patched set is collected first, so it is unloaded only after materials have
            // moved off it.
            if (target.Bundle != null && target.Patched != null && target.File != null)
                replaced.Add(new PendingShader(target.Bundle, target.Patched, target.File));
            target.Patched = null;
            target.Bundle = null;
            target.File = null;

            if (loaded.TryGetValue(target, out PendingShader pending))
            {
                target.Patched = pending.Shader;
                target.Bundle = pending.Bundle;
                target.File = pending.File;
                // New patched shaders are registered before SwapMaterials so Classify recognises
                // them by object, since their names match the vanilla ones.
                KnownShaders[pending.Shader] = target;
                OwnShaders.Add(pending.Shader);
            }
        }

        HashSet<Shader> notDrawable = SwapMaterials();

        foreach (PendingShader pending in replaced)
        {
            // An old shader that some material still uses, with no replacement available, would be
            // destroyed by Unload(true), so it stays loaded and its file is protected from
            // cleanup.
            if (notDrawable.Contains(pending.Shader))
            {
                DeepNorthShaderFixPlugin.Log.LogError(
                    pending.Shader.name + ": the vanilla shader is not available, keeping the patched one loaded");
                RetiredFiles.Add(pending.File);
                continue;
            }

            KnownShaders.Remove(pending.Shader);
            OwnShaders.Remove(pending.Shader);
            pending.Bundle.Unload(true);
        }
    }

    // Returns the shaders of materials that have neither a patched nor a vanilla shader to go to.
    private static HashSet<Shader> SwapMaterials()
    {
        // A vanilla lookup happens only for targets with nothing to draw with; a target with a
        // patched shader or a recorded vanilla one keeps it.
        foreach (ShaderTarget target in Targets)
        {
            if (target.Patched == null && target.Vanilla == null)
                target.Vanilla = FindVanilla(target);
        }

        HashSet<Shader> notDrawable = new();
        // FindObjectsOfTypeAll also returns materials that are loaded but not in a scene, so
        // assets are updated as well.
        foreach (Material material in Resources.FindObjectsOfTypeAll<Material>())
        {
            Shader sourceShader = material.shader;
            ShaderTarget target = Classify(sourceShader);
            if (target == null)
            {
                continue;
            }

            Shader desired = Desired(target);
            if (desired == null)
            {
                notDrawable.Add(sourceShader);
            }
            else if (sourceShader != desired)
            {
                Assign(material, desired);
            }
        }

        return notDrawable;
    }

    private static Shader Desired(ShaderTarget target) =>
        target.Patched != null ? target.Patched : target.Vanilla;

    private static Shader FindVanilla(ShaderTarget target)
    {
        foreach (Shader shader in Resources.FindObjectsOfTypeAll<Shader>())
        {
            // Patched shaders are skipped because they carry the same name as the vanilla one.
            if (OwnShaders.Contains(shader) || shader.name != target.Name)
            {
                continue;
            }

            KnownShaders[shader] = target;
            return shader;
        }

        return null;
    }

    // Every shader ever seen has to be recognised again after its material is reassigned, so the
    // recorded vanilla shader is classified by object and anything else by name.
    private static ShaderTarget Classify(Shader shader)
    {
        if (shader == null) return null;
        if (KnownShaders.TryGetValue(shader, out ShaderTarget target)) return target;
        if (IgnoredShaders.Contains(shader)) return null;
        if (!TargetsByName.TryGetValue(shader.name, out target))
        {
            IgnoredShaders.Add(shader);
            return null;
        }

        // The first target-named shader seen by name becomes Vanilla, overwriting any earlier
        // record.
        target.Vanilla = shader;
        KnownShaders[shader] = target;
        return target;
    }

    private static void Assign(Material material, Shader shader)
    {
        // The render queue and the _depth array are read before the shader changes and written
        // back afterwards; the array is restored only when it is non-empty.
        int renderQueue = material.renderQueue;
        float[] depth = material.GetFloatArray(DepthProperty);
        material.shader = shader;
        material.renderQueue = renderQueue;
        if (depth != null && depth.Length > 0)
        {
            material.SetFloatArray(DepthProperty, depth);
        }
    }

    private static string[] FilesInUse()
    {
        // Retired files are included so RemoveStaleCache keeps bundles that are still loaded.
        List<string> files = new(RetiredFiles);
        foreach (ShaderTarget target in Targets)
        {
            if (target.File != null) files.Add(target.File);
        }

        return files.ToArray();
    }

    private static bool HasPatched()
    {
        foreach (ShaderTarget target in Targets)
        {
            if (target.Patched != null) return true;
        }

        return false;
    }

    private static BuildResult Build(float radius, string softRef, string cacheFolder, string[] inUse)
    {
        BuildResult result = new();
        try
        {
            string bundleFolder = Path.Combine(softRef, BundlesFolder);
            Dictionary<string, string> bundleNames =
                ReadBundleNames(Path.Combine(softRef, ManifestFile));

            // A missing template entry aborts the whole build through the outer catch, whereas a
            // missing target entry fails only that target.
            string template = Path.Combine(bundleFolder, GetBundle(bundleNames, TemplateAssetPath));
            Directory.CreateDirectory(cacheFolder);

            ShaderTemplate templateShader = null;
            // The keep set ignores case and starts with the in-use files, and every target's
            // current cache name is added to it.
            HashSet<string> keep = new(inUse, StringComparer.OrdinalIgnoreCase);
            foreach (ShaderTarget target in Targets)
            {
                try
                {
                    string source = Path.Combine(bundleFolder, GetBundle(bundleNames, target.AssetPath));
                    string file = Path.Combine(cacheFolder, CacheName(target, source, template, radius));
                    keep.Add(file);

                    // An existing cache file is reused as is; WriteCache only ever puts complete
                    // files under the final name.
                    if (File.Exists(file))
                    {
                        result.Files[target] = file;
                        continue;
                    }

                    // The template is read at most once, and only if some target actually needs
                    // building.
                    templateShader ??= ShaderTemplate.Read(template);
                    ShaderSource shaderSource = ShaderSource.Read(source, target.AssetPath, target.Name);
                    byte[] bytes = ShaderPatcher.CreatePatchedBundle(templateShader, shaderSource, radius);
                    WriteCache(file, bytes);
                    result.Files[target] = file;
                }
                catch (Exception ex)
                {
                    // A failing target adds one error and the remaining targets still build.
                    result.Errors.Add(target.Name + ": " + ex.Message);
                }
            }

            // Cleanup runs after every target has added its name to keep, so current files are
            // never removed.
            RemoveStaleCache(cacheFolder, keep);
        }
        catch (Exception ex)
        {
            result.Errors.Add("Could not prepare the patched shaders: " + ex.Message);
        }

        return result;
    }

    private static string CacheName(ShaderTarget target, string sourcePath, string templatePath, float radius)
    {
        FileInfo sourceInfo = new(sourcePath);
        FileInfo templateInfo = new(templatePath);
        // The key changes whenever the source or template bundle changes size or write time, or
        // whenever the radius, mod version or cache format changes, which gives the cache file a
        // new name.
        string key = string.Join("|", new[]
        {
            target.Name,
            sourceInfo.Length.ToString(),
            sourceInfo.LastWriteTimeUtc.Ticks.ToString(),
            templateInfo.Length.ToString(),
            templateInfo.LastWriteTimeUtc.Ticks.ToString(),
            radius.ToString("R"),
            DeepNorthShaderFixPlugin.ModVersion,
            CacheFormat.ToString(),
        });

        using (MD5 md5 = MD5.Create())
        {
            byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(key));
            // For example, "Custom/Heightmap" becomes "Heightmap_" followed by 16 hex digits from
            // the first 8 hash bytes, then ".bundle"; a name without '/' is kept whole.
            StringBuilder name = new(target.Name.Substring(target.Name.IndexOf('/') + 1));
            name.Append('_');
            for (int i = 0; i < 8; i++) name.Append(hash[i].ToString("x2"));
            return name.Append(CacheExtension).ToString();
        }
    }

    private static void WriteCache(string path, byte[] bytes)
    {
        // Writing to a .tmp file first means an interrupted write never leaves a partial .bundle
        // that File.Exists would later reuse; leftover .tmp files are later removed as stale.
        string temp = path + TempExtension;
        File.WriteAllBytes(temp, bytes);
        if (File.Exists(path))
        {
            File.Delete(path);
        }

        File.Move(temp, path);
    }

    private static void RemoveStaleCache(string folder, HashSet<string> keep)
    {
        foreach (string file in Directory.GetFiles(folder))
        {
            if (keep.Contains(file))
            {
                continue;
            }

            try
            {
                // Files that are locked or not accessible are skipped silently and tried again on
                // the next build.
                File.Delete(file);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    private static Dictionary<string, string> ReadBundleNames(string manifestPath)
    {
        Dictionary<string, string> names = new(StringComparer.OrdinalIgnoreCase);
        string[] lines = File.ReadAllLines(manifestPath);
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i].Trim();
            if (!line.StartsWith(PathPrefix, StringComparison.Ordinal))
            {
                continue;
            }

            string asset = line.Substring(PathPrefix.Length).Trim();
            // This looks back at most three lines, nearest first; for example, a "bundle: X" line
            // two lines above "path in bundle: Assets/Shaders/Water.shader" maps that asset to X,
            // and an asset with no such line is left out.
            for (int j = i - 1; j >= 0 && j >= i - 3; j--)
            {
                string previous = lines[j].Trim();
                if (!previous.StartsWith(BundlePrefix, StringComparison.Ordinal))
                {
                    continue;
                }

                names[asset] = previous.Substring(BundlePrefix.Length).Trim();
                break;
            }
        }

        return names;
    }

    private static string GetBundle(Dictionary<string, string> bundleNames, string assetPath)
    {
        if (bundleNames.TryGetValue(assetPath, out string bundle))
        {
            return bundle;
        }

        // The exception is caught by Build, either per target or for the whole build.
        throw new InvalidDataException(assetPath + " not found in manifest_extended");
    }

    private static Dictionary<string, ShaderTarget> CreateLookup()
    {
        Dictionary<string, ShaderTarget> lookup = new();
        foreach (ShaderTarget target in Targets) lookup[target.Name] = target;
        return lookup;
    }
}
