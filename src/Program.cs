/*
 * Drives one console run of the launcher from Main. Ctrl+C cancels a shared token instead of
 * ending the process, and a cancellation that reaches Main prints a message and returns 1.
 * RunAsync loads the settings, sets the language and passes one HttpClient to every later step. A
 * successful self-update ends the run with 0. Otherwise status and news print, an invalid client
 * folder is asked for, and UpdateFilesAsync fetches the manifest, plans the update and applies it.
 * Settings are saved only after a folder pick or after a manifest has been handled.
 */
using System.IO;
using System.Net.Http;
using static VesperLauncher.Strings;

namespace VesperLauncher;

/// <summary>
/// The start. <c>--selftest</c> runs the built-in self-test; otherwise the launcher's flow runs in the
/// console: self-update, server status, news, the client folder, then the client files.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Contains("--selftest")) return SelfTest.Run();
        using var cts = new CancellationTokenSource();
        // Setting e.Cancel keeps the process alive, so the cancelled token surfaces as an
        // OperationCanceledException that Main catches below.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
        try { return RunAsync(cts.Token).GetAwaiter().GetResult(); }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            Console.WriteLine(T("updateCancelled"));
            return 1;
        }
    }

    private static async Task<int> RunAsync(CancellationToken ct)
    {
        var s = Settings.Load();
        Lang = s.Language;
        // A server that accepts but never answers must not hold the start for the default 100 s.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        if (await SelfUpdateAsync(http, s.BaseUrl, ct)) return 0;

        var st = await StatusClient.GetStatusAsync(http, s.BaseUrl, ct);
        // Both login and game up reads online and exactly one reads partial; for example, Login
        // true and Game false gives statusPartial. A null reply reads offline.
        var state = st == null ? "statusOffline"
            : st.Login && st.Game ? "statusOnline" : st.Login || st.Game ? "statusPartial" : "statusOffline";
        Console.WriteLine($"{T("status")}: {T(state)}");
        if (st != null) Console.WriteLine(T("players", st.Online));

        Console.WriteLine(T("news"));
        var news = await StatusClient.GetNewsAsync(http, s.BaseUrl, ct);
        // A null or empty news list is replaced by two placeholder items from the string table,
        // each with an empty Date.
        if (news is not { Count: > 0 })
            news = [new("", T("newsPh1Title"), T("newsPh1Text")), new("", T("newsPh2Title"), T("newsPh2Text"))];
        foreach (var n in news)
        {
            Console.WriteLine("  " + (n.Date == "" ? n.Title : n.Date + " " + n.Title));
            Console.WriteLine("    " + n.Text);
            if (n.Link != null) Console.WriteLine("    " + n.Link);
        }

        if (!s.HasValidClient)
        {
            Console.WriteLine(T("pickIntro"));
            var folder = Console.ReadLine()?.Trim();
            if (string.IsNullOrEmpty(folder)) { Console.WriteLine(T("needClient")); return 1; }
            s.ClientFolder = Path.GetFullPath(folder);
            if (!s.HasValidClient) { Console.WriteLine(T("pickBad")); return 1; }
            s.Save();
        }
        Console.WriteLine(T("clientPath", s.ClientFolder));
        return await UpdateFilesAsync(http, s, ct);
    }

    /// <summary>True when a new launcher was downloaded and handed to the swap script: the caller exits.</summary>
    private static async Task<bool> SelfUpdateAsync(HttpClient http, string baseUrl, CancellationToken ct)
    {
        LauncherRelease? rel;
        // An OperationCanceledException while the user's token is not cancelled comes from the
        // HttpClient timeout, so it skips the self-update like a network error. A Ctrl+C still
        // propagates.
        try { rel = SelfUpdateLogic.ParseLauncher(await http.GetStringAsync(UpdateLogic.BuildFileUrl(baseUrl, "version.json"), ct)); }
        catch (Exception e) when (e is HttpRequestException or IOException || e is OperationCanceledException && !ct.IsCancellationRequested)
        {
            // An unreachable or missing version.json only skips the self-update.
            Log.Warn("launcher version check skipped: " + e.Message);
            return false;
        }
        var current = typeof(Program).Assembly.GetName().Version!.ToString(3);
        if (rel == null || !SelfUpdateLogic.IsNewer(rel.Version, current)) return false;
        Console.WriteLine(T("selfUpdateAsk", rel.Version, current));
        // No standard input reads as null, which means no.
        if (Console.ReadLine()?.Trim().ToLowerInvariant() is not ("y" or "yes" or "д" or "да")) return false;
        // Cancellation is left out of the catch, so Ctrl+C during the download still reaches Main.
        // Any other failure is logged, and the run continues with the current launcher.
        try
        {
            var exe = Environment.ProcessPath!;
            Console.WriteLine(T("selfUpdateDownloading"));
            await SelfUpdater.DownloadAsync(http, baseUrl, rel, exe, null, ct);
            Console.WriteLine(T("selfUpdateApplying"));
            SelfUpdater.ApplyAndRestart(exe);
            return true;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Log.Error("self-update failed", e);
            Console.WriteLine(T("selfUpdateFailed", e.Message));
            return false;
        }
    }

    private static async Task<int> UpdateFilesAsync(HttpClient http, Settings s, CancellationToken ct)
    {
        Console.WriteLine(T("checking"));
        Manifest? m;
        // The manifest always comes from {base}/files/, so no files_base is passed here. The
        // manifest's own files_base is used only for the downloads below.
        try { m = await new Updater(http, s.BaseUrl, s.ClientFolder, null).FetchManifestAsync(ct); }
        catch (Exception e) when (e is HttpRequestException or IOException || e is OperationCanceledException && !ct.IsCancellationRequested)
        {
            Console.WriteLine(T("offline", e.Message));
            return 1;
        }
        catch (ManifestException e)
        {
            Console.WriteLine(T("badManifest", e.Message));
            return 1;
        }
        // A server without a manifest is not an error: the run ends with 0 and the settings are
        // not saved.
        if (m == null) { Console.WriteLine(T("noManifest")); return 0; }

        // A new manifest version gets a full hash check; otherwise sizes alone are compared.
        var plan = await UpdateLogic.PlanAsync(m, s.ClientFolder, m.Version != s.LastManifestVersion, 4, ct);
        if (plan.Count == 0) Console.WriteLine(T("upToDate"));
        else
        {
            Console.WriteLine(T("updateNeeded", plan.Count, FormatBytes(plan.Sum(p => p.File.Size))));
            try
            {
                await new Updater(http, s.BaseUrl, s.ClientFolder, m.FilesBase).ApplyAsync(plan,
                    new ConsoleProgress(p => Console.WriteLine(T("downloading", p.Path, p.Index, p.Count))), ct);
            }
            catch (UpdateException e)
            {
                Console.WriteLine(T("updateFailed", e.Message));
                return 1;
            }
            Console.WriteLine(T("updateDone"));
        }
        // This line is reached only when nothing failed. After a failed update the stored version
        // still differs, so the next run does the full hash check again.
        s.LastManifestVersion = m.Version;
        if (m.GameHost != null) s.GameHost = m.GameHost;
        s.Save();
        Console.WriteLine(T("ready"));
        return 0;
    }

    /// <summary>Reports on the caller's thread; Progress&lt;T&gt; would post lines out of order.</summary>
    private sealed class ConsoleProgress(Action<UpdateProgress> report) : IProgress<UpdateProgress>
    {
        /// <summary>
        /// The handler is called directly on the reporting thread, so each line prints before its
        /// download begins.
        /// </summary>
        public void Report(UpdateProgress value) => report(value);
    }
}
