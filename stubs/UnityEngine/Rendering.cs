// Stand-in for the Unity engine's shaders, materials and asset bundles. A bundle is loaded plainly:
// each shader name the engine knows and the file's bytes carry becomes a new Shader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public class Shader : Object
    {
        private static readonly Dictionary<string, int> PropertyIds = new();
        private static readonly HashSet<string> KnownNames = new();

        public Shader(string name, int renderQueue = 2000)
        {
            this.name = name;
            this.renderQueue = renderQueue;
            lock (KnownNames) KnownNames.Add(name);
        }

        public int renderQueue { get; }
        public bool isSupported => true;

        /// <summary>The bundle file the shader was loaded from; null for the game's own shaders.</summary>
        public string SourceFile { get; internal set; }

        public static int PropertyToID(string name)
        {
            lock (PropertyIds)
            {
                if (!PropertyIds.TryGetValue(name, out int id)) PropertyIds[name] = id = PropertyIds.Count + 1;
                return id;
            }
        }

        public static Shader Find(string name) =>
            Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(s => s.name == name && s.SourceFile == null);

        internal static string[] Names()
        {
            lock (KnownNames) return KnownNames.ToArray();
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<int, float[]> _floatArrays = new();
        private Shader _shader;

        /// <summary>Stands in for the renderer: raised whenever a material's shader changes.</summary>
        public static event Action<Material> ShaderChanged;

        public Material(Shader shader)
        {
            _shader = shader;
            renderQueue = shader.renderQueue;
        }

        public int renderQueue { get; set; }

        /// <summary>As in Unity, a new shader resets the render queue to its own and drops the float arrays.</summary>
        public Shader shader
        {
            get => _shader;
            set
            {
                _shader = value;
                renderQueue = value.renderQueue;
                _floatArrays.Clear();
                ShaderChanged?.Invoke(this);
            }
        }

        public float[] GetFloatArray(int nameID) => _floatArrays.TryGetValue(nameID, out var values) ? values : null;

        public void SetFloatArray(int nameID, float[] values) => _floatArrays[nameID] = (float[])values.Clone();
    }

    public class AssetBundle : Object
    {
        private readonly List<Object> _assets = new();

        /// <summary>A file that is not a UnityFS bundle gives a request whose assetBundle is null.</summary>
        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            if (!Encoding.ASCII.GetString(bytes, 0, Math.Min(8, bytes.Length)).StartsWith("UnityFS\0"))
                return new AssetBundleCreateRequest(null);
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            foreach (string shaderName in Shader.Names())
            {
                if (bytes.AsSpan().IndexOf(Encoding.UTF8.GetBytes(shaderName)) >= 0)
                    bundle._assets.Add(new Shader(shaderName) { SourceFile = path });
            }

            return new AssetBundleCreateRequest(bundle);
        }

        public AssetBundleRequest LoadAllAssetsAsync<T>() where T : Object =>
            new(_assets.Where(asset => asset is T && asset != null).ToArray());

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) _assets.ForEach(Destroy);
            Destroy(this);
        }
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        internal AssetBundleCreateRequest(AssetBundle bundle) => assetBundle = bundle;

        public AssetBundle assetBundle { get; }
    }

    public class AssetBundleRequest : AsyncOperation
    {
        internal AssetBundleRequest(Object[] assets) => allAssets = assets;

        public Object[] allAssets { get; }
    }
}
