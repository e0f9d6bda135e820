using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static TestSupport;

// Onboarding, the Settings tabs, licence, updates, diagnostics, export and recovery through the form's own dialogs.
// No services file ships, so licensing runs under the preview policy; nothing here activates a licence.
public class SettingsTests
{
    public SettingsTests()
    {
        DataRoot();
        ProductServices.Preferences.OnboardingComplete = true;
    }

    const string Title = "Settings · 0.13.8-beta.1";
    static string Prefs { get { return AppPaths.In("preferences.xml"); } }

    /// <summary>Runs the steps in order on the dialog titled title, each until it returns true; any other dialog fails.</summary>
    static Func<Form, bool> Steps(string title, params Func<Form, bool>[] steps)
    {
        int next = 0;
        return f =>
        {
            if (!f.Text.EndsWith(title)) throw new InvalidOperationException("Unexpected dialog: " + f.Text);
            while (next < steps.Length && steps[next](f)) next++;
            return next == steps.Length;
        };
    }

    static bool Answer(Control box, string button) { Click(box, button); return true; }

    static bool SaveAs(Form dialog, string file)
    {
        All(dialog).OfType<ComboBox>().First(c => c.Text.StartsWith("ObtaVo-")).Text = file;
        return Answer(dialog, "Save");
    }

    static TabPage Tab(Form settings, string name) { return All(settings).OfType<TabPage>().First(p => p.Text == name); }
    static bool Shows(Control root, string text) { return All(root).Any(c => c.Text == text); }
    static bool Idle(LiveScout form) { return !Get<bool>(form, "serviceBusy"); }

    [Fact]
    public void OnboardingKeepsChoicesOpensTheRecommendedPageAndStaysClosedAfterRestart()
    {
        ProductServices.Preferences.OnboardingComplete = false;
        LiveScout first = null; DateTime chosen = DateTime.MaxValue;
        Modal(() => first = ShownForm(), Steps("Welcome to ObtaVo",
            f => { var c = All(f).OfType<ComboBox>().ToArray(); c[0].SelectedIndex = 1; c[1].SelectedIndex = 2; chosen = DateTime.UtcNow; return true; },
            f => { if (DateTime.UtcNow < chosen.AddSeconds(1.2)) return false; Assert.Equal(new[] { 1, 2 }, All(f).OfType<ComboBox>().Take(2).Select(c => c.SelectedIndex)); return Answer(f, "Show my setup"); },
            f =>
            {
                Label advice = All(f).OfType<Label>().FirstOrDefault(l => l.Text.StartsWith("Squad needs"));
                if (advice == null) return false;
                Assert.Contains("thin position groups of your club", advice.Text);
                Assert.EndsWith("Field: Role fit · Format: Position groups", advice.Text);
                return Answer(f, "Open workflow");
            }));
        using (first) Assert.Equal("Squad", Get<string>(first, "premiumPage"));
        Assert.True(UserPreferences.Load(Prefs).OnboardingComplete);

        // The next start loads preferences.xml from the same data root and shows no guide.
        ProductServices.Preferences.OnboardingComplete = UserPreferences.Load(Prefs).OnboardingComplete;
        Modal(() => ShownForm().Dispose(), f => { throw new InvalidOperationException("Reopened: " + f.Text); });
    }

    [Fact]
    public void GeneralTabResetsUiPreferencesAndOnboardingClearsSearchesAndRunsTheCustomSetup()
    {
        UserPreferences prefs = ProductServices.Preferences;
        prefs.AutoUpdates = false; prefs.Diagnostics = true; prefs.UpdateChannel = "stable";
        File.WriteAllText(SavedSearchStore.FilePath, "<searches />");
        int confirmations = 0; string summary = null;
        Func<Form, bool> settings = Steps(Title,
            f => Answer(f, "Reset UI preferences"),
            f => { if (confirmations < 1) return false; Assert.False(prefs.AutoUpdates); return Answer(f, "Reset UI preferences"); },
            f =>
            {
                if (!prefs.AutoUpdates) return false;
                UserPreferences saved = UserPreferences.Load(Prefs);
                Assert.True(saved.AutoUpdates && !saved.Diagnostics && saved.UpdateChannel == "beta");
                return Answer(f, "Clear saved searches");
            },
            f => { if (File.Exists(SavedSearchStore.FilePath)) return false; Assert.True(File.Exists(SavedSearchStore.FilePath + ".before-clear.bak")); return Answer(f, "Reset onboarding"); },
            f => !UserPreferences.Load(Prefs).OnboardingComplete && Answer(f, "Run onboarding"));
        Func<Form, bool> onboarding = Steps("Welcome to ObtaVo",
            f => { All(f).OfType<ComboBox>().ElementAt(2).SelectedIndex = 1; return Answer(f, "Show my setup"); },
            f =>
            {
                if (!Shows(f, "Show summary")) return false;
                ComboBox[] custom = All(f).OfType<ComboBox>().ToArray();
                custom[0].SelectedIndex = 0; custom[1].SelectedIndex = 3;
                All(f).OfType<CheckBox>().Single().Checked = true;
                return Answer(f, "Show summary");
            },
            f => { Label shown = All(f).OfType<Label>().FirstOrDefault(l => l.Text.StartsWith("Setup summary")); if (shown == null) return false; summary = shown.Text; return Answer(f, "Back"); },
            f => Shows(f, "Skip setup") && Answer(f, "Skip setup"));
        using (LiveScout form = ShownForm())
            Modal(() => Call(form, "OpenFoundationSettings", "General"), f =>
                f.Text == "Reset preferences" ? Answer(f, confirmations++ == 0 ? "Cancel" : "OK") :
                f.Text == "Clear saved searches" ? Answer(f, "OK") : f.Text.EndsWith("Welcome to ObtaVo") ? onboarding(f) : settings(f));
        Assert.Equal("Setup summary · Evidence: proven current ability · Usefulness: watchlist only · Shortlist record: create or refresh", summary);
        Assert.True(UserPreferences.Load(Prefs).OnboardingComplete);
    }

    [Fact]
    public void LicenceWithoutServicesSaysActivationIsNotConfiguredAndKeepsThePreviewOpen()
    {
        using (LiveScout form = ShownForm())
        {
            Func<Form, bool> licence = Steps(Title,
                f =>
                {
                    if (!Idle(form)) return false;
                    string status = All(Tab(f, "Licence")).OfType<RichTextBox>().First().Text;
                    Assert.StartsWith("Plan: Beta preview (not activated)\r\nStatus: Not activated", status);
                    Assert.Contains("Activation service is not configured for this build.", status);
                    return Answer(Tab(f, "Licence"), "Activate");
                },
                f => { if (!Shows(f, "Enter your licence key.")) return false; All(f).OfType<TextBox>().Single(t => t.UseSystemPasswordChar).Text = "OBTAVO-TRY"; return Answer(f, "Activate"); },
                f => Shows(f, "Online activation is not configured for this beta. Preview features remain available.") && All(f).OfType<TextBox>().All(t => t.Text == "") && Answer(f, "Refresh licence"),
                f => Shows(f, "Activate a licence first.") && Answer(f, "Deactivate this device"),
                f => { if (!Shows(f, "This device has no stored activation.")) return false; f.Close(); return true; });
            Modal(() => Call(form, "OpenFoundationSettings", "Licence"), f => f.Text == "Deactivate" ? Answer(f, "OK") : licence(f));
            Call(form, "RefreshLicenceNavigation");
            Assert.DoesNotContain(Get<List<LensNavButton>>(form, "navigation"), n => n.Locked);
            Assert.All(ProductFeatures.All, feature => Assert.True(ProductServices.Licences.Allows(feature)));
        }
    }

    [Fact]
    public void EnforcedLicensingWithoutAGrantRefusesAGatedPageAndOpensTheLicenceTab()
    {
        ProductServices.Configuration.EnforceLicensing = true;
        try
        {
            using (LiveScout form = ShownForm())
            {
                string tab = null, status = null;
                Modal(() => Call(form, "NavigatePremium", "Compare"), f =>
                {
                    tab = All(f).OfType<TabControl>().First().SelectedTab.Text;
                    status = All(Tab(f, "Licence")).OfType<RichTextBox>().First().Text;
                    f.Close(); return true;
                });
                Assert.Equal("Licence", tab);
                Assert.StartsWith("Plan: Not activated", status);
                Assert.Contains("Signed licence permissions enforced", status);
                Assert.Equal("This feature needs a valid licence permission. See Settings > Licence.", Get<string>(form, "toastValue"));
                Assert.Equal("Dashboard", Get<string>(form, "premiumPage"));
                Call(form, "RefreshLicenceNavigation");
                var locked = Get<List<LensNavButton>>(form, "navigation").Where(n => n.Locked).Select(n => n.Text);
                Assert.Equal(new[] { "Compare", "Discover", "Shortlist", "Squad" }, locked.OrderBy(n => n));
            }
        }
        finally { ProductServices.Configuration.EnforceLicensing = false; }
    }

    [Fact]
    public void UpdatesSayNotConfiguredAfterStartAndOnCheck()
    {
        ProductServices.Updates.State = "Not checked";
        using (LiveScout form = ShownForm())
        {
            for (int i = 0; i < 100 && ProductServices.Updates.State == "Not checked"; i++) { Thread.Sleep(20); Application.DoEvents(); }
            Assert.Equal("Updates are not configured for this beta", ProductServices.Updates.State);
            ProductServices.Updates.State = "Not checked";
            Modal(() => Call(form, "OpenFoundationSettings", "Updates"), Steps(Title,
                f => Idle(form) && Answer(Tab(f, "Updates"), "Check for updates"),
                f =>
                {
                    if (!Shows(Tab(f, "Updates"), "Updates are not configured for this beta")) return false;
                    Assert.Contains("Status: Updates are not configured for this beta", All(Tab(f, "Updates")).OfType<RichTextBox>().First().Text);
                    return Answer(Tab(f, "Updates"), "Download update");
                },
                f =>
                {
                    if (Get<string>(form, "toastValue") != "Check for an available update first.") return false;
                    All(Tab(f, "Updates")).OfType<CheckBox>().Single().Checked = false;
                    f.Close(); return true;
                }));
            Assert.False(UserPreferences.Load(Prefs).AutoUpdates);
            ProductServices.Preferences.AutoUpdates = true;
        }
    }

    [Fact]
    public void DiagnosticsReportTheLoadedStateAndAreCopiedSavedAndMadeVerbose()
    {
        string saved = AppPaths.In("report.txt"), report = null;
        try
        {
            using (LiveScout form = ShownForm())
            {
                Load(form, Players());
                Func<Form, bool> settings = Steps(Title,
                    f => { report = All(Tab(f, "Diagnostics")).OfType<RichTextBox>().First().Text; Clipboard.Clear(); return Answer(Tab(f, "Diagnostics"), "Copy diagnostics"); },
                    f => { if (!Clipboard.ContainsText()) return false; All(Tab(f, "Diagnostics")).OfType<CheckBox>().Single().Checked = true; return Answer(Tab(f, "Diagnostics"), "Save report"); },
                    f => { if (!File.Exists(saved)) return false; f.Close(); return true; });
                Modal(() => Call(form, "OpenFoundationSettings", "Diagnostics"), f => f.Text == "Save As" ? SaveAs(f, saved) : settings(f));
                foreach (string line in new[] { "FM processes detected: " + Get<int>(form, "detectedProcesses"), "Reader state: Ready",
                    "Validated build: Validated snapshot", "Player database: 8", "Licence: Not activated", "Updates: ", "reader.snapshot_ready" })
                    Assert.Contains(line, report);
                Assert.DoesNotContain("Last successful refresh: Not completed", report);
                Assert.StartsWith("ObtaVo Version: 0.13.8-beta.1", Clipboard.GetText());
                Assert.Contains("Player database: 8", File.ReadAllText(saved));
                Assert.True(UserPreferences.Load(Prefs).Diagnostics && ProductLog.DebugEnabled);
            }
        }
        finally { ProductServices.Preferences.Diagnostics = ProductLog.DebugEnabled = false; }
    }

    [Fact]
    public void ExportWritesTheUserMetadataWithoutLicenceDeviceOrLogs()
    {
        foreach (string name in new[] { "preferences.xml", "saved-searches.xml", "custom-roles.tsv", "portrait-folder.txt", "licence-cache.bin", "device-id.txt", "logs/current.jsonl", "workspaces/career.xml" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(AppPaths.In(name)));
            File.WriteAllText(AppPaths.In(name), name);
        }
        string zip = AppPaths.In("ObtaVo-Backup-test.zip");
        using (LiveScout form = ShownForm())
        {
            Func<Form, bool> settings = Steps(Title,
                f => Answer(f, "Export ObtaVo data"),
                f => { if (!File.Exists(zip)) return false; f.Close(); return true; });
            Modal(() => Call(form, "OpenFoundationSettings", "General"), f => f.Text == "Save As" ? SaveAs(f, zip) : settings(f));
            Assert.Equal("ObtaVo data backup exported. No full FM database included.", Get<string>(form, "toastValue"));
        }
        using (var archive = ZipFile.OpenRead(zip))
            Assert.Equal(new[] { "backup-info.txt", "custom-roles.tsv", "portrait-folder.txt", "preferences.xml", "saved-searches.xml", "workspaces/career.xml" },
                archive.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal));
    }

    [Fact]
    public void AFailingActionShowsTheRecoveryViewAndACrashAddsRestart()
    {
        string[] buttons = null;
        using (LiveScout form = ShownForm())
        {
            Func<Form, bool> settings = Steps(Title,
                f => Idle(form) && Answer(Tab(f, "Updates"), "Restart & update"),
                f => { if (buttons == null) return false; f.Close(); return true; });
            Modal(() => Call(form, "OpenFoundationSettings", "Updates"), f =>
            {
                if (f.Text != "ObtaVo · Recovery") return settings(f);
                buttons = All(f).OfType<Button>().Select(b => b.Text).ToArray();
                Assert.True(Shows(f, "THIS ACTION COULD NOT FINISH"));
                f.Close(); return true;
            });
        }
        Assert.Equal(new[] { "Copy diagnostics", "Open logs", "Close" }, buttons);
        Assert.Contains("action.failed", ProductLog.RecentEvents());
        Modal(() => ProductProblemView.Show(null, "OBTAVO STOPPED UNEXPECTEDLY", "Restart ObtaVo to continue.", "diagnostics", true), f =>
        {
            buttons = All(f).OfType<Button>().Select(b => b.Text).ToArray();
            return Answer(f, "Copy diagnostics") && Answer(f, "Close ObtaVo");
        });
        Assert.Equal(new[] { "Copy diagnostics", "Open logs", "Restart", "Close ObtaVo" }, buttons);
        Assert.Equal("diagnostics", Clipboard.GetText());
    }
}
