/*
 * Drives the main form's settings and onboarding dialogs from start to finish and checks what they
 * write to the per-test data root. Each test wraps a form call in a Dialogs scope whose queued
 * steps take, in order, each modal window that comes on top, including a settings dialog that
 * returns after its message box. A step that clicks a button which opens another window uses
 * Dialogs.Click, which defers the click until the step returns; Press clicks at once. Preference
 * checks reload preferences.xml, so they see what was saved rather than only the shared in-memory
 * object.
 */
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
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own empty data root.
    /// ProductServices.Preferences is shared by the whole process, and the first test shows that a
    /// pending guide opens on ShownForm, so onboarding is marked complete here.
    /// </summary>
    public SettingsTests()
    {
        DataRoot();
        ProductServices.Preferences.OnboardingComplete = true;
    }

    static string Prefs { get { return AppPaths.In("preferences.xml"); } }

    /// <summary>
    /// A depth-first, pre-order walk that yields every descendant of type T in control order, so
    /// the index positions and ElementAt calls below depend on the order in which the dialog added
    /// its controls.
    /// </summary>
    static IEnumerable<T> Each<T>(Control root) where T : Control
    {
        foreach (Control c in root.Controls) { if (c is T t) yield return t; foreach (T d in Each<T>(c)) yield return d; }
    }
    static TabPage Tab(Form settings, string name) { return Dialogs.Find<TabPage>(settings, p => p.Text == name); }
    /// <summary>
    /// Throws if root holds no T, because First has nothing to return.
    /// </summary>
    static string Text<T>(Control root) where T : Control { return Each<T>(root).First().Text; }
    /// <summary>
    /// Matches exact text anywhere under root, whatever the control type; the Until loops below
    /// poll this until a status message appears.
    /// </summary>
    static bool Shows(Control root, string text) { return Dialogs.Find<Control>(root, c => c.Text == text) != null; }
    /// <summary>Clicks a button whose action opens no window, at once.</summary>
    static void Press(Control root, string text) { Dialogs.Find<Button>(root, b => b.Text == text).PerformClick(); }
    /// <summary>
    /// Waits on the form's serviceBusy field so a running licence or update request has finished
    /// before a step reads status or presses a button; it fails after ten seconds through Until.
    /// </summary>
    static void Idle(LiveScout form) { Until(() => !Get<bool>(form, "serviceBusy")); }
    /// <summary>Pumps messages (service requests finish through BeginInvoke) until done holds.</summary>
    static void Until(Func<bool> done)
    {
        // done is tested before each pump, so a condition that already holds returns without
        // pumping; the 10 ms sleep keeps the loop from spinning while it waits for callbacks.
        for (DateTime end = DateTime.UtcNow.AddSeconds(10); !done(); Application.DoEvents())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException();
            Thread.Sleep(10);
        }
    }
    /// <summary>
    /// The name box of the backup and report save dialogs is found by the prefix of its suggested
    /// name, unlike Dialogs.SaveAs, which looks for a .csv name.
    /// </summary>
    static void SaveAs(Form dialog, string file)
    {
        Dialogs.Find<ComboBox>(dialog, c => c.Text.StartsWith("ObtaVo-")).Text = file;
        Dialogs.Click(dialog, "Save");
    }

    [Fact]
    public void OnboardingKeepsChoicesOpensTheRecommendedPageAndStaysClosedAfterRestart()
    {
        // With onboarding incomplete, ShownForm opens the guide as a modal window, and the single
        // step below handles it.
        ProductServices.Preferences.OnboardingComplete = false;
        LiveScout first = null; string advice = null;
        using (new Dialogs(d =>
        {
            // The first two combo boxes are the guide's choices; indices 1 and 2 lead to the Squad
            // recommendation checked after the form closes.
            ComboBox[] choices = Each<ComboBox>(d).ToArray();
            choices[0].SelectedIndex = 1; choices[1].SelectedIndex = 2;
            DateTime later = DateTime.UtcNow.AddSeconds(1.2);
            Until(() => DateTime.UtcNow > later); // the status refreshes twice a second
            // The selections must still hold after those refreshes, so the timed refresh does not
            // reset the user's choices.
            Assert.Equal(new[] { 1, 2 }, Each<ComboBox>(d).Take(2).Select(c => c.SelectedIndex));
            Press(d, "Show my setup");
            advice = Dialogs.Find<Label>(d, l => l.Text.StartsWith("Squad needs")).Text;
            // Open workflow closes the guide, so it is clicked through BeginInvoke after the step
            // returns, and ShownForm can then finish.
            Dialogs.Click(d, "Open workflow");
        }))
            first = ShownForm();
        // premiumPage being Squad shows that the recommended page opened, not the default one.
        using (first) Assert.Equal("Squad", Get<string>(first, "premiumPage"));
        Assert.Equal("Squad needs\r\nSquad Intelligence shows the thin position groups of your club before you search.\r\nField: Role fit · Format: Position groups", advice);
        Assert.True(UserPreferences.Load(Prefs).OnboardingComplete);

        // The next start loads preferences.xml from the same data root and shows no guide.
        ProductServices.Preferences.OnboardingComplete = UserPreferences.Load(Prefs).OnboardingComplete;
        // A Dialogs scope with no steps closes and records any window that appears, so an empty
        // Seen proves that the second start opened no guide.
        Dialogs restart;
        using (restart = new Dialogs()) ShownForm().Dispose();
        Assert.Empty(restart.Seen);
    }

    [Fact]
    public void GeneralTabResetsUiPreferencesAndOnboardingClearsSearchesAndRunsTheCustomSetup()
    {
        UserPreferences prefs = ProductServices.Preferences;
        // Non-default values make the reset visible: after the reset the saved file must hold
        // AutoUpdates true, Diagnostics false and channel beta.
        prefs.AutoUpdates = false; prefs.Diagnostics = true; prefs.UpdateChannel = "stable";
        // A saved-searches file gives Clear something to move; step five expects it gone, with a
        // .before-clear.bak copy beside it.
        File.WriteAllText(SavedSearchStore.FilePath, "<searches />");
        string summary = null;
        using (LiveScout form = ShownForm())
        using (new Dialogs(
            d => Dialogs.Click(d, "Reset UI preferences"),
            box => Dialogs.Click(box, "Cancel"),
            d => { Assert.False(prefs.AutoUpdates); Dialogs.Click(d, "Reset UI preferences"); },
            box => Dialogs.Click(box, "OK"),
            d =>
            {
                UserPreferences saved = UserPreferences.Load(Prefs);
                Assert.True(saved.AutoUpdates && !saved.Diagnostics && saved.UpdateChannel == "beta");
                Dialogs.Click(d, "Clear saved searches");
            },
            box => Dialogs.Click(box, "OK"),
            d =>
            {
                Assert.True(!File.Exists(SavedSearchStore.FilePath) && File.Exists(SavedSearchStore.FilePath + ".before-clear.bak"));
                // Reset onboarding opens no window, so it is pressed directly and its effect is
                // checked at once in the reloaded file.
                Press(d, "Reset onboarding");
                Assert.False(UserPreferences.Load(Prefs).OnboardingComplete);
                Dialogs.Click(d, "Run onboarding");
            },
            d =>
            {
                // The combo boxes are enumerated again after Show my setup because that press
                // changes which controls the guide shows.
                Each<ComboBox>(d).ElementAt(2).SelectedIndex = 1;
                Press(d, "Show my setup");
                ComboBox[] custom = Each<ComboBox>(d).ToArray();
                custom[0].SelectedIndex = 0; custom[1].SelectedIndex = 3;
                // Finds the first check box of the custom setup and ticks it; the summary's
                // shortlist-record part reflects it.
                Dialogs.Find<CheckBox>(d, c => true).Checked = true;
                Press(d, "Show summary");
                summary = Dialogs.Find<Label>(d, l => l.Text.StartsWith("Setup summary")).Text;
                // Back returns from the summary, then Skip setup closes the guide, which must
                // still mark onboarding complete.
                Press(d, "Back");
                Dialogs.Click(d, "Skip setup");
            }))
            Call(form, "OpenFoundationSettings", "General");
        // The summary reflects the custom choices 0 and 3 plus the ticked box.
        Assert.Equal("Setup summary · Evidence: proven current ability · Usefulness: watchlist only · Shortlist record: create or refresh", summary);
        Assert.True(UserPreferences.Load(Prefs).OnboardingComplete);
    }

    [Fact]
    public void LicenceWithoutServicesSaysActivationIsNotConfiguredAndKeepsThePreviewOpen()
    {
        using (LiveScout form = ShownForm())
        {
            using (new Dialogs(
                d =>
                {
                    // The licence status is filled in by a service request, so the text is read
                    // only after serviceBusy clears.
                    Idle(form);
                    string status = Text<RichTextBox>(Tab(d, "Licence"));
                    Assert.StartsWith("Plan: Beta preview (not activated)\r\nStatus: Not activated", status);
                    Assert.Contains("Activation service is not configured for this build.", status);
                    Press(d, "Activate");
                    Until(() => Shows(d, "Enter your licence key."));
                    // The key box is the only password-masked text box, so it is found by
                    // UseSystemPasswordChar rather than by position.
                    Dialogs.Find<TextBox>(d, t => t.UseSystemPasswordChar).Text = "OBTAVO-TRY";
                    Press(d, "Activate");
                    Until(() => Shows(d, "Online activation is not configured for this beta. Preview features remain available."));
                    // After the refused activation, no text box under the dialog holds any text,
                    // so the entered key is not kept on screen.
                    Assert.Null(Dialogs.Find<TextBox>(d, t => t.Text.Length > 0));
                    Press(d, "Refresh licence");
                    Until(() => Shows(d, "Activate a licence first."));
                    // Deactivate opens a confirmation message box, so the click is deferred; the
                    // next step confirms it and the last waits for the result, then closes the
                    // dialog.
                    Dialogs.Click(d, "Deactivate this device");
                },
                box => Dialogs.Click(box, "OK"),
                d => { Until(() => Shows(d, "This device has no stored activation.")); d.Close(); }))
                Call(form, "OpenFoundationSettings", "Licence");
            // After the dialog closes, navigation is rebuilt; no page may be locked, and every
            // feature is allowed under the preview policy.
            Call(form, "RefreshLicenceNavigation");
            Assert.DoesNotContain(Get<List<LensNavButton>>(form, "navigation"), n => n.Locked);
            Assert.All(ProductFeatures.All, feature => Assert.True(ProductServices.Licences.Allows(feature)));
        }
    }

    [Fact]
    public void EnforcedLicensingWithoutAGrantRefusesAGatedPageAndOpensTheLicenceTab()
    {
        // Configuration is shared by the process, so the finally block switches enforcement off
        // again before other tests run.
        ProductServices.Configuration.EnforceLicensing = true;
        try
        {
            using (LiveScout form = ShownForm())
            {
                string tab = null, status = null;
                // The one step records which tab the refused navigation opened, and the licence
                // text, then closes the dialog.
                using (new Dialogs(d => { tab = Dialogs.Find<TabControl>(d, t => true).SelectedTab.Text; status = Text<RichTextBox>(Tab(d, "Licence")); d.Close(); }))
                    Call(form, "NavigatePremium", "Compare");
                Assert.Equal("Licence", tab);
                Assert.StartsWith("Plan: Not activated", status);
                Assert.Contains("Signed licence permissions enforced", status);
                Assert.Equal("This feature needs a valid licence permission. See Settings > Licence.", Get<string>(form, "toastValue"));
                // premiumPage staying on Dashboard shows the Compare navigation was refused, not
                // merely followed by a warning.
                Assert.Equal("Dashboard", Get<string>(form, "premiumPage"));
                Call(form, "RefreshLicenceNavigation");
                var locked = Get<List<LensNavButton>>(form, "navigation").Where(n => n.Locked).Select(n => n.Text);
                // OrderBy makes the check independent of the order of the navigation buttons.
                Assert.Equal(new[] { "Compare", "Discover", "Shortlist", "Squad" }, locked.OrderBy(n => n));
            }
        }
        finally { ProductServices.Configuration.EnforceLicensing = false; }
    }

    [Fact]
    public void UpdatesSayNotConfiguredAfterStartAndOnCheck()
    {
        // Resetting State gives Until a value to watch, so it can see the check made at start
        // change it.
        ProductServices.Updates.State = "Not checked";
        using (LiveScout form = ShownForm())
        {
            Until(() => ProductServices.Updates.State != "Not checked");
            Assert.Equal("Updates are not configured for this beta", ProductServices.Updates.State);
            // Reset again so the check from the Updates tab has to set the state once more.
            ProductServices.Updates.State = "Not checked";
            using (new Dialogs(d =>
            {
                TabPage updates = Tab(d, "Updates");
                Idle(form);
                Press(updates, "Check for updates");
                Until(() => Shows(updates, "Updates are not configured for this beta"));
                Assert.Contains("Status: Updates are not configured for this beta", Text<RichTextBox>(updates));
                // With no update found, Download only raises a toast telling the user to check
                // first.
                Press(updates, "Download update");
                Assert.Equal("Check for an available update first.", Get<string>(form, "toastValue"));
                // The first check box on the Updates tab is automatic updates; clearing it must be
                // saved, and the shared in-memory value is restored afterwards for later tests.
                Dialogs.Find<CheckBox>(updates, c => true).Checked = false;
                d.Close();
            }))
                Call(form, "OpenFoundationSettings", "Updates");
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
                // Loading the eight test players makes the report show a player database of 8 and
                // a completed refresh.
                Load(form, Players());
                using (new Dialogs(
                    d =>
                    {
                        TabPage page = Tab(d, "Diagnostics");
                        report = Text<RichTextBox>(page);
                        Press(page, "Copy diagnostics");
                        Dialogs.Find<CheckBox>(page, c => true).Checked = true;
                        // Save report opens a file dialog, taken by the next step, so the click is
                        // deferred.
                        Dialogs.Click(d, "Save report");
                    },
                    save => SaveAs(save, saved),
                    d => d.Close()))
                    Call(form, "OpenFoundationSettings", "Diagnostics");
                // The process count is built from the form's own field, so the line matches
                // however many game processes this machine runs.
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
            using (new Dialogs(d => Dialogs.Click(d, "Export ObtaVo data"), save => SaveAs(save, zip), d => d.Close()))
                Call(form, "OpenFoundationSettings", "General");
            Assert.Equal("ObtaVo data backup exported. No full FM database included.", Get<string>(form, "toastValue"));
        }
        // Ordinal ordering fixes the comparison; the expected set leaves out the licence cache,
        // device id and logs written above, and adds backup-info.txt.
        using (var archive = ZipFile.OpenRead(zip))
            Assert.Equal(new[] { "backup-info.txt", "custom-roles.tsv", "portrait-folder.txt", "preferences.xml", "saved-searches.xml", "workspaces/career.xml" },
                archive.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal));
    }

    [Fact]
    public void AFailingActionShowsTheRecoveryViewAndACrashAddsRestart()
    {
        // Here Restart & update is expected to fail, so the next window is the recovery view,
        // whose buttons and title are recorded.
        string[] buttons = null; string title = null;
        using (LiveScout form = ShownForm())
        using (new Dialogs(
            d => { Idle(form); Dialogs.Click(d, "Restart & update"); },
            view => { buttons = Each<Button>(view).Select(b => b.Text).ToArray(); title = Text<Label>(view); view.Close(); },
            d => d.Close()))
            Call(form, "OpenFoundationSettings", "Updates");
        Assert.Equal("THIS ACTION COULD NOT FINISH", title);
        Assert.Equal(new[] { "Copy diagnostics", "Open logs", "Close" }, buttons);
        Assert.Contains("action.failed", ProductLog.RecentEvents());
        // Calling the view directly with the last argument true, the crash case, adds Restart and
        // changes the close caption, as the assertion after it checks.
        using (new Dialogs(view => { buttons = Each<Button>(view).Select(b => b.Text).ToArray(); Press(view, "Copy diagnostics"); view.Close(); }))
            ProductProblemView.Show(null, "OBTAVO STOPPED UNEXPECTEDLY", "Restart ObtaVo to continue.", "diagnostics", true);
        Assert.Equal(new[] { "Copy diagnostics", "Open logs", "Restart", "Close ObtaVo" }, buttons);
        // Copy diagnostics copies the diagnostics text passed in, here the string "diagnostics".
        Assert.Equal("diagnostics", Clipboard.GetText());
    }
}
