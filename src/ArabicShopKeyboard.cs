/*
 * Adds a switchable Arabic layout to the in-game shop-name keyboard. Discover finds each scene FSM
 * named Supermarket_Tab that has a CharacterToAdd string variable, and attaches this component to
 * its Letters child. Initialize sorts the existing keys, clones one letter key into four hidden
 * rows of Arabic keys, and adds a toggle button drawn with a vector globe. A key press writes its
 * string into the FSM variable and fires Send_Data. Toggle swaps which key set is visible and
 * moves the Erase key.
 */
using System.Collections.Generic;
using HutongGames.PlayMaker;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class ArabicShopKeyboard : MonoBehaviour
{
    private PlayMakerFSM nameFsm;
    private readonly List<GameObject> nativeKeys = new List<GameObject>();
    private readonly List<GameObject> arabicKeys = new List<GameObject>();
    private RectTransform erase;
    private Vector2 erasePosition;
    private bool arabic;

    /// <summary>
    /// FindObjectsOfTypeAll also returns prefab assets, so the scene check keeps only live objects.
    /// The existing-component check lets repeated calls add no duplicate.
    /// </summary>
    internal static void Discover()
    {
        foreach (PlayMakerFSM fsm in Resources.FindObjectsOfTypeAll<PlayMakerFSM>())
        {
            if (fsm.gameObject.name != "Supermarket_Tab" || !fsm.gameObject.scene.IsValid()) continue;
            if (fsm.FsmVariables.FindFsmString("CharacterToAdd") == null) continue;
            Transform letters = fsm.transform.Find("Letters");
            if (letters != null && letters.GetComponent<ArabicShopKeyboard>() == null) letters.gameObject.AddComponent<ArabicShopKeyboard>().Initialize(fsm);
        }
    }

    /// <summary>
    /// Every child named "Letter…" whose label is one letter counts as a native key. Any other
    /// labelled "Letter…" child becomes the erase-side template, and the last one found wins.
    /// </summary>
    private void Initialize(PlayMakerFSM fsm)
    {
        nameFsm = fsm;
        GameObject templateKey = null;
        RectTransform templateErase = null;
        foreach (Transform child in transform)
        {
            if (child.name == "Erase")
            {
                erase = child as RectTransform;
                continue;
            }
            TMP_Text label = child.GetComponentInChildren<TMP_Text>(true);
            if (label == null || !child.name.StartsWith("Letter")) continue;
            if (label.text.Length == 1 && char.IsLetter(label.text[0]))
            {
                nativeKeys.Add(child.gameObject);
                if (templateKey == null) templateKey = child.gameObject;
            }
            else templateErase = child as RectTransform;
        }
        // If any needed piece is missing, the component removes itself and the stock keyboard
        // stays unchanged.
        if (templateKey == null || templateErase == null || erase == null)
        {
            Destroy(this);
            return;
        }
        // Saved so Toggle can put Erase back when returning to the native layout.
        erasePosition = erase.anchoredPosition;
        string[][] rows = {
            new[] { "ض", "ص", "ث", "ق", "ف", "غ", "ع", "ه", "خ", "ح", "ج", "د" },
            new[] { "ش", "س", "ي", "ب", "ل", "ا", "ت", "ن", "م", "ك", "ط" },
            new[] { "ئ", "ء", "ؤ", "ر", "لا", "ى", "ة", "و", "ز", "ظ" },
            new[] { "ذ", "آ", "أ", "إ" }
        };
        for (int row = 0; row < rows.Length; row++)
        {
            for (int index = 0; index < rows[row].Length; index++)
            {
                string character = rows[row][index];
                // character is declared inside the loop, so each lambda captures its own string,
                // not the last one.
                var key = CreateKey(templateKey, "ArabicKey_" + character, character, () => AddCharacter(character));
                var rect = (RectTransform)key.transform;
                rect.sizeDelta = new Vector2(48f, 42f);
                // Rows are centred on x = 162.5 with a 53-unit pitch. For the 12-key top row,
                // index 0 gives 162.5 + (0 − 5.5)·53 = −129. Row 3 sits at y = 102 − 3·48 = −42.
                rect.anchoredPosition = new Vector2(162.5f + (index - (rows[row].Length - 1) / 2f) * 53f, 102f - row * 48f);
                key.SetActive(false);
                arabicKeys.Add(key);
            }
        }
        var toggle = CreateKey(templateKey, "ArabicKeyboardToggle", "", Toggle);
        var toggleRect = (RectTransform)toggle.transform;
        // Places the toggle 38 units left of the template's left edge, on the same baseline.
        toggleRect.anchoredPosition = new Vector2(templateErase.anchoredPosition.x - templateErase.sizeDelta.x / 2f - 38f, templateErase.anchoredPosition.y);
        toggleRect.sizeDelta = new Vector2(55f, 55f);
        var icon = new GameObject("Globe", typeof(RectTransform), typeof(ShopKeyboardGlobe));
        icon.transform.SetParent(toggle.transform, false);
        var iconRect = (RectTransform)icon.transform;
        iconRect.sizeDelta = new Vector2(32f, 32f);
        var graphic = icon.GetComponent<ShopKeyboardGlobe>();
        graphic.color = new Color(.12f, .45f, .65f);
        graphic.raycastTarget = false;
    }

    /// <summary>
    /// Clones the template under this object and rewires it as a plain button with the given label.
    /// </summary>
    private GameObject CreateKey(GameObject template, string name, string label, UnityEngine.Events.UnityAction action)
    {
        var key = Instantiate(template, transform);
        key.name = name;
        // Disables the copied FSMs so the clone runs none of the template key's own logic.
        foreach (var fsm in key.GetComponentsInChildren<PlayMakerFSM>(true)) fsm.enabled = false;
        var button = key.GetComponent<Button>();
        // A fresh event drops every listener copied from the template, so only action runs on
        // click.
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(action);
        var text = key.GetComponentInChildren<TMP_Text>(true);
        text.color = new Color(.12f, .12f, .12f, 1f);
        text.fontStyle = FontStyles.Bold;
        text.enableVertexGradient = false;
        text.text = label;
        return key;
    }

    private void AddCharacter(string character)
    {
        var variable = nameFsm.FsmVariables.FindFsmString("CharacterToAdd");
        // Skips the write when the FSM no longer has the variable or is disabled.
        if (variable == null || !nameFsm.enabled) return;
        variable.Value = character;
        nameFsm.SendEvent("Send_Data");
    }

    private void Toggle()
    {
        arabic = !arabic;
        foreach (var key in nativeKeys) key.SetActive(!arabic);
        foreach (var key in arabicKeys) key.SetActive(arabic);
        // In Arabic mode Erase moves to a fixed spot beside the wider layout.
        erase.anchoredPosition = arabic ? new Vector2(422.5f, -105.6f) : erasePosition;
    }
}

public sealed class ShopKeyboardGlobe : MaskableGraphic
{
    /// <summary>
    /// Draws the globe from thin quads: a circle of radius 15, a narrow 6-by-15 ellipse, and three
    /// horizontal lines at y = 0 and ±7.
    /// </summary>
    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        Ring(vh, 15f, 15f);
        Ring(vh, 6f, 15f);
        Line(vh, new Vector2(-15f, 0f), new Vector2(15f, 0f));
        Line(vh, new Vector2(-13f, 7f), new Vector2(13f, 7f));
        Line(vh, new Vector2(-13f, -7f), new Vector2(13f, -7f));
    }

    private void Ring(VertexHelper vh, float x, float y)
    {
        const int segments = 48;
        for (int index = 0; index < segments; index++)
        {
            // Each segment joins two points on the ellipse 2π/48 radians apart.
            float a = index * Mathf.PI * 2f / segments, b = (index + 1) * Mathf.PI * 2f / segments;
            Line(vh, new Vector2(Mathf.Cos(a) * x, Mathf.Sin(a) * y), new Vector2(Mathf.Cos(b) * x, Mathf.Sin(b) * y));
        }
    }

    private void Line(VertexHelper vh, Vector2 a, Vector2 b)
    {
        // The unit normal offsets each end by ±1, giving every line a width of 2 units.
        Vector2 normal = new Vector2(-(b - a).y, (b - a).x).normalized;
        int index = vh.currentVertCount;
        vh.AddVert(a - normal, color, Vector2.zero);
        vh.AddVert(a + normal, color, Vector2.zero);
        vh.AddVert(b + normal, color, Vector2.zero);
        vh.AddVert(b - normal, color, Vector2.zero);
        vh.AddTriangle(index, index + 1, index + 2);
        vh.AddTriangle(index, index + 2, index + 3);
    }
}
