/*
 * Adds an Arabic announcement language to the game's announcement desk and voices it through a
 * bundled speech model. Harmony prefixes on the desk's start, row-creation and menu-enable methods
 * call Extend, which appends the Arabic entry to the desk's private voice, language and
 * localization arrays and grows its object array to match. Once the menu is enabled, a TMP
 * dropdown option or a cloned language button is added, and Arabic is preselected when Arabic UI
 * is enabled. Speech-engine patches point Init at a cached copy of the model and run
 * GenerateSpeech through the native call for each engine that initialized with it.
 */
#pragma warning disable CS0618

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx.Logging;
using HarmonyLib;
using SpeechGenerationSystem;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

internal static class ArabicAnnouncements
{
    /// <summary>
    /// Serves both as the entry added to the desk's voice-name array and as the base file name of
    /// the model and its JSON config, which the Init patch matches on.
    /// </summary>
    internal const string VoiceName = "AR_Voice";
    /// <summary>
    /// Stays null until Initialize runs, and Available reports false while it is null.
    /// </summary>
    private static string voiceDirectory;
    /// <summary>
    /// Set by PrepareModel together with cachedConfig; a non-null value means the cache copy and
    /// short-path lookup have already been done.
    /// </summary>
    private static string cachedModel;
    private static string cachedConfig;
    private static ManualLogSource log;
    /// <summary>
    /// Reflection handles for private members of the game's desk and speech-engine classes,
    /// resolved once when the class is first used.
    /// </summary>
    private static readonly FieldInfo Voices = AccessTools.Field(typeof(AnnouncementsDesk), "voicesNames");
    private static readonly FieldInfo Languages = AccessTools.Field(typeof(AnnouncementsDesk), "languageNames");
    private static readonly FieldInfo Localizations = AccessTools.Field(typeof(AnnouncementsDesk), "localizationNames");
    private static readonly FieldInfo Objects = AccessTools.Field(typeof(AnnouncementsDesk), "instantiatedUSGsOBJs");
    private static readonly FieldInfo Selected = AccessTools.Field(typeof(AnnouncementsDesk), "currentLanguageIndex");
    private static readonly FieldInfo NativeVoice = AccessTools.Field(typeof(SgsApi), "_voice");
    private static readonly PropertyInfo Pcm = AccessTools.Property(typeof(SgsApi), "PcmData");
    /// <summary>
    /// Holds each engine whose Init succeeded with the Arabic model; every read and write takes
    /// EngineLock.
    /// </summary>
    private static readonly HashSet<SgsApi> ArabicEngines = new HashSet<SgsApi>();
    private static readonly object EngineLock = new object();

    /// <summary>
    /// Returns the length written, or the required size when the buffer is too small, and zero on
    /// failure.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetShortPathNameW", CharSet = CharSet.Unicode)]
    private static extern uint GetShortPathName(string path, System.Text.StringBuilder result, uint length);

    /// <summary>
    /// Takes a null-terminated UTF-8 string and writes the generated audio bytes into the caller's
    /// buffer, reporting the byte count in length.
    /// </summary>
    [DllImport("sgs", EntryPoint = "text2Speech", CallingConvention = CallingConvention.StdCall)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool GenerateUtf8(IntPtr voice, byte[] text, byte[] buffer, int capacity, out int length);

    /// <summary>
    /// Must run before the patches fire, because Available, Extend and PrepareModel all read
    /// voiceDirectory; missing files are only logged, not thrown.
    /// </summary>
    internal static void Initialize(string pluginDirectory, ManualLogSource logger)
    {
        voiceDirectory = Path.Combine(pluginDirectory, "voices");
        log = logger;
        if (!Available)
            log.LogError("Arabic announcement voice files are missing from " + voiceDirectory);
    }

    private static bool Available
    {
        get
        {
            return voiceDirectory != null &&
                   File.Exists(Path.Combine(voiceDirectory, VoiceName + ".onnx")) &&
                   File.Exists(Path.Combine(voiceDirectory, VoiceName + ".onnx.json"));
        }
    }

    /// <summary>
    /// Returns the Arabic entry's index, or -1 when the files are missing, the desk is null, an
    /// array is null, or the array lengths differ. Example: with five voices, Arabic lands at index
    /// 5 and all three arrays grow to length 6.
    /// </summary>
    internal static int Extend(AnnouncementsDesk desk)
    {
        if (!Available || desk == null) return -1;

        var voices = Voices.GetValue(desk) as string[];
        var languages = Languages.GetValue(desk) as string[];
        var localizations = Localizations.GetValue(desk) as string[];
        if (voices == null || languages == null || localizations == null) return -1;

        // When the entry already exists, the arrays are left alone, so the three patches can call
        // this repeatedly without adding duplicates.
        var index = Array.IndexOf(voices, VoiceName);
        if (index < 0)
        {
            // One index has to address the same language in all three arrays, so unequal lengths
            // stop registration.
            if (voices.Length != languages.Length || voices.Length != localizations.Length)
            {
                log.LogError("Announcement language arrays have different lengths; Arabic was not registered.");
                return -1;
            }

            index = voices.Length;
            Array.Resize(ref voices, index + 1); voices[index] = VoiceName;
            Array.Resize(ref languages, index + 1); languages[index] = "العربية";
            Array.Resize(ref localizations, index + 1); localizations[index] = "AR";
            Voices.SetValue(desk, voices);
            Languages.SetValue(desk, languages);
            Localizations.SetValue(desk, localizations);
        }
        // Array.Resize on a null array creates a new one; the added slot stays null so the desk
        // can index up to the Arabic entry.
        var objects = Objects.GetValue(desk) as GameObject[];
        if (objects == null || objects.Length < voices.Length)
        {
            Array.Resize(ref objects, voices.Length);
            Objects.SetValue(desk, objects);
        }

        return index;
    }

    /// <summary>
    /// Tries a dropdown first and otherwise clones an existing language button; a negative index or
    /// missing label field does nothing.
    /// </summary>
    private static void AddLanguageButton(AnnouncementsDesk desk, int index)
    {
        var selectedLanguage = desk.currentLanguageField; if (index < 0 || selectedLanguage == null) return;

        var dropdown = selectedLanguage.GetComponentInParent<TMP_Dropdown>();
        if (dropdown != null)
        {
            // Adds the option only when its position would equal the array index, then checks that
            // the label at that index is the Arabic one.
            if (dropdown.options.Count == index) dropdown.AddOptions(new List<string> { "العربية" });
            if (dropdown.options.Count > index && dropdown.options[index].text == "العربية")
            {
                // The marker component stops the listener from being attached again on later menu
                // openings.
                if (dropdown.GetComponent<ArabicAnnouncementDropdown>() == null)
                {
                    var watcher = dropdown.gameObject.AddComponent<ArabicAnnouncementDropdown>();
                    watcher.Desk = desk;
                    dropdown.onValueChanged.AddListener(value =>
                    {
                        Selected.SetValue(desk, value);
                        if (value == index) selectedLanguage.text = "العربية";
                    });
                    log.LogInfo("Added Arabic to announcement TMP_Dropdown options.");
                }
                return;
            }
        }

        // Fallback: looks for a menu whose buttons carry the desk's language names as labels.
        var names = (string[])Languages.GetValue(desk);
        Button template = null;
        var parent = selectedLanguage.GetComponentInParent<Canvas>();
        // Searches under the enclosing canvas, or under the label's parent when there is no
        // canvas.
        var searchRoot = parent != null ? parent.transform : selectedLanguage.transform.parent;
        foreach (var candidate in searchRoot.GetComponentsInChildren<Button>(true))
        {
            var text = candidate.GetComponentInChildren<TMP_Text>(true);
            if (text == null || text == selectedLanguage || Array.IndexOf(names, text.text) < 0) continue;

            var row = candidate.transform.parent;
            var matches = 0;
            foreach (var item in row.GetComponentsInChildren<Button>(true))
            {
                var label = item.GetComponentInChildren<TMP_Text>(true);
                if (label != null && Array.IndexOf(names, label.text) >= 0) matches++;
            }
            // A button counts as part of the language menu only if its parent has at least three
            // buttons labelled with known language names; the current-language label itself is
            // skipped.
            if (matches >= 3)
            {
                template = candidate;
                break;
            }
        }

        if (template == null)
        {
            log.LogWarning("Announcement language menu was not found; Arabic is selected automatically when Arabic UI is enabled.");
            return;
        }

        var menu = template.transform.parent;
        // The clone's fixed name marks the menu as already extended.
        if (menu.Find("ArabicAnnouncementLanguage") != null) return;

        // Collects the direct-child language buttons and records their highest and lowest corners
        // in the menu's local space.
        var layout = new List<RectTransform>();
        float top = float.NegativeInfinity, bottom = float.PositiveInfinity;
        var menuRect = menu as RectTransform;
        foreach (var candidate in menu.GetComponentsInChildren<Button>(true))
        {
            var text = candidate.GetComponentInChildren<TMP_Text>(true);
            var rect = candidate.GetComponent<RectTransform>();
            if (candidate.transform.parent != menu || text == null || rect == null || Array.IndexOf(names, text.text) < 0) continue;
            layout.Add(rect);
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            foreach (var corner in corners)
            {
                var point = menu.InverseTransformPoint(corner).y;
                top = Mathf.Max(top, point);
                bottom = Mathf.Min(bottom, point);
            }
        }
        // Orders rows from top to bottom by descending local y.
        layout.Sort((a, b) =>
        {
            var first = menu.InverseTransformPoint(a.position);
            var second = menu.InverseTransformPoint(b.position);
            return second.y.CompareTo(first.y);
        });

        var button = UnityEngine.Object.Instantiate(template, menu);
        button.name = "ArabicAnnouncementLanguage";
        // A fresh click event drops the template's handlers, and its PlayMaker and EventTrigger
        // behaviours are disabled so the clone runs only the Arabic handler.
        button.onClick = new Button.ButtonClickedEvent();
        foreach (var behavior in button.GetComponentsInChildren<MonoBehaviour>(true))
            if (behavior.GetType().Name == "PlayMakerFSM" || behavior is UnityEngine.EventSystems.EventTrigger)
                behavior.enabled = false;

        var caption = button.GetComponentInChildren<TMP_Text>(true);
        caption.text = "العربية";
        // Putting the clone first matches its insertion at row 0 of the relayout below.
        button.transform.SetAsFirstSibling();

        // Rows are redistributed by hand only without a LayoutGroup, with at least three rows and
        // a positive span. Example: top 100, bottom -100, and four rows including Arabic give
        // height 50; row 0 is centred at 75 minus the menu rect's centre y and sized 47.
        if (menu.GetComponent<LayoutGroup>() == null && menuRect != null && layout.Count >= 3 && top > bottom)
        {
            layout.Insert(0, button.GetComponent<RectTransform>());
            var height = (top - bottom) / layout.Count;
            for (var row = 0; row < layout.Count; row++)
            {
                var rect = layout[row];
                rect.anchorMin = new Vector2(rect.anchorMin.x, 0.5f);
                rect.anchorMax = new Vector2(rect.anchorMax.x, 0.5f);
                rect.pivot = new Vector2(rect.pivot.x, 0.5f);
                rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height * 0.94f);
                rect.anchoredPosition = new Vector2(rect.anchoredPosition.x, top - height * (row + 0.5f) - menuRect.rect.center.y);
                var label = rect.GetComponentInChildren<TMP_Text>(true);
                if (label != null)
                {
                    // Auto-sizing between half and full of the original font size keeps captions
                    // inside the shorter rows.
                    label.enableAutoSizing = true;
                    label.fontSizeMax = label.fontSize;
                    label.fontSizeMin = label.fontSize * 0.5f;
                }
            }
        }

        button.onClick.AddListener(delegate
        {
            Selected.SetValue(desk, index);
            selectedLanguage.text = "العربية";
            // The menu is hidden after selection unless the current-language label lives inside
            // it.
            if (!selectedLanguage.transform.IsChildOf(menu)) menu.gameObject.SetActive(false);
        });
        button.gameObject.SetActive(true);
        log.LogInfo("Arabic announcement language registered at index " + index);
    }

    /// <summary>
    /// Copies the model and config into the temporary cache folder, recopying whenever a cached
    /// file is missing or its size differs from the source.
    /// </summary>
    private static void PrepareModel()
    {
        if (cachedModel != null) return;

        var directory = Path.Combine(Application.temporaryCachePath, "SupermarketTogetherArabic", "emirati-female-v1");
        Directory.CreateDirectory(directory);
        foreach (var extension in new[] { ".onnx", ".onnx.json" })
        {
            var source = Path.Combine(voiceDirectory, VoiceName + extension);
            var target = Path.Combine(directory, VoiceName + extension);
            if (!File.Exists(target) || new FileInfo(target).Length != new FileInfo(source).Length)
                File.Copy(source, target, true);
        }
        cachedConfig = NativePath(Path.Combine(directory, VoiceName + ".onnx.json"));
        cachedModel = NativePath(Path.Combine(directory, VoiceName + ".onnx"));
    }

    // Piper is configured with narrow string paths, so give it NTFS 8.3 aliases.
    private static string NativePath(string path)
    {
        // When the lookup fails or the result does not fit, the original path is used; any
        // non-ASCII character left in the path throws.
        var result = new System.Text.StringBuilder(32768);
        var length = GetShortPathName(path, result, (uint)result.Capacity);
        var shortPath = length > 0 && length < result.Capacity ? result.ToString() : path;
        foreach (var character in shortPath)
            if (character > 127)
                throw new IOException("The announcement voice cache path must support Windows short paths: " + path);
        return shortPath;
    }

    // Extend both the option array created while the desk starts and the array used by the first menu creation.
    [HarmonyPatch(typeof(AnnouncementsDesk), "OnStartClient")]
    private static class ClientStarted
    {
        private static void Prefix(AnnouncementsDesk __instance)
        {
            // Extends the arrays before the desk's start code reads them.
            Extend(__instance);
        }
    }

    [HarmonyPatch(typeof(AnnouncementsDesk), "CreateUIAnnouncements")]
    private static class BeforeRows
    {
        private static void Prefix(AnnouncementsDesk __instance)
        {
            // Ensures the first menu build already sees the Arabic row.
            Extend(__instance);
        }
    }

    // Resize the object array before the desk's own code indexes it.
    [HarmonyPatch(typeof(AnnouncementsDesk), "OnEnableClearAndGenerateData")]
    private static class MenuOpened
    {
        private static void Prefix(AnnouncementsDesk __instance)
        {
            Extend(__instance);
        }

        /// <summary>
        /// After the desk rebuilds its data, adds the UI entry and, when Arabic UI is enabled,
        /// selects Arabic and shows its label.
        /// </summary>
        private static void Postfix(AnnouncementsDesk __instance)
        {
            var index = Extend(__instance);
            AddLanguageButton(__instance, index);
            if (index >= 0 && ArabicLocalizationPlugin.IsArabicEnabled)
            {
                Selected.SetValue(__instance, index);
                if (__instance.currentLanguageField != null)
                {
                    var dropdown = __instance.currentLanguageField.GetComponentInParent<TMP_Dropdown>();
                    // SetValueWithoutNotify leaves the dropdown listener unfired, since the index
                    // has just been written directly.
                    if (dropdown != null && dropdown.options.Count > index) dropdown.SetValueWithoutNotify(index);
                    __instance.currentLanguageField.text = "العربية";
                }
            }
        }
    }

    [HarmonyPatch(typeof(SgsApi), "Init")]
    private static class InitializeVoice
    {
        /// <summary>
        /// Harmony's positional names bind __1 and __2 to Init's second and third arguments; they
        /// are swapped for the cached short paths only when the model file name matches,
        /// case-insensitively.
        /// </summary>
        private static void Prefix(SgsApi __instance, ref string __1, ref string __2, out bool __state)
        {
            __state = string.Equals(Path.GetFileName(__1), VoiceName + ".onnx", StringComparison.OrdinalIgnoreCase);
            if (!__state) return;
            PrepareModel();
            __1 = cachedModel;
            __2 = cachedConfig;
        }

        private static void Postfix(SgsApi __instance, InitResult __result, bool __state)
        {
            if (!__state) return;
            // Only engines that initialized successfully are registered, so a failed Init keeps
            // the game's own speech path.
            if (__result == InitResult.Success)
            {
                lock (EngineLock)
                {
                    ArabicEngines.Add(__instance);
                }
                log.LogInfo("Arabic announcement voice initialized.");
            }
            else log.LogError("Arabic announcement voice initialization failed: " + __result);
        }
    }

    [HarmonyPatch(typeof(SgsApi), "GenerateSpeech")]
    private static class GenerateSpeech
    {
        /// <summary>
        /// Returning true lets the original method run for engines not registered as Arabic;
        /// returning false skips it.
        /// </summary>
        private static bool Prefix(SgsApi __instance, string __0, ref bool __result)
        {
            lock (EngineLock)
            {
                if (!ArabicEngines.Contains(__instance)) return true;
            }

            __result = false;
            // Blank text reports failure without calling the native code.
            if (string.IsNullOrWhiteSpace(__0)) return false;
            try
            {
                // The appended null terminator ends the string for the native side.
                var encoded = System.Text.Encoding.UTF8.GetBytes(__0 + "\0");
                // Allocates a 10,000,000-byte output buffer on every call.
                var buffer = new byte[10000000];
                int responseSize;
                // Audio is accepted only when the call succeeds and reports more than 44 bytes, no
                // more than the buffer holds.
                if (GenerateUtf8((IntPtr)NativeVoice.GetValue(__instance), encoded, buffer, buffer.Length, out responseSize) &&
                    responseSize > 44 && responseSize <= buffer.Length)
                {
                    // Trimming to the reported size keeps unused buffer bytes out of the PCM data.
                    Array.Resize(ref buffer, responseSize);
                    Pcm.SetValue(__instance, PcmData.FromBytes(buffer), null);
                    __result = true;
                }
                else log.LogError("Arabic announcement speech generation returned no audio.");
            }
            catch (Exception error)
            {
                // Exceptions are logged and reported as a false result instead of reaching the
                // caller.
                log.LogError("Arabic announcement speech generation failed: " + error);
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(SgsApi), "Dispose")]
    private static class DisposeVoice
    {
        private static void Prefix(SgsApi __instance)
        {
            // Unregistering here makes later GenerateSpeech calls on this instance use the
            // original method.
            lock (EngineLock) ArabicEngines.Remove(__instance);
        }
    }
}

/// <summary>
/// Its presence on a dropdown marks that the Arabic listener is already attached.
/// </summary>
internal sealed class ArabicAnnouncementDropdown : MonoBehaviour
{
    internal AnnouncementsDesk Desk;
}
