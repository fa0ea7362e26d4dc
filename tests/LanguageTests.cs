/*
 * Checks plug-in start-up and the language switch: the log and the stored game language after
 * loading, and a separate run with no catalog or voice files. It also checks where the AR button
 * goes and what it does to labels and the config file, and how prefixes, lines, tags and numbers
 * are shaped. RunExample starts the example program in its own process, so a start-up from a
 * chosen plug-in folder and root can be watched through its output.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public sealed class LanguageTests : Tests
{
    public LanguageTests(PluginFixture fixture) : base(fixture) { }

    /// <summary>
    /// Single throws unless exactly one .cfg file is in the config folder under Root.
    /// </summary>
    private static string ConfigText { get { return File.ReadAllText(Directory.GetFiles(Path.Combine(PluginFixture.Root, "config"), "*.cfg").Single()); } }

    // The example in a process of its own, on the given plug-in and host folders.
    private static string RunExample(string pluginFolder, string root)
    {
        // Standard output is read to the end before WaitForExit, so a full pipe cannot stall the
        // child; a non-zero exit fails the test.
        ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        foreach (string arg in new[] { Path.Combine(System.AppContext.BaseDirectory, "Example.dll"), pluginFolder, root }) start.ArgumentList.Add(arg);
        using (Process process = Process.Start(start))
        {
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            return output;
        }
    }

    [Fact]
    public void LoadingRepairsTheNativeLanguageAndReadsTheCatalog()
    {
        string log = LogSince(0);
        Assert.Contains("Loaded 10 Arabic localization keys.", log);
        Assert.Contains("Arabic localization plugin loaded.", log);
        // The fixture stored AR before loading; after loading, the stored value reads
        // Localization_EN.
        Assert.Equal("Localization_EN", ES3.Load<string>("GameLanguage", Path.Combine(Application.persistentDataPath, "Settings", "GameOptions.es3")));
    }

    [Fact]
    public void MissingCatalogAndVoicesAreLoggedAndThePluginStillLoads()
    {
        string folder = Path.Combine(PluginFixture.Root, "bare-plugin");
        Directory.CreateDirectory(folder);
        // The bare folder holds only the plug-in and Harmony assemblies, so the catalog and voice
        // files are absent, and bare-host keeps this run apart from the shared root.
        foreach (string file in new[] { "ArabicLocalizationPlugin.dll", "0Harmony.dll" })
            File.Copy(Path.Combine(Host.PluginFolder, file), Path.Combine(folder, file), true);
        string output = RunExample(folder, Path.Combine(PluginFixture.Root, "bare-host"));
        Assert.Matches(@"\[Error *:[^\]]*\] Localization_AR.xml is missing from the plugin folder.", output);
        Assert.Contains("Arabic announcement voice files are missing from", output);
        Assert.Contains("Arabic localization plugin loaded.", output);
        // Index 1 is the output after the AR click; without a catalog the label keeps Play and the
        // default font.
        Assert.Contains("  PlayButton: Play  (font default)", output.Split("After clicking LanguageButton (AR)")[1]);
    }

    [Fact]
    public void ArSitsOnTopOnceAndSwitchesTheLabelsBothWays()
    {
        LoadScene(null);
        Assert.Equal(new[] { "LanguageButton (AR)", "LanguageButton (EN)", "LanguageButton (FR)" }, PluginFixture.Tab.Cast<Transform>().Select(t => t.name));
        // The fixture put EN at -60 and FR at -120. With AR inserted first, each moves down one
        // 60-unit slot, and repeated scene loads still leave one AR button.
        Assert.Equal(new[] { -60f, -120f, -180f }, PluginFixture.Tab.Cast<Transform>().Select(t => ((RectTransform)t).anchoredPosition.y));
        Arabic(false);
        TMPro.TMP_Text play = Label(null, "Play");
        Arabic(true);
        Assert.Equal("\uFE90\uFECC\uFEDF\uFE8D", play.text);
        Assert.Equal("arial", play.font.name);
        Assert.Contains("ArabicEnabled = True", ConfigText);
        Arabic(false);
        Assert.Equal("Play", play.text);
        Assert.Null(play.font);
        Assert.Contains("ArabicEnabled = False", ConfigText);
    }

    [Fact]
    public void AChoiceLeftOnIsReadBackOnTheNextLoad()
    {
        Arabic(true);
        // Arabic is left on and the example reads this root's config, so the label is already
        // Arabic before the language buttons are listed.
        string output = RunExample(Host.PluginFolder, PluginFixture.Root);
        Assert.Contains("  PlayButton: \uFE90\uFECC\uFEDF\uFE8D  (font arial)", output.Split("Language buttons:")[0]);
    }

    [Fact]
    public void ShapingJoinsLettersAndKeepsPrefixesLinesTagsAndNumbers()
    {
        Arabic(true);
        string[,] cases = {
            { "سلام", "\uFEE1\uFEFC\uFEB3" },
            { "Sam: سلام", "Sam:\uFEE1\uFEFC\uFEB3 " },
            { "لا\nسلام", "\uFEFB\n\uFEE1\uFEFC\uFEB3" },
            { "<b>سلام</b>", "<b>\uFEE1\uFEFC\uFEB3</b>" },
            { "سلام 12", "12 \uFEE1\uFEFC\uFEB3" },
        };
        // Each case is a new label made while Arabic is on. The speaker prefix stays on the left
        // with its space moved to the end, each line is shaped on its own, tags stay, and the
        // number moves before the word.
        for (int i = 0; i < cases.GetLength(0); i++) Assert.Equal(cases[i, 1], Label(null, cases[i, 0]).text);
    }
}
