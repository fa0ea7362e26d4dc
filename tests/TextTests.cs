/*
 * Checks text handling in Arabic mode for localized strings, TextMeshPro labels, long wrapped
 * text, labels set by script or loaded with a scene, legacy UI Text and immediate-mode GUI. Most
 * tests make a label with Arabic on or off and click the language buttons. They check the shaped
 * Arabic with its font and sizing, then check that turning Arabic off restores the label's earlier
 * values exactly.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public sealed class TextTests : Tests
{
    public TextTests(PluginFixture fixture) : base(fixture) { }

    [Fact]
    public void LocalizedStringsFollowTheLanguage()
    {
        Arabic(false);
        new GameObject("Localization", typeof(LocalizationManager));
        GameObject title = new GameObject("Title", typeof(RectTransform), typeof(SetLocalizationString));
        // Field writes the private key the component reads, and the label below is its child.
        Field(title.GetComponent<SetLocalizationString>(), "localizationKey", "menu_settings");
        TMP_Text text = Label(title.transform, "Settings");
        Arabic(true);
        Assert.Equal("الإعدادات", LocalizationManager.instance.GetLocalizationString("menu_settings"));
        Assert.Equal(Shaped("الإعدادات"), text.text);
        Arabic(false);
        Assert.Equal("Settings", LocalizationManager.instance.GetLocalizationString("menu_settings"));
        Assert.Equal("Settings", text.text);
    }

    [Fact]
    public void TmpLabelsShowTheShapedArabicAndGetTheirOwnLookBack()
    {
        Arabic(false);
        TMP_Text store = Label(null, "Open Store");
        // Half alpha is set while Arabic is off so the restore can be checked; in Arabic the alpha
        // is forced to 1.
        store.color = new Color(1f, 0f, 0f, 0.5f);
        Arabic(true);
        Assert.Equal(Shaped("افتح المتجر"), store.text);
        Assert.Equal("arial", store.font.name);
        Assert.Equal(new Color(1f, 0f, 0f, 1f), store.color);
        Assert.True(store.enableAutoSizing);
        Assert.Equal(36f, store.fontSizeMax);
        // In Arabic the label auto-sizes between 5.4 and 36; turning Arabic off restores
        // auto-sizing off with its earlier limits of 72 and 18.
        Assert.Equal(5.4f, store.fontSizeMin, 3);
        // Each label is made while Arabic is on. Known prefixes are translated and keep their
        // numbers, tags stay around a shaped word, and a line of only digits and dots stays as
        // given.
        string[,] cases = {
            { "Loading...", Shaped("جار التحميل...") }, { "Day: 5", Shaped("اليوم: 5") },
            { "Difficulty: 2", Shaped("الصعوبة: 2") }, { "5 minutes", Shaped("5 دقيقة") },
            { "<b>Save</b>", "<b>" + Shaped("حفظ") + "</b>" }, { "123 ...", "123 ..." },
        };
        for (int i = 0; i < cases.GetLength(0); i++) Assert.Equal(cases[i, 1], Label(null, cases[i, 0]).text);
        Assert.Equal(Color.black, Label(null, "Milk").color);
        Arabic(false);
        Assert.Equal("Open Store", store.text);
        Assert.Null(store.font);
        Assert.Equal(new Color(1f, 0f, 0f, 0.5f), store.color);
        Assert.False(store.enableAutoSizing);
        Assert.Equal(72f, store.fontSizeMax);
        Assert.Equal(18f, store.fontSizeMin);
    }

    [Fact]
    public void LongArabicWrapsToTheLabelWidthAndReflowsWhenEnabledOrResized()
    {
        Arabic(true);
        TextMeshProUGUI tip = new GameObject("Tip", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        tip.fontSize = 20f;
        // At size 20, a 1200-wide label fits 60 characters a line, so the text breaks into two
        // lines. Wrapping is then off, since the line breaks are already in the text.
        tip.rectTransform.sizeDelta = new Vector2(1200f, 100f);
        tip.text = "Restock the shelves before the customers arrive, and keep the checkout counters clean and tidy all day long.";
        string[] lines = tip.text.Split('\n');
        Assert.Equal(2, lines.Length);
        // The first line holds the start of the text: its rightmost letter is the opening alef.
        Assert.EndsWith("\uFE83", lines[0]);
        Assert.All(lines, line => Assert.True(line.Length * 20f <= 1200f));
        Assert.Equal(TextWrappingModes.NoWrap, tip.textWrappingMode);

        // Re-enabling after a resize to 800 reflows the text into three lines on the next frame.
        tip.gameObject.SetActive(false);
        tip.rectTransform.sizeDelta = new Vector2(800f, 100f);
        tip.gameObject.SetActive(true);
        Frames(1);
        Assert.Equal(3, tip.text.Split('\n').Length);

        // A resize alone still leaves three lines after a frame. After the screen width changes, a
        // frame lays the text out again at 2400 and it fits on one line.
        tip.rectTransform.sizeDelta = new Vector2(2400f, 100f);
        Frames(1);
        Assert.Equal(3, tip.text.Split('\n').Length);
        Screen.width = 1280;
        Frames(1);
        Screen.width = 1920;
        Assert.Single(tip.text.Split('\n'));
    }

    [Fact]
    public void ScriptedAndSceneLabelsArePickedUpOnTheNextRender()
    {
        Arabic(true);
        TMP_Text scripted = Label(null, "");
        // SetText is not shaped at once; it is shaped on the next frame.
        scripted.SetText("Continue");
        Assert.Equal("Continue", scripted.text);
        Frames(1);
        Assert.Equal(Shaped("متابعة"), scripted.text);
        TMP_Text loaded = null;
        // A label set in a scene's build action is shaped by the end of the scene load's frames.
        LoadScene(() => { loaded = Label(null, ""); loaded.SetText("Play"); });
        Assert.Equal(Shaped("العب"), loaded.text);
    }

    [Fact]
    public void LegacyTextsShowShapedArabicInTheOsFontAndGetTheirOwnBack()
    {
        Arabic(true);
        Text text = new GameObject("Legacy", typeof(RectTransform), typeof(Text)).GetComponent<Text>();
        text.fontSize = 20;
        text.text = "Play";
        Assert.Equal(Shaped("العب"), text.text);
        // Enabled again, it keeps the shaped text it shows.
        text.enabled = false;
        text.enabled = true;
        Assert.Equal(Shaped("العب"), text.text);
        // Legacy text gets the OS Arial font, with best fit from 4 up to its font size of 20. Off,
        // it returns to a null font and best fit off at 10 to 40.
        Assert.Equal("Arial", text.font.name);
        Assert.True(text.resizeTextForBestFit);
        Assert.Equal(4, text.resizeTextMinSize);
        Assert.Equal(20, text.resizeTextMaxSize);
        GameObject field = new GameObject("Field", typeof(RectTransform), typeof(InputField));
        Text typed = new GameObject("Typed", typeof(RectTransform), typeof(Text)).GetComponent<Text>();
        typed.transform.SetParent(field.transform, false);
        // A Text under an InputField is left as typed.
        typed.text = "Play";
        Assert.Equal("Play", typed.text);
        Arabic(false);
        Assert.Equal("Play", text.text);
        Assert.Null(text.font);
        Assert.False(text.resizeTextForBestFit);
        Assert.Equal(10, text.resizeTextMinSize);
        Assert.Equal(40, text.resizeTextMaxSize);
    }

    [Fact]
    public void ImmediateGuiDrawsTranslatedCopiesAndLeavesTheCallersObjects()
    {
        Arabic(true);
        GUIContent content = new GUIContent("Settings");
        GUIStyle style = new GUIStyle();
        // The drawn copy is shaped in Arial while the caller's content and style stay as given;
        // with Arabic off, the caller's own content object is drawn.
        GUI.Button(new Rect(0f, 0f, 100f, 20f), content, style);
        Assert.Equal(Shaped("الإعدادات"), GUI.lastContent.text);
        Assert.Equal("Arial", GUI.lastStyle.font.name);
        Assert.Equal("Settings", content.text);
        Assert.Null(style.font);
        Arabic(false);
        GUI.Label(new Rect(0f, 0f, 100f, 20f), content, style);
        Assert.Same(content, GUI.lastContent);
    }
}
