/*
 * Speaks announcements in a chosen language through an external speech script, caching the MP3 it
 * writes, and plays the result over the game's speaker objects in place of the desk's own
 * playback. Prepare hashes the text to a cache key, runs at most one Generate per key at a time on
 * a worker thread, and hands every caller the same task. Play is a coroutine that waits on that
 * task, loads the file as an AudioClip, and plays opening bell, speech and closing bell in turn.
 * Three Harmony patches route playback for matching announcements to Play and warm the cache when
 * announcement data arrives or is loaded.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

internal static class OnlineAnnouncements
{
    /// <summary>
    /// Guards Requests; the completion callback also takes it, so an entry cannot be removed before
    /// Prepare has stored it.
    /// </summary>
    private static readonly object RequestLock = new object();
    private static readonly Dictionary<string, Task<string>> Requests = new Dictionary<string, Task<string>>();
    /// <summary>
    /// Desk members fetched by name through reflection once and reused by every Play call.
    /// </summary>
    private static readonly FieldInfo Playing =
        AccessTools.Field(typeof(AnnouncementsDesk), "announcementIsPlaying");
    private static readonly MethodInfo Clear =
        AccessTools.Method(typeof(AnnouncementsDesk), "ClearData");
    private static string speechDirectory, cacheDirectory;
    private static ManualLogSource log;
    private static ConfigEntry<bool> enabled;

    /// <summary>
    /// False until Initialize has bound the setting.
    /// </summary>
    internal static bool Enabled { get { return enabled != null && enabled.Value; } }

    internal static void Initialize(string pluginDirectory, ConfigFile config, ManualLogSource logger)
    {
        speechDirectory = Path.Combine(pluginDirectory, "speech");
        cacheDirectory = Path.Combine(
            Application.persistentDataPath,
            "ArabicAnnouncementAudio", "zariyah-v1");
        log = logger;
        enabled = config.Bind(
            "Announcements", "UseOnlineVoice", true,
            "Use the online Arabic female voice. Announcement text is sent to "
            + "Microsoft's speech service; audio is cached locally.");
    }

    /// <summary>
    /// SHA-256 of a fixed prefix plus the text, as 64 lowercase hex digits; BitConverter gives
    /// "AB-CD-…", so dashes are stripped and case lowered.
    /// </summary>
    internal static string CacheKey(string text)
    {
        using (SHA256 hash = SHA256.Create())
            return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(
                "ar-SA-ZariyahNeural|-5%|" + text))).Replace("-", "").ToLowerInvariant();
    }

    internal static Task<string> Prepare(string text)
    {
        // Blank text finishes at once with a null path, which Play treats as nothing to speak.
        if (string.IsNullOrWhiteSpace(text)) return Task.FromResult<string>(null);
        // Normalizing and trimming first lets texts that differ only in Unicode form or outer
        // spaces share one key and one file.
        text = text.Normalize(NormalizationForm.FormC).Trim();
        string key = CacheKey(text);
        lock (RequestLock)
        {
            Task<string> existing;
            // A request already running for this key is shared, so repeated calls never start a
            // second process.
            if (Requests.TryGetValue(key, out existing)) return existing;
            Task<string> task = Task.Run(() => Generate(text, key));
            Requests[key] = task;
            // The entry is dropped on completion, success or failure, so a later call retries or
            // takes the cache-hit path in Generate; faults are logged here because fire-and-forget
            // callers never observe them.
            task.ContinueWith(completed =>
            {
                lock (RequestLock) Requests.Remove(key);
                if (completed.IsFaulted)
                    log.LogError("Online Arabic voice request failed: "
                        + completed.Exception.GetBaseException().Message);
            });
            return task;
        }
    }

    private static string Generate(string text, string key)
    {
        Directory.CreateDirectory(cacheDirectory);
        string output = Path.Combine(cacheDirectory, key + ".mp3");
        // A file over 1000 bytes counts as a finished cache hit; smaller files are treated as
        // failed output and rebuilt.
        if (File.Exists(output) && new FileInfo(output).Length > 1000) return output;
        string python = Path.Combine(speechDirectory, "python", "python.exe");
        string script = Path.Combine(speechDirectory, "speak.py");
        if (!File.Exists(python) || !File.Exists(script))
            throw new FileNotFoundException("Online voice runtime is missing from the plugin folder.");

        using (Process process = new Process())
        {
            process.StartInfo = new ProcessStartInfo
            {
                FileName = python,
                Arguments = "\"" + script + "\" \"" + output + "\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardError = true,
                WorkingDirectory = speechDirectory
            };
            process.Start();
            // Stderr is drained asynchronously before stdin is written, so the child cannot stall
            // on a full error pipe while the parent waits.
            Task<string> errorTask = process.StandardError.ReadToEndAsync();
            byte[] input = Encoding.UTF8.GetBytes(text);
            // The text goes in as raw UTF-8 bytes, and closing stdin marks its end for the script.
            process.StandardInput.BaseStream.Write(input, 0, input.Length);
            process.StandardInput.Close();
            // The 45000 ms limit stops a hung script; after Kill, the second wait lets the process
            // finish exiting before the exception leaves the using block.
            if (!process.WaitForExit(45000))
            {
                process.Kill();
                process.WaitForExit();
                throw new TimeoutException("Online voice timed out after 45 seconds.");
            }
            // Success needs exit code 0 and an output file above the same 1000-byte threshold;
            // stderr text is added to the error.
            if (process.ExitCode != 0 || !File.Exists(output) || new FileInfo(output).Length <= 1000)
                throw new IOException("Speech service could not produce audio. "
                    + errorTask.GetAwaiter().GetResult().Trim());
        }
        return output;
    }

    internal static IEnumerator Play(AnnouncementsDesk desk, string text)
    {
        // The desk's playing flag is set before any wait, for the whole time this coroutine runs.
        Playing.SetValue(desk, true);
        AudioClip clip = null;
        List<AudioSource> speakers = new List<AudioSource>();
        try
        {
            Task<string> preparation = Prepare(text);
            while (!preparation.IsCompleted && desk != null) yield return null;
            if (desk == null || preparation.IsFaulted || preparation.IsCanceled
                || preparation.Result == null) { yield break; }

            using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(
                new Uri(preparation.Result).AbsoluteUri, AudioType.MPEG))
            {
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success)
                {
                    log.LogError("Could not decode online Arabic announcement audio: " + request.error);
                    yield break;
                }
                clip = DownloadHandlerAudioClip.GetContent(request);
            }
            if (desk == null || clip == null) yield break;

            NetworkSpawner spawner = GameData.Instance.GetComponent<NetworkSpawner>();
            // Null entries and objects without an AudioSource are skipped; with no usable speaker
            // nothing plays.
            foreach (GameObject speakerObject in spawner.speakersList)
            {
                if (speakerObject == null) continue;
                AudioSource speaker = speakerObject.GetComponent<AudioSource>();
                if (speaker != null) speakers.Add(speaker);
            }
            if (speakers.Count == 0) yield break;

            AudioClip[] bell = desk.announcementBellAudios;
            float bellVolume = desk.announcementBellVolume;
            // Bell index 0 opens the announcement and index 1 closes it; either is skipped if
            // absent. Realtime waits ignore Time.timeScale.
            if (bell != null && bell.Length > 0 && bell[0] != null)
            {
                foreach (AudioSource speaker in speakers)
                {
                    speaker.volume = bellVolume;
                    speaker.clip = bell[0];
                    speaker.Play();
                }
                yield return new WaitForSecondsRealtime(bell[0].length);
            }
            if (desk == null) yield break;
            foreach (AudioSource speaker in speakers)
            {
                if (speaker != null)
                {
                    speaker.volume = 1f;
                    speaker.clip = clip;
                    speaker.Play();
                }
            }
            log.LogInfo("Playing cached online Arabic female announcement.");
            yield return new WaitForSecondsRealtime(clip.length);
            if (desk != null && bell != null && bell.Length > 1 && bell[1] != null)
            {
                foreach (AudioSource speaker in speakers)
                {
                    if (speaker != null)
                    {
                        speaker.volume = bellVolume;
                        speaker.clip = bell[1];
                        speaker.Play();
                    }
                }
                yield return new WaitForSecondsRealtime(bell[1].length);
            }
        }
        finally
        {
            // Only speakers still holding the speech clip are stopped and cleared, so a closing
            // bell keeps sounding; the clip is then destroyed and the desk's ClearData runs even
            // after an early exit.
            foreach (AudioSource speaker in speakers)
            {
                if (speaker != null && speaker.clip == clip)
                {
                    speaker.Stop();
                    speaker.clip = null;
                }
            }
            if (clip != null) UnityEngine.Object.Destroy(clip);
            if (desk != null) Clear.Invoke(desk, null);
        }
    }

    [HarmonyPatch(typeof(AnnouncementsDesk), "PlayAnnouncement")]
    private static class PlayOnline
    {
        /// <summary>
        /// __0 is compared with the value from ArabicAnnouncements.Extend; on a match the original
        /// method is skipped and its returned enumerator is replaced with Play.
        /// </summary>
        private static bool Prefix(AnnouncementsDesk __instance, int __0, string __1,
            ref IEnumerator __result)
        {
            if (!Enabled || __0 != ArabicAnnouncements.Extend(__instance)) return true;
            __result = Play(__instance, __1);
            return false;
        }
    }

    [HarmonyPatch(typeof(AnnouncementsDesk), "UserCode_RpcUpdateDataOnClient__Int32__Single__Int32__String")]
    private static class PrepareSavedAnnouncement
    {
        private static void Postfix(AnnouncementsDesk __instance, int __2, string __3)
        {
            // Starts generation as soon as the RPC delivers matching data, so the file is usually
            // cached before playback; the task is discarded and failures are logged by Prepare.
            if (Enabled && __2 == ArabicAnnouncements.Extend(__instance)) Prepare(__3);
        }
    }

    [HarmonyPatch(typeof(AnnouncementsDesk), "CreateUIAnnouncements")]
    private static class PrepareLoadedAnnouncements
    {
        private static void Postfix(AnnouncementsDesk __instance)
        {
            if (!Enabled) return;
            int extended = ArabicAnnouncements.Extend(__instance);
            // A negative value means nothing to match, so no loaded announcement is prepared.
            if (extended < 0) return;
            // The content and language arrays are read by the same index; the language array must
            // be at least as long as the content array.
            for (int i = 0; i < __instance.announcementContentArray.Length; i++)
                if (__instance.announcementLanguageArray[i] == extended)
                    Prepare(__instance.announcementContentArray[i]);
        }
    }
}
