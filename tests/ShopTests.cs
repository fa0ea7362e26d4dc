/*
 * Checks the shop patches. An Arabic supermarket name gets its own TextMeshPro sign that follows
 * the spawner's colour and light, and a Latin name goes back to the prefab letters. The naming tab
 * gains a hidden Arabic keyboard with a globe toggle only when it has both an Erase and a Space
 * key. Tab builds a PlayMaker tab whose Send_Data event appends CharacterToAdd to Typed, so key
 * clicks can be read back.
 */
using System.Linq;
using HutongGames.PlayMaker;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public sealed class ShopTests : Tests
{
    public ShopTests(PluginFixture fixture) : base(fixture) { }

    [Fact]
    public void ArabicNamesGetTheirOwnSignWhichFollowsLightAndColour()
    {
        NetworkSpawner spawner = new GameObject("Spawner", typeof(NetworkSpawner), typeof(GameData)).GetComponent<NetworkSpawner>();
        spawner.containerPrefabOBJ = new GameObject("Container");
        spawner.containerParentOBJ = new GameObject("Sign");
        GameObject letter = new GameObject("A", typeof(BoxCollider));
        letter.GetComponent<BoxCollider>().size = new Vector3(1f, 2f, 1f);
        letter.transform.localScale = new Vector3(1f, 1.5f, 1f);
        spawner.lettersPrefabsArray = new[] { new GameObject("B"), letter };
        spawner.SuperMarketColor = new Color(1f, 0f, 0f);
        spawner.GetComponent<GameData>().timeOfDay = 20f;

        spawner.UpdateSupermarketName("سوق");
        GameObject sign = (GameObject)Field(spawner, "currentTextContainerOBJ");
        Assert.Same(spawner.containerParentOBJ.transform, sign.transform.parent);
        TextMeshPro label = sign.transform.Find("ArabicShopName").GetComponent<TextMeshPro>();
        Assert.Equal(Shaped("سوق"), label.text);
        Assert.Equal(FontStyles.Bold, label.fontStyle);
        Assert.Equal(TextWrappingModes.NoWrap, label.textWrappingMode);
        Assert.Equal(new Color(1f, 0f, 0f), label.color);
        // Three letters at size 100 measure 300 x 100; one letter height is 3.
        Assert.Equal(0.03f, label.transform.localScale.y, 5);
        // The sign has its own material copy, so changing its face colour leaves the font's shared
        // material alone. While lit the face is 1.5 on each colour channel, and turned off it is
        // white.
        Material material = label.fontSharedMaterial;
        Assert.NotSame(label.font.material, material);
        Assert.Equal(new Color(1.5f, 1.5f, 1.5f, 1f), material.GetColor("_FaceColor"));
        spawner.TurnSupermarketLettersEmission(false);
        Assert.Equal(Color.white, material.GetColor("_FaceColor"));
        // A colour set while the letters are off still reaches the label once they are turned on.
        spawner.UpdateSuperMarketColor(new Color(0f, 0f, 1f));
        spawner.TurnSupermarketLettersEmission(true);
        Assert.Equal(new Color(0f, 0f, 1f), label.color);

        spawner.UpdateSupermarketName("ab");
        // Unity's overloaded == reports a destroyed object as null, which Assert.Null would miss;
        // going back to a Latin name destroys the Arabic sign's material.
        Assert.True(material == null);
        GameObject latin = (GameObject)Field(spawner, "currentTextContainerOBJ");
        // The Latin sign carries no added component, and its first child is named after the A
        // prefab.
        Assert.Null(latin.GetComponent<MonoBehaviour>());
        Assert.Equal("A", latin.transform.GetChild(0).name);
        spawner.UpdateSuperMarketColor(new Color(0f, 1f, 0f));
        Assert.Equal(new Color(0f, 1f, 0f), spawner.SuperMarketColor);
    }

    private static void Key(Transform letters, string name, string label, float x, float y)
    {
        GameObject key = new GameObject(name, typeof(RectTransform), typeof(Button));
        key.transform.SetParent(letters, false);
        ((RectTransform)key.transform).anchoredPosition = new Vector2(x, y);
        Label(key.transform, label);
    }

    private static Transform Tab(bool erase, bool reference)
    {
        PlayMakerFSM fsm = new GameObject("Supermarket_Tab", typeof(RectTransform), typeof(PlayMakerFSM)).GetComponent<PlayMakerFSM>();
        fsm.FsmVariables.StringVariables.Add(new FsmString { Name = "CharacterToAdd" });
        FsmString name = new FsmString { Name = "Typed" };
        fsm.FsmVariables.StringVariables.Add(name);
        fsm.Events["Send_Data"] = () => name.Value += fsm.FsmVariables.FindFsmString("CharacterToAdd").Value;
        Transform letters = new GameObject("Letters", typeof(RectTransform)).transform;
        letters.SetParent(fsm.transform, false);
        // Erase at (400, -100) and Space at (300, -150) are optional, so a tab can lack either
        // one.
        if (erase) Key(letters, "Erase", "Erase", 400f, -100f);
        Key(letters, "Letter A", "A", 0f, 0f);
        Key(letters, "Letter B", "B", 60f, 0f);
        if (reference) Key(letters, "Letter Space", "Space", 300f, -150f);
        return letters;
    }

    private static void Click(Transform letters, string key) { letters.Find(key).GetComponent<Button>().onClick.Invoke(); }

    [Fact]
    public void TheNamingTabGetsAnArabicKeyboardOnce()
    {
        Transform letters = null, noErase = null, noReference = null;
        LoadScene(() => { letters = Tab(true, true); noErase = Tab(false, true); noReference = Tab(true, false); });
        // A second scene load makes the scan run again; the key count below shows nothing was
        // added twice.
        LoadScene(null);
        // A tab missing Erase gets no component, and a tab missing either key keeps only its own
        // three keys.
        Assert.Null(noErase.GetComponent<MonoBehaviour>());
        Assert.Equal(3, noErase.childCount);
        Assert.Equal(3, noReference.childCount);
        Transform[] arabic = letters.Cast<Transform>().Where(k => k.name.StartsWith("ArabicKey_")).ToArray();
        // 37 Arabic keys, all hidden until the toggle is clicked; the toggle takes the Space key's
        // y of -150.
        Assert.Equal(37, arabic.Length);
        Assert.All(arabic, k => Assert.False(k.gameObject.activeSelf));
        RectTransform toggle = (RectTransform)letters.Find("ArabicKeyboardToggle");
        Assert.Equal(new Vector2(212f, -150f), toggle.anchoredPosition);

        Click(letters, "ArabicKeyboardToggle");
        Assert.False(letters.Find("Letter A").gameObject.activeSelf);
        Assert.All(arabic, k => Assert.True(k.gameObject.activeSelf));
        // Showing the Arabic keys moves Erase; hiding them puts it back at (400, -100).
        Assert.Equal(new Vector2(422.5f, -105.6f), ((RectTransform)letters.Find("Erase")).anchoredPosition);
        PlayMakerFSM fsm = letters.parent.GetComponent<PlayMakerFSM>();
        Click(letters, "ArabicKey_ب");
        Click(letters, "ArabicKey_لا");
        // The pair key sends both of its letters at once, so Typed holds three characters.
        Assert.Equal("بلا", fsm.FsmVariables.FindFsmString("Typed").Value);
        fsm.enabled = false;
        Click(letters, "ArabicKey_ب");
        // With the FSM disabled, a click leaves CharacterToAdd at the previous key's value.
        Assert.Equal("لا", fsm.FsmVariables.FindFsmString("CharacterToAdd").Value);
        Click(letters, "ArabicKeyboardToggle");
        Assert.True(letters.Find("Letter A").gameObject.activeSelf);
        Assert.False(arabic[0].gameObject.activeSelf);
        Assert.Equal(new Vector2(400f, -100f), ((RectTransform)letters.Find("Erase")).anchoredPosition);

        VertexHelper globe = toggle.Find("Globe").GetComponent<Graphic>().mesh;
        // The counts match 99 quads of four vertices and two three-index triangles: 396 vertices
        // and 594 indices.
        Assert.Equal(99 * 4, globe.currentVertCount);
        Assert.Equal(99 * 2 * 3, globe.currentIndexCount);
    }
}
