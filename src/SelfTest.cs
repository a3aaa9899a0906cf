/*
 * Runs an offline self-test of the launcher and turns the result into an exit code. Run makes a
 * unique temp folder and blocks on RunAsync, which builds a fake client tree and fake HTTP servers
 * and runs the checks in a fixed order. Each check goes through Check or CheckAsync, which add a
 * PASS or FAIL line to a shared buffer and count failures. Later checks depend on files written
 * and on request logs gathered by earlier ones, so moving a block can change what a later check
 * sees. The temp folder is deleted at the end, and the report is also written to a fixed file in
 * the temp directory.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace VesperLauncher;

/// <summary>
/// No-network launcher self-test. Covers manifest parsing and path checks,
/// update planning and download over a fake HTTP handler, seed .ini files
/// (selected only when missing, existing player settings never touched),
/// server status/news parsing, settings, self-update logic and strings.
/// </summary>
public static class SelfTest
{
    /// <summary>
    /// Output buffer and failure counter shared by every check. Run does not reset them, so a
    /// second Run in the same process would carry over earlier lines and failures.
    /// </summary>
    static StringBuilder _out = new();
    static int _fail;

    /// <summary>
    /// The line is stored in _out before the console write, so the report file still gets it when
    /// console output fails.
    /// </summary>
    static void Line(string s)
    {
        _out.AppendLine(s);
        try { Console.WriteLine(s); } catch { /* WinExe may not have a console */ }
    }

    /// <summary>
    /// The test runs inside the lambda that CheckAsync awaits within its try block, so an exception
    /// thrown by a synchronous test is still caught and reported as FAIL with its type and message.
    /// </summary>
    static void Check(string name, Func<bool> test)
        => CheckAsync(name, () => Task.FromResult(test())).GetAwaiter().GetResult();

    /// <summary>
    /// A test that returns false or throws counts as one failure. A throw also appends " (TypeName:
    /// message)" to the report line.
    /// </summary>
    static async Task CheckAsync(string name, Func<Task<bool>> test)
    {
        string extra = "";
        bool ok;
        // Any exception type is caught here, so a test that fails by throwing never stops the
        // later checks.
        try { ok = await test(); }
        catch (Exception e) { ok = false; extra = $" ({e.GetType().Name}: {e.Message})"; }
        if (!ok) _fail++;
        Line((ok ? "PASS" : "FAIL") + "  " + name + extra);
    }

    /// <summary>
    /// Returns the SHA-256 of the bytes as lowercase hex (64 characters), the form the fixture
    /// manifests declare. It does not hex-encode the raw bytes.
    /// </summary>
    static string Hex(byte[] b) => Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant();
    static byte[] Bytes(string s) => Encoding.UTF8.GetBytes(s);

    /// <summary>Returns 0 when all checks pass, 1 otherwise.</summary>
    public static int Run()
    {
        // The "N" GUID format gives 32 hex digits with no hyphens, so each run gets its own folder
        // and parallel runs do not collide.
        string tmp = Path.Combine(Path.GetTempPath(), "vesper-selftest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tmp);
        // Keep the diagnostic log inside the temp dir so nothing is left behind.
        Log.Directory = Path.Combine(tmp, "log");
        // Async work is blocked on here because Run is synchronous and returns the process exit
        // code.
        try {
            RunAsync(tmp).GetAwaiter().GetResult();
        } catch (Exception e) {
            // Only exceptions that escape RunAsync itself land here, for example from setup code
            // or from an ApplyAsync call that is not wrapped in a check. Each adds one failure.
            _fail++; Line("FAIL  unexpected exception: " + e);
        } finally {
            // Cleanup is best effort. A locked file leaves the folder behind but does not change
            // the result.
            try { Directory.Delete(tmp, recursive: true); } catch { }
        }
        // Written after cleanup, so the summary is always the last line of the report.
        Line(_fail == 0 ? "ALL CHECKS PASSED" : $"{_fail} CHECK(S) FAILED");
        // Also written to the temp folder so it can be read back without a console.
        try {
            // The report goes to a fixed name in the temp root, outside the deleted folder, so it
            // survives cleanup. Each run overwrites it.
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "vesper-selftest-result.txt"), _out.ToString());
        } catch { }
        // Exit code 0 means zero failures. Any failure, including an unexpected exception, gives
        // 1.
        return _fail == 0 ? 0 : 1;
    }

    /// <summary>
    /// Order matters throughout. The apply steps change the files under root, the shared served
    /// dictionary changes later HTTP responses, and handler.Requests keeps growing, so count-based
    /// checks take a "before" snapshot.
    /// </summary>
    static async Task RunAsync(string tmp)
    {
        // Layout is tmp/client/system plus tmp/client/SysTextures. The first is created by this
        // call and the second just below.
        string sys = Path.Combine(tmp, "client", "system");
        Directory.CreateDirectory(sys);
        // root is tmp/client. Every manifest path is resolved against it, and tmp becomes
        // "parent", the outside location used by the traversal checks.
        string root = Path.GetDirectoryName(sys)!;               // client root == temp/client
        string tex = Path.Combine(root, "SysTextures");
        Directory.CreateDirectory(tex);                          // exists, as it normally does
        // Sixty-four 'a' characters have the shape of a SHA-256 hex digest, so entries pass format
        // validation whatever their content.
        string h0 = new string('a', 64);

        // -------- UpdateLogic — Manifest pure logic --------
        string ManifestJson(string files, string extra = "")
            => $"{{\"version\":42{extra},\"files\":[{files}]}}";
        // Builds one entry with no JSON escaping. FileEntry("system/a.dat", 3, h0) gives
        // {"path":"system/a.dat","size":3,"sha256":"aaa…"}, with the path text inserted as
        // written.
        string FileEntry(string p, long size, string sha)
            => $"{{\"path\":\"{p}\",\"size\":{size},\"sha256\":\"{sha}\"}}";
        // Like FileEntry, but takes size and hash from the real bytes and adds "seed":true.
        string SeedEntry(string p, byte[] d)
            => $"{{\"path\":\"{p}\",\"size\":{d.Length},\"sha256\":\"{Hex(d)}\",\"seed\":true}}";

        // Accepted paths all start with one of the two allowed top folders, in any letter case,
        // and may have nested folders, spaces or non-ASCII names. A check passes only if the
        // resolved path lies strictly inside sys or tex, since a separator must follow the folder.
        foreach (string good in new[] {
                "system/a.dat", "system/sub/dir/b.ini", "system/Textures/x.UTX", "SysTextures/x.utx",
                "SYSTEM/L2.exe", "sysTEXTURES/x.utx", "system/dir with space/ü.dat", "SysTextures/L2Font-ru.utx" })
            Check("path accepted: " + good, () => UpdateLogic.TryResolvePath(root, good, out string full, out _) &&
                (full.StartsWith(sys + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                 full.StartsWith(tex + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)));
        // The comparison is an exact, case-sensitive string match, so the resolver must keep the
        // top folder's casing as written in the manifest rather than rewrite it.
        Check("path: manifest case of top folder is kept", () => UpdateLogic.TryResolvePath(root, "SysTextures/x.utx", out string f, out _) && f == Path.Combine(root, "SysTextures", "x.utx"));
        // Rejected inputs cover wrong or look-alike top folders, bare folders, ".." and "."
        // segments, absolute, drive and UNC forms, backslashes, empty segments, script or missing
        // extensions, trailing dots and spaces, a device name, colons, wildcards and backup-style
        // extensions. Each must make TryResolvePath return false, not throw.
        foreach (string bad in new[] {
                "a.dat", "other/a.dat", "SysTexture/x.utx", "systemtextures/x.utx", "systemx/a.dat", "Data/system/a.dat",
                "system", "system/", "SysTextures", "system.dat",
                "system/../x.dat", "SysTextures/../system/a.dat", "system/a/../b.dat", "../x.dat",
                "/etc/x.dat", "C:/x.dat", "C:x.dat", "system/a\\b.dat", "", "system//b.dat",
                "system/x.cmd", "system/x.ps1", "system/x.vbs", "system/noext",
                "system/b.dat.", "system/con.dat", "system/a:b.dat", "system/x.dat:stream",
                "./system/x.dat", "system/./b.dat", "\\\\srv\\share\\x.dat",
                "system/x.dat ", "system/a*.dat", "system/lineage2.txt.bak2", "system/a.dat.bak" })
            Check("path rejected: '" + bad + "'", () => !UpdateLogic.TryResolvePath(root, bad, out _, out _));
        // null! only silences the nullable warning. The resolver must return false for null,
        // because a throw would be reported as FAIL.
        Check("path rejected: null", () => !UpdateLogic.TryResolvePath(root, null!, out _, out _));

        // Manifest game_host
        Check("manifest: valid + game_host + lowercase sha", () =>
        {
            // The hash is supplied in upper case and must come back lower case. Version 42 is
            // fixed inside ManifestJson.
            var m = UpdateLogic.ParseManifest(ManifestJson(FileEntry("system/a.dat", 3, h0.ToUpperInvariant()), ",\"game_host\":\"play.example.com\""), root);
            return m.Version == 42 && m.GameHost == "play.example.com" && m.Files.Count == 1 && m.Files[0].Sha256 == h0;
        });
        // An absent game_host yields null rather than an empty string.
        Check("manifest: no game_host -> null", () => UpdateLogic.ParseManifest(ManifestJson(FileEntry("system/a.dat", 3, h0)), root).GameHost == null);
        // Passes only when ParseManifest throws ManifestException. A normal return gives false,
        // and any other exception type is reported as FAIL with its name.
        void mfail(string name, string json) => Check("manifest rejected: " + name, () =>
        {
            try { UpdateLogic.ParseManifest(json, root); return false; }
            catch (ManifestException) { return true; }
        });
        // Traversal inside an allowed top folder still fails the whole manifest, not just the one
        // entry.
        mfail("traversal path", ManifestJson(FileEntry("system/../evil.dll", 1, h0)));
        // One bad entry rejects the manifest even though the first entry is valid, so no partial
        // file list comes back.
        mfail("one bad entry among good", ManifestJson(FileEntry("system/ok.dat", 1, h0) + "," + FileEntry("system/x.cmd", 1, h0)));
        mfail("bad sha length", ManifestJson(FileEntry("system/a.dat", 1, "abc")));
        mfail("negative size", ManifestJson(FileEntry("system/a.dat", -1, h0)));
        // Paths differing only in case count as the same file and are treated as a duplicate.
        mfail("duplicate (case-insensitive)", ManifestJson(FileEntry("system/a.dat", 1, h0) + "," + FileEntry("SYSTEM/A.DAT", 1, h0)));
        // A game_host containing a slash and a space is refused, not trimmed.
        mfail("bad game_host", ManifestJson(FileEntry("system/a.dat", 1, h0), ",\"game_host\":\"evil.com/x y\""));
        mfail("not JSON", "<html>");
        // Valid JSON without "version" is still refused.
        mfail("missing version", "{\"files\":[]}");

        // files_base (CDN host) - SECURITY-CRITICAL: https only, no
        // userinfo/query/fragment, clean host, no traversal.
        Check("files_base: valid, trailing slash trimmed", () =>
            UpdateLogic.ParseManifest(ManifestJson(FileEntry("system/a.dat", 3, h0), ",\"files_base\":\"https://pub-abc.r2.dev/\""), root).FilesBase == "https://pub-abc.r2.dev");
        // A port and a path prefix are kept, and only the trailing slash is removed.
        Check("files_base: custom domain with path + port kept", () =>
            UpdateLogic.ParseManifest(ManifestJson(FileEntry("system/a.dat", 3, h0), ",\"files_base\":\"https://files.example.com:8443/l2/client/\""), root).FilesBase == "https://files.example.com:8443/l2/client");
        // An explicit JSON null is treated the same as a missing key.
        Check("files_base: absent/null -> null", () =>
            UpdateLogic.ParseManifest(ManifestJson(FileEntry("system/a.dat", 3, h0)), root).FilesBase == null &&
            UpdateLogic.ParseManifest(ManifestJson(FileEntry("system/a.dat", 3, h0), ",\"files_base\":null"), root).FilesBase == null);
        // Each value must cause a ManifestException, including wrong schemes, userinfo, query,
        // fragment, empty or blank text, malformed hosts, backslashes, dot segments and non-string
        // JSON types.
        foreach (var (id, val) in new[] {
                ("http", "\"http://pub-abc.r2.dev\""),
                ("userinfo", "\"https://user:pw@pub-abc.r2.dev\""),
                ("userinfo no pw", "\"https://evil.com@pub-abc.r2.dev\""),
                ("query", "\"https://pub-abc.r2.dev/?x=1\""),
                ("fragment", "\"https://pub-abc.r2.dev/#f\""),
                ("empty", "\"\""),
                ("whitespace", "\"   \""),
                ("bad host", "\"https://bad_host!.com\""),
                ("bad host space", "\"https://bad host.com\""),
                ("no host", "\"https://\""),
                ("ftp", "\"ftp://x.test\""),
                ("scheme-relative", "\"//x.test\""),
                ("backslash", "\"https://x.test\\y\""),
                ("traversal", "\"https://x.test/a/../b\""),
                ("javascript", "\"javascript:alert(1)\""),
                ("number", "5"), ("object", "{}") })
            mfail("files_base " + id, ManifestJson(FileEntry("system/a.dat", 1, h0), ",\"files_base\":" + val));

        // seed (optional field, backward compatible, strict)
        foreach (var (id, val) in new[] {
            ("string", "\"true\""), ("number", "1"), ("null", "null"), ("object", "{}") })
            mfail("seed " + id, ManifestJson($"{{\"path\":\"system/a.dat\",\"size\":1,\"sha256\":\"{h0}\",\"seed\":{val}}}"));
        // seed is read strictly. Only a JSON boolean is accepted (the loop above rejects a string,
        // number, null and object), and a missing key reads as false.
        Check("manifest: seed true/false/absent parsed", () =>
        {
            // Entries stay in manifest order, so Files[0..2] line up with a.dat, b.dat and c.dat.
            var m = UpdateLogic.ParseManifest(ManifestJson(
                $"{{\"path\":\"system/a.dat\",\"size\":1,\"sha256\":\"{h0}\",\"seed\":true}}," +
                $"{{\"path\":\"system/b.dat\",\"size\":1,\"sha256\":\"{h0}\",\"seed\":false}}," +
                FileEntry("system/c.dat", 1, h0)), root);
            return m.Files[0].Seed && !m.Files[1].Seed && !m.Files[2].Seed;
        });

        // BuildFileUrl: files_base precedence + URL encoding (pure function, no network)
        Check("url: files_base used, segments encoded", () =>
            UpdateLogic.BuildFileUrl("https://x.test", "dir with space/ü#.dat", "https://pub-abc.r2.dev") == "https://pub-abc.r2.dev/dir%20with%20space/%C3%BC%23.dat");
        // A files_base that ends in a slash does not produce a double slash before the path.
        Check("url: files_base with path prefix", () =>
            UpdateLogic.BuildFileUrl("https://x.test", "a.dat", "https://f.example.com/l2/") == "https://f.example.com/l2/a.dat");
        // Without files_base, the site base loses its trailing slash and gets "/files/" put before
        // the path.
        Check("url: null files_base -> legacy {base}/files/", () =>
            UpdateLogic.BuildFileUrl("https://x.test/", "a/b.dat", null) == "https://x.test/files/a/b.dat");
        // Same encoding through the two-argument overload. Each segment is percent-encoded as
        // UTF-8, so space becomes %20, ü becomes %C3%BC and # becomes %23, while the "/" between
        // segments is kept.
        Check("url: segments encoded", () =>
            UpdateLogic.BuildFileUrl("https://x.test/", "dir with space/ü#.dat") == "https://x.test/files/dir%20with%20space/%C3%BC%23.dat");

        // -------- fixture files --------
        byte[] okNew = Bytes("hello-ok");
        // sameOld and sameNew are both 4 bytes, so only hashing can tell them apart.
        byte[] sameOld = Bytes("AAAA");
        byte[] sameNew = Bytes("BBBB");            // same size, different bytes -> needs hashing
        byte[] sizeOld = Bytes("short");
        // The on-disk "short" is 5 bytes and the manifest declares 25, so a size check alone flags
        // it.
        byte[] sizeNew = Bytes("a much longer replacement"); // size differs
        byte[] texOld = Bytes("old font");
        // The old texture is 8 bytes and the new one is 21, so this file is also planned for size.
        byte[] texNew = Bytes("new font texture body");
        byte[] missingNew = Bytes("missing file body");
        byte[] nestNew = Bytes("nested ü body");

        // The disk state before update: ok.dat already matches, same.ini and size.txt are stale,
        // and missing.dat and the nested file do not exist.
        File.WriteAllBytes(Path.Combine(sys, "ok.dat"), okNew);
        File.WriteAllBytes(Path.Combine(sys, "same.ini"), sameOld);
        File.WriteAllBytes(Path.Combine(sys, "size.txt"), sizeOld);
        File.WriteAllBytes(Path.Combine(tex, "L2Font-ru.utx"), texOld);
        // This file lies outside the client root. Later checks use it to prove that a hand-made
        // traversal item writes nothing there.
        string parent = Path.GetDirectoryName(root)!;                 // temp/ -> outside root
        File.WriteAllBytes(Path.Combine(parent, "outside.dat"), Bytes("do not touch"));

        // The manifest's view of the client. Each path is paired with its target bytes, which also
        // serve as the fake CDN content.
        var files = new (string path, byte[] data)[] {
            ("system/ok.dat", okNew),
            ("system/same.ini", sameNew),
            ("system/size.txt", sizeNew),
            ("system/missing.dat", missingNew),
            ("system/dir with space/ü.dat", nestNew),
            ("SysTextures/L2Font-ru.utx", texNew) };

        // Sizes and hashes come from the target bytes, so after a correct apply a fresh hashed
        // plan must be empty.
        string manJson = ManifestJson(string.Join(",", files.Select(f => FileEntry(f.path, f.data.Length, Hex(f.data)))));
        var manifest = UpdateLogic.ParseManifest(manJson, root);

        // Of six entries, only ok.dat matches, so five are planned. The nested file is planned as
        // missing, but its reason is not asserted.
        await CheckAsync("plan (full): flags hash/size/missing, skips ok", async () =>
        {
            var plan = await UpdateLogic.PlanAsync(manifest, root, withHash: true, parallel: 4, CancellationToken.None);
            var reason = plan.ToDictionary(p => p.File.Path, p => p.Reason);
            return plan.Count == 5 &&
                   reason["SysTextures/L2Font-ru.utx"] == "size" &&
                   reason["system/same.ini"] == "hash" &&
                   reason["system/size.txt"] == "size" &&
                   reason["system/missing.dat"] == "missing" &&
                   !reason.ContainsKey("system/ok.dat");
        });
        await CheckAsync("plan (quick): same-size changed file NOT hashed", async () =>
        {
            // Without hashing, same.ini looks current because its size matches, so the plan drops
            // to four.
            var plan = await UpdateLogic.PlanAsync(manifest, root, withHash: false, parallel: 4, CancellationToken.None);
            // same.ini bytes differ but size matches -> must be skipped in quick mode (by design)
            return plan.Count == 4 && plan.All(p => p.File.Path != "system/same.ini");
        });

        // -------- Updater over a fake CDN --------
        var served = files.ToDictionary(f => "/files/" + string.Join("/", f.path.Split('/').Select(Uri.EscapeDataString)), f => f.data);
        // Interlocked.Exchange returns the old value and stores 0, so only the very first
        // missing.dat request gets HTTP 500, even if downloads run in parallel.
        int failOnce = 1;                                   // first missing.dat attempt -> 500, then OK
        // The routing runs per request and reads served at that moment, so later edits to served
        // change what the fake site returns.
        var handler = new FakeHandler(req =>
        {
            string p = req.RequestUri!.AbsolutePath;
            // The manifest is served from /files/manifest.json under the site base and returns
            // manJson unchanged.
            if (p == "/files/manifest.json") return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(manJson) };
            if (p == "/files/system/missing.dat" && Interlocked.Exchange(ref failOnce, 0) == 1)
                return new HttpResponseMessage(HttpStatusCode.InternalServerError);
            return served.TryGetValue(p, out var data)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(data) }
                : new HttpResponseMessage(HttpStatusCode.NotFound);
        });
        // No files_base, so files come from the legacy "{base}/files/" URLs. A zero RetryDelay
        // keeps the retry check fast.
        var upd = new Updater(new HttpClient(handler), "https://x.test", root, null) { RetryDelay = TimeSpan.Zero };

        await CheckAsync("fetch manifest over fake HTTP", async () =>
        {
            // The six-entry count and version 42 show the fetched JSON went through the same
            // parsing as manJson.
            var m = await upd.FetchManifestAsync(CancellationToken.None);
            return m != null && m.Files.Count == 6 && m.Version == 42;
        });

        // This plan is computed before any apply and still holds five items. The cancellation
        // check further down reuses it.
        var plan = await UpdateLogic.PlanAsync(manifest, root, withHash: true, parallel: 4, CancellationToken.None);
        await upd.ApplyAsync(plan, new Progress<UpdateProgress>(_ => { }), CancellationToken.None);
        // An empty plan with null progress must complete quietly. A throw here would escape
        // RunAsync and be counted in Run as an unexpected failure.
        await upd.ApplyAsync(Array.Empty<PlanItem>(), null, CancellationToken.None);

        await CheckAsync("apply: all files now match manifest", async () =>
            (await UpdateLogic.PlanAsync(manifest, root, withHash: true, parallel: 4, CancellationToken.None)).Count == 0);
        // Exactly two requests means one failed attempt (the 500) plus one successful retry.
        Check("apply: retry happened after HTTP 500", () => handler.Requests.Count(r => r == "/files/system/missing.dat") == 2);
        // Files the plan skipped must never be fetched.
        Check("apply: unchanged file not downloaded", () => !handler.Requests.Contains("/files/system/ok.dat"));
        // The request log holds the encoded AbsolutePath, so this checks both the bytes on disk
        // and the URL encoding.
        Check("apply: non-ASCII/space path downloaded via encoded URL", () =>
            File.ReadAllBytes(Path.Combine(sys, "dir with space", "ü.dat")).SequenceEqual(nestNew) &&
            handler.Requests.Contains("/files/system/dir%20with%20space/%C3%BC.dat"));
        // Each replaced file leaves a BakSuffix copy of its earlier bytes, and a file that did not
        // exist before gets no backup.
        Check("apply: one-time backups hold the originals", () =>
            File.ReadAllBytes(Path.Combine(sys, "same.ini" + UpdateLogic.BakSuffix)).SequenceEqual(sameOld) &&
            File.ReadAllBytes(Path.Combine(sys, "size.txt" + UpdateLogic.BakSuffix)).SequenceEqual(sizeOld) &&
            !File.Exists(Path.Combine(sys, "missing.dat" + UpdateLogic.BakSuffix)));   // didn't exist -> no backup
        // A SysTextures entry is written under the client root, not under system, and fetched from
        // /files/SysTextures/...
        Check("apply: SysTextures file (client root, outside system) updated with URL /files/SysTextures/..., backup kept", () =>
            File.ReadAllBytes(Path.Combine(tex, "L2Font-ru.utx")).SequenceEqual(texNew) &&
            File.ReadAllBytes(Path.Combine(tex, "L2Font-ru.utx" + UpdateLogic.BakSuffix)).SequenceEqual(texOld) &&
            handler.Requests.Contains("/files/SysTextures/L2Font-ru.utx") &&
            !File.Exists(Path.Combine(sys, "L2Font-ru.utx")));
        // Only the system tree is searched for leftover TmpSuffix files.
        Check("apply: no temp files left", () => !Directory.EnumerateFiles(sys, "*" + UpdateLogic.TmpSuffix, SearchOption.AllDirectories).Any());

        // -------- seed files: .ini downloaded once, existing never touched,
        // invalid state rejected before anything is written --------
        byte[] seedOld = Bytes("player's own settings");
        // seedOld stands for the player's file and seedNew for the distributed default. The two
        // differ, so a skip can only come from the seed rule.
        byte[] seedNew = Bytes("distribution default");
        byte[] seedMiss = Bytes("seed missing body");
        File.WriteAllBytes(Path.Combine(sys, "seedkeep.ini"), seedOld);
        // A zero-length file still counts as present, so a seed entry must leave it alone.
        File.WriteAllBytes(Path.Combine(sys, "seedempty.ini"), Array.Empty<byte>());   // exists but 0 bytes -> still untouched
        // The non-seed ok.dat entry declares 4 bytes with the hash of "ZZZZ", while disk holds the
        // 8-byte "hello-ok", so it is always stale here.
        var sMan = UpdateLogic.ParseManifest(ManifestJson(string.Join(",",
            SeedEntry("system/seedkeep.ini", seedNew), SeedEntry("system/seedempty.ini", seedNew),
            SeedEntry("system/seedmiss.ini", seedMiss), FileEntry("system/ok.dat", 4, Hex(Bytes("ZZZZ")))), ""), root);
        // The seed rule must hold with hashing both on and off.
        foreach (bool hashIt in new[] { true, false })
        {
            await CheckAsync($"seed plan (hash={hashIt}): existing seed files skipped, missing seed planned", async () =>
            {
                var sp = await UpdateLogic.PlanAsync(sMan, root, withHash: hashIt, parallel: 2, CancellationToken.None);
                // Existing seed files are skipped whatever their content. The result keeps
                // manifest order: seedmiss.ini as missing, then ok.dat.
                return sp.Count == 2 && sp[0].File.Path == "system/seedmiss.ini" && sp[0].Reason == "missing" &&
                       sp[1].File.Path == "system/ok.dat";
            });
        }
        // seedkeep.ini is served too, so a wrong download would succeed. The check therefore
        // relies on the request log, not on a failed fetch.
        served["/files/system/seedmiss.ini"] = seedMiss;
        served["/files/system/seedkeep.ini"] = seedNew;
        // Filtering to seed items leaves only seedmiss.ini, so this apply touches nothing else.
        var sPlan = (await UpdateLogic.PlanAsync(sMan, root, withHash: true, parallel: 2, CancellationToken.None))
            .Where(x => x.File.Seed).ToList();
        await upd.ApplyAsync(sPlan, null, CancellationToken.None);
        Check("seed apply: missing downloaded + verified", () =>
            File.ReadAllBytes(Path.Combine(sys, "seedmiss.ini")).SequenceEqual(seedMiss));
        // The kept file and the empty file keep their bytes, get no backup, and seedkeep.ini is
        // never requested.
        Check("seed apply: existing untouched, no backup, not requested", () =>
            File.ReadAllBytes(Path.Combine(sys, "seedkeep.ini")).SequenceEqual(seedOld) &&
            new FileInfo(Path.Combine(sys, "seedempty.ini")).Length == 0 &&
            !File.Exists(Path.Combine(sys, "seedkeep.ini" + UpdateLogic.BakSuffix)) &&
            !handler.Requests.Contains("/files/system/seedkeep.ini"));
        // ok.dat was filtered out of the seed apply, so it is the only item left. The seed files
        // no longer show up.
        await CheckAsync("seed plan: after apply only the stale non-seed file remains", async () =>
        {
            var sp = await UpdateLogic.PlanAsync(sMan, root, withHash: true, parallel: 2, CancellationToken.None);
            return sp.Count == 1 && sp[0].File.Path == "system/ok.dat";   // seed files never force a full download
        });
        // TOCTOU: planned as missing, appears before apply -> never overwritten
        var seedPlanItem = new PlanItem(sMan.Files[0], Path.Combine(sys, "seedkeep.ini"), "missing");
        // The item claims "missing" for a file that exists. Apply must still leave it unchanged.
        await upd.ApplyAsync(new[] { seedPlanItem }, null, CancellationToken.None);
        Check("seed apply: file that appeared after planning is not overwritten", () =>
            File.ReadAllBytes(Path.Combine(sys, "seedkeep.ini")).SequenceEqual(seedOld));
        // tampered server content for a seed file -> rejected, nothing written
        File.Delete(Path.Combine(sys, "seedmiss.ini"));
        // The served body no longer matches seedMiss's declared hash, so verification must fail.
        served["/files/system/seedmiss.ini"] = Bytes("tampered!!!!!!!!!!");   // wrong sha
        // A separate Updater with Attempts = 1 fails on the first bad download instead of
        // retrying.
        var sUpd = new Updater(new HttpClient(handler), "https://x.test", root, null) { RetryDelay = TimeSpan.Zero, Attempts = 1 };
        bool rejected = false;
        // Planning and applying both sit inside the try, so an UpdateException from either sets
        // rejected.
        try
        {
            var p2 = await UpdateLogic.PlanAsync(sMan, root, withHash: true, parallel: 2, CancellationToken.None);
            await sUpd.ApplyAsync(p2.Where(x => x.File.Seed).ToList(), null, CancellationToken.None);
        }
        catch (UpdateException) { rejected = true; }
        // Passing needs both the exception and the absence of the file, so nothing may be left at
        // the target after a failed seed download.
        Check("seed apply: tampered download of missing seed file rejected, nothing written", () =>
            rejected && !File.Exists(Path.Combine(sys, "seedmiss.ini")));
        // Restores the correct body so later requests for this path succeed.
        served["/files/system/seedmiss.ini"] = seedMiss;

        // second update of the same file: new content, backup NOT overwritten
        byte[] third = Bytes("CCCC");
        // same.ini now holds sameNew from the first apply, so this plan replaces it with third.
        var man2 = UpdateLogic.ParseManifest(ManifestJson(FileEntry("system/same.ini", 4, Hex(third))), root);
        served["/files/system/same.ini"] = third;
        await upd.ApplyAsync(await UpdateLogic.PlanAsync(man2, root, withHash: true, parallel: 2, CancellationToken.None), null, CancellationToken.None);
        // The earlier .bak, holding sameOld, is not overwritten by the second update.
        Check("apply: second update keeps FIRST backup", () =>
            File.ReadAllBytes(Path.Combine(sys, "same.ini")).SequenceEqual(third) &&
            File.ReadAllBytes(Path.Combine(sys, "same.ini" + UpdateLogic.BakSuffix)).SequenceEqual(sameOld));

        // -------- files_base changes only where files are fetched from --------
        byte[] cdnA = Bytes("cdn payload A");
        // cb.dat is in the manifest but never served, so it drives the 404 path.
        byte[] cdnB = Bytes("cdn payload B (gone)");
        // Keys include the /pre prefix from files_base, so a hit proves the prefix was used.
        var cdnFiles = new Dictionary<string, byte[]> { ["/pre/system/ca.dat"] = cdnA };
        // Any host other than cdn.test gets 404, and Hosts logs every host tried.
        var cdn = new FakeHandler(req =>
        {
            if (req.RequestUri!.Host != "cdn.test") return new HttpResponseMessage(HttpStatusCode.NotFound);
            return cdnFiles.TryGetValue(req.RequestUri.AbsolutePath, out var d)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(d) }
                : new HttpResponseMessage(HttpStatusCode.NotFound);
        });
        var fbManifest = UpdateLogic.ParseManifest(ManifestJson(
            FileEntry("system/ca.dat", cdnA.Length, Hex(cdnA)) + "," +
            FileEntry("system/cb.dat", cdnB.Length, Hex(cdnB)),
            ",\"files_base\":\"https://cdn.test/pre/\""), root);
        // With files_base set, the site base passed here must not be used for file downloads.
        var fbUpd = new Updater(new HttpClient(cdn), "https://x.test", root, fbManifest.FilesBase) { RetryDelay = TimeSpan.Zero };  // "x.test" site must never be hit
        // cb.dat is also planned as missing but is filtered out, so this apply fetches only
        // ca.dat.
        var fbPlan = (await UpdateLogic.PlanAsync(fbManifest, root, withHash: true, parallel: 2, CancellationToken.None))
            .Where(p => p.File.Path == "system/ca.dat").ToList();
        await fbUpd.ApplyAsync(fbPlan, null, CancellationToken.None);
        // fetched from the CDN host: site base never contacted
        Check("files_base update: file fetched from cdn host, not the site", () =>
            File.ReadAllBytes(Path.Combine(sys, "ca.dat")).SequenceEqual(cdnA) &&
            cdn.Hosts.All(h => h == "cdn.test") && cdn.Requests.SequenceEqual(new[] { "/pre/system/ca.dat" }));
        // CDN 404: retries inside that item, then UpdateException, nothing written
        await CheckAsync("files_base update: CDN 404 -> 3 attempts then UpdateException, nothing written", async () =>
        {
            // A snapshot of the request count, since the ca.dat download is already in the log.
            int before = cdn.Requests.Count;
            var p = (await UpdateLogic.PlanAsync(fbManifest, root, withHash: true, parallel: 2, CancellationToken.None))
                .Where(p => p.File.Path == "system/cb.dat").ToList();
            try { await fbUpd.ApplyAsync(p, null, CancellationToken.None); return false; }
            catch (UpdateException)
            {
                // Three requests is the retry count when Attempts is left at its default.
                return cdn.Requests.Count - before == 3                                   // exactly 3 attempts
                    && !File.Exists(Path.Combine(sys, "cb.dat"))                          // nothing written
                    && !File.Exists(Path.Combine(sys, "cb.dat" + UpdateLogic.TmpSuffix)); // temp cleaned up
            }
        });
        // Updater-level guard: http files_base rejected outright
        Check("files_base update: Updater rejects http files_base", () =>
        { try { _ = new Updater(new HttpClient(cdn), "https://x.test", root, "http://cdn.test"); return false; } catch (ManifestException) { return true; } });

        // SHA mismatch -> retried, then fail; target untouched
        var man3 = UpdateLogic.ParseManifest(ManifestJson(FileEntry("system/tamper.dat", 8, Hex(Bytes("GOODGOOD")))), root);
        // The on-disk file is 4 bytes against a declared 8, so planning picks it up for size.
        File.WriteAllBytes(Path.Combine(sys, "tamper.dat"), Bytes("orig"));
        // The served body matches the declared size of 8, so only the hash check can catch it.
        served["/files/system/tamper.dat"] = Bytes("EVILEVIL");   // right size, wrong hash
        await CheckAsync("apply: SHA mismatch -> UpdateException after 3 tries, target untouched", async () =>
        {
            int before = handler.Requests.Count(r => r == "/files/system/tamper.dat");
            try { await upd.ApplyAsync(await UpdateLogic.PlanAsync(man3, root, withHash: true, parallel: 2, CancellationToken.None), null, CancellationToken.None); return false; }
            catch (UpdateException)
            {
                // Three attempts, the original file left as it was, and no temp file remaining.
                return handler.Requests.Count(r => r == "/files/system/tamper.dat") - before == 3
                    && File.ReadAllText(Path.Combine(sys, "tamper.dat")) == "orig"
                    && !File.Exists(Path.Combine(sys, "tamper.dat" + UpdateLogic.TmpSuffix));
            }
        });

        // oversize body -> rejected
        served["/files/system/tamper.dat"] = Bytes("toolongbodytoolong");   // 18 bytes > declared 8
        // The body is 18 bytes against a declared 8. The file is replanned because disk still
        // holds "orig".
        await CheckAsync("apply: oversize body rejected", async () =>
        {
            // The original content must survive the rejected oversize download.
            try { await upd.ApplyAsync(await UpdateLogic.PlanAsync(man3, root, withHash: true, parallel: 2, CancellationToken.None), null, CancellationToken.None); return false; }
            catch (UpdateException) { return File.ReadAllText(Path.Combine(sys, "tamper.dat")) == "orig"; }
        });

        // hand-made plan item pointing outside the client folder: refused, nothing written
        await CheckAsync("apply: refuses hand-made traversal item, nothing written outside", async () =>
        {
            // The item bypasses ParseManifest, and its target is the real file outside root.
            // ApplyAsync must refuse it on its own checks.
            var evilItem = new PlanItem(new ManifestFile("system/../outside.dat", 1, h0),
                                        Path.Combine(parent, "outside.dat"), "missing");
            try { await upd.ApplyAsync(new[] { evilItem }, null, CancellationToken.None); return false; }
            catch (UpdateException) { return File.ReadAllText(Path.Combine(parent, "outside.dat")) == "do not touch"; }
        });
        // A refused item is refused before any request or backup, not by a failing download.
        Check("apply: refused item never requested, no backup outside", () =>
            !handler.Requests.Contains("/files/outside.dat") && !File.Exists(Path.Combine(parent, "outside.dat" + UpdateLogic.BakSuffix)));

        // cancellation: already-cancelled token stops before any download
        await CheckAsync("apply: cancellation honoured", async () =>
        {
            // The token is cancelled before ApplyAsync starts.
            using var cts = new CancellationTokenSource(); cts.Cancel();
            // plan here is the five-item plan from before the first apply, so returning normally
            // counts as failure. Only OperationCanceledException passes.
            try { await upd.ApplyAsync(plan, null, cts.Token); return plan.Count == 0; }   // empty plan may no-op
            catch (OperationCanceledException) { return true; }
        });

        // missing manifest -> handled gracefully
        await CheckAsync("manifest 404 -> null", async () =>
        {
            // A 404 for the manifest yields null instead of an exception.
            var u2 = new Updater(new HttpClient(new FakeHandler(_ => new HttpResponseMessage(HttpStatusCode.NotFound))), "https://x.test", root, null);
            return await u2.FetchManifestAsync(CancellationToken.None) == null;
        });

        // manifest served with a traversal entry -> rejected
        await CheckAsync("manifest with traversal from server -> ManifestException", async () =>
        {
            // A backslash-separated traversal entry served over HTTP must end in
            // ManifestException. Any other exception type fails the check.
            string evilJson = ManifestJson(FileEntry("system\\..\\win.dll", 1, h0));
            var u3 = new Updater(new HttpClient(new FakeHandler(_ =>
                new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(evilJson) })), "https://x.test", root, null);
            try { await u3.FetchManifestAsync(CancellationToken.None); return false; }
            catch (ManifestException) { return true; }
        });

        // -------- server status + news --------
        Check("status: parse", () =>
        {
            // All three fields are read from a well-formed object.
            var st = StatusClient.ParseStatus("{\"login\":true,\"game\":false,\"online\":7}");
            return st != null && st.Login && !st.Game && st.Online == 7;
        });
        // Non-JSON text yields null, not an exception.
        Check("status: garbage -> null", () => StatusClient.ParseStatus("nope") == null);
        // A quoted number is not coerced, so online reads as 0 while login is still true.
        Check("status: non-number online reads as 0", () => StatusClient.ParseStatus("{\"login\":true,\"online\":\"5\"}") is { Login: true, Online: 0 });
        Check("news: parse + ignore bad items", () =>
        {
            // The non-object array element 5 is skipped and the valid item is kept.
            var n = StatusClient.ParseNews("{\"items\":[{\"date\":\"2026-11-13\",\"title\":\"T\",\"text\":\"X\"},5]}");
            return n != null && n.Count == 1 && n[0].Title == "T";
        });
        Check("news: link validation keeps item, drops non-https link", () =>
        {
            // Every item survives, but only link "d" (https, no userinfo) keeps its link. http,
            // javascript:, userinfo and non-string links become null.
            var items = StatusClient.ParseNews(
                "{\"items\":[" +
                "{\"date\":\"2026-01-01\",\"title\":\"a\",\"text\":\"\",\"link\":\"http://x.test/a\"}," +
                "{\"date\":\"2026-01-02\",\"title\":\"b\",\"text\":\"\",\"link\":\"javascript:alert(1)\"}," +
                "{\"date\":\"2026-01-03\",\"title\":\"c\",\"text\":\"\",\"link\":\"https://u:p@x.test/\"}," +
                "{\"date\":\"2026-01-04\",\"title\":\"d\",\"text\":\"\",\"link\":\"https://x.test/d\"}," +
                "{\"date\":\"2026-01-05\",\"title\":\"e\",\"text\":\"\",\"link\":5}]}");
            // Five items with exactly one non-null link shows bad links are cleared without
            // dropping their items.
            return items != null && items.Count == 5
                && items.Count(i => i.Link != null) == 1
                && items.First(i => i.Title == "d").Link == "https://x.test/d";
        });
        // Thirteen items go in: one undated first, then twelve dated ones.
        Check("news: newest first, undated last, cap of 8", () =>
        {
            var sb = new StringBuilder("{\"items\":[{\"title\":\"nodate\"}");
            for (int i = 1; i <= 12; i++) sb.Append($",{{\"date\":\"2026-02-{i:00}\",\"title\":\"t{i}\"}}");
            sb.Append("]}");
            var items = StatusClient.ParseNews(sb.ToString());
            // Dated items sort newest first, t12 down to t1. The cap of eight keeps t12 through
            // t5, and the undated item sorts last, so the cap removes it.
            return items != null && items.Count == 8 && items[0].Title == "t12" && items[7].Title == "t5" &&
                items.All(i => i.Title != "nodate");   // undated item dropped by the cap
        });
        Check("icon: generated .ico header (reserved 0, type 1, 7 images, sizes)", () =>
        {
            // The generated icon must list exactly these seven sizes in this order.
            var sizes = IconMaker.ReadSizes(IconMaker.BuildIco());
            return sizes != null && sizes.SequenceEqual(new[] { 16, 24, 32, 48, 64, 128, 256 });
        });
        Check("icon: committed Assets/vesper.ico header is valid (if found next to sources)", () =>
        {
            // Look for Assets/vesper.ico relative to the assembly dir; if the
            // repo layout isn't there (e.g. running from a published folder)
            // the check passes trivially instead of failing.
            for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            {
                string path = Path.Combine(d.FullName, "Assets", "vesper.ico");
                // The first file found decides the result. It must list seven sizes running from
                // 16 to 256.
                if (File.Exists(path)) { var s = IconMaker.ReadSizes(File.ReadAllBytes(path)); return s != null && s.Count == 7 && s[0] == 16 && s[6] == 256; }
                path = Path.Combine(d.FullName, "VesperLauncher", "Assets", "vesper.ico");
                if (File.Exists(path)) { var s = IconMaker.ReadSizes(File.ReadAllBytes(path)); return s != null && s.Count == 7 && s[0] == 16 && s[6] == 256; }
            }
            return true;
        });
        Check("settings: MinimizeToTrayOnPlay defaults to true and persists", () =>
        {
            // Saved under tmp, so the file is removed with the rest.
            string sp = Path.Combine(tmp, "settings2.json");
            // A new Settings must already have this flag set to true before anything is loaded.
            if (!new Settings().MinimizeToTrayOnPlay) return false;   // default true
            new Settings { MinimizeToTrayOnPlay = false }.Save(sp);
            // Loading the saved file must give false, which shows the flag was written and read
            // back.
            return !Settings.Load(sp).MinimizeToTrayOnPlay;
        });
        await CheckAsync("status over fake HTTP; 404 news -> null", async () =>
        {
            // Only /api/status answers, so the news request gets 404.
            var h = new FakeHandler(r => r.RequestUri!.AbsolutePath == "/api/status"
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{\"login\":true,\"game\":true,\"online\":3}") }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
            var http = new HttpClient(h);
            var st = await StatusClient.GetStatusAsync(http, "https://x.test", CancellationToken.None);
            bool ok = st != null && st.Login && st.Game && st.Online == 3;
            // News is queried only when the status part passed, and its 404 must give null.
            if (ok) ok = await StatusClient.GetNewsAsync(http, "https://x.test", CancellationToken.None) == null;
            return ok;
        });

        // -------- settings + strings + settings URL sanitisation --------
        Check("settings: save/load roundtrip + bad base URL falls back", () =>
        {
            string sp = Path.Combine(tmp, "settings.json");
            // BaseUrl is saved with a trailing slash and must load back without it.
            new Settings { ClientFolder = @"D:\L2", Language = "en", BaseUrl = "https://a.test/", LastManifestVersion = 9 }.Save(sp);
            var ok = Settings.Load(sp);
            // Overwrites the same file with a bad scheme and an unknown language to test fallback
            // on load.
            File.WriteAllText(sp, "{\"BaseUrl\":\"javascript:alert(1)\",\"Language\":\"xx\"}");
            var bad = Settings.Load(sp);
            // Bad values are replaced, not kept: BaseUrl falls back to DefaultBaseUrl and Language
            // to "ru".
            return ok.ClientFolder == @"D:\L2" && ok.Language == "en" && ok.BaseUrl == "https://a.test" && ok.LastManifestVersion == 9 &&
                   bad.BaseUrl == Settings.DefaultBaseUrl && bad.Language == "ru";
        });

        // -------- self-update manifest parsing (SelfUpdateLogic) --------
        Check("self-update: parses a well-formed launcher section", () =>
        {
            // "file" maps to Path and "size_bytes" to SizeBytes. The extra "client" section is
            // ignored.
            var rel = SelfUpdateLogic.ParseLauncher(
                "{\"launcher\":{\"file\":\"launcher/VesperLauncher.exe\",\"version\":\"0.3.1\",\"sha256\":\"" + h0 + "\",\"size_bytes\":123},\"client\":{}}");
            return rel != null && rel.Version == "0.3.1" && rel.Path == "launcher/VesperLauncher.exe" && rel.SizeBytes == 123 && rel.Sha256 == h0;
        });
        // Each malformed launcher section must give null, not throw: missing or wrong types, bad
        // versions, traversal or backslash paths, a short hash, zero or very large sizes, and a
        // quoted size.
        foreach (var (name, json) in new (string, string)[] {
            ("missing launcher key",             "{\"client\":{}}"),
            ("not an object",                    "[1,2,3]"),
            ("not JSON",                         "<html>"),
            ("bad version",                      "{\"launcher\":{\"file\":\"a.exe\",\"version\":\"abc\",\"sha256\":\"" + h0 + "\",\"size_bytes\":1}}"),
            ("empty version",                    "{\"launcher\":{\"file\":\"a.exe\",\"version\":\"\",\"sha256\":\"" + h0 + "\",\"size_bytes\":1}}"),
            ("traversal path",                   "{\"launcher\":{\"file\":\"../evil.exe\",\"version\":\"1.0\",\"sha256\":\"" + h0 + "\",\"size_bytes\":1}}"),
            ("backslash path",                   "{\"launcher\":{\"file\":\"a\\\\b.exe\",\"version\":\"1.0\",\"sha256\":\"" + h0 + "\",\"size_bytes\":1}}"),
            ("bad sha",                          "{\"launcher\":{\"file\":\"a.exe\",\"version\":\"1.0\",\"sha256\":\"abc\",\"size_bytes\":1}}"),
            ("zero size",                        "{\"launcher\":{\"file\":\"a.exe\",\"version\":\"1.0\",\"sha256\":\"" + h0 + "\",\"size_bytes\":0}}"),
            ("huge size",                        "{\"launcher\":{\"file\":\"a.exe\",\"version\":\"1.0\",\"sha256\":\"" + h0 + "\",\"size_bytes\":9999999999}}"),
            ("missing sha",                      "{\"launcher\":{\"file\":\"a.exe\",\"version\":\"1.0\",\"size_bytes\":1}}"),
            ("string size",                      "{\"launcher\":{\"file\":\"a.exe\",\"version\":\"1.0\",\"sha256\":\"" + h0 + "\",\"size_bytes\":\"1\"}}") })
            Check("self-update rejected: " + name, () => SelfUpdateLogic.ParseLauncher(json) == null);
        // The first argument is compared against the second part by part as numbers, so 0.10.0
        // beats 0.9.0. The last case expects 0.3.0 to count as newer than the two-part 0.3.
        Check("self-update: IsNewer compares versions, not strings", () =>
            SelfUpdateLogic.IsNewer("0.10.0", "0.9.0") &&    // numeric, not lexicographic
            !SelfUpdateLogic.IsNewer("0.9.0", "0.10.0") &&   // same,  inverted
            !SelfUpdateLogic.IsNewer("0.3.0", "0.3.0") &&    // equal
            SelfUpdateLogic.IsNewer("1.0", "0.9.9") &&
            SelfUpdateLogic.IsNewer("0.3.0", "0.3"));
        // An unparsable version on either side gives false, so no update is offered.
        Check("self-update: unparsable input never triggers an update", () =>
            !SelfUpdateLogic.IsNewer("not-a-version", "0.3.0") &&
            !SelfUpdateLogic.IsNewer("0.3.0", "not-a-version"));
        // The verified download only ever leaves a complete, matching file at exePath + ".new".
        await CheckAsync("self-update: download verified into .new; bad hash -> SelfUpdateException, no .new", async () =>
        {
            byte[] build = Bytes("new launcher build");
            string exe = Path.Combine(tmp, "VesperLauncher.exe");
            // The release file is served at "/files/" plus its path under the base URL, and every
            // other path gets 404.
            var h = new FakeHandler(r => r.RequestUri!.AbsolutePath == "/files/launcher/VesperLauncher.exe"
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(build) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
            var rel = new LauncherRelease("0.3.1", "launcher/VesperLauncher.exe", build.Length, Hex(build));
            // The verified bytes are expected at exe + ".new", next to the given exe path.
            await SelfUpdater.DownloadAsync(new HttpClient(h), "https://x.test", rel, exe, null, CancellationToken.None);
            bool good = File.ReadAllBytes(exe + ".new").SequenceEqual(build);
            // The good .new is deleted first, so the later absence check proves the failed
            // download created nothing.
            File.Delete(exe + ".new");
            // The record "with" copy keeps the size and swaps in h0, so the served bytes fail the
            // hash. Neither .new nor .new.part may be left.
            try { await SelfUpdater.DownloadAsync(new HttpClient(h), "https://x.test", rel with { Sha256 = h0 }, exe, null, CancellationToken.None); return false; }
            catch (SelfUpdateException) { return good && !File.Exists(exe + ".new") && !File.Exists(exe + ".new.part"); }
        });

        Check("strings: ru/en switch", () =>
        {
            // Strings.Lang is global state, so the language is switched between lookups.
            Strings.Lang = "ru"; string ru = Strings.T("play");
            Strings.Lang = "en"; string en = Strings.T("play");
            // Restored to "ru" so nothing that runs afterwards sees "en".
            Strings.Lang = "ru";
            // Both lookups must return their fixed expected texts.
            return ru == "ИГРАТЬ" && en == "PLAY";
        });
    }

    /// <summary>
    /// A test HTTP handler that records each request's path and host, then returns whatever the
    /// callback builds.
    /// </summary>
    sealed class FakeHandler : HttpMessageHandler
    {
        readonly Func<HttpRequestMessage, HttpResponseMessage> _f;
        public FakeHandler(Func<HttpRequestMessage, HttpResponseMessage> f) { _f = f; Requests = new(); Hosts = new(); }
        public List<string> Requests { get; }
        public List<string> Hosts { get; }
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The encoded AbsolutePath is logged before the response is built, so failed requests
            // are counted too. The retry checks depend on this.
            Requests.Add(request.RequestUri!.AbsolutePath);
            Hosts.Add(request.RequestUri!.Host);
            // The response is built synchronously and wrapped in a completed task.
            return Task.FromResult(_f(request));
        }
    }
}
