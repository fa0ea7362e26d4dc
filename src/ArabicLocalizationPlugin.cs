/*
 * Adds an Arabic interface to a Unity game by intercepting text as it is assigned, through Harmony
 * patches on the TextMeshPro and legacy Text setters, immediate-mode GUI labels, the game's
 * localization lookup and chat output. Translations come from Localization_AR.xml by key and from
 * a map of English labels built from an embedded English catalog plus fixed extras. Arabic strings
 * are shaped with RTLTMPro, and each TextMeshPro component showing Arabic keeps an overlay state
 * holding its original font and style so it can be restored. Components that are enabled, changed
 * through SetText, newly loaded or resized are queued and then processed just before canvases
 * render. Each queued component is sent back through the patched setter by reassigning its text. A
 * config flag, toggled by an injected AR language button, switches the whole system on and off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using RTLTMPro;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Serialization;
using UnityEngine.UI;

/// <summary>
/// The Harmony instance in Awake uses this same id, so OnDestroy's UnpatchAll(harmony.Id) removes
/// only the patches this plugin applied.
/// </summary>
[BepInPlugin("com.supermarkettogether.arabic", "Supermarket Arabic", "1.0.2")]
public sealed class ArabicLocalizationPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Every ShapeArabic call that reaches RTLSupport.FixRTL runs under this lock, so only one
    /// shaping pass runs at a time.
    /// </summary>
    private static readonly object ShapeLock = new object();
    /// <summary>
    /// Instance IDs of native language buttons that already have the DisableArabic listener, so
    /// repeated UI scans never add it twice.
    /// </summary>
    private static readonly HashSet<int> BoundLanguageButtons = new HashSet<int>();
    /// <summary>
    /// Instance IDs of chat input fields that already have the value-changed listener from
    /// BindChatInputs.
    /// </summary>
    private static readonly HashSet<int> BoundChatInputs = new HashSet<int>();
    /// <summary>
    /// Instance IDs of chat output and chat input text components; these skip literal
    /// English-to-Arabic translation and are drawn white and bold by ApplyArabicColor.
    /// </summary>
    private static readonly HashSet<int> ChatTextIds = new HashSet<int>();
    /// <summary>
    /// Key to Arabic text from Localization_AR.xml; when an id repeats, the last option in the file
    /// wins.
    /// </summary>
    private static readonly Dictionary<string, string> ArabicStrings = new Dictionary<string, string>(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by TMP_Text instance ID; an entry exists only while that component is rendering
    /// Arabic, and it holds everything RemoveArabicOverlay needs to put the component back.
    /// </summary>
    private static readonly Dictionary<int, ArabicOverlayState> ArabicOverlays = new Dictionary<int, ArabicOverlayState>();
    /// <summary>
    /// Holds each Arabic product name in both its raw and shaped form, so ApplyArabicColor matches
    /// whichever form it is given.
    /// </summary>
    private static readonly HashSet<string> ProductNames = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// The capture group makes Regex.Split keep tags as their own segments, e.g.
    /// "&lt;b&gt;X&lt;/b&gt;" splits into "", "&lt;b&gt;", "X", "&lt;/b&gt;", "".
    /// </summary>
    private static readonly Regex Markup = new Regex("(<[^>]+>)");
    /// <summary>
    /// English label, whitespace-collapsed by NormalizeLabel and matched case-insensitively, to its
    /// Arabic translation.
    /// </summary>
    private static readonly Dictionary<string, string> LiteralStrings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Original settings of each legacy Text that LegacyTextPatch restyled; DisableArabic restores
    /// and clears them.
    /// </summary>
    private static readonly Dictionary<Text, LegacyState> LegacyTexts = new Dictionary<Text, LegacyState>();
    /// <summary>
    /// Every TextMeshPro component seen in a valid scene, used to re-queue all of them on a resize
    /// or a language change.
    /// </summary>
    private static readonly Dictionary<int, TMP_Text> TrackedTexts = new Dictionary<int, TMP_Text>();
    /// <summary>
    /// Components waiting for ScanTexts; filled by enable patches, SetText patches, scene discovery
    /// and resizes.
    /// </summary>
    private static readonly HashSet<TMP_Text> PendingTexts = new HashSet<TMP_Text>();
    private static ConfigEntry<bool> ArabicEnabled;
    private static TMP_FontAsset ArabicTmpFont;
    /// <summary>
    /// Set once every candidate font has failed, so EnsureArabicUiFont stops retrying on each call.
    /// </summary>
    private static bool FontInitializationFailed;
    private static Font ArabicGuiFont;
    /// <summary>
    /// True while BeforeCanvasRender is scanning; it blocks re-entry and stops the SetText postfix
    /// from queueing text during the scan.
    /// </summary>
    private static bool ProcessingTexts;
    /// <summary>
    /// True only for the duration of one BeforeCanvasRender pass in which the screen size changed;
    /// ScanTexts reads it to reflow wrapped labels.
    /// </summary>
    private static bool ReflowRequested;
    /// <summary>
    /// Remaining once-per-second UI scans done by Update; SceneLoaded resets this to 4.
    /// </summary>
    private int discoveryAttempts = 4;
    /// <summary>
    /// The screen size from the previous render pass; both values start at 0, so the first pass
    /// always counts as a resize and queues every tracked text.
    /// </summary>
    private int lastScreenWidth;
    private int lastScreenHeight;

    /// <summary>
    /// Static helpers log through this, so EnsureArabicUiFont needs Awake to have run first.
    /// </summary>
    private static ArabicLocalizationPlugin Instance;
    /// <summary>
    /// Reflected private field holding the key of each SetLocalizationString; null if the field
    /// does not exist, in which case RefreshLocalizedTexts updates nothing.
    /// </summary>
    private static FieldInfo LocalizationKeyField;
    private Harmony harmony;
    /// <summary>
    /// Unscaled time at which Update may run its next UI scan.
    /// </summary>
    private float nextUiScan;

    private void Awake()
    {
        Instance = this;
        ArabicEnabled = Config.Bind("Language", "ArabicEnabled", false,
            "Enable Arabic UI localization.");
        // Rewrites an Arabic value in the game's own language setting back to English before any
        // UI reads it.
        RepairNativeLanguageSetting();
        LocalizationKeyField = AccessTools.Field(typeof(SetLocalizationString), "localizationKey");
        // LoadLiteralStrings looks up each English id in ArabicStrings, so this must run first.
        LoadArabicStrings();
        LoadLiteralStrings();
        ArabicAnnouncements.Initialize(Path.GetDirectoryName(Info.Location), Logger);
        OnlineAnnouncements.Initialize(Path.GetDirectoryName(Info.Location), Config, Logger);

        harmony = new Harmony("com.supermarkettogether.arabic");
        // Applies every nested [HarmonyPatch] class; this must come before DiscoverTexts, which
        // depends on the setter patches when it reassigns text.
        harmony.PatchAll(typeof(ArabicLocalizationPlugin).Assembly);
        // Queued text is processed just before canvases rebuild, so changes land in the same
        // frame's layout.
        Canvas.preWillRenderCanvases += BeforeCanvasRender;
        SceneManager.sceneLoaded += SceneLoaded;
        // Picks up text that already exists when the plugin loads.
        DiscoverTexts();
        Logger.LogInfo("Arabic localization plugin loaded.");
    }

    private void OnDestroy()
    {
        Canvas.preWillRenderCanvases -= BeforeCanvasRender;
        SceneManager.sceneLoaded -= SceneLoaded;

        if (harmony != null)
        {
            harmony.UnpatchAll(harmony.Id);
        }

        // The values are copied first because RemoveArabicOverlay deletes entries from
        // ArabicOverlays while the loop runs.
        foreach (ArabicOverlayState state in new List<ArabicOverlayState>(ArabicOverlays.Values))
            if (state.Source != null) RemoveArabicOverlay(state.Source);
        BoundLanguageButtons.Clear();
        BoundChatInputs.Clear();
        ChatTextIds.Clear();
        TrackedTexts.Clear();
        PendingTexts.Clear();
    }

    private void Update()
    {
        // Runs at most one scan per second, and only while attempts remain, so the heavy
        // FindObjectsOfTypeAll searches stop after four passes.
        if (discoveryAttempts <= 0 || Time.unscaledTime < nextUiScan)
        {
            return;
        }

        nextUiScan = Time.unscaledTime + 1f;
        discoveryAttempts--;
        // The font is built only when Arabic is on; BindChatInputs also requests it independently.
        if (IsArabicEnabled) { EnsureArabicUiFont(); }
        EnsureLanguageButton();
        BindChatInputs();
        ArabicShopKeyboard.Discover();
    }

    private void LoadArabicStrings()
    {
        string path = Path.Combine(Path.GetDirectoryName(Info.Location), "Localization_AR.xml");
        if (!File.Exists(path))
        {
            Logger.LogError("Localization_AR.xml is missing from the plugin folder.");
            return;
        }

        XmlDocument document = new XmlDocument();
        // With no resolver, the loader fetches no external resources referenced by the file.
        document.XmlResolver = null;
        document.Load(path);
        // Reads every option element in the document, at any depth.
        XmlNodeList nodes = document.SelectNodes("//option");
        if (nodes == null)
        {
            return;
        }

        foreach (XmlNode node in nodes)
        {
            XmlAttribute id = node.Attributes["id"];
            XmlAttribute text = node.Attributes["dialogue"];
            if (id != null && text != null)
            {
                ArabicStrings[id.Value] = text.Value;
                // Ids such as "product12" are product names; storing the shaped form as well lets
                // ApplyArabicColor match both.
                if (Regex.IsMatch(id.Value, "^product[0-9]+$"))
                {
                    ProductNames.Add(text.Value);
                    ProductNames.Add(ShapeArabic(text.Value));
                }
            }
        }

        Logger.LogInfo("Loaded " + ArabicStrings.Count + " Arabic localization keys.");
    }

    internal static bool IsArabicEnabled
    {
        get
        {
            // Reads false before Awake has bound the config entry.
            return ArabicEnabled != null && ArabicEnabled.Value;
        }
    }

    /// <summary>
    /// Leaves result untouched when it returns false, so LocalizationPatch keeps the game's own
    /// string whenever Arabic is off or the key has no translation.
    /// </summary>
    internal static bool TryTranslate(string key, ref string result)
    {
        if (!IsArabicEnabled || key == null || !ArabicStrings.TryGetValue(key, out string value))
        {
            return false;
        }

        result = value;
        return true;
    }

    /// <summary>
    /// Shapes Arabic for display while leaving markup tags where they are and shaping each line on
    /// its own. If the part before a line's first colon has no Arabic, it is kept as is and only
    /// the rest is shaped: "ID:" followed by Arabic keeps "ID:" at the front. Text containing no
    /// unshaped Arabic is returned as it was given.
    /// </summary>
    internal static string ShapeArabic(string text)
    {
        // Text that has no character below U+FB50 that RTLTMPro treats as Arabic returns without
        // taking the lock.
        if (string.IsNullOrEmpty(text) || !HasUnshapedArabic(text))
        {
            return text;
        }

        lock (ShapeLock)
        {
            StringBuilder result = new StringBuilder();
            foreach (string segment in Markup.Split(text))
            {
                // Tags and non-Arabic segments are copied through untouched.
                if (Markup.IsMatch(segment) || !HasUnshapedArabic(segment))
                {
                    result.Append(segment);
                    continue;
                }
                // Lines are shaped separately and rejoined with '\n' in their original order.
                string[] lines = segment.Split('\n');
                for (int li = 0; li < lines.Length; li++)
                {
                    if (li > 0) result.Append('\n');
                    string line = lines[li];
                    if (!HasUnshapedArabic(line)) { result.Append(line); continue; }
                    // Only the first colon counts, and the prefix is kept only when it holds no
                    // Arabic at all.
                    int splitAt = line.IndexOf(':');
                    if (splitAt >= 0 && !ContainsArabic(line.Substring(0, splitAt)))
                    { result.Append(line.Substring(0, splitAt + 1)); line = line.Substring(splitAt + 1); }
                    // The buffer is sized at 2048 characters or twice the line length, whichever
                    // is larger.
                    FastStringBuilder shaped = new FastStringBuilder(Math.Max(2048, line.Length * 2));
                    RTLSupport.FixRTL(line, shaped, false, false, true);
                    result.Append(shaped.ToString());
                }
            }
            return result.ToString();
        }
    }

    private static bool HasUnshapedArabic(string text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            // The check also passes presentation forms, which are already shaped, so those
            // (U+FB50 and up) don't count.
            if (c < '\uFB50' && TextUtils.IsGlyphFixedArabicCharacter(c))
            { return true; }
        }
        return false;
    }

    /// <summary>
    /// Covers the Arabic, Arabic Supplement, Arabic Extended-A and both presentation-form blocks,
    /// so unlike HasUnshapedArabic it also counts text that has already been shaped.
    /// </summary>
    private static bool ContainsArabic(string text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if ((c >= '\u0600' && c <= '\u06FF') || (c >= '\u0750' && c <= '\u077F') ||
                (c >= '\u08A0' && c <= '\u08FF') || (c >= '\uFB50' && c <= '\uFDFF') ||
                (c >= '\uFE70' && c <= '\uFEFF')) { return true; }
        }
        return false;
    }

    /// <summary>
    /// Greedy word wrap applied to the unshaped text before shaping. With width 100, and measure
    /// giving 90 for "a b" and 140 for "a b c", the result is "a b\nc". A single word wider than
    /// the limit stays on its own line unbroken, because a break happens only when the current line
    /// is non-empty. A width of 1 or less, or empty text, is returned unchanged.
    /// </summary>
    internal static string WrapLogicalText(string text, float width, Func<string, float> measure)
    {
        if (width <= 1f || string.IsNullOrEmpty(text)) return text;
        StringBuilder output = new StringBuilder();
        string[] logicalLines = text.Split('\n');
        for (int l = 0; l < logicalLines.Length; l++)
        {
            if (l > 0) output.Append('\n');
            string current = "";
            foreach (string word in logicalLines[l].Split(' '))
            {
                string candidate = current.Length == 0 ? word : current + " " + word;
                if (current.Length > 0 && measure(candidate) > width)
                { output.Append(current.TrimEnd()).Append('\n'); current = word; }
                else current = candidate;
            }
            output.Append(current);
        }
        return output.ToString();
    }

    // Arabic chat lines keep their speaker prefix and render the message body in plain white bold.
    internal static string FormatArabicChat(string text)
    {
        string[] lines = text.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            if (!ContainsArabic(lines[i])) continue;
            // Group 1 takes everything up to the first colon outside a tag, plus any following
            // whitespace and closing color or b tags; group 2 takes the rest. A line with no such
            // colon fails to match, and the whole line is treated as the message.
            Match prefix = Regex.Match(lines[i], @"^((?:<[^>]+>|[^:<])*:\s*(?:</(?:color|b)>\s*)*)([\s\S]*)$", RegexOptions.IgnoreCase);
            string metadata = prefix.Success ? prefix.Groups[1].Value : "";
            string value = prefix.Success ? prefix.Groups[2].Value : lines[i];
            // For "<color=red>Player: X</color>", metadata is "<color=red>Player: " with one open
            // and no close, so one "</color>" is appended. The value's own color tags are then
            // stripped, giving "<color=red>Player: </color><color=#FFFFFFFF><b>X</b></color>".
            int opens = Regex.Matches(metadata, @"<color\b[^>]*>", RegexOptions.IgnoreCase).Count;
            int closes = Regex.Matches(metadata, @"</color>", RegexOptions.IgnoreCase).Count;
            for (int missing = closes; missing < opens; missing++) metadata += "</color>";
            value = Regex.Replace(value, @"</?color\b[^>]*>", "", RegexOptions.IgnoreCase);
            lines[i] = metadata + "<color=#FFFFFFFF><b>" + value + "</b></color>";
        }
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Null becomes empty, and any run of whitespace, including newlines, becomes one space; both
    /// the building of LiteralStrings and every lookup in it go through this.
    /// </summary>
    internal static string NormalizeLabel(string text)
    {
        return Regex.Replace(text ?? "", @"\s+", " ").Trim();
    }

    /// <summary>
    /// Returns true only when the output differs from the input. Text with no Latin letter is
    /// rejected first, which also stops Arabic output from being translated again. After that, the
    /// checks run in order: exact label, Loading with dots, Day or Difficulty with a number, a
    /// number with a time unit, and finally each non-tag segment of marked-up text.
    /// </summary>
    internal static bool TranslateLiteral(string text, out string translated)
    {
        translated = text;
        if (text == null) return false;
        bool hasLatin = false;
        foreach (char character in text)
        {
            if ((character >= 'A' && character <= 'Z') || (character >= 'a' && character <= 'z'))
            {
                hasLatin = true;
                break;
            }
        }
        if (!hasLatin) return false;

        if (LiteralStrings.TryGetValue(NormalizeLabel(text), out string exact))
        {
            translated = exact;
            // An entry whose translation equals the input is reported as unchanged.
            return translated != text;
        }

        string normalized = NormalizeLabel(text);
        // Matches "Loading", "Loading..." or "Loading…"; the dots are kept after the translation
        // of "Loading", and nothing happens if that key is absent.
        Match loading = Regex.Match(normalized, @"^Loading(?<dots>\.{0,3}|\u2026)$",
            RegexOptions.IgnoreCase);
        if (loading.Success && LiteralStrings.TryGetValue("Loading", out string loadingBase))
        {
            translated = loadingBase + loading.Groups["dots"].Value;
            return true;
        }

        // SetLocalizationString composes these labels from a translated value plus static text.
        Match keyed = Regex.Match(normalized, @"^(Day|Difficulty)\s*:\s*([0-9]+)$",
            RegexOptions.IgnoreCase);
        if (keyed.Success)
        {
            // "Day: 12" becomes the Arabic day prefix followed by "12"; the number is kept as
            // written.
            translated = (keyed.Groups[1].Value.Equals("Day", StringComparison.OrdinalIgnoreCase)
                ? "اليوم: " : "الصعوبة: ") + keyed.Groups[2].Value;
            return true;
        }
        keyed = Regex.Match(normalized, @"^([0-9]+)\s+(minutes?|hours?|days?)$",
            RegexOptions.IgnoreCase);
        if (keyed.Success)
        {
            string unit = keyed.Groups[2].Value.ToLowerInvariant();
            // The same Arabic word is used for singular and plural, e.g. "5 minutes" and "1
            // minute" both get the minute word.
            translated = keyed.Groups[1].Value + (unit.StartsWith("minute") ? " دقيقة" :
                unit.StartsWith("hour") ? " ساعة" : " يوم");
            return true;
        }

        // Each text segment between tags is translated on its own, e.g. "<b>Save</b>" keeps both
        // tags around the translated word. The recursion always ends, because split segments
        // contain no tags.
        if (Markup.IsMatch(text))
        {
            StringBuilder translation = new StringBuilder();
            bool changed = false;
            foreach (string segment in Markup.Split(text))
            {
                if (!Markup.IsMatch(segment) && TranslateLiteral(segment, out string replacement))
                {
                    translation.Append(replacement);
                    changed = true;
                }
                else translation.Append(segment);
            }
            translated = translation.ToString();
            return changed;
        }
        return false;
    }

    private static void TrackText(TMP_Text text)
    {
        // Objects outside a valid scene, such as prefab assets returned by FindObjectsOfTypeAll,
        // are never tracked.
        if (text != null && text.gameObject.scene.IsValid()) TrackedTexts[text.GetInstanceID()] = text;
    }

    private static void EnabledText(TMP_Text text)
    {
        TrackText(text);
        ArabicOverlayState state;
        if (text != null && ArabicOverlays.TryGetValue(text.GetInstanceID(), out state))
            state.LayoutWidth = 0f;
        if (text != null) PendingTexts.Add(text);
    }

    private void DiscoverTexts()
    {
        // Queues every TextMeshPro component, including inactive ones; ScanTexts later drops any
        // that are not in a loaded scene.
        foreach (TMP_Text text in Resources.FindObjectsOfTypeAll<TMP_Text>())
        {
            TrackText(text);
            if (text != null) PendingTexts.Add(text);
        }
        // Re-assign legacy UI texts so their setter patch applies the Arabic rendering.
        foreach (Text text in Resources.FindObjectsOfTypeAll<Text>())
            if (IsArabicEnabled && text != null && text.gameObject.scene.IsValid() &&
                text.GetComponentInParent<InputField>() == null)
                text.text = text.text;
    }

    private void SceneLoaded(UnityEngine.SceneManagement.Scene scene, LoadSceneMode mode)
    {
        DiscoverTexts();
        // Zeroing the next scan time and restoring the attempts makes Update run four fresh UI
        // scans starting on the next frame.
        nextUiScan = 0f;
        discoveryAttempts = 4;
    }

    private void BeforeCanvasRender()
    {
        if (ProcessingTexts) return; // Never scan or dirty the graph while a scan is touching TMP text.
        ProcessingTexts = true;
        // The flag stays true for the rest of this pass only; the finally block clears it.
        ReflowRequested = lastScreenWidth != Screen.width || lastScreenHeight != Screen.height;
        lastScreenWidth = Screen.width;
        lastScreenHeight = Screen.height;
        if (ReflowRequested)
        {
            // Existing labels keep the exact width used for their last wrap. Resize rebinds them once.
            foreach (TMP_Text text in TrackedTexts.Values)
                if (text != null) PendingTexts.Add(text);
        }
        // Nothing is queued, so the flags are cleared and the scan is skipped.
        if (PendingTexts.Count == 0) { ProcessingTexts = false; ReflowRequested = false; return; }
        // The finally block matters: if ScanTexts throws, ProcessingTexts is still reset,
        // otherwise every later pass would return at the guard.
        try { ScanTexts(); }
        finally { ProcessingTexts = false; ReflowRequested = false; }
    }

    /// <summary>
    /// Finds the first loaded "LanguagesTab" that has children and binds DisableArabic to each
    /// native LanguageButton child. If there is no AR button yet, it clones the last native button,
    /// relabels the clone AR and rewires it to EnableArabic. The clone is placed at the top of the
    /// list: it takes the first button's position, and every native button moves down one row. With
    /// buttons at y 0 and -60 the row step is 60, so AR sits at 0 and the others move to -60 and
    /// -120.
    /// </summary>
    private void EnsureLanguageButton()
    {
        Transform tab = null;
        Transform[] transforms = Resources.FindObjectsOfTypeAll<Transform>();
        for (int i = 0; i < transforms.Length; i++)
        {
            Transform candidate = transforms[i];
            if (candidate != null && candidate.gameObject.scene.IsValid() &&
                candidate.gameObject.scene.isLoaded && candidate.name == "LanguagesTab" && candidate.childCount > 0)
            {
                tab = candidate;
                break;
            }
        }
        if (tab == null)
        {
            return;
        }

        Button nativeButton = null;
        Button arabic = null;
        List<Button> buttons = new List<Button>();
        for (int i = 0; i < tab.childCount; i++)
        {
            Transform child = tab.GetChild(i);
            if (child == null || !child.name.StartsWith("LanguageButton", StringComparison.Ordinal))
            {
                continue;
            }

            Button button = child.GetComponent<Button>();
            TMP_Text label = child.GetComponentInChildren<TMP_Text>(true);
            if (button == null || label == null)
            {
                continue;
            }

            buttons.Add(button);
            if (label.text == "AR")
            {
                arabic = button;
            }
            else
            {
                nativeButton = button;
                if (BoundLanguageButtons.Add(button.GetInstanceID()))
                {
                    button.onClick.AddListener(DisableArabic);
                }
            }
        }

        // An existing AR button means this already ran for this tab, so the method adds nothing
        // more.
        if (arabic != null || nativeButton == null)
        {
            return;
        }

        GameObject copy = UnityEngine.Object.Instantiate(nativeButton.gameObject, tab, false);
        copy.name = "LanguageButton (AR)";
        Button arabicButton = copy.GetComponent<Button>();
        TMP_Text arabicLabel = copy.GetComponentInChildren<TMP_Text>(true);
        RectTransform rect = copy.GetComponent<RectTransform>();
        if (arabicButton == null || arabicLabel == null || rect == null)
        {
            // The clone is discarded if it lacks any part the AR button needs.
            UnityEngine.Object.Destroy(copy);
            return;
        }

        arabicLabel.text = "AR";
        arabicLabel.isRightToLeftText = false;
        // A fresh event gives the clone an empty click event, so none of the handlers copied from
        // the native button run on it.
        arabicButton.onClick = new Button.ButtonClickedEvent();
        // The native handler resets the selection to EN even when Arabic is selected.
        foreach (MonoBehaviour behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true))
            if (behaviour.GetType().Name == "PlayMakerFSM" || behaviour is UnityEngine.EventSystems.EventTrigger) behaviour.enabled = false;
        arabicButton.onClick.AddListener(EnableArabic);
        Navigation navigation = arabicButton.navigation;
        // With navigation mode None, keyboard and controller navigation never move the selection
        // onto the AR button.
        navigation.mode = Navigation.Mode.None;
        arabicButton.navigation = navigation;

        Button last = buttons[buttons.Count - 1];
        RectTransform lastRect = last.GetComponent<RectTransform>();
        // The row step falls back to the last button's height, or 56 if it has no RectTransform,
        // and is replaced by the measured gap between the last two buttons when that gap is over
        // 1.
        float buttonHeight = lastRect != null ? lastRect.rect.height : 56f;
        float rowStep = buttonHeight;
        if (buttons.Count > 1 && lastRect != null)
        {
            RectTransform secondRect = buttons[buttons.Count - 2].GetComponent<RectTransform>();
            if (secondRect != null)
            {
                float measuredStep = Math.Abs(lastRect.anchoredPosition.y - secondRect.anchoredPosition.y);
                if (measuredStep > 1f)
                {
                    rowStep = measuredStep;
                }
            }
        }

        RectTransform firstRect = buttons[0].GetComponent<RectTransform>();
        rect.anchoredPosition = firstRect.anchoredPosition;
        foreach (Button option in buttons)
        {
            RectTransform optionRect = option.GetComponent<RectTransform>();
            if (optionRect != null)
            {
                optionRect.anchoredPosition -= new Vector2(0f, rowStep);
            }
        }

        // Moving the clone to the first button's sibling index places it ahead of all of them in
        // the hierarchy.
        rect.SetSiblingIndex(buttons[0].transform.GetSiblingIndex());
        Logger.LogInfo("Added AR at the top of the language options.");
    }

    /// <summary>
    /// If the game's saved GameLanguage is "Localization_AR" or "AR", it is replaced with
    /// "Localization_EN". Any failure to read or write the settings file is logged as a warning and
    /// otherwise ignored.
    /// </summary>
    private void RepairNativeLanguageSetting()
    {
        string path = Path.Combine(Application.persistentDataPath, "Settings", "GameOptions.es3");
        try
        {
            if (ES3.KeyExists("GameLanguage", path))
            {
                string language = ES3.Load<string>("GameLanguage", path);
                if (language == "Localization_AR" || language == "AR")
                {
                    ES3.Save("GameLanguage", "Localization_EN", path);
                    Logger.LogInfo("Repaired invalid native Arabic language selection; Arabic UI remains controlled by the plugin.");
                }
            }
        }
        catch (Exception exception)
        {
            Logger.LogWarning("Could not repair native language selection: " + exception.Message);
        }
    }


    /// <summary>
    /// On every pass, each chat's output and input text IDs are recorded and the input is switched
    /// to the Arabic font. The value-changed listener is attached only once per input field.
    /// </summary>
    private void BindChatInputs()
    {
        ChatController[] controllers = Resources.FindObjectsOfTypeAll<ChatController>();
        foreach (ChatController controller in controllers)
        {
            if (controller == null || !controller.gameObject.scene.IsValid() ||
                !controller.gameObject.scene.isLoaded ||
                controller.ChatInputField == null)
            {
                continue;
            }

            TMP_InputField input = controller.ChatInputField;
            if (controller.ChatDisplayOutput != null) ChatTextIds.Add(controller.ChatDisplayOutput.GetInstanceID());
            if (input.textComponent != null) ChatTextIds.Add(input.textComponent.GetInstanceID());
            EnsureArabicUiFont();
            if (ArabicTmpFont != null && input.fontAsset != ArabicTmpFont) input.fontAsset = ArabicTmpFont;
            if (!BoundChatInputs.Add(input.GetInstanceID()))
            {
                continue;
            }

            // As the player types, the input is flagged right-to-left whenever it contains Arabic,
            // and the Arabic overlay is added or removed to match.
            input.onValueChanged.AddListener(value =>
            {
                if (input.textComponent != null)
                {
                    input.textComponent.isRightToLeftText = ContainsArabic(value);
                    if (ContainsArabic(value))
                    {
                        ShowArabicOverlay(input.textComponent, value);
                    }
                    else
                    {
                        RemoveArabicOverlay(input.textComponent);
                    }
                }
            });
        }
    }

    /// <summary>
    /// Saves the flag, builds the font, rewrites keyed labels, then queues every tracked text and
    /// scans at once instead of waiting for the next render pass.
    /// </summary>
    private void EnableArabic()
    {
        ArabicEnabled.Value = true;
        RepairNativeLanguageSetting();
        Config.Save();
        EnsureArabicUiFont();
        RefreshLocalizedTexts();
        DiscoverTexts();
        foreach (TMP_Text text in TrackedTexts.Values) if (text != null) PendingTexts.Add(text);
        ScanTexts();
        Logger.LogInfo("Arabic language selected.");
    }

    /// <summary>
    /// Restores every legacy Text to its saved settings, but puts back the native string only if
    /// the component still shows exactly what the patch rendered. It then rewrites keyed labels to
    /// their native strings and rescans, which is where ScanTexts removes the TextMeshPro overlays.
    /// </summary>
    private void DisableArabic()
    {
        if (ArabicEnabled == null || !ArabicEnabled.Value)
        {
            return;
        }

        ArabicEnabled.Value = false;
        Config.Save();
        foreach (KeyValuePair<Text, LegacyState> saved in LegacyTexts)
        {
            Text text = saved.Key;
            if (text == null) continue;
            LegacyState state = saved.Value;
            text.font = state.Font;
            text.resizeTextForBestFit = state.BestFit;
            text.resizeTextMinSize = state.MinSize;
            text.resizeTextMaxSize = state.MaxSize;
            text.verticalOverflow = state.Overflow;
            if (text.text == state.RenderedValue) text.text = state.NativeValue;
        }
        LegacyTexts.Clear();
        RefreshLocalizedTexts();
        foreach (TMP_Text text in TrackedTexts.Values) if (text != null) PendingTexts.Add(text);
        ScanTexts();
    }

    /// <summary>
    /// Only components whose key has an Arabic translation are touched. When Arabic is on, the raw
    /// Arabic is assigned and the setter patch shapes it. When Arabic is off, GetNativeText asks
    /// the game's localization, and the patched lookup passes the native string through because the
    /// flag is already false.
    /// </summary>
    private void RefreshLocalizedTexts()
    {
        int refreshed = 0;
        SetLocalizationString[] components = Resources.FindObjectsOfTypeAll<SetLocalizationString>();
        foreach (var component in components)
        {
            if (component == null)
            {
                continue;
            }

            string result = LocalizationKeyField != null
                ? LocalizationKeyField.GetValue(component) as string
                : null;
            TMP_Text text = component.GetComponent<TMP_Text>();
            if (text == null)
            {
                text = component.GetComponentInChildren<TMP_Text>(true);
            }

            if (text == null || result == null || !ArabicStrings.TryGetValue(result, out string replacement))
            {
                continue;
            }

            // Assigning through the text setter lets TmpTextPatch shape the value or remove the
            // overlay.
            text.text = IsArabicEnabled ? replacement : GetNativeText(result, text.text);
            refreshed++;
        }

        Logger.LogInfo("Refreshed " + refreshed + " localized text components.");
    }

    private static string GetNativeText(string key, string currentText)
    {
        LocalizationManager manager = LocalizationManager.instance;
        // Falls back to the current text when there is no localization manager instance.
        return manager != null ? manager.GetLocalizationString(key) : currentText;
    }

    /// <summary>
    /// May return null when no usable system font was found.
    /// </summary>
    internal static TMP_FontAsset GetArabicFont()
    {
        EnsureArabicUiFont();
        return ArabicTmpFont;
    }

    /// <summary>
    /// Tries the system fonts in order; the first one that loads and covers a fixed Arabic probe
    /// string is used. Its atlas is then pre-filled with every glyph in the shaped translations.
    /// The font, its material and its atlas textures survive scene loads. If every candidate fails,
    /// FontInitializationFailed is set and no further attempt is made.
    /// </summary>
    private static void EnsureArabicUiFont()
    {
        if (ArabicTmpFont != null || FontInitializationFailed) return;
        string directory = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        string[] candidates = { "arial.ttf", "tahoma.ttf", "segoeui.ttf" };
        foreach (string fileName in candidates)
        {
            string path = Path.Combine(directory, fileName);
            if (!File.Exists(path)) continue;
            TMP_FontAsset font = null;
            try
            {
                // Arguments are face index 0, sampling size 90, padding 9, SDF anti-aliased
                // rendering and a 2048 by 2048 atlas.
                font = TMP_FontAsset.CreateFontAsset(path, 0, 90, 9,
                    UnityEngine.TextCore.LowLevel.GlyphRenderMode.SDFAA, 2048, 2048);
                if (font == null) continue;
                // Multi-atlas lets extra glyphs spill into more textures instead of failing once
                // the first atlas is full.
                font.isMultiAtlasTexturesEnabled = true;
                // A font that cannot render the probe string is destroyed, and the next candidate
                // is tried.
                if (!font.TryAddCharacters("العربيةﺍﺑﻻ", out string missingCore, false))
                { Instance.Logger.LogWarning("Arabic glyph validation failed for " + path); UnityEngine.Object.Destroy(font); continue; }
                // Add every glyph used by the shaped localization and literal strings.
                HashSet<char> dynamicGlyphs = new HashSet<char>();
                foreach (string source in ArabicStrings.Values)
                {
                    string shaped = ShapeArabic(source);
                    for (int i = 0; i < shaped.Length; i++)
                    {
                        char c = shaped[i];
                        if (!char.IsControl(c)) dynamicGlyphs.Add(c);
                    }
                }
                foreach (string source in LiteralStrings.Values)
                {
                    string shaped = ShapeArabic(source);
                    for (int i = 0; i < shaped.Length; i++)
                    {
                        char c = shaped[i];
                        if (!char.IsControl(c)) dynamicGlyphs.Add(c);
                    }
                }
                char[] characters = new char[dynamicGlyphs.Count];
                dynamicGlyphs.CopyTo(characters);
                // Missing glyphs here are tolerated; the result is not checked.
                font.TryAddCharacters(new string(characters), out missingCore, false);
                ArabicTmpFont = font;
                UnityEngine.Object.DontDestroyOnLoad(font);
                UnityEngine.Object.DontDestroyOnLoad(font.material);
                foreach (Texture2D texture in font.atlasTextures) if (texture != null) UnityEngine.Object.DontDestroyOnLoad(texture);
                Instance.Logger.LogInfo("Arabic TTF loaded and glyphs validated: " + path);
            }
            catch (Exception exception)
            {
                if (font != null) UnityEngine.Object.Destroy(font);
                Instance.Logger.LogWarning("Could not load " + path + ": " + exception.Message);
                continue;
            }
            // Reached only after a font has been accepted; failures continue to the next
            // candidate.
            return;
        }
        FontInitializationFailed = true;
        Instance.Logger.LogError("No usable Arabic TTF found. Checked: " + directory);
    }

    private void LoadLiteralStrings()
    {
        // Map the embedded English labels to their Arabic translations.
        using (Stream xml = Assembly.GetExecutingAssembly().GetManifestResourceStream("Localization_EN.xml"))
        {
            // Without the embedded resource the method returns here, before the fixed extras below
            // are added.
            if (xml == null) return;
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(xml);
            foreach (XmlNode node in doc.SelectNodes("//option"))
            {
                string translation;
                // English ids with no Arabic counterpart are skipped; the English dialogue,
                // normalized, becomes the lookup key.
                if (ArabicStrings.TryGetValue(node.Attributes["id"].Value, out translation))
                    LiteralStrings[NormalizeLabel(node.Attributes["dialogue"].Value)] = translation;
            }
        }
        // Fallback display strings are not part of the current localization catalog.
        string[,] extra = {
            {"Save", "حفظ"}, {"Quit", "خروج"}, {"Confine Mouse", "حصر مؤشر الفأرة"},
            {"On", "مفعّل"}, {"Off", "معطّل"}, {"Enabled", "مفعّل"}, {"Disabled", "معطّل"},
            {"General", "عام"}, {"Always Run", "الجري دائمًا"}, {"High Latency", "تأخير الاتصال"},
            {"Browser", "المتصفح"}, {"Confine Cursor", "حصر المؤشر"}, {"Crosshair Size", "حجم مؤشر التصويب"},
            {"Crosshair Color", "لون مؤشر التصويب"}, {"Auto End Day", "إنهاء اليوم تلقائيًا"},
            {"Offensive NPCs", "شخصيات مسيئة"}, {"FOV", "مجال الرؤية"}, {"Bloom", "توهج الإضاءة"},
            {"Allow Videos", "السماح بالفيديو"}, {"Night Dim", "تعتيم الليل"},
            {"Camera Event FOV", "مجال رؤية كاميرا الأحداث"}, {"TV Vol.", "صوت التلفاز"},
            {"Kaching Vol.", "صوت النقود"}, {"Save and quit", "حفظ وخروج"},
            {"Show Latest Players History", "سجل أحدث اللاعبين"}, {"Reset Game Settings", "إعادة ضبط الإعدادات"},
            {"Latest Autosave / Manual Save", "آخر حفظ تلقائي / حفظ يدوي"}, {"Day:", "اليوم:"},
            {"Difficulty:", "الصعوبة:"}, {"minute", "دقيقة"}, {"minutes", "دقائق"}, {"hour", "ساعة"},
            {"hours", "ساعات"}, {"Master Vol.", "الصوت العام"}, {"Music Vol.", "صوت الموسيقى"},
            {"SFX Vol.", "صوت المؤثرات"}, {"UI Vol.", "صوت الواجهة"}, {"Voice Vol.", "صوت المحادثة"}
        };
        // Extras are added after the catalog, so they replace any catalog entry with the same
        // label.
        for (int i = 0; i < extra.GetLength(0); i++) LiteralStrings[NormalizeLabel(extra[i, 0])] = extra[i, 1];
    }

    private void ScanTexts()
    {
        // The queue is copied and cleared first, so text queued while the loop runs waits for a
        // later pass.
        List<TMP_Text> pending = new List<TMP_Text>(PendingTexts);
        PendingTexts.Clear();
        foreach (TMP_Text text in pending)
        {
            if (text == null || !text.gameObject.scene.IsValid() || !text.gameObject.scene.isLoaded) continue;
            // Text inside input fields is handled by the chat listener instead.
            if (text.GetComponentInParent<TMP_InputField>() != null)
            {
                continue;
            }

            ArabicOverlayState state;
            string translated;
            if (ArabicOverlays.TryGetValue(text.GetInstanceID(), out state))
            {
                // With Arabic off, the overlay is removed and the English text saved before
                // translation is restored.
                if (!IsArabicEnabled && state.NativeValue != null)
                {
                    string native = state.NativeValue;
                    RemoveArabicOverlay(text);
                    text.text = native;
                }
                else if (text.text != state.RenderedValue)
                {
                    // Source text changed; publish a fresh overlay for the new value.
                    text.text = text.text;
                }
                else if ((ReflowRequested || state.LayoutWidth <= 1f) && text.rectTransform.rect.width > 1f)
                {
                    // Width changed; reflow the logical text through the setter again.
                    state.LayoutWidth = 0f;
                    // Sends the unshaped text back through the setter so ShowArabicOverlay wraps
                    // it again for the current width.
                    text.text = state.LogicalValue;
                }
            }
            else if (IsArabicEnabled && !ChatTextIds.Contains(text.GetInstanceID()) &&
                     TranslateLiteral(text.text, out translated))
            {
                // Self-assignment routes the English text through TmpTextPatch, which translates
                // it.
                text.text = text.text;
            }
            else if (ContainsArabic(text.text))
            {
                // Arabic without an overlay, such as text set before the font existed, is sent
                // through the setter to be shaped.
                text.text = text.text;
            }
        }
    }

    /// <summary>
    /// Applies the Arabic font and styling to a component and stores the shaped string in
    /// RenderedValue, which the setter patch then writes. It returns false only for a null source
    /// or when no Arabic font exists, and the caller then just flags the text right-to-left. The
    /// original appearance is captured once, on first use.
    /// </summary>
    private static bool ShowArabicOverlay(TMP_Text source, string value)
    {
        if (source == null) return false;
        EnsureArabicUiFont();
        if (ArabicTmpFont == null) return false;
        ArabicOverlayState state;
        if (!ArabicOverlays.TryGetValue(source.GetInstanceID(), out state))
        {
            state = new ArabicOverlayState {
                Source = source, Font = source.font, Material = source.fontSharedMaterial,
                Color = source.color, Style = source.fontStyle,
                Wrapping = source.textWrappingMode, Overflow = source.overflowMode,
                VertexGradient = source.enableVertexGradient,
                AutoSizing = source.enableAutoSizing,
                Size = source.fontSize > 0f ? source.fontSize : Mathf.Max(16f, source.fontSizeMax),
                MinSize = source.fontSizeMin,
                MaxSize = source.fontSizeMax > 0f ? source.fontSizeMax : source.fontSize,
                OriginalRightToLeft = source.isRightToLeftText
            };
            string translated;
            // The English source is remembered only if it is text this plugin translates.
            if (TranslateLiteral(source.text, out translated)) state.NativeValue = source.text;
            ArabicOverlays[source.GetInstanceID()] = state;
        }
        // A self-assignment passes back the shaped output, so it is mapped back to the unshaped
        // text before any comparison.
        if (value == state.RenderedValue) value = state.LogicalValue; // Already shaped; work from the logical text.
        // With the same text, a width within 1 unit and the Arabic font already set, the earlier
        // RenderedValue is reused.
        if (value == state.LogicalValue && Math.Abs(source.rectTransform.rect.width - state.LayoutWidth) <= 1f &&
            source.font == ArabicTmpFont) return true;
        state.LogicalValue = value; state.LayoutWidth = source.rectTransform.rect.width;

        source.font = ArabicTmpFont;
        source.fontSharedMaterial = ArabicTmpFont.material;
        ApplyArabicColor(source, value, state);
        source.enableVertexGradient = false;
        // Repeated here for atlas textures that may have been added since the font was created.
        foreach (Texture2D atlas in ArabicTmpFont.atlasTextures) if (atlas != null) UnityEngine.Object.DontDestroyOnLoad(atlas);
        // The shaped string is already in visual order, so TMP's own right-to-left mode stays off.
        source.isRightToLeftText = false;
        bool usesLayoutSizing = source.GetComponent<ContentSizeFitter>() != null ||
                                source.GetComponentInParent<LayoutGroup>() != null;
        if (source.GetComponentInParent<TMP_InputField>() == null && !usesLayoutSizing)
        {
            // Let TMP choose the shaped width from the label's real available space.
            // Do not preserve a native point size that was tuned for the Latin font.
            source.enableAutoSizing = true;
            // A label that was 36 points and not auto-sized gets a maximum of 36 and a minimum of
            // 5.4.
            source.fontSizeMax = state.AutoSizing ? state.MaxSize : state.Size;
            source.fontSizeMin = source.fontSizeMax * 0.15f;
        }
        source.overflowMode = TextOverflowModes.Overflow;
        // RTLTMPro shapes and reverses the whole string. Wrap before shaping, or lines go from
        // left-to-right while each individual word is separately mirrored.
        string display = value;
        // Manual wrapping applies only to long (over 80 characters), tag-free Arabic in a label
        // that originally wrapped and is not under layout control.
        if (state.Wrapping != TextWrappingModes.NoWrap && HasUnshapedArabic(value) &&
            source.GetComponentInParent<TMP_InputField>() == null && !usesLayoutSizing &&
            !Markup.IsMatch(value) && value.Length > 80)
        {
            float wrapWidth = source.rectTransform.rect.width - source.margin.x - source.margin.z;
            if (wrapWidth > 1f)
            {
                source.textWrappingMode = TextWrappingModes.NoWrap;
                source.fontSize = state.Size;
                // Each candidate line is shaped and measured at the original font size with no
                // wrap, so the breaks match the width that will be drawn.
                display = WrapLogicalText(value, wrapWidth, line =>
                    source.GetPreferredValues(ShapeArabic(line), float.PositiveInfinity, float.PositiveInfinity).x);
            }
        }
        else if (!usesLayoutSizing && value.IndexOf('\n') < 0 && value.Length <= 80) source.textWrappingMode = TextWrappingModes.NoWrap;
        state.RenderedValue = ShapeArabic(display);
        return true;
    }

    /// <summary>
    /// Chat text is white and bold. Any other text keeps its original color with alpha forced to 1,
    /// and a product name is drawn black.
    /// </summary>
    private static void ApplyArabicColor(TMP_Text source, string value, ArabicOverlayState state)
    {
        // Chat text is drawn in solid white bold so it stays readable.
        ChatController chat = source.GetComponentInParent<ChatController>();
        if (chat != null || ChatTextIds.Contains(source.GetInstanceID()))
        {
            source.color = Color.white;
            source.fontStyle = state.Style | FontStyles.Bold;
        }
        else
        {
            Color color = state.Color;
            color.a = 1f;
            if (ProductNames.Contains(value)) color = Color.black;
            source.color = color;
        }
    }

    /// <summary>
    /// Restores every captured property and deletes the entry; the text itself is left for the
    /// caller to set.
    /// </summary>
    private static void RemoveArabicOverlay(TMP_Text source)
    {
        if (source == null) return;
        ArabicOverlayState state;
        if (!ArabicOverlays.TryGetValue(source.GetInstanceID(), out state)) return;
        source.font = state.Font; source.fontSharedMaterial = state.Material; source.color = state.Color;
        source.fontStyle = state.Style; source.textWrappingMode = state.Wrapping;
        source.overflowMode = state.Overflow; source.enableVertexGradient = state.VertexGradient;
        source.enableAutoSizing = state.AutoSizing; source.fontSizeMin = state.MinSize;
        source.fontSizeMax = state.MaxSize; source.fontSize = state.Size;
        source.isRightToLeftText = state.OriginalRightToLeft;
        ArabicOverlays.Remove(source.GetInstanceID());
    }

    private static void EnsureLegacyFont()
    {
        if (ArabicGuiFont != null) return;
        // Uses the first of these system font names that exists, at size 16, and keeps it across
        // scene loads.
        ArabicGuiFont = Font.CreateDynamicFontFromOSFont(new[] {"Arial", "Tahoma", "Segoe UI"}, 16);
        if (ArabicGuiFont != null) UnityEngine.Object.DontDestroyOnLoad(ArabicGuiFont);
    }

    /// <summary>
    /// Settings of a legacy Text before Arabic styling. NativeValue is the last value assigned that
    /// was not the patch's own output, and RenderedValue is the last shaped string written.
    /// </summary>
    private sealed class LegacyState
    {
        public Font Font;
        public bool BestFit;
        public int MinSize;
        public int MaxSize;
        public VerticalWrapMode Overflow;
        public string NativeValue;
        public string RenderedValue;
    }

    /// <summary>
    /// Captured appearance of a TextMeshPro component plus its text in three forms: the English
    /// before translation, the unshaped Arabic, and the shaped string actually written.
    /// </summary>
    private sealed class ArabicOverlayState
    {
        public TMP_Text Source;
        public TMP_FontAsset Font;
        public Material Material;
        public Color Color;
        public FontStyles Style;
        public TextWrappingModes Wrapping;
        public TextOverflowModes Overflow;
        public bool VertexGradient;
        /// <summary>
        /// Width used for the last wrap; 0 forces ScanTexts to reflow.
        /// </summary>
        public float LayoutWidth;
        public bool AutoSizing;
        public float MinSize;
        public float MaxSize;
        public float Size;
        public bool OriginalRightToLeft;
        public string NativeValue;
        public string RenderedValue;
        public string LogicalValue;
    }

    [HarmonyPatch(typeof(TMP_Text), nameof(TMP_Text.text), MethodType.Setter)]
    private static class TmpTextPatch
    {
        /// <summary>
        /// Every text assignment is tracked. English that this plugin translates is swapped for
        /// Arabic, except in chat and input fields, and the English is recorded. Any Arabic value
        /// is replaced with the shaped string from the overlay. A non-Arabic value clears the
        /// overlay and turns right-to-left off. Shaped text written back by a self-assignment holds
        /// no Latin, so it skips translation and reaches the overlay's reuse path.
        /// </summary>
        private static void Prefix(TMP_Text __instance, ref string value)
        {
            if (__instance == null) return;
            bool chatInput = __instance.GetComponentInParent<TMP_InputField>() != null;
            TrackText(__instance);
            if (IsArabicEnabled && !chatInput && !ChatTextIds.Contains(__instance.GetInstanceID()) &&
                TranslateLiteral(value, out string translated))
            {
                // The overlay is created before NativeValue is set, so the English is recorded
                // even on first use; the second ShowArabicOverlay call below then hits the reuse
                // check.
                string native = value; value = translated; ShowArabicOverlay(__instance, value);
                ArabicOverlayState state;
                if (ArabicOverlays.TryGetValue(__instance.GetInstanceID(), out state)) state.NativeValue = native;
            }
            if (ContainsArabic(value))
            {
                if (ShowArabicOverlay(__instance, value)) value = ArabicOverlays[__instance.GetInstanceID()].RenderedValue;
                else { __instance.isRightToLeftText = true; }
            }
            else
            {
                RemoveArabicOverlay(__instance);
                __instance.isRightToLeftText = false;
            }
        }
    }

    [HarmonyPatch]
    private static class ImmediateGuiPatch
    {
        /// <summary>
        /// Targets GUI.Label, GUI.Box and GUI.Button in their (Rect, GUIContent, GUIStyle)
        /// overloads.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (string name in new[] { "Label", "Box", "Button" })
                yield return AccessTools.Method(typeof(GUI), name, new[] { typeof(Rect), typeof(GUIContent), typeof(GUIStyle) });
        }

        /// <summary>
        /// __1 and __2 are the content and style arguments by position. Copies are made so the
        /// caller's own objects are not altered, and the text is reshaped on every draw.
        /// </summary>
        private static void Prefix(ref GUIContent __1, ref GUIStyle __2)
        {
            if (__1 == null || !IsArabicEnabled) return;
            string text = __1.text;
            string translated;
            if (TranslateLiteral(text, out translated)) text = translated;
            if (!ContainsArabic(text)) return;
            EnsureLegacyFont();
            __1 = new GUIContent(__1) { text = ShapeArabic(text) };
            if (__2 != null && ArabicGuiFont != null) __2 = new GUIStyle(__2) { font = ArabicGuiFont };
        }
    }

    [HarmonyPatch(typeof(Text), nameof(Text.text), MethodType.Setter)]
    private static class LegacyTextPatch
    {
        /// <summary>
        /// Mirrors the TextMeshPro patch for legacy Text outside input fields: translate English,
        /// then give Arabic the system font with best fit and vertical overflow, and save the
        /// original settings the first time. A font size of 14 gives a best-fit range of 2 to 14.
        /// </summary>
        private static void Prefix(Text __instance, ref string value)
        {
            if (!IsArabicEnabled || __instance == null || __instance.GetComponentInParent<InputField>() != null)
                return;
            string original = value;
            string translated;
            if (TranslateLiteral(value, out translated)) value = translated;
            if (!ContainsArabic(value)) return;
            EnsureLegacyFont();
            if (ArabicGuiFont == null) return;
            LegacyState state;
            if (!LegacyTexts.TryGetValue(__instance, out state))
            {
                state = new LegacyState { Font = __instance.font, BestFit = __instance.resizeTextForBestFit,
                    MinSize = __instance.resizeTextMinSize, MaxSize = __instance.resizeTextMaxSize,
                    Overflow = __instance.verticalOverflow };
                LegacyTexts[__instance] = state;
            }
            // Save only ordinary language changes; ignore values already rendered by this patch.
            if (original != state.RenderedValue) state.NativeValue = original;
            __instance.font = ArabicGuiFont;
            __instance.resizeTextForBestFit = true;
            __instance.resizeTextMaxSize = Math.Max(1, __instance.fontSize);
            __instance.resizeTextMinSize = Math.Max(1, __instance.fontSize / 5);
            __instance.verticalOverflow = VerticalWrapMode.Overflow;
            // Already-shaped text from a self-assignment passes through ShapeArabic unchanged.
            value = ShapeArabic(value);
            state.RenderedValue = value;
        }
    }

    [HarmonyPatch(typeof(Text), "OnEnable")]
    private static class LegacyTextEnabledPatch
    {
        private static void Postfix(Text __instance)
        {
            // Re-enabled legacy text is sent through the setter patch again.
            if (IsArabicEnabled && __instance != null) __instance.text = __instance.text;
        }
    }
    /// <summary>
    /// UI and world-space TextMeshPro components are queued and tracked whenever they are enabled.
    /// </summary>
    [HarmonyPatch(typeof(TextMeshProUGUI), "OnEnable")]
    private static class UiEnabledPatch { private static void Postfix(TextMeshProUGUI __instance) { EnabledText(__instance); } }

    // Record scripted SetText changes after they run so scans never mutate text from inside a render notification.
    [HarmonyPatch]
    private static class SetTextPatch
    {
        /// <summary>
        /// Covers every public SetText and SetCharArray overload declared on TMP_Text; these bypass
        /// the text setter, so ScanTexts later self-assigns the result.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var method in typeof(TMP_Text).GetMethods(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                if (method.Name == "SetText" || method.Name == "SetCharArray") yield return method;
        }
        /// <summary>
        /// Nothing is queued during a render-pass scan, so processing never queues itself again.
        /// </summary>
        private static void Postfix(TMP_Text __instance) { if (!ProcessingTexts && __instance != null) PendingTexts.Add(__instance); }
    }

    [HarmonyPatch(typeof(TextMeshPro), "OnEnable")]
    private static class WorldTextEnabledPatch { private static void Postfix(TextMeshPro __instance) { EnabledText(__instance); } }

    [HarmonyPatch(typeof(LocalizationManager), nameof(LocalizationManager.GetLocalizationString))]
    private static class LocalizationPatch
    {
        /// <summary>
        /// Replaces the game's string with the Arabic one only when Arabic is on and the key has a
        /// translation.
        /// </summary>
        private static void Postfix(string key, ref string __result)
        {
            TryTranslate(key, ref __result);
        }
    }

    [HarmonyPatch(typeof(ChatController), "AddToChatOutput")]
    private static class ChatOutputPatch
    {
        /// <summary>
        /// Registers the chat output before each message, so it is excluded from literal
        /// translation even if BindChatInputs has not run yet, and formats any Arabic lines.
        /// </summary>
        private static void Prefix(ChatController __instance, ref string newText)
        {
            if (__instance.ChatDisplayOutput != null) ChatTextIds.Add(__instance.ChatDisplayOutput.GetInstanceID());
            if (ContainsArabic(newText))
            {
                newText = FormatArabicChat(newText);
            }
        }
    }
}
