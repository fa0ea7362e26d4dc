/*
 * Replaces the shop-name update when the name contains any character from the Arabic blocks and an
 * Arabic font is available. The old container is destroyed and a new one built with a TextMeshPro
 * label. The label is scaled to match the size of the game's letter prefabs, and an ArabicShopSign
 * with its own material copy is attached. In every other case the original method runs.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;

[HarmonyPatch(typeof(NetworkSpawner), "UpdateSupermarketName")]
internal static class ArabicShopSignPatch
{
    private static bool Prefix(NetworkSpawner __instance, string __0, ref GameObject ___currentTextContainerOBJ)
    {
        if (string.IsNullOrEmpty(__0)) return true;
        bool arabic = false;
        // Ranges cover the Arabic block and Arabic Presentation Forms A and B. A single match is
        // enough.
        foreach (char c in __0) if ((c >= '\u0600' && c <= '\u06ff') || (c >= '\ufb50' && c <= '\ufdff') || (c >= '\ufe70' && c <= '\ufeff')) arabic = true;
        if (!arabic) return true;
        var font = ArabicLocalizationPlugin.GetArabicFont();
        if (font == null) return true;
        if (___currentTextContainerOBJ != null) UnityEngine.Object.Destroy(___currentTextContainerOBJ);
        var container = UnityEngine.Object.Instantiate(__instance.containerPrefabOBJ, __instance.containerParentOBJ.transform);
        ___currentTextContainerOBJ = container;
        var labelObject = new GameObject("ArabicShopName", typeof(RectTransform), typeof(TextMeshPro));
        labelObject.transform.SetParent(container.transform, false);
        labelObject.transform.localRotation = Quaternion.identity;
        var label = labelObject.GetComponent<TextMeshPro>();
        label.font = font;
        label.fontSharedMaterial = font.material;
        float letterHeight = 1f, verticalCenter = .5f;
        // Uses the first prefab that has a BoxCollider to get its letter height and vertical
        // centre. If there is none, the defaults 1 and 0.5 stay.
        foreach (var prefab in __instance.lettersPrefabsArray)
        {
            var collider = prefab == null ? null : prefab.GetComponent<BoxCollider>();
            if (collider == null) continue;
            letterHeight = Mathf.Max(.1f, collider.size.y * Mathf.Abs(prefab.transform.localScale.y));
            verticalCenter = collider.center.y * prefab.transform.localScale.y;
            break;
        }
        label.rectTransform.sizeDelta = new Vector2(letterHeight * 20f, letterHeight * 1.5f);
        label.alignment = TextAlignmentOptions.Center;
        label.textWrappingMode = TextWrappingModes.NoWrap;
        label.overflowMode = TextOverflowModes.Overflow;
        label.fontStyle = FontStyles.Bold;
        label.enableAutoSizing = false;
        label.fontSize = 100;
        label.color = __instance.SuperMarketColor;
        label.text = __0;
        label.enableAutoSizing = false;
        label.fontSize = 100;
        // Forces a layout so textBounds reflects the text at size 100 before scaling.
        label.ForceMeshUpdate();
        Bounds bounds = label.textBounds;
        if (bounds.size.y > .0001f && bounds.size.x > .0001f)
        {
            // Fits the text within one letter height and 20 letter widths. With height 1 and
            // bounds of 300 by 50, this gives min(1/50, 20/300) = 0.02.
            float scale = Mathf.Min(letterHeight / bounds.size.y, letterHeight * 20f / bounds.size.x);
            labelObject.transform.localScale = Vector3.one * scale;
            // Offsets by the scaled bounds centre so the text sits centred on the letter's
            // vertical centre.
            labelObject.transform.localPosition = new Vector3(-bounds.center.x * scale, verticalCenter - bounds.center.y * scale, 0f);
        }
        var component = container.AddComponent<ArabicShopSign>();
        component.Text = label;
        component.BaseColor = __instance.SuperMarketColor;
        component.Material = new Material(font.material);
        label.fontSharedMaterial = component.Material;
        var gameData = __instance.GetComponent<GameData>();
        // From 19.0 in timeOfDay onward, the sign starts in night lighting.
        component.SetLighting(gameData != null && gameData.timeOfDay >= 19f);
        return false;
    }
}
