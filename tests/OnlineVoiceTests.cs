/*
 * Checks that an Arabic announcement plays a generated clip from the cache on both speakers
 * between the two bells, and that other languages and the offline setting leave the speakers
 * untouched. It also checks that a failed generation is logged, and that saved and received Arabic
 * texts are generated ahead of time. Desk builds the spawner, speakers and desk; Play runs one
 * announcement to its end by stepping frames; WithoutPython hides the speech runtime for one
 * action.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using UnityEngine;
using Xunit;

public sealed class OnlineVoiceTests : Tests
{
    public OnlineVoiceTests(PluginFixture fixture) : base(fixture) { }

    private static readonly string Cache = Path.Combine(Application.persistentDataPath, "ArabicAnnouncementAudio", "zariyah-v1");
    private static readonly string Python = Path.Combine(Host.PluginFolder, "speech", "python", "python.exe");

    private static AnnouncementsDesk Desk(out List<AudioSource> speakers)
    {
        NetworkSpawner spawner = new GameObject("Spawner", typeof(NetworkSpawner), typeof(GameData)).GetComponent<NetworkSpawner>();
        speakers = new List<AudioSource>();
        for (int i = 0; i < 2; i++)
        {
            GameObject speaker = new GameObject("Speaker", typeof(AudioSource));
            spawner.speakersList.Add(speaker);
            speakers.Add(speaker.GetComponent<AudioSource>());
        }
        AnnouncementsDesk desk = new GameObject("Desk", typeof(AnnouncementsDesk)).GetComponent<AnnouncementsDesk>();
        // The bells are 16000 and 8000 samples at 16000 Hz, so they last one second and half a
        // second.
        desk.announcementBellAudios = new[] { AudioClip.Create("bell-in", 16000, 1, 16000, false), AudioClip.Create("bell-out", 8000, 1, 16000, false) };
        desk.OnStartClient();
        return desk;
    }

    private static void Play(AnnouncementsDesk desk, int language, string text)
    {
        desk.StartCoroutine(desk.PlayAnnouncement(language, text));
        DateTime end = DateTime.Now.AddSeconds(20);
        // Waits up to 20 seconds of wall time, one frame per pass; the short sleep leaves room for
        // work running off the frame loop.
        while ((bool)Field(desk, "announcementIsPlaying") && DateTime.Now < end) { Frame.Step(); Thread.Sleep(5); }
        Assert.False((bool)Field(desk, "announcementIsPlaying"));
    }

    private static void WithoutPython(Action action)
    {
        // Renaming python.exe makes the speech runtime absent; finally moves it back even if the
        // action throws.
        File.Move(Python, Python + ".away");
        try { action(); }
        finally { File.Move(Python + ".away", Python); }
    }

    [Fact]
    public void ArabicAnnouncementsPlayInTheOnlineVoiceFromTheCache()
    {
        AnnouncementsDesk desk = Desk(out List<AudioSource> speakers);
        Play(desk, 3, "مرحبا بكم في المتجر");
        string[] mp3 = Directory.GetFiles(Cache, "*.mp3");
        Assert.Contains(mp3, file => new FileInfo(file).Length > 1000);
        foreach (AudioSource speaker in speakers)
        {
            // Each speaker records bell-in at half volume, then the clip named by 64 hex digits at
            // full volume, then bell-out.
            Assert.Equal(3, speaker.history.Count);
            Assert.Equal("bell-in @0.5", speaker.history[0]);
            Assert.Matches(@"^[0-9a-f]{64}\.mp3 @1$", speaker.history[1]);
            Assert.Equal("bell-out @0.5", speaker.history[2]);
        }
        // The same text still plays without the runtime, and the clip name matches the first one,
        // so it came from the cache.
        WithoutPython(() => Play(desk, 3, "مرحبا بكم في المتجر"));
        Assert.Equal(6, speakers[0].history.Count);
        Assert.Equal(speakers[0].history[1], speakers[0].history[4]);
    }

    [Fact]
    public void OtherLanguagesAndTheOfflineSettingGoToTheDesk()
    {
        AnnouncementsDesk desk = Desk(out List<AudioSource> speakers);
        Play(desk, 0, "Welcome");
        // Bind with the same section and key returns the plug-in's existing entry, so this changes
        // its live setting; finally restores it for later tests.
        var online = PluginFixture.Manager.GetComponent<BaseUnityPlugin>().Config.Bind("Announcements", "UseOnlineVoice", true, "");
        online.Value = false;
        try { Play(desk, 3, "أهلا"); }
        finally { online.Value = true; }
        Assert.Empty(speakers[0].history);
    }

    [Fact]
    public void AFailedGenerationIsLoggedAndTheDeskCleared()
    {
        AnnouncementsDesk desk = Desk(out List<AudioSource> speakers);
        int mark = LogMark;
        // A text never played before has no cached clip, so the missing runtime makes the request
        // fail.
        WithoutPython(() => Play(desk, 3, "نص لم يسمع من قبل"));
        // The failure is logged by the task's continuation, which may finish after the desk.
        for (int i = 0; i < 100 && !LogSince(mark).Contains("request failed"); i++) Thread.Sleep(20);
        Assert.Contains("Online Arabic voice request failed: Online voice runtime is missing from the plugin folder.", LogSince(mark));
        Assert.Empty(speakers[0].history);
    }

    [Fact]
    public void SavedAndReceivedArabicAnnouncementsArePreparedEarly()
    {
        AnnouncementsDesk desk = Desk(out List<AudioSource> speakers);
        int before = Directory.Exists(Cache) ? Directory.GetFiles(Cache).Length : 0;
        // One received Arabic text and a saved list of one Arabic and one English text should add
        // exactly two cache files, one for each Arabic text.
        desk.UserCode_RpcUpdateDataOnClient__Int32__Single__Int32__String(0, 5f, 3, "إعلان وصل للتو");
        desk.announcementContentArray = new[] { "إعلان محفوظ", "Saved notice" };
        desk.announcementLanguageArray = new[] { 3, 0 };
        Call(desk, "CreateUIAnnouncements");
        DateTime end = DateTime.Now.AddSeconds(20);
        while (Directory.GetFiles(Cache).Length < before + 2 && DateTime.Now < end) Thread.Sleep(20);
        // The extra half second gives a third file time to appear, which the count would then
        // reject.
        Thread.Sleep(500);
        Assert.Equal(before + 2, Directory.GetFiles(Cache).Length);
    }
}
