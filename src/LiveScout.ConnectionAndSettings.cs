/*
 * Connects the main form to a single running game process, shows the top squad needs on the
 * dashboard, edits one squad position, shows short notices, gates pages by licence, runs
 * background service jobs and builds the tabbed settings dialog. Detect polls for exactly one game
 * process and calls StartRead, which clears cached squad, search and comparison state before
 * passing the process id to the worker. ConnectionFailed and ConnectionSucceeded record the
 * outcome and set nextAutoRead, which Detect checks before it reads again. The position dialog
 * compares the captured squadReport and managedSquad by reference before acting, so a reload while
 * it is open is refused. NotifyProduct is the common path for user messages, and
 * BeginProductService runs one service job at a time off the UI thread and hands its completion
 * back to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

internal partial class LiveScout : Form {
    private void OpenSquadPosition(SquadPositionAnalysis analysis) {
        // An analysis that is not in the current report, or any analysis when no report exists,
        // opens nothing, so a button from an older report cannot open a position that has since
        // been replaced.
        if (squadReport == null || !squadReport.Positions.Contains(analysis)) return;
        // These references are captured once when the dialog opens. Every button handler compares
        // them with the live fields by reference, so a reload that swaps either object makes the
        // handlers refuse to act.
        SquadAnalysis report = squadReport; ManagedSquad club = managedSquad;
        FlowLayoutPanel detail; Panel parent; FlowLayoutPanel actions;
        // SquadDialog returns the header, body and action panels through out parameters. The using
        // block disposes the form after ShowDialog returns, so the handlers below only have to
        // call Close to end the modal loop.
        using (Form dialog = SquadDialog(analysis.Position.Title, new Size(1080, 690), 90,
            out detail, out parent, out actions)) {
            // Numbers are rounded to one decimal, so a Need of 72.345 shows as "72.3 /100". When
            // the analysis has no Successor, the third line of the note says so instead of showing
            // a player.
            detail.Controls.Add(Note(analysis.Position.Title + " · " + analysis.Status +
                " · Need " + analysis.Need.ToString("0.0") + " /100\n" + analysis.Recommendation +
                " · baseline CA " + analysis.Baseline.ToString("0.0") + "\n" +
                (analysis.Successor == null ? "No qualifying U23 internal successor."
                : "Internal successor: " + analysis.Successor.Player.Name + " · CA " +
                  analysis.Successor.Player.CA + " / PA " + analysis.Successor.Player.PA), 1000, 80));
            // The layout has three rows: an 85 px row for the role and priority pickers, the
            // options grid filling the remaining height, and a 48 px row for the help text.
            TableLayoutPanel editor = new TableLayoutPanel(); editor.Dock = DockStyle.Fill;
            editor.ColumnCount = 1; editor.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            editor.RowCount = 3; editor.RowStyles.Add(new RowStyle(SizeType.Absolute, 85));
            editor.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            editor.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            ComboBox preference = new ComboBox(), priority = new ComboBox();
            preference.DropDownStyle = priority.DropDownStyle = ComboBoxStyle.DropDownList;
            preference.Width = 250; priority.Width = 125;
            preference.BackColor = priority.BackColor = panel; preference.ForeColor = priority.ForeColor = text;
            preference.Items.Add("CA only");
            foreach (string role in SquadModels().Keys) preference.Items.Add(role);
            // An empty Role maps to the "CA only" entry. If the stored role is not one of the
            // SquadModels keys, the drop-down list keeps no selection, and the save handler's
            // string concatenation then stores an empty string for it.
            preference.SelectedItem = analysis.Role.Length == 0 ? "CA only" : analysis.Role;
            priority.Items.AddRange(new object[] { "System", "Lower", "Ignore" });
            // The three priority values are the only ones this editor can store. The dashboard
            // treats "Lower" specially.
            priority.SelectedItem = analysis.UserPriority;
            FlowLayoutPanel controls = new FlowLayoutPanel(); controls.Dock = DockStyle.Fill;
            controls.AutoScroll = true;
            controls.Controls.Add(Note("Role preference (no tactic detection)", 280, 22));
            controls.SetFlowBreak(controls.Controls[0], true);
            controls.Controls.Add(preference); controls.Controls.Add(priority);
            // The save handler runs three checks in order: it checks that the snapshot objects are
            // unchanged, then that a workspace is available, then that the live managed club still
            // has the same manager and club ids. Only after all three pass does it commit.
            Button save = new Button(); SetupButton(save, "Save priority / role", 175, delegate {
                if (!object.ReferenceEquals(squadReport, report) || !object.ReferenceEquals(managedSquad, club)) {
                    MessageBox.Show("The squad snapshot changed. Reopen this position."); return;
                }
                if (!RequireWorkspace()) return;
                if (managedSquad == null || managedSquad.ManagerId != club.ManagerId ||
                    managedSquad.ClubId != club.ClubId) {
                    MessageBox.Show("Managed club changed. Reopen this position."); return;
                }
                // Prefixing "" turns a null SelectedItem into an empty string, so the update
                // always receives a string. The preference is keyed by manager id, club id and
                // position id.
                workspace.Commit(SquadPreferences.Update(workspace.Data, club.ManagerId,
                    club.ClubId, analysis.Position.Id, "" + priority.SelectedItem,
                    "" + preference.SelectedItem));
                // After the commit, the cached preference context is reset and the squad view is
                // invalidated before the dialog closes.
                squadPreferenceContext = ""; InvalidateSquad(); dialog.Close();
            });
            controls.Controls.Add(save);
            editor.Controls.Add(controls, 0, 0);
            editor.Controls.Add(SquadGrid(SquadOptionsTable(analysis)), 0, 1);
            Label help = CardLabel("Current senior options above. Roles are existing attribute models, not official duties. Upgrade, Depth and Future below open ranked external targets in the shared Recruitment Search. Financial feasibility and availability are unknown.",
                9, muted, false);
            editor.Controls.Add(help, 0, 2);
            parent.Controls.Add(editor);
            // Each mode gets its own button. The foreach variable is fresh on every iteration, so
            // each delegate keeps its own mode.
            foreach (string mode in new[] { "Upgrade", "Depth", "Future" }) {
                Button target = new Button();
                SetupButton(target, mode + " targets", 150, delegate {
                    if (!object.ReferenceEquals(squadReport, report) || !object.ReferenceEquals(managedSquad, club)) {
                        MessageBox.Show("The squad snapshot changed. Reopen this position."); return;
                    }
                    // The role is read at click time, so a role picked but not saved still shapes
                    // the search. "CA only" is turned back into an empty role, reversing the
                    // mapping used when the drop-down was filled.
                    string role = "" + preference.SelectedItem;
                    dialog.Close(); OpenSquadSearch(analysis, mode, role == "CA only" ? "" : role);
                });
                actions.Controls.Add(target);
            }
            // This button only shows the captured analysis text and changes nothing, so it does
            // not check the snapshot.
            Button why = new Button(); SetupButton(why, "Why this weakness?", 180, delegate {
                ShowSquadText("Why " + analysis.Position.Id + " is " + analysis.Status, analysis.Why);
            });
            actions.Controls.Add(why);
            Button close = new Button(); SetupButton(close, "Close", 85, delegate { dialog.Close(); });
            actions.Controls.Add(close);
            dialog.ShowDialog(this);
        }
    }
    /// <summary>
    /// Rebuilds the dashboard grid as four rows. Row 0 keeps 108 px for whatever it already holds,
    /// row 1 gets the new 60 px strip of need buttons, row 2 gets the caption back and row 3 gets
    /// the featured area, which fills the rest. The caption and featured area are removed first and
    /// added back so they can move down one row.
    /// </summary>
    private void InstallDashboardSquadNeeds() {
        Control left = dashboardCaption, right = featuredArea;
        dashboard.Controls.Remove(left); dashboard.Controls.Remove(right);
        dashboard.RowStyles.Clear();
        dashboard.RowCount = 4;
        dashboard.RowStyles.Add(new RowStyle(SizeType.Absolute, 108));
        dashboard.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
        dashboard.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
        dashboard.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        dashboardNeeds = new FlowLayoutPanel(); dashboardNeeds.Dock = DockStyle.Fill;
        dashboardNeeds.WrapContents = false; dashboardNeeds.AutoScroll = true;
        dashboardNeeds.Margin = new Padding(0);
        // There is one button per top priority, four in all. Buttons with no matching priority
        // show placeholder text, set by UpdateDashboardSquadNeeds.
        for (int i = 0; i < 4; i++) {
            Button button = new Button(); button.Height = 49; button.Width = 220;
            button.FlatStyle = FlatStyle.Flat; button.FlatAppearance.BorderColor = LensTheme.Border;
            button.BackColor = panel; button.ForeColor = muted;
            button.TextAlign = ContentAlignment.MiddleLeft; button.Margin = new Padding(0, 4, 9, 2);
            // The for variable is shared across iterations, so a copy is needed for each click
            // handler to keep its own position.
            int index = i;
            button.Click += delegate {
                try {
                    SetPremiumPage("Squad");
                    // The report may have fewer than four priorities. A click on a placeholder
                    // button then only switches to the Squad page. Any failure is passed to
                    // FeatureError instead of escaping the click handler.
                    if (squadReport != null && index < squadReport.Priorities.Count)
                        OpenSquadPosition(squadReport.Priorities[index]);
                } catch (Exception ex) { FeatureError(ex); }
            };
            dashboardNeedButtons.Add(button);
            dashboardNeeds.Controls.Add(button);
        }
        dashboardNeeds.SizeChanged += delegate {
            // The 38 px is subtracted before dividing the width into four. A 1000 px client gives
            // (1000 − 38) / 4 = 240 px per button. At 600 px the result of 140 is raised to 150,
            // and the strip then scrolls sideways because wrapping is off.
            foreach (Button nb in dashboardNeedButtons) nb.Width = Math.Max(150, (dashboardNeeds.ClientSize.Width - 38) / 4);
        };
        dashboard.Controls.Add(dashboardNeeds, 0, 1);
        dashboard.Controls.Add(left, 0, 2);
        dashboard.Controls.Add(right, 0, 3);
        UpdateDashboardSquadNeeds();
    }
    private void UpdateDashboardSquadNeeds() {
        // Before InstallDashboardSquadNeeds runs there are no buttons to update.
        if (dashboardNeeds == null) return;
        for (int i = 0; i < dashboardNeedButtons.Count; i++) {
            Button b = dashboardNeedButtons[i];
            SquadPositionAnalysis p = squadReport != null && i < squadReport.Priorities.Count
                ? squadReport.Priorities[i] : null;
            // Without a priority, only the first button explains why. The checks run in order: a
            // scan still running, then no player table, then no report, otherwise no active
            // groups. The other buttons show a dash.
            b.Text = p == null
                ? (i == 0 ? "SQUAD NEEDS\n" + (squadScan != null ? "Checking squad…" :
                    table == null ? "Load your save" : squadReport == null ? "Squad analysis unavailable" :
                    "No active position groups") : "—")
                : (PartialSquad ? "PROVISIONAL · " : "") + p.Position.Id + " · " + p.Status + "\n" +
                  p.Recommendation + (p.UserPriority == "Lower" ? " · lowered" : "");
            b.ForeColor = p == null ? muted : SquadColour(p.Status);
            premiumTips.SetToolTip(b, p == null ? "Squad needs require managed-club identity and loaded senior records."
                : p.Why);
        }
    }
    /// <summary>
    /// Adds a notice bar to row 3 of premiumRoot with that row at zero height. It also adds a timer
    /// that hides the bar after 6 s, hooks the connection pill to the connection settings tab, and
    /// sets up startup and shutdown work.
    /// </summary>
    private void InstallFoundation() {
        Icon = AppIdentity.Icon;
        Text = AppIdentity.Display + " | Recruitment intelligence";
        productNotice = new Label { Dock = DockStyle.Bottom, Height = 34,
            BackColor = LensTheme.Elevated, ForeColor = accent,
            Padding = new Padding(12, 8, 0, 0), Visible = false, AutoEllipsis = true };
        premiumRoot.RowCount = 4;
        // Row 3 starts collapsed. NotifyProduct sets its height when a message is shown, and the
        // timer tick sets it back to zero.
        premiumRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));
        premiumRoot.Controls.Add(productNotice, 0, 3);
        premiumRoot.SetColumnSpan(productNotice, 2);
        productNoticeTimer.Interval = 6000;
        productNoticeTimer.Tick += delegate {
            productNoticeTimer.Stop();
            productNotice.Visible = false;
            premiumRoot.RowStyles[3].Height = 0;
        };
        connectionPill.Cursor = Cursors.Hand;
        connectionPill.Click += delegate { OpenFoundationSettings("Football Manager"); };
        Shown += delegate {
            // On first show, the form is shrunk to fit the working area of its screen and then
            // centred. A 1400×800 form on a 1366×728 work area becomes 1366×728 at the work area's
            // top-left corner.
            Rectangle work = Screen.FromControl(this).WorkingArea;
            Size = new Size(Math.Min(Width, work.Width), Math.Min(Height, work.Height));
            Location = new Point(work.Left + (work.Width - Width) / 2,
                work.Top + (work.Height - Height) / 2);
            ProductLog.Write("INFO", "ui.ready");
            // BeginInvoke queues this work to run after the Shown handler returns. Only the first
            // non-empty warning is shown, checked in this order: startup, foundation, preferences,
            // configuration.
            BeginInvoke((Action)delegate {
                if (!ProductServices.Preferences.OnboardingComplete) OpenOnboarding();
                if (ProductServices.StartupWarning.Length > 0) NotifyProduct(ProductServices.StartupWarning);
                else if (foundationWarnings.Count > 0) NotifyProduct(foundationWarnings[0]);
                else if (ProductServices.Preferences.Warning.Length > 0)
                    NotifyProduct(ProductServices.Preferences.Warning);
                else if (ProductServices.Configuration.Warning.Length > 0)
                    NotifyProduct(ProductServices.Configuration.Warning);
                ScheduleUpdateCheck();
            });
        };
        FormClosed += delegate {
            // The timer is stopped and disposed when the form closes, so no Tick fires against
            // controls that are being torn down.
            productNoticeTimer.Stop(); productNoticeTimer.Dispose();
            ProductLog.Write("INFO", "app.close");
        };
    }
    private void NotifyProduct(string message) {
        if (productNotice == null) return;
        // Repeating the same message while it is still visible is ignored, so the hide timer is
        // not restarted and the bar still closes on schedule.
        if (productNotice.Visible && toastValue == message) return;
        toastValue = message;
        productNotice.Text = message;
        productNotice.Visible = true;
        // The 34 px row height is scaled by DpiScale so the bar stays the same visual size on
        // high-DPI screens.
        premiumRoot.RowStyles[3].Height = 34 * DpiScale();
        // Stopping and then starting restarts the 6 s interval, so each new message stays for the
        // full time.
        productNoticeTimer.Stop();
        productNoticeTimer.Start();
    }
    private void RefreshLicenceNavigation() {
        foreach (LensNavButton nav in navigation) {
            string feature = ProductFeatures.ForPage(nav.Text);
            // Pages with no feature name are never locked. Invalidate is called only when the lock
            // state actually changes, to trigger a repaint.
            bool locked = feature.Length > 0 && !ProductServices.Licences.Allows(feature);
            if (nav.Locked != locked) { nav.Locked = locked; nav.Invalidate(); }
            if (locked) premiumTips.SetToolTip(nav, "Licence permission required · open Settings > Licence");
        }
    }
    private bool RequireProductFeature(string feature) {
        // Callers must stop when this returns false. In that case the user has already seen the
        // notice and the Licence tab has been opened modally.
        if (ProductServices.Licences.Allows(feature)) return true;
        NotifyProduct("This feature needs a valid licence permission. See Settings > Licence.");
        OpenFoundationSettings("Licence");
        return false;
    }
    private string ProductDiagnostics() {
        // Builds the plain-text report that Copy diagnostics puts on the clipboard. Every line has
        // a fallback for when its value is missing. The last read time uses the "o" round-trip
        // format in UTC.
        return "ObtaVo Version: 0.13.8-beta.1\r\n" +
            "Channel: beta\r\n" +
            "OS: " + Environment.OSVersion.VersionString + "\r\n" +
            "FM processes detected: " + detectedProcesses + "\r\n" +
            "Reader state: " + connectionStage + "\r\n" +
            "Validated build: " + (validatedBuild.Length == 0 ? "Not validated" : validatedBuild) + "\r\n" +
            "Observed module SHA-256: " + (observedModuleHash.Length == 0 ? "Not recorded" : observedModuleHash) + "\r\n" +
            "Player database: " + (table == null ? "Not loaded" : table.Rows.Count.ToString("N0")) + "\r\n" +
            "Managed club detected: " + (managedSquad != null ? "Yes" : "No / not validated") + "\r\n" +
            "Last successful refresh: " + (lastSuccessfulRead.HasValue ? lastSuccessfulRead.Value.ToString("o") : "Not completed") + "\r\n" +
            "Licence: " + ProductServices.Licences.CurrentStatus + "\r\n" +
            "Licence policy: " + ProductServices.Licences.Policy + "\r\n" +
            "Updates: " + ProductServices.Updates.State + "\r\n" +
            "Last connection issue: " + (connectionProblem == null ? "None" : connectionProblem.Code) + "\r\n" +
            "Recent event codes:\r\n" + ProductLog.RecentEvents() + "\r\n" +
            "No keys, tokens, memory addresses, player records or save files are included.";
    }
    /// <summary>
    /// The process ids of running Football Manager instances (the game's executable is fm).
    /// </summary>
    List<int> Games() { List<int> ids = new List<int>(); foreach (Process game in Process.GetProcessesByName("fm")) using (game) ids.Add(game.Id); return ids; }
    /// <summary>
    /// Runs every 5 s and on Shown. Never guesses between several instances; a new FM process is read at once, and
    /// otherwise a read starts only when nextAutoRead is due (ConnectionFailed and ConnectionSucceeded set it).
    /// </summary>
    void Detect() {
        List<int> ids = Games(); detectedProcesses = ids.Count; ProductLog.Write("DEBUG", "reader.detect", null, ids.Count);
        // With zero or several processes, the remembered id is cleared. The stage falls back to
        // Disconnected only when nothing is loaded, no read is running and no error is being
        // shown, so an error or a loaded table stays visible.
        if (ids.Count != 1) { connectionProcessId = 0; if (table == null && !worker.IsBusy && connectionStage != ConnectionStage.Error) connectionStage = ConnectionStage.Disconnected; RefreshConnection(); return; }
        // A process id that differs from the remembered one clears the attempt flag, the backoff
        // schedule and the due time, so the new process is read on this same tick.
        if (ids[0] != connectionProcessId) { connectionProcessId = ids[0]; attempted = false; reconnectSchedule.Reset(); nextAutoRead = DateTime.MinValue; }
        if (worker.IsBusy) return;
        // After a success or a non-retryable failure, nextAutoRead is DateTime.MaxValue, so
        // automatic reads stop until the process changes.
        if (!attempted || DateTime.UtcNow >= nextAutoRead) { attempted = true; StartRead(); }
    }
    /// <summary>
    /// Reads the one running FM process on the worker. A reload invalidates the cached squad, search and comparison
    /// context and detaches the selected workspace before the new snapshot arrives.
    /// </summary>
    void StartRead() {
        // The process count is checked again because the Reconnect button calls this method
        // directly, bypassing Detect.
        if (worker.IsBusy) return;
        List<int> ids = Games(); detectedProcesses = ids.Count; ProductLog.Write("DEBUG", "reader.start", null, ids.Count);
        if (ids.Count != 1) { status.Text = ids.Count == 0 ? "Football Manager is not running. Start FM27, load a save and reload." : "Several FM27 instances are running. Close the extra instances and reload."; RefreshConnection(); return; }
        connectionProcessId = ids[0]; attempted = true;
        // All cached context, including the shortlist, is dropped before the worker starts, so
        // nothing from the previous snapshot can mix with the new one. The refresh button is
        // disabled while the read runs.
        CancelSquadScan(); ResetDecisionSnapshot(); DetachWorkspace(); shortlist.Clear(); ClearSimilarity();
        refresh.Enabled = false; connectionStage = ConnectionStage.Connecting; status.Text = "Connecting to Football Manager..."; RefreshConnection();
        worker.RunWorkerAsync(ids[0]);
    }
    /// <summary>
    /// After a failed read the previous table is cleared, so stale players are not shown as connected.
    /// </summary>
    void Clear() {
        // Clearing attachedPid, lastSummary and loadedGameDate, together with the table, makes the
        // checks and diagnostics report nothing as loaded.
        table = null; grid.DataSource = null; export.Enabled = false; attachedPid = 0; lastSummary = null; loadedGameDate = null;
        ClearSimilarity(); ClearSquadSnapshot(); InvalidateDiscover(); ResetDecisionSnapshot(); Profile(); countLabel.Text = ""; UpdateSearchState(); QueueDashboard();
    }
    private void ConnectionFailed(Exception error) {
        // A 64-character hex string in the message is kept, lower-cased, as the observed SHA-256.
        // If the message has none, the previously recorded hash is kept.
        Match hash = Regex.Match(error.Message ?? "", "\\b[a-fA-F0-9]{64}\\b");
        if (hash.Success) observedModuleHash = hash.Value.ToLowerInvariant();
        connectionProblem = ConnectionProblem.From(error);
        connectionStage = ConnectionStage.Error;
        // Clearing the validated build makes the connection checks stop reporting the version as
        // PASS.
        validatedBuild = "";
        ProductLog.Write("WARN", "reader." + connectionProblem.Code, error);
        status.Text = connectionProblem.Title + " · " + connectionProblem.Help;
        NotifyProduct(connectionProblem.Title + " · Open Settings > Football Manager for help.");
        // Retryable problems schedule the next automatic read from the backoff schedule. Other
        // problems set the due time to MaxValue, so only a new process or a manual reconnect will
        // try again.
        if (connectionProblem.Retry) {
            reconnectSchedule.Failed(DateTime.UtcNow);
            nextAutoRead = reconnectSchedule.Due;
        } else {
            nextAutoRead = DateTime.MaxValue;
        }
    }
    private void ConnectionSucceeded(Snapshot snapshot) {
        connectionProblem = null;
        connectionStage = ConnectionStage.Ready;
        // A snapshot without build information records no hash and is labelled only as "Validated
        // snapshot".
        observedModuleHash = snapshot.Build == null ? "" : snapshot.Build.Hash;
        validatedBuild = snapshot.Build == null ? "Validated snapshot"
            : snapshot.Build.Name;
        lastSuccessfulRead = DateTime.UtcNow;
        // A success resets the backoff and stops automatic re-reads of the same process. Later
        // refreshes are manual.
        reconnectSchedule.Reset();
        nextAutoRead = DateTime.MaxValue;
        ProductLog.Write("INFO", "reader.snapshot_ready", null, snapshot.Table.Rows.Count);
        NotifyProduct("Football Manager connected · " + snapshot.Table.Rows.Count.ToString("N0") + " real players loaded.");
    }
    private void BeginProductService(Action work, Action done) {
        // The serviceBusy flag allows only one job at a time. A second request is refused with a
        // notice instead of being queued.
        if (serviceBusy) { NotifyProduct("A service request is already running."); return; }
        serviceBusy = true;
        System.Threading.ThreadPool.QueueUserWorkItem(delegate {
            Exception failure = null;
            // A failure inside work is logged and remembered, and done still runs afterwards, so
            // done must cope with partial results.
            try { work(); } catch (Exception ex) { failure = ex; ProductLog.Write("WARN", "service.request_failed", ex); }
            // If the form closed while the job ran, the flag is reset on the pool thread and done
            // is skipped, because the UI cannot be updated.
            if (IsDisposed || !IsHandleCreated) {
                serviceBusy = false;
                return;
            }
            try { BeginInvoke((Action)delegate {
                serviceBusy = false;
                if (failure != null) NotifyProduct("The service request could not finish. Your existing data is retained.");
                // Errors from done are logged under the view_closed code and turned into a notice.
                try { done(); } catch (Exception viewClosed) {
                    ProductLog.Write("WARN", "service.view_closed", viewClosed);
                    NotifyProduct("Service request finished. Reopen Settings to see its status.");
                }
            }); } catch (InvalidOperationException) { }
        });
    }
    private void ScheduleUpdateCheck() {
        // A restore is needed only when an update public key is configured and ready.jws is staged
        // in the updates folder. A pending restore suppresses the normal update check.
        bool restore = ProductServices.Configuration.UpdatePublicKey.Length > 0 &&
            File.Exists(Path.Combine(AppPaths.Updates, "ready.jws"));
        // With no feed configured the check only records that updates are not configured.
        bool checkUpdate = !restore && ProductServices.Preferences.AutoUpdates;
        // The licence is refreshed only when a licence URL and a grant both exist and the grant's
        // next validation falls within the next day.
        bool checkLicence = ProductServices.Configuration.LicenceUrl.Length > 0 &&
            ProductServices.Licences.Grant != null &&
            ProductServices.Licences.Grant.NextValidation < DateTime.UtcNow.AddDays(1);
        // When none of the three checks is needed, no background job is started.
        if (!checkUpdate && !checkLicence && !restore) return;
        // The channel is read on the UI thread before queueing, so the worker uses one fixed
        // value.
        string channel = ProductServices.Preferences.UpdateChannel;
        BeginProductService(delegate {
            if (restore) ProductServices.Updates.RestoreReady(channel);
            if (checkLicence) ProductServices.Licences.Refresh(DateTime.UtcNow);
            if (checkUpdate) ProductServices.Updates.Check(channel);
        }, delegate {
            // An update offer takes precedence, so the licence status is shown only when there is
            // no offer.
            if (ProductServices.Updates.Offer != null)
                NotifyProduct("ObtaVo update available. Open Settings > Updates when ready.");
            else if (checkLicence)
                NotifyProduct(ProductServices.Licences.CurrentStatus);
        });
    }
    private Panel FoundationSection(string title, string detail) { return TextSection(title, detail, accent); }
    private void OpenFoundationSettings() { OpenFoundationSettings("General"); }
    /// <summary>
    /// Opens the settings dialog with a named tab selected.
    /// </summary>
    private void OpenFoundationSettings(string selected) {
        FlowLayoutPanel detail; Panel parent; FlowLayoutPanel actions;
        using (Form settings = FeatureDialog("Settings · 0.13.8-beta.1",
            new Size(1030, 640), 56, out detail, out parent, out actions)) {
            detail.Controls.Add(Note("OBTAVO SETTINGS · " +
                "beta".ToUpperInvariant(), 970, 42));
            // The page indices used below must match the order of these tab names. A selected name
            // that matches no tab leaves the first tab showing.
            TabControl tabs = DecisionTabs("General", "Football Manager", "Appearance",
                "Updates", "Licence", "Diagnostics", "About");
            parent.Controls.Add(tabs);
            FillGeneralSettings(tabs.TabPages[0], settings);
            FillConnectionSettings(tabs.TabPages[1]);
            FillAppearanceSettings(tabs.TabPages[2]);
            FillUpdateSettings(tabs.TabPages[3]);
            FillLicenceSettings(tabs.TabPages[4]);
            FillDiagnosticsSettings(tabs.TabPages[5]);
            FillAboutSettings(tabs.TabPages[6]);
            foreach (TabPage item in tabs.TabPages)
                if (item.Text == selected) tabs.SelectedTab = item;
            actions.Controls.Add(DecisionButton("Close", 105, delegate { settings.Close(); }));
            settings.ShowDialog(this);
        }
    }
    /// <summary>
    /// Builds a two-row layout for a settings tab. The content row fills the space and the action
    /// row has a fixed height. The layout is already added to the page when it is returned.
    /// </summary>
    private TableLayoutPanel FoundationLayout(TabPage page, int actionHeight) {
        TableLayoutPanel layout = new TableLayoutPanel(); layout.Dock = DockStyle.Fill;
        layout.RowCount = 2; layout.ColumnCount = 1;
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, actionHeight));
        page.Controls.Add(layout);
        return layout;
    }
    private void SaveProductPreferences() {
        // The preferences are written first, and only then is the diagnostics flag applied to
        // logging, so the log level follows what was saved.
        ProductServices.Preferences.Save(AppPaths.In("preferences.xml"));
        ProductLog.DebugEnabled = ProductServices.Preferences.Diagnostics;
        NotifyProduct("Settings saved.");
    }
    private void FillGeneralSettings(TabPage page, Form settings) {
        // The General tab shows a privacy text section above a wrapping bar of maintenance
        // buttons.
        TableLayoutPanel layout = FoundationLayout(page, 100);
        layout.Controls.Add(FoundationSection("YOUR SAVE STAYS ON YOUR PC",
            "ObtaVo reads Football Manager locally. Player/save data is not sent to activation or update services.\r\n\r\nWhen configured, activation sends an opaque licence key, optional email, an app-scoped device hash, app version, channel and OS version over HTTPS. Updates request a signed release feed and verified installer. No telemetry is included.\r\n\r\nScouting data, lists and notes remain in your Windows user-data folder, separate from installed program files. Normal uninstall keeps that folder. A local backup can contain your shortlist names, notes and history; share it only if you intend to.\r\n\r\nPublic beta preview access is explicit. A preview is not a signed or paid activation."), 0, 0);
        FlowLayoutPanel actions = DecisionBar(); actions.WrapContents = true;
        actions.Controls.Add(DecisionButton("Run onboarding", 155, delegate {
            // Settings is closed before onboarding opens. Its modal loop ends once this handler
            // returns.
            settings.Close(); OpenOnboarding(); })); 
        actions.Controls.Add(DecisionButton("Reset onboarding", 160, delegate {
            // This only clears the flag. Onboarding then opens on the next start, because the
            // Shown handler checks this flag.
            ProductServices.Preferences.OnboardingComplete = false; SaveProductPreferences(); }));
        actions.Controls.Add(DecisionButton("Reset UI preferences", 180, delegate {
            if (MessageBox.Show(this, "Reset only app UI preferences? Shortlists, notes, roles and saved searches are kept.",
                "Reset preferences", MessageBoxButtons.OKCancel) != DialogResult.OK) return;
            // Only three preferences and the target presentation are reset. The presentation is
            // saved only when a workspace is attached.
            UserPreferences defaults = ProductServices.Preferences;
            defaults.AutoUpdates = true; defaults.Diagnostics = false;
            defaults.UpdateChannel = "beta";
            targetPresentation = "Table"; if (workspace != null) SaveTargetPresentation();
            SaveProductPreferences();
        }));
        actions.Controls.Add(DecisionButton("Export ObtaVo data", 195, ExportProductData));
        actions.Controls.Add(DecisionButton("Clear saved searches", 185, delegate {
            if (MessageBox.Show(this, "Clear saved recruitment searches only? A backup will be kept. Lists, notes and custom roles are not changed.",
                "Clear saved searches", MessageBoxButtons.OKCancel) != DialogResult.OK) return;
            // The previous backup is overwritten before the file is deleted. With no file present
            // nothing changes, but the notice is still shown.
            if (File.Exists(SavedSearchStore.FilePath)) {
                File.Copy(SavedSearchStore.FilePath, SavedSearchStore.FilePath + ".before-clear.bak", true);
                File.Delete(SavedSearchStore.FilePath);
            }
            NotifyProduct("Saved searches cleared. Backup retained.");
        }));
        layout.Controls.Add(actions, 0, 1);
    }
    private void ExportProductData() {
        // The default file name carries today's local date in yyyyMMdd form. Cancelling the dialog
        // exports nothing.
        using (SaveFileDialog dialog = new SaveFileDialog {
            Filter = "ObtaVo metadata backup (*.zip)|*.zip",
            FileName = "ObtaVo-Backup-" + DateTime.Now.ToString("yyyyMMdd") + ".zip" }) {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            DataSafety.Export(dialog.FileName);
            NotifyProduct("ObtaVo data backup exported. No full FM database included.");
        }
    }
    private string ConnectionChecks() {
        // Each line comes from current state alone. The permissions line reads PASS once a table
        // is loaded, and FAIL only for the "permission" problem code.
        return "FM process found: " + (detectedProcesses == 1 ? "PASS" : detectedProcesses == 0 ? "WARNING · start FM" : "WARNING · close extra instances") + "\r\n" +
            "Supported version: " + (validatedBuild.Length > 0 ? "PASS · " + validatedBuild :
                connectionProblem != null && connectionProblem.Code == "unsupported_build" ?
                "FAIL · compatibility update needed" : "NOT YET VALIDATED") + "\r\n" +
            "Reader / database accessible: " + (table != null ? "PASS" : "NOT YET VALIDATED") + "\r\n" +
            "Players found: " + (table == null ? "—" : table.Rows.Count.ToString("N0")) + "\r\n" +
            "Current club: " + (managedSquad != null ? "PASS · validated" : "WARNING · optional squad detection unavailable") + "\r\n" +
            "Permissions: " + (table != null ? "PASS" : connectionProblem != null && connectionProblem.Code == "permission" ? "FAIL · see below" : "NOT YET VALIDATED") + "\r\n\r\n" +
            (connectionProblem == null ? "Launch FM, load your supported save and keep it running. Pause FM while ObtaVo reads. Use Reconnect to refresh after switching saves."
            : connectionProblem.Title + "\r\n" + connectionProblem.Help) +
            "\r\n\r\nSave switching within the same FM process cannot yet be identified reliably. Refresh manually after switching or advancing; reload invalidates cached squad/search/comparison context and detaches the selected workspace.";
    }
    private void FillConnectionSettings(TabPage page) {
        TableLayoutPanel layout = FoundationLayout(page, 45);
        Panel checks = FoundationSection("FOOTBALL MANAGER CONNECTION", ConnectionChecks());
        layout.Controls.Add(checks, 0, 0);
        // This 700 ms timer rewrites the check text while the tab exists. It is stopped and
        // disposed with the page, so it does not outlive the dialog.
        Timer watch = new Timer { Interval = 700 };
        watch.Tick += delegate {
            // The section's text box is found by searching its children, so this refresh relies on
            // TextSection placing a RichTextBox somewhere inside the panel.
            RichTextBox text = FindFoundationText(checks);
            if (text != null) text.Text = ConnectionChecks();
        };
        watch.Start();
        page.Disposed += delegate { watch.Stop(); watch.Dispose(); };
        FlowLayoutPanel actions = DecisionBar();
        // Reconnect calls StartRead directly, so it ignores the automatic backoff and MaxValue due
        // time.
        actions.Controls.Add(DecisionButton("Reconnect / test", 160, StartRead));
        actions.Controls.Add(DecisionButton("Copy diagnostics", 160, delegate {
            Clipboard.SetText(ProductDiagnostics()); NotifyProduct("Diagnostics copied."); }));
        layout.Controls.Add(actions, 0, 1);
    }
    /// <summary>
    /// Searches depth first and returns the first RichTextBox, which may be the root itself, or
    /// null if there is none.
    /// </summary>
    private RichTextBox FindFoundationText(Control root) {
        RichTextBox box = root as RichTextBox;
        if (box != null) return box;
        foreach (Control child in root.Controls) {
            RichTextBox value = FindFoundationText(child);
            if (value != null) return value;
        }
        return null;
    }
}
