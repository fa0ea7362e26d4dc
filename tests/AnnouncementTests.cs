/*
 * Checks that an announcements desk gains Arabic as a fourth language. The voice, display-name and
 * localisation arrays and the generator objects grow from three to four entries, and repeating
 * setup adds no second Arabic entry. Unequal language arrays, which are logged, or a missing AR
 * voice model leave three entries. Dropdown and button-panel menus each get an Arabic entry that
 * selects index 3 and shows the shaped Arabic name. The speech engine, given the Arabic model,
 * runs from a copy under the temporary cache path.
 */
using System.IO;
using System.Linq;
using SpeechGenerationSystem;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public sealed class AnnouncementTests : Tests
{
    public AnnouncementTests(PluginFixture fixture) : base(fixture) { }

    /// <summary>
    /// Each call builds a new GameObject with its own desk, so no test sees another test's desk
    /// state.
    /// </summary>
    private static AnnouncementsDesk Desk() { return new GameObject("Desk", typeof(AnnouncementsDesk)).GetComponent<AnnouncementsDesk>(); }

    [Fact]
    public void TheDeskGetsArabicAtOneNewIndexOnce()
    {
        AnnouncementsDesk desk = Desk();
        desk.OnStartClient();
        Call(desk, "CreateUIAnnouncements");
        Call(desk, "OnEnableClearAndGenerateData");
        Assert.Equal(new[] { "EN_Voice", "FR_Voice", "ES_Voice", "AR_Voice" }, (string[])Field(desk, "voicesNames"));
        Assert.Equal("العربية", ((string[])Field(desk, "languageNames"))[3]);
        Assert.Equal(new[] { "EN", "FR", "ES", "AR" }, (string[])Field(desk, "localizationNames"));
        Assert.Equal(4, ((GameObject[])Field(desk, "instantiatedUSGsOBJs")).Length);
    }

    [Fact]
    public void UnequalArraysOrMissingVoiceFilesLeaveTheDeskAsItWas()
    {
        int mark = LogMark;
        AnnouncementsDesk unequal = Desk();
        // Two display names against three voices make the arrays unequal, so starting the client
        // must skip Arabic and log why.
        Field(unequal, "languageNames", new[] { "English", "Français" });
        unequal.OnStartClient();
        Assert.Equal(3, ((string[])Field(unequal, "voicesNames")).Length);
        Assert.Contains("Announcement language arrays have different lengths; Arabic was not registered.", LogSince(mark));
        string model = Path.Combine(Host.PluginFolder, "voices", "AR_Voice.onnx");
        // The AR model is moved aside and put back in finally, so a failed assertion cannot leave
        // the other tests without it.
        File.Move(model, model + ".away");
        try
        {
            AnnouncementsDesk bare = Desk();
            Call(bare, "OnEnableClearAndGenerateData");
            Assert.Equal(3, ((string[])Field(bare, "voicesNames")).Length);
        }
        finally { File.Move(model + ".away", model); }
    }

    private static AnnouncementsDesk DropdownDesk()
    {
        TMP_Dropdown dropdown = new GameObject("Languages", typeof(RectTransform), typeof(TMP_Dropdown)).GetComponent<TMP_Dropdown>();
        dropdown.AddOptions(new System.Collections.Generic.List<string> { "English", "Français", "Español" });
        AnnouncementsDesk desk = Desk();
        desk.currentLanguageField = Label(dropdown.transform, "English");
        return desk;
    }

    [Fact]
    public void ADropdownMenuOffersArabicAndArabicUiSelectsIt()
    {
        Arabic(false);
        AnnouncementsDesk desk = DropdownDesk();
        TMP_Dropdown dropdown = desk.currentLanguageField.GetComponentInParent<TMP_Dropdown>();
        Call(desk, "OnEnableClearAndGenerateData");
        // The second setup call checks that the Arabic option is appended only once: the list
        // below still has four entries.
        Call(desk, "OnEnableClearAndGenerateData");
        Assert.Equal(new[] { "English", "Français", "Español", "العربية" }, dropdown.options.Select(o => o.text));
        // Choosing option 3 in the dropdown alone must update the desk's own index and relabel the
        // field.
        dropdown.value = 3;
        Assert.Equal(3, Field(desk, "currentLanguageIndex"));
        Assert.Equal(Shaped("العربية"), desk.currentLanguageField.text);

        // With Arabic(true), the desk must pick index 3 by itself during setup, both in its own
        // field and in the dropdown's value.
        Arabic(true);
        AnnouncementsDesk automatic = DropdownDesk();
        Call(automatic, "OnEnableClearAndGenerateData");
        Assert.Equal(3, Field(automatic, "currentLanguageIndex"));
        Assert.Equal(3, automatic.currentLanguageField.GetComponentInParent<TMP_Dropdown>().value);
        Assert.Equal(Shaped("العربية"), automatic.currentLanguageField.text);
    }

    [Fact]
    public void AButtonPanelGetsAnArabicRowAndTheRowsShareTheSpan()
    {
        Arabic(false);
        Transform canvas = new GameObject("DeskCanvas", typeof(RectTransform), typeof(Canvas)).transform;
        RectTransform menu = new GameObject("LanguageMenu", typeof(RectTransform)).GetComponent<RectTransform>();
        menu.SetParent(canvas, false);
        string[] names = { "English", "Français", "Español" };
        for (int i = 0; i < names.Length; i++)
        {
            GameObject button = new GameObject(names[i], typeof(RectTransform), typeof(Button));
            button.transform.SetParent(menu, false);
            ((RectTransform)button.transform).anchoredPosition = new Vector2(0f, 100f - 100f * i);
            ((RectTransform)button.transform).sizeDelta = new Vector2(180f, 80f);
            Label(button.transform, names[i]);
        }
        AnnouncementsDesk desk = Desk();
        desk.currentLanguageField = Label(canvas, "English");
        Call(desk, "OnEnableClearAndGenerateData");

        // The new row is inserted as child 0, and the positions below, read in child order, give
        // it the top slot at 105.
        Transform arabic = menu.GetChild(0);
        Assert.Equal("ArabicAnnouncementLanguage", arabic.name);
        // The rows span 140 to -140: four rows of 70, centred from 105 down.
        Assert.Equal(new[] { 105f, 35f, -35f, -105f }, menu.Cast<RectTransform>().Select(r => r.anchoredPosition.y));
        Assert.Equal(65.8f, ((RectTransform)arabic).sizeDelta.y, 3);
        // A click on the Arabic row selects index 3, relabels the field and hides the menu.
        arabic.GetComponent<Button>().onClick.Invoke();
        Assert.Equal(3, Field(desk, "currentLanguageIndex"));
        Assert.Equal(Shaped("العربية"), desk.currentLanguageField.text);
        Assert.False(menu.gameObject.activeSelf);
        menu.gameObject.SetActive(true);
        // Setup runs again with the menu shown; four children means no second Arabic row was
        // added.
        Call(desk, "OnEnableClearAndGenerateData");
        Assert.Equal(4, menu.childCount);
    }

    [Fact]
    public void TheArabicVoiceSpeaksThroughTheNativeGeneratorFromTheCache()
    {
        string model = Path.Combine(Host.PluginFolder, "voices", "AR_Voice.onnx");
        SgsApi engine = new SgsApi();
        Assert.Equal(InitResult.Success, engine.Init("", model, model + ".json"));
        // The engine's model path points under the temporary cache path, with its .json file
        // beside it.
        Assert.StartsWith(Application.temporaryCachePath, engine.ModelPath);
        Assert.True(File.Exists(engine.ModelPath + ".json"));
        Assert.True(engine.GenerateSpeech("مرحبا"));
        // 10 × 1600 samples at 16000 Hz is one second of audio; text made only of spaces gives
        // false.
        Assert.Equal(10 * 1600, engine.PcmData.Samples.Length);
        Assert.Equal(16000, engine.PcmData.SampleRate);
        Assert.False(engine.GenerateSpeech("  "));

        string other = Path.Combine(PluginFixture.Root, "EN_Voice.onnx");
        File.WriteAllText(other, "");
        File.WriteAllText(other + ".json", "");
        SgsApi english = new SgsApi();
        Assert.Equal(InitResult.Success, english.Init("", other, other + ".json"));
        // A model at another path is used where it lies; its empty files initialise but produce no
        // speech.
        Assert.Equal(other, english.ModelPath);
        Assert.False(english.GenerateSpeech("hello"));
        engine.Dispose();
        Assert.False(engine.GenerateSpeech("مرحبا"));
    }
}
