/*
 * Exercises the update engine against a loopback Feed: signature and metadata checks, a fresh
 * install from a bundle, incremental updates with removals, resumed downloads, rollback of an
 * interrupted commit, refusal while the game runs, path rules, and the locale and window files.
 * Each test builds its own feed and a new temporary client folder, publishes signed releases, then
 * calls Check and passes the plan it returns to Install. RunningOverride and BeforeCommit stand in
 * for a running game and for a failure partway through committing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;
namespace Gallavia.Tests {
public class EngineTests {
    /// <summary>
    /// Every engine here trusts only the key pair Feed generates, so a release signed with any
    /// other key fails verification.
    /// </summary>
    static UpdateEngine Engine(Feed feed, string root) { return new UpdateEngine(root, feed.Uri, Feed.Public, null, true); }
    static string Read(string root, string path) { return File.ReadAllText(Path.Combine(root, path)); }
    /// <summary>
    /// The receipt is the copy of release.json the engine keeps under .gallavia after an install;
    /// tests compare it exactly with what the feed served.
    /// </summary>
    static string Receipt(string root) { return File.ReadAllText(Path.Combine(root, ".gallavia", "installed.release.json")); }

    [Fact] public void SignedReleaseVerifiesAndTamperingOrBadMetadataIsRefused() {
        // A well-formed 64-character hash; the content it names is never fetched, because these
        // cases stop at verification.
        string hash = new string('a', 64);
        Func<ClientFile[], Release> release = files => new Release { sequence = 1, version = "1.0", files = files.ToList() };
        var exe = new ClientFile { path = "Metin2Distribute.exe", sha256 = hash, size = 1 };
        Assert.Equal("1.0", Data.Verify(Data.Sign(release(new[] { exe }), Feed.Key), Feed.Public).version);
        var envelope = Data.Parse<Envelope>(Data.Sign(release(new[] { exe }), Feed.Key));
        // Replaces the payload with one listing an extra file but keeps the old signature, so
        // verification has to fail on the signature mismatch.
        envelope.payload = Convert.ToBase64String(Data.Bytes(release(new[] { exe, new ClientFile { path = "extra.txt", sha256 = hash } })));
        Assert.Throws<CryptographicException>(() => Data.Verify(Data.Bytes(envelope), Feed.Public));
        // Signed with a fresh key that does not match Feed.Public.
        using (var other = new RSACryptoServiceProvider(2048)) Assert.Throws<CryptographicException>(() => Data.Verify(Data.Sign(release(new[] { exe }), other.ToXmlString(true)), Feed.Public));
        // Each set is correctly signed yet must be refused as bad data: no game executable, two
        // paths differing only in case, a hash that is not 64 hex characters, and a path that
        // climbs out of the client folder.
        foreach (var files in new[] {
                new[] { new ClientFile { path = "data.txt", sha256 = hash } },
                new[] { exe, new ClientFile { path = "metin2distribute.EXE", sha256 = hash } },
                new[] { exe, new ClientFile { path = "data.txt", sha256 = "XYZ" } },
                new[] { exe, new ClientFile { path = "../evil.dll", sha256 = hash } } })
            Assert.Throws<InvalidDataException>(() => Data.Verify(Data.Sign(release(files), Feed.Key), Feed.Public));
    }

    [Fact] public void FreshInstallTakesBundleThenUpdateReplacesAndRemoves() {
        using (var feed = new Feed()) {
            string root = Path.Combine(Feed.NewFolder(), "client");
            // Only three of the four files go into the bundle, so a fresh install also fetches
            // extra.txt on its own; its seven bytes ("outside") are why downloadBytes is the
            // bundle size plus 7.
            Release first = feed.Publish(1, Feed.Client("Metin2Distribute.exe", "game", "pack/a.eix", "a1", "pack/old.eix", "old", "extra.txt", "outside"), "Metin2Distribute.exe", "pack/a.eix", "pack/old.eix");
            var engine = Engine(feed, root);
            Plan plan = engine.Check(CancellationToken.None);
            Assert.True(plan.fresh); Assert.Equal(4, plan.changed.Count); Assert.Equal(first.bundle.size + 7, plan.downloadBytes);
            engine.Install(plan, "de", CancellationToken.None);
            Assert.Equal("outside", Read(root, "extra.txt")); Assert.Equal("a1", Read(root, "pack/a.eix"));
            // Installing with "de" writes the locale line and a window config with a width of
            // 1280, and creates the mark, upload and screenshot folders.
            Assert.Equal("10000 1252 de\r\n", Read(root, "locale.cfg")); Assert.Contains("WIDTH 1280", Read(root, "metin2.cfg"));
            Assert.True(new[] { "mark", "upload", "screenshot" }.All(d => Directory.Exists(Path.Combine(root, d))));
            Assert.Equal(Encoding.UTF8.GetString(feed.Files["release.json"]), Receipt(root));
            // Checking again right after an install finds nothing to change or remove.
            plan = engine.Check(CancellationToken.None);
            Assert.False(plan.fresh); Assert.Empty(plan.changed); Assert.Empty(plan.removed);

            // Release 2 ships the same extra.txt, so it appears in the next plan only because its
            // local content no longer matches the hash.
            File.WriteAllText(Path.Combine(root, "extra.txt"), "damaged");
            feed.Publish(2, Feed.Client("Metin2Distribute.exe", "game", "pack/a.eix", "a2", "extra.txt", "outside"));
            plan = engine.Check(CancellationToken.None);
            // The unchanged executable is left out; pack/old.eix is no longer listed, so it is
            // removed.
            Assert.Equal(new[] { "pack/a.eix", "extra.txt" }, plan.changed.Select(f => f.path)); Assert.Equal(new[] { "pack/old.eix" }, plan.removed);
            engine.Install(plan, "de", CancellationToken.None);
            Assert.Equal("a2", Read(root, "pack/a.eix")); Assert.Equal("outside", Read(root, "extra.txt")); Assert.False(File.Exists(Path.Combine(root, "pack/old.eix")));
            Assert.Empty(engine.Check(CancellationToken.None).changed);

            // A correctly signed release whose sequence is lower than the installed one is refused
            // with CryptographicException.
            feed.Publish(1, Feed.Client("Metin2Distribute.exe", "game"));
            Assert.Throws<CryptographicException>(() => engine.Check(CancellationToken.None));
        }
    }

    [Fact] public void DownloadResumesFromPartialAndCancelStopsInstall() {
        using (var feed = new Feed()) {
            string root = Feed.NewFolder();
            var client = Feed.Client("Metin2Distribute.exe", "game", "big.dat", new string('x', 5000));
            feed.Publish(1, client);
            var engine = Engine(feed, root);
            Plan plan = engine.Check(CancellationToken.None);
            // An already cancelled token makes Install throw without installing anything.
            var cts = new CancellationTokenSource(); cts.Cancel();
            Assert.ThrowsAny<OperationCanceledException>(() => engine.Install(plan, "en", cts.Token));
            // A partial download lives in .gallavia/cache as <sha256>.partial; seeding it with
            // 1200 bytes should make the engine ask only for the rest with the range bytes=1200-,
            // and the finished file must still hash to the full content.
            string hash = Data.Sha(client["big.dat"]), partial = Path.Combine(root, ".gallavia", "cache", hash + ".partial");
            Directory.CreateDirectory(Path.GetDirectoryName(partial)); File.WriteAllBytes(partial, client["big.dat"].Take(1200).ToArray());
            engine.Install(plan, "en", CancellationToken.None);
            Assert.Contains("bytes=1200-", feed.Ranges);
            Assert.Equal(Data.Sha(client["big.dat"]), Data.HashFile(Path.Combine(root, "big.dat")));
        }
    }

    [Fact] public void CommitInterruptedMidwayIsRolledBackOnNextCheck() {
        using (var feed = new Feed()) {
            string root = Feed.NewFolder();
            feed.Publish(1, Feed.Client("Metin2Distribute.exe", "game1", "a.txt", "a1", "b.txt", "b1"));
            var engine = Engine(feed, root);
            engine.Install(engine.Check(CancellationToken.None), "en", CancellationToken.None);
            string receipt = Receipt(root);
            feed.Publish(2, Feed.Client("Metin2Distribute.exe", "game2", "a.txt", "a2", "b.txt", "b2", "c.txt", "c2"));
            Plan plan = engine.Check(CancellationToken.None);
            bool running = false; int committed = 0;
            engine.RunningOverride = () => running;
            // BeforeCommit runs once per committed file; on the third it reports the game as
            // running and throws, leaving journal.json behind.
            engine.BeforeCommit = path => { if (++committed == 3) { running = true; throw new IOException("power cut"); } };
            Assert.Throws<IOException>(() => engine.Install(plan, "en", CancellationToken.None));
            Assert.True(File.Exists(Path.Combine(root, ".gallavia", "journal.json")));
            // Once the game is no longer running, the next Check rolls the journal back: all four
            // files of release 2 (executable, a.txt, b.txt, new c.txt) count as changed again, and
            // release 1's contents and receipt are restored.
            running = false;
            Assert.Equal(4, engine.Check(CancellationToken.None).changed.Count);
            Assert.Equal("a1", Read(root, "a.txt")); Assert.Equal("b1", Read(root, "b.txt")); Assert.Equal("game1", Read(root, "Metin2Distribute.exe"));
            Assert.False(File.Exists(Path.Combine(root, "c.txt"))); Assert.Equal(receipt, Receipt(root));
        }
    }

    [Fact] public void LaunchAndInstallRefusedWhilePendingOrRunning() {
        using (var feed = new Feed()) {
            string root = Feed.NewFolder();
            feed.Publish(1, Feed.Client("Metin2Distribute.exe", "game"));
            var engine = Engine(feed, root);
            Plan plan = engine.Check(CancellationToken.None);
            // Launching with a plan that still has changes pending is refused.
            Assert.Throws<InvalidOperationException>(() => engine.Launch(plan, "en"));
            engine.RunningOverride = () => true;
            // While the game is reported running, Install is refused, and so is Launch even with a
            // plan that carries no changes; nothing gets written.
            Assert.Throws<IOException>(() => engine.Install(plan, "en", CancellationToken.None));
            Assert.Throws<IOException>(() => engine.Launch(new Plan { release = plan.release, envelope = plan.envelope }, "en"));
            Assert.False(File.Exists(Path.Combine(root, "Metin2Distribute.exe")));
        }
    }

    [Fact] public void SafetyRefusesUnsafeAndPersonalPaths() {
        // Empty, backslash, absolute, dot-dot, doubled-slash, reserved-name, trailing-dot, colon
        // and wildcard paths are all refused.
        foreach (string p in new[] { "", "a\\b", "/etc/passwd", "a/../b", "a//b", "con.txt", "dir./x", "x:y", "a*b" })
            Assert.Throws<InvalidDataException>(() => Safety.Validate(p, false));
        // Files the user owns (locale, window config in any letter case, guild marks, the engine's
        // own folder, screenshots) are refused when the flag is true but accepted when it is
        // false.
        foreach (string p in new[] { "locale.cfg", "Metin2.cfg", "mark/guild.tga", ".gallavia/x", "screenshot/a.jpg" }) {
            Assert.Throws<InvalidDataException>(() => Safety.Validate(p, true)); Safety.Validate(p, false); }
        string root = Feed.NewFolder();
        Assert.Equal(Path.Combine(root, "pack", "a.eix"), Safety.Child(root, "pack/a.eix"));
        Assert.Throws<InvalidDataException>(() => Safety.Child(root, "../x"));
    }

    [Fact] public void LocaleAndWindowModeFilesKeepWhatTheyShould() {
        using (var feed = new Feed()) {
            string root = Feed.NewFolder(); var engine = Engine(feed, root);
            // Each supported code is written as "10000 <number> <code>" with CRLF, and
            // ReadClientLocale reads the code back.
            foreach (var c in new Dictionary<string, int> { { "en", 1252 }, { "cz", 1250 }, { "tr", 1254 }, { "gr", 1253 }, { "ru", 1251 } }) {
                engine.SaveLocale(c.Key); Assert.Equal("10000 " + c.Value + " " + c.Key + "\r\n", Read(root, "locale.cfg")); Assert.Equal(c.Key, UpdateEngine.ReadClientLocale(root)); }
            Assert.Throws<ArgumentException>(() => engine.SaveLocale("xx"));
            // A line with an unknown code reads back as null.
            File.WriteAllText(Path.Combine(root, "locale.cfg"), "10000 1252 xx");
            Assert.Null(UpdateEngine.ReadClientLocale(root));
            // EnsureLaunchLocale writes only when no valid locale is present, so "de" is written
            // and the later "fr" leaves it.
            engine.EnsureLaunchLocale("de"); Assert.Equal("de", UpdateEngine.ReadClientLocale(root));
            engine.EnsureLaunchLocale("fr"); Assert.Equal("de", UpdateEngine.ReadClientLocale(root));
            // SetWindowMode keeps unrelated lines in their order, drops the old window lines and
            // appends a fixed block, so WIDTH 800 becomes 1280 by 720.
            File.WriteAllText(Path.Combine(root, "metin2.cfg"), "WIDTH 800\r\nBPP 16\r\nWINDOWED 0\r\nMAXIMIZED 1\r\nMUSIC_VOLUME 0.5\r\n");
            engine.SetWindowMode(false);
            Assert.Equal(new[] { "BPP 16", "MUSIC_VOLUME 0.5", "WINDOWED 1", "BORDERLESS 0", "MAXIMIZED 0", "WIDTH 1280", "HEIGHT 720" }, File.ReadAllLines(Path.Combine(root, "metin2.cfg")));
        }
    }
}
}
