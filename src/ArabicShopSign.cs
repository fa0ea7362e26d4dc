/*
 * Holds the TextMeshPro label, base colour and owned material of an Arabic shop sign. Two Harmony
 * prefixes on NetworkSpawner handle lighting and colour updates for it. They skip the original
 * method only when the current container has an ArabicShopSign, and let it run otherwise.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;

public sealed class ArabicShopSign : MonoBehaviour
{
    internal TextMeshPro Text;
    internal Color BaseColor;
    internal Material Material;

    internal void SetLighting(bool night)
    {
        Text.color = BaseColor;
        // Multiplying by 1.5 also scales alpha, so it is reset to 1 on the next line.
        Color emission = night ? Color.white * 1.5f : Color.white;
        emission.a = 1f;
        Material.SetColor("_FaceColor", emission);
    }

    private void OnDestroy()
    {
        // The material is a per-sign copy made by the name patch, so the sign frees it.
        if (Material != null) Destroy(Material);
    }
}

[HarmonyPatch(typeof(NetworkSpawner), "TurnSupermarketLettersEmission")]
internal static class ArabicShopSignLightingPatch
{
    private static bool Prefix(NetworkSpawner __instance, bool __0, GameObject ___currentTextContainerOBJ)
    {
        if (___currentTextContainerOBJ == null) return true;
        var sign = ___currentTextContainerOBJ.GetComponent<ArabicShopSign>();
        if (sign == null) return true;
        sign.SetLighting(__0);
        return false;
    }
}

[HarmonyPatch(typeof(NetworkSpawner), "UpdateSuperMarketColor")]
internal static class ArabicShopSignColorPatch
{
    private static bool Prefix(Color __0, GameObject ___currentTextContainerOBJ)
    {
        if (___currentTextContainerOBJ == null) return true;
        var sign = ___currentTextContainerOBJ.GetComponent<ArabicShopSign>();
        if (sign == null) return true;
        sign.BaseColor = __0;
        sign.Text.color = __0;
        return false;
    }
}
