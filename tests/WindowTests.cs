/*
 * Drives the launcher window against a temporary config home and client folder. It checks that
 * choosing a language or window mode relabels the controls, saves preferences and writes the
 * client's locale and window files, that a refused folder leaves the saved one in place, and that
 * the word tables fall back and are complete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
namespace Gallavia.Tests {
public class WindowTests {
    static string Start(string clientLocale) {
        string home = Feed.NewFolder(), client = Path.Combine(home, "client");
        // Points the config home at the new temp folder before the preferences are written through
        // Launcher.PreferencesFile.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        Directory.CreateDirectory(client); File.WriteAllText(Path.Combine(client, "Metin2Distribute.exe"), "game");
        // The client's locale line sets the window's first language: the "pl" line opens it in
        // Polish, and an empty file leaves it in English.
        File.WriteAllText(Path.Combine(client, "locale.cfg"), clientLocale);
        Safety.AtomicWrite(Launcher.PreferencesFile, Data.Bytes(new Preferences { clientDirectory = client }));
        return client; }

    [Fact] public void ChoicesRelabelSaveAndWriteTheClientsFiles() {
        string client = Start("10000 1250 pl\r\n");
        using (var window = new LauncherWindow()) {
            window.Show();
            Assert.Equal("Polski", Words.Names[window.Language.SelectedIndex]); Assert.Equal("Folder klienta", window.FolderButton.Text);
            // Picking a language relabels the controls at once and rewrites locale.cfg with that
            // code.
            window.Language.SelectedIndex = Array.IndexOf(Words.Codes, "fr");
            Assert.Equal("Dossier du client", window.FolderButton.Text);
            Assert.Equal("10000 1252 fr\r\n", File.ReadAllText(Path.Combine(client, "locale.cfg")));
            // Mode index 1 writes MAXIMIZED 0 and is saved as maximized false.
            window.Mode.SelectedIndex = 1;
            Assert.Contains("MAXIMIZED 0", File.ReadAllLines(Path.Combine(client, "metin2.cfg")));
            var saved = Data.Parse<Preferences>(File.ReadAllBytes(Launcher.PreferencesFile));
            // An explicit pick marks languageChosen true.
            Assert.Equal(new object[] { "fr", true, false, client }, new object[] { saved.language, saved.languageChosen, saved.maximized, saved.clientDirectory });
        }
    }

    [Fact] public void RefusedFolderShowsTheEnginesMessageAndKeepsTheSavedOne() {
        string client = Start("");
        using (var window = new LauncherWindow()) {
            window.Show();
            Assert.Equal("en", window.Prefs.language);
            // The root folder is refused: the status shows the engine's message in English and the
            // saved folder is unchanged.
            window.SetFolder("/");
            Assert.Equal("Choose a dedicated client folder.", window.Status.Text);
            Assert.Equal(client, Data.Parse<Preferences>(File.ReadAllBytes(Launcher.PreferencesFile)).clientDirectory);
        }
    }

    [Fact] public void WordsFallBackToEnglishThenToTheKeyAndEveryLanguageHasEveryKey() {
        // Lookups fall back from the asked language to English and then to the key itself.
        Assert.Equal("Abbrechen", Words.Get("de", "cancel"));
        Assert.Equal("Cancel", Words.Get("xx", "cancel"));
        Assert.Equal("no-such-key", Words.Get("de", "no-such-key"));
        var all = Data.Json().Deserialize<Dictionary<string, Dictionary<string, string>>>(Assets.Text("languages.json"));
        // Every language must have exactly the keys that English has.
        Assert.All(Words.Codes, c => Assert.Equal(all["en"].Keys.OrderBy(k => k), all[c].Keys.OrderBy(k => k)));
    }
}
}
