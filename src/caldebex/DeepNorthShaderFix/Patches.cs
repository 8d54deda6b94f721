/*
 * Harmony hooks keep materials on the current shader: Heightmap materials are checked before
 * Initialize, and scene creation or a successful asset load requests a throttled rescan of all
 * materials.
 */
using HarmonyLib;
using SoftReferenceableAssets;

namespace caldebex.DeepNorthShaderFix;

[HarmonyPatch(typeof(Heightmap), "Initialize")]
internal static class HeightmapInitializePatch
{
    private static void Prefix(Heightmap __instance) => PoleShaders.Ensure(__instance.m_material);
}

[HarmonyPatch(typeof(ZNetScene), "Awake")]
internal static class ZNetSceneAwakePatch
{
    private static void Postfix() => PoleShaders.RequestRescan();
}

[HarmonyPatch(typeof(AssetLoader), "InvokeCallbacks")]
internal static class AssetLoaderInvokeCallbacksPatch
{
    private static void Postfix(LoadResult result)
    {
        if (result == LoadResult.Success) PoleShaders.RequestRescan();
    }
}
