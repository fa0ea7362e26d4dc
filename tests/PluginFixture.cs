/*
 * Loads the plug-in once for every test and gives the tests shared helpers. The fixture clears a
 * per-process temp root and prepares the host there. It stores AR as the game language, builds a
 * languages tab with EN and FR buttons, copies console lines into Log, and then loads the
 * plug-ins. Tests adds helpers for labels, frames, language clicks, scene loads, log reads, Shaped
 * and reflection.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

// The plug-in keeps static state and its patches are process-wide, so it is loaded once, as the
// example loads it, and every test runs in this one collection.
public sealed class PluginFixture
{
    /// <summary>
    /// The process id keeps concurrent runs in separate folders; the folder is deleted and rebuilt
    /// on each start.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "arabic-localization-tests-" + Environment.ProcessId);
    public static readonly StringBuilder Log = new StringBuilder();
    public static Transform Tab;
    public static GameObject Manager;

    public PluginFixture()
    {
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
        Host.Prepare(Root);
        // Stored as AR before loading, so a test can check what the plug-in leaves there.
        ES3.Save("GameLanguage", "AR", Path.Combine(Application.persistentDataPath, "Settings", "GameOptions.es3"));
        Tab = new GameObject("LanguagesTab", typeof(RectTransform)).transform;
        foreach (string language in new[] { "EN", "FR" })
        {
            GameObject button = new GameObject("LanguageButton (" + language + ")", typeof(RectTransform), typeof(Button));
            // After SetParent, childCount counts this button, so EN lands at -60 and FR at -120.
            button.transform.SetParent(Tab, false);
            ((RectTransform)button.transform).anchoredPosition = new Vector2(0f, -60f * Tab.childCount);
            Tests.Label(button.transform, language);
        }
        // The tee goes in before the plug-ins load, so their start-up lines are captured.
        Console.SetOut(new Tee(Console.Out));
        Manager = Host.LoadPlugins(Host.PluginFolder);
        Tests.Frames(50);
    }

    private sealed class Tee : StringWriter
    {
        private readonly TextWriter console;
        public Tee(TextWriter console) { this.console = console; }
        /// <summary>
        /// Only WriteLine(string) reaches Log and the console. The lock is there because lines can
        /// come from other threads, and the log helpers read under the same lock.
        /// </summary>
        public override void WriteLine(string value) { lock (Log) Log.AppendLine(value); console.WriteLine(value); }
    }
}

[CollectionDefinition("plugin")]
public sealed class PluginCollection : ICollectionFixture<PluginFixture> { }

[Collection("plugin")]
public abstract class Tests
{
    /// <summary>
    /// The parameter only makes xUnit create the shared fixture; one collection also keeps these
    /// tests from running in parallel.
    /// </summary>
    protected Tests(PluginFixture fixture) { }

    /// <summary>
    /// A null parent leaves the label at the scene root. The text is set after the component
    /// exists, so the plug-in's text handling sees it.
    /// </summary>
    public static TMP_Text Label(Transform parent, string text, string name = "Label")
    {
        TextMeshProUGUI label = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        label.transform.SetParent(parent, false);
        label.text = text;
        return label;
    }

    public static void Frames(int count, float seconds = 0.1f) { for (int i = 0; i < count; i++) Frame.Step(seconds); }

    // Clicks AR, or EN to turn Arabic off.
    protected static void Arabic(bool on)
    {
        PluginFixture.Tab.Find(on ? "LanguageButton (AR)" : "LanguageButton (EN)").GetComponent<Button>().onClick.Invoke();
    }

    // A scene loaded beside the others, so the plug-in scans its UI again.
    protected static void LoadScene(Action build)
    {
        SceneManager.LoadScene("Test scene", LoadSceneMode.Additive, build);
        Frames(50);
    }

    /// <summary>
    /// A mark above the current length makes ToString throw; a LogMark taken before an action
    /// limits the result to that action's lines.
    /// </summary>
    protected static string LogSince(int mark) { lock (PluginFixture.Log) return PluginFixture.Log.ToString(mark, PluginFixture.Log.Length - mark); }
    protected static int LogMark { get { lock (PluginFixture.Log) return PluginFixture.Log.Length; } }

    // The shaped display form of one line with no colon, as RTLTMPro gives it.
    protected static string Shaped(string text)
    {
        RTLTMPro.FastStringBuilder output = new RTLTMPro.FastStringBuilder(64);
        RTLTMPro.RTLSupport.FixRTL(text, output, false, false, true);
        return output.ToString();
    }

    protected static object Field(object target, string name, object value = null)
    {
        FieldInfo field = target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
        // A null value means read only, so this helper cannot store null.
        if (value != null) field.SetValue(target, value);
        return field.GetValue(target);
    }

    protected static object Call(object target, string name, params object[] args)
    {
        // Looks up public or non-public instance methods by name; an overloaded name makes
        // GetMethod throw.
        return target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(target, args);
    }
}
