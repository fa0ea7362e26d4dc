// The start: a small scene of the game, the plug-in loaded as BepInEx loads it, then AR and EN
// clicked, printing the labels each time. Arguments may name another plug-in folder and host
// folder: example [plugin-folder [host-folder]].
using System;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

internal static class Program
{
    /// <summary>
    /// Builds the scene before loading the plug-in, so its components wake into a scene that
    /// already holds the buttons and labels. A first argument replaces Host.PluginFolder, and a
    /// second replaces the host folder.
    /// </summary>
    private static void Main(string[] args)
    {
        // Host.Prepare has to run first because each plug-in's base constructor reads
        // Paths.ConfigPath to place its .cfg file.
        string root = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "arabic-localization-example");
        Host.Prepare(root);
        Console.WriteLine("Host folders under " + root);

        RectTransform canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas)).transform as RectTransform;
        Transform tab = new GameObject("LanguagesTab", typeof(RectTransform)).transform;
        tab.SetParent(canvas, false);
        foreach (string language in new[] { "EN", "FR", "ES" })
        {
            GameObject button = new GameObject("LanguageButton (" + language + ")", typeof(RectTransform), typeof(Button));
            button.transform.SetParent(tab, false);
            ((RectTransform)button.transform).anchoredPosition = new Vector2(0f, -60f * tab.childCount);
            Label(button.transform, "Label", language);
        }
        TMP_Text[] labels = { Label(canvas, "PlayButton", "Play"), Label(canvas, "SettingsButton", "Settings"),
            Label(canvas, "LoadingText", "Loading..."), Label(canvas, "DayText", "Day: 5") };

        Host.LoadPlugins(args.Length > 0 ? args[0] : Host.PluginFolder);
        // Twenty steps of 0.1 s move unscaled time on by 2 s, which gives Update methods and
        // started coroutines time to run before anything is printed.
        for (int frame = 0; frame < 20; frame++) Frame.Step();

        Print("Before any click:", labels);
        Console.WriteLine("Language buttons:");
        foreach (Transform child in tab)
            Console.WriteLine("  " + child.name + " at " + ((RectTransform)child).anchoredPosition);
        // No AR button is made here; if none exists by now, Click prints a notice instead of
        // failing.
        Click(tab, "LanguageButton (AR)", labels);
        Click(tab, "LanguageButton (EN)", labels);
    }

    private static TMP_Text Label(Transform parent, string name, string text)
    {
        TextMeshProUGUI label = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        label.transform.SetParent(parent, false);
        label.text = text;
        return label;
    }

    private static void Click(Transform tab, string name, TMP_Text[] labels)
    {
        Transform button = tab.Find(name);
        if (button == null) { Console.WriteLine(name + " is not there."); return; }
        button.GetComponent<Button>().onClick.Invoke();
        // One frame after the click lets work done in Update, in coroutines or in pre-render
        // handlers show up in the printed labels.
        Frame.Step();
        Print("After clicking " + name + ":", labels);
    }

    private static void Print(string title, TMP_Text[] labels)
    {
        Console.WriteLine(title);
        foreach (TMP_Text label in labels)
            Console.WriteLine("  " + label.name + ": " + label.text + "  (font " + (label.font != null ? label.font.name : "default") + ")");
    }
}
