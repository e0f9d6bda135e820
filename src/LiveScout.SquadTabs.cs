/*
 * Builds and refreshes the squad-analysis area: a coverage label, a managed-club chooser, five
 * metric tiles and a set of tabs built from squadReport. UpdateSquadView is the entry point. It
 * tears down the existing tabs and stats controls, then either shows a single status tab (loading
 * or unavailable) or calls the four Build methods, each of which appends its own page through
 * SquadTab. Every grid is built from a DataTable whose hidden uint UID column lets SquadGrid and
 * the action buttons look players up again with FindPlayer. SquadDialog and ShowSquadText show
 * modal text dialogs sized to fit the screen.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

partial class LiveScout {
    /// <summary>
    /// Rebuilds every squad control from the current fields (managedSquad, squadReport,
    /// squadEvidence, table and the connection state), so it can be called repeatedly. The tab that
    /// was selected before the rebuild is reselected when it still exists.
    /// </summary>
    private void UpdateSquadView() {
        // Returns early when the squad page has not been created yet, so an early call does
        // nothing.
        if (squadPage == null) return;
        // With no managed squad this shows the prompt. Otherwise the senior count comes from the
        // report when one exists, else from managedSquad.Senior, and is passed to Describe with
        // the missing senior and internal counts.
        squadCoverageLabel.Text = managedSquad == null
            ? "Analyse your squad, identify weaknesses and find the right replacements."
            : SquadCoverage.Describe(squadReport == null ? managedSquad.Senior.Count : squadReport.Senior.Count,
                                     managedSquad.MissingSenior, managedSquad.MissingInternal);
        squadCoverageLabel.ForeColor = PartialSquad ? orange : muted;
        // The flag is true only while the chooser's items and selection are rewritten, marking
        // those changes as coming from this refresh; finally clears it even if a step throws.
        syncingSquadView = true;
        try {
            managedClubChooser.Items.Clear();
            foreach (ManagedSquad squad in squadEvidence.Clubs) managedClubChooser.Items.Add(squad);
            managedClubChooser.SelectedItem = managedSquad;
            // The chooser is enabled only when the evidence is valid and more than one club is
            // listed, because with a single club there is nothing to switch to.
            managedClubChooser.Enabled = squadEvidence.Valid && squadEvidence.Clubs.Count > 1;
        } finally { syncingSquadView = false; }

        // The selection is captured before the pages are removed, because removing them changes
        // SelectedIndex.
        int selected = squadTabs.SelectedIndex;
        // Each page is removed from index 0 first and disposed afterwards, until the collection is
        // empty.
        while (squadTabs.TabPages.Count > 0) { TabPage stale = squadTabs.TabPages[0]; squadTabs.TabPages.RemoveAt(0); stale.Dispose(); }
        while (squadStats.Controls.Count > 0) squadStats.Controls[0].Dispose();
        if (squadReport == null) {
            // Without a report, this first branch covers work still in progress: the worker is
            // busy, a connection is starting, a squad scan is running, or no player table exists
            // yet.
            if (worker.IsBusy || connectionStage == ConnectionStage.Connecting || squadScan != null || table == null) {
                // Example: table is null, the worker is idle and the stage is not Connecting,
                // which gives "CONNECT YOUR SAVE". Once a table exists, the heading is always
                // "CHECKING YOUR SQUAD".
                string status = table == null ? (worker.IsBusy || connectionStage == ConnectionStage.Connecting ? "LOADING PLAYER DATABASE" : "CONNECT YOUR SAVE") : "CHECKING YOUR SQUAD";
                string detail = table == null
                    ? (worker.IsBusy || connectionStage == ConnectionStage.Connecting
                        ? "Reading players from Football Manager. Large databases can take longer. Squad detection starts after players are available."
                        : "Open Football Manager with a save loaded, then choose Reload from FM on Players.")
                    : squadScanMessage + "\r\n\r\nYour player database is ready. You can search, shortlist, compare and export while this optional check runs.";
                TabPage loading = SquadTab("Squad connection");
                loading.Controls.Add(TextSection(status, detail, accent));
                // The single label is placed at cell 0,0 and spans the five columns that the
                // metric tiles normally use. The return then skips the tiles and the four analysis
                // tabs.
                squadStats.Controls.Add(CardLabel(table == null ? "Waiting for a validated player snapshot." : "Players ready · squad check runs separately.", 10, muted, false), 0, 0);
                squadStats.SetColumnSpan(squadStats.Controls[0], 5); return;
            }
            // A finished but failed check is split three ways: evidence not valid, no single
            // managed squad chosen, or a chosen squad with no loaded senior records.
            string message = table == null
                ? "Load a Football Manager save and choose Rescan FM."
                : !squadEvidence.Valid
                    ? "ObtaVo found the player database but could not reliably identify your managed squad."
                    : managedSquad == null
                        ? "Several employed human managers were detected. Select the manager and club you want to analyse."
                        : "No loaded current senior-team records are available for this manager.";
            TabPage unavailable = SquadTab("Squad connection");
            unavailable.Controls.Add(TextSection("SQUAD ANALYSIS UNAVAILABLE", message + "\r\n\r\nPlayer search, shortlists, comparisons and CSV exports are available. If you manage a club, pause FM and choose Retry squad. A save with no employed human manager has no managed squad to detect. Diagnostics contains the technical details.", accent));
            squadStats.Controls.Add(CardLabel("No squad score is calculated without validated membership.", 10, muted, false), 0, 0);
            squadStats.SetColumnSpan(squadStats.Controls[0], 5); return;
        }

        // A missing average age is shown as an em dash rather than a number.
        string avg = squadReport.AverageAge.HasValue ? squadReport.AverageAge.Value.ToString("0.0") : "—";
        // Captions and values are paired by index, and the loop below relies on both arrays having
        // exactly five entries. Strength is shown as a dash when there are no priorities.
        string[] captions = { "LOADED SENIOR PLAYERS", "AVERAGE AGE", "AVERAGE CA / PA", "TEAM BASELINE CA", PartialSquad ? "PROVISIONAL STRENGTH" : "SQUAD STRENGTH" };
        string[] values = { squadReport.Senior.Count.ToString(), avg,
            squadReport.AverageCA.ToString("0.0") + " / " + squadReport.AveragePA.ToString("0.0"), squadReport.Baseline.ToString("0.0"),
            squadReport.Priorities.Count == 0 ? "—" : squadReport.Strength.ToString("0.0") + " / 100" };
        for (int i = 0; i < 5; i++) {
            LensMetricTile tile = new LensMetricTile();
            tile.Dock = DockStyle.Fill; tile.Margin = new Padding(0, 0, 8, 8);
            tile.Caption = captions[i]; tile.Value = values[i]; squadStats.Controls.Add(tile, i, 0);
        }
        premiumTips.SetToolTip(squadStats, "CA/PA are database values. Strength combines starter quality, depth, shared positional coverage and age balance; it is not average CA.");

        // Tab order follows the call order, because each Build method appends its page through
        // SquadTab.
        BuildSquadOverview(SquadTab("Overview"));
        BuildSquadDepth(SquadTab("Depth & succession"));
        BuildSquadPathways(SquadTab("Development & review"));
        BuildSquadPlayerTable(SquadTab("Squad players"));
        // Example: if the fourth tab (index 3) was open before the refresh, the four rebuilt tabs
        // bring "Squad players" back. The status-tab branches return earlier, so they do not
        // restore the selection.
        if (selected >= 0 && selected < squadTabs.TabPages.Count) squadTabs.SelectedIndex = selected;
        UpdateSquadSearchBar();
    }
    /// <summary>
    /// Creates a page with the app's colours and 9-pixel padding, appends it to squadTabs and
    /// returns it so the caller can fill it.
    /// </summary>
    private TabPage SquadTab(string title) {
        TabPage page = new TabPage(title); page.BackColor = navy; page.ForeColor = text; page.Padding = new Padding(9);
        squadTabs.TabPages.Add(page); return page;
    }
    /// <summary>
    /// Lays out two columns at 64/36 percent. A note row spans both columns, the left column stacks
    /// the position card map above the recruitment plan, and the right column lists the ranked
    /// priority buttons. It reads managedSquad and squadReport without null checks, so both must be
    /// set before it is called.
    /// </summary>
    private void BuildSquadOverview(TabPage page) {
        TableLayoutPanel panel = new TableLayoutPanel();
        panel.Dock = DockStyle.Fill; panel.ColumnCount = 2;
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 64f));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 36f));
        panel.RowCount = 2;
        // The note row is taller for a partial squad because the coverage sentence is added to the
        // note.
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, PartialSquad ? 90f : 55f));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        // The middle sentence is the coverage description for a partial squad, a provisional
        // warning when fewer than 11 senior players are loaded, or nothing at all.
        Label note = CardLabel(managedSquad.Club + " · " + managedSquad.Manager + " · snapshot " + (loadedGameDate.HasValue ? loadedGameDate.Value.ToString("dd MMM yyyy") : "date unavailable") + "\n" +
            (PartialSquad ? SquadCoverage.Describe(squadReport.Senior.Count, managedSquad.MissingSenior, managedSquad.MissingInternal) + ". Missing records are excluded. Depth, gaps and recruitment priorities may change when coverage improves. " : (squadReport.Senior.Count < 11 ? "Limited loaded squad: strength and baseline are provisional. " : "")) +
            "Experimental squad adapter. No tactic detected. All ten position groups are advisory; use Ignore for groups your system does not use. Availability and registration are unknown.", 9, muted, false);
        panel.Controls.Add(note, 0, 0); panel.SetColumnSpan(note, 2); page.Controls.Add(panel);
        TableLayoutPanel leftPanel = new TableLayoutPanel();
        leftPanel.Dock = DockStyle.Fill; leftPanel.ColumnCount = 1;
        leftPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        leftPanel.RowCount = 2;
        leftPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 65f));
        leftPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 35f));
        panel.Controls.Add(leftPanel, 0, 1);
        FlowLayoutPanel map = new FlowLayoutPanel();
        map.Dock = DockStyle.Fill; map.AutoScroll = true; map.WrapContents = true; map.Margin = new Padding(0, 0, 7, 8);
        foreach (SquadPositionAnalysis position in squadReport.Positions) {
            LensSquadCard entry = new LensSquadCard(); entry.Analysis = position; entry.AccessibleName = position.Position.Title + " " + position.Status;
            // Each foreach iteration has its own position variable, so every card opens its own
            // position. Exceptions are passed to FeatureError instead of escaping the click
            // handler.
            entry.Click += delegate { try { OpenSquadPosition(position); } catch (Exception ex) { FeatureError(ex); } };
            premiumTips.SetToolTip(entry, position.Why); map.Controls.Add(entry);
        }
        // Example at scale 1.0 with a 17-pixel scroll bar: a width of 1250 gives 5 columns and
        // (1250−17)/5−12 = 234. A width of 800 gives 2 columns and (800−17)/2−12 = 379. The width
        // never drops below 180, and the height is 118 pixels scaled.
        map.SizeChanged += delegate {
            float scale = DpiScale();
            int columnCount = map.ClientSize.Width >= 1000f * scale ? 5 : 2;
            int cardWidth = Math.Max(180, (map.ClientSize.Width - SystemInformation.VerticalScrollBarWidth) / columnCount - 12);

            foreach (Control control in map.Controls) control.Size = new Size(cardWidth, (int)(118 * scale));
        };
        leftPanel.Controls.Add(map, 0, 0);
        // Lines receives the plan together with the sentence to show when there are no priorities.
        // The age-balance counts are appended after a blank line.
        leftPanel.Controls.Add(TextSection("ObtaVo recruitment plan", Lines(squadReport.Plan, "No active recruitment priorities. Review ignored position groups and the depth chart.") +
            "\r\n\r\nBalance: " + squadReport.Young + " U23 · " + squadReport.Prime + " prime (23–29) · " + squadReport.Older + " age 30+ · " + squadReport.UnknownAge + " unknown age. Season is not mapped; snapshot date is shown instead.", accent), 0, 1);
        TableLayoutPanel priorityPanel = new TableLayoutPanel();
        priorityPanel.Dock = DockStyle.Fill; priorityPanel.ColumnCount = 1; priorityPanel.RowCount = 2;
        priorityPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
        priorityPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        priorityPanel.Controls.Add(CardLabel("RECRUITMENT PRIORITIES", 11, accent, true), 0, 0);
        FlowLayoutPanel priorities = new FlowLayoutPanel();
        priorities.Dock = DockStyle.Fill; priorities.FlowDirection = FlowDirection.TopDown; priorities.WrapContents = false; priorities.AutoScroll = true;
        // Ranks start at 1 because of the pre-increment, and they follow the order of
        // squadReport.Priorities.
        int rank = 0;
        foreach (SquadPositionAnalysis position in squadReport.Priorities) {
            Button button = new Button();
            // The label shows the rank, position id, status and effective need rounded to a whole
            // number. The recommendation goes on a second line, with " · lowered" added when
            // UserPriority is exactly "Lower".
            SetupButton(button, (++rank) + ". " + position.Position.Id + " · " + position.Status + " · " + position.EffectiveNeed.ToString("0") + "\n" + position.Recommendation + (position.UserPriority == "Lower" ? " · lowered" : ""), 280, delegate { OpenSquadPosition(position); });
            button.Height = 68; button.ForeColor = SquadColour(position.Status); button.TextAlign = ContentAlignment.MiddleLeft; button.Margin = new Padding(0, 0, 8, 8);
            priorities.Controls.Add(button);
        }
        // On resize, each priority button is stretched to the panel width minus the scroll bar and
        // an 8-pixel margin, with a minimum of 180.
        priorities.SizeChanged += delegate { foreach (Control control in priorities.Controls) control.Width = Math.Max(180, priorities.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 8); };
        priorityPanel.Controls.Add(priorities, 0, 1); panel.Controls.Add(priorityPanel, 1, 1);
    }
    /// <summary>
    /// Builds one row per option in position.Options, keeping their order, with Rank counting from
    /// 1. Growth comes from Player.Gap. Age and Role fit become DBNull when the value is missing,
    /// so those cells stay empty.
    /// </summary>
    private DataTable SquadOptionsTable(SquadPositionAnalysis position) {
        DataTable table = new DataTable(); table.Columns.Add("UID", typeof(uint)); table.Columns.Add("Player"); table.Columns.Add("Rank", typeof(int));
        foreach (string name in new[] { "Age", "CA", "PA", "Growth", "Familiarity" }) table.Columns.Add(name, typeof(int));
        table.Columns.Add("Role fit", typeof(double));
        int ordinal = 0;
        foreach (SquadPlayer candidate in position.Options) table.Rows.Add(candidate.Player.Id, candidate.Player.Name, ++ordinal, candidate.Player.Age.HasValue ? (object)candidate.Player.Age.Value : DBNull.Value, candidate.Player.CA, candidate.Player.PA, candidate.Player.Gap, candidate.FamiliarityFor(position.Position), SquadAnalysisService.Fit(candidate, position.Role).HasValue ? (object)SquadAnalysisService.Fit(candidate, position.Role).Value : DBNull.Value);
        return table;
    }
    /// <summary>
    /// Wraps ReadGrid with multi-select, column reordering and fixed widths: 220 for Player, 180
    /// for other string columns and 90 for the rest. Double columns are shown with one decimal. UID
    /// is hidden but stays bound for player lookups.
    /// </summary>
    private DataGridView SquadGrid(DataTable data) {
        DataGridView grid = ReadGrid(data); grid.MultiSelect = true; grid.AllowUserToOrderColumns = true; grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        foreach (DataGridViewColumn column in grid.Columns) { column.SortMode = DataGridViewColumnSortMode.Automatic; column.Width = column.Name == "Player" ? 220 : (column.ValueType == typeof(string) ? 180 : 90); if (column.ValueType == typeof(double)) column.DefaultCellStyle.Format = "0.0"; }
        grid.Columns["UID"].Visible = false;
        grid.CellMouseClick += delegate(object sender, DataGridViewCellMouseEventArgs e) {
            // Only a plain left click on a Player cell in a data row opens a profile. Header
            // clicks have a negative row index, and clicks with modifier keys are left for
            // multi-selection.
            if (e.Button != MouseButtons.Left || e.RowIndex < 0 || e.ColumnIndex < 0 || ModifierKeys != Keys.None || grid.Columns[e.ColumnIndex].Name != "Player") return;
            DataRowView bound = grid.Rows[e.RowIndex].DataBoundItem as DataRowView;
            // The unbox to uint works because every table built here types UID as uint. A profile
            // opens only when the player is found in the current data and CurrentProfileData
            // accepts the row.
            DataRow row = bound == null ? null : FindPlayer((uint)bound["UID"]);
            if (row != null && CurrentProfileData(row)) OpenPlayerProfile(row);
        };
        return grid;
    }
    /// <summary>
    /// Shows one position at a time. A selector and a detail button sit above a summary label and a
    /// host panel whose grid is replaced on every selection.
    /// </summary>
    private void BuildSquadDepth(TabPage page) {
        TableLayoutPanel panel = new TableLayoutPanel(); panel.Dock = DockStyle.Fill; panel.ColumnCount = 1; panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f)); panel.RowCount = 3; panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f)); panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 105f)); panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        FlowLayoutPanel controls = new FlowLayoutPanel(); controls.Dock = DockStyle.Fill; controls.WrapContents = false;
        // The selector's item indexes match squadReport.Positions because the items are added in
        // that order. LiveScout.panel is qualified because the local panel hides the field.
        ComboBox selector = new ComboBox(); selector.DropDownStyle = ComboBoxStyle.DropDownList; selector.Width = 290; selector.BackColor = LiveScout.panel; selector.ForeColor = text; foreach (SquadPositionAnalysis position in squadReport.Positions) selector.Items.Add(position.Position.Title);
        // The button does nothing while no position is selected.
        Button button = new Button(); SetupButton(button, "Position detail / targets", 200, delegate { if (selector.SelectedIndex >= 0) OpenSquadPosition(squadReport.Positions[selector.SelectedIndex]); });
        controls.Controls.Add(selector); controls.Controls.Add(button); panel.Controls.Add(controls, 0, 0);
        Label summary = CardLabel("", 10, muted, false); panel.Controls.Add(summary, 0, 1);
        Panel gridHost = new Panel(); gridHost.Dock = DockStyle.Fill; panel.Controls.Add(gridHost, 0, 2);
        // On each selection, the summary is rewritten and the previous grid is disposed before a
        // grid of that position's options is added.
        selector.SelectedIndexChanged += delegate { if (selector.SelectedIndex < 0) return; SquadPositionAnalysis position = squadReport.Positions[selector.SelectedIndex]; summary.Text = position.Position.Title + " · " + position.Status + " · " + position.Recommendation + "\nStarter quality " + position.StarterQuality.ToString("0") + " /100; depth " + position.DepthQuality.ToString("0") + " /100; listed options " + position.Options.Count + "; shared viable coverage " + position.Coverage.ToString("0.0") + ".\n" + (position.Successor == null ? "No U23 internal successor meets the potential/headroom gates." : "Internal successor: " + position.Successor.Player.Name + " · CA " + position.Successor.Player.CA + " / PA " + position.Successor.Player.PA + "; development is not guaranteed.") + "\nRole: " + (position.Role.Length == 0 ? "CA only — no role model selected" : position.Role) + ". Only familiarity ≥15/20 qualifies as depth."; while (gridHost.Controls.Count > 0) gridHost.Controls[0].Dispose(); gridHost.Controls.Add(SquadGrid(SquadOptionsTable(position))); };
        // Setting SelectedIndex after the handler is attached raises it, which fills the summary
        // and grid for the first position.
        page.Controls.Add(panel); selector.SelectedIndex = 0;
    }
    /// <summary>
    /// Builds one combined grid of pathway rows: succession risks first, then development
    /// candidates (internal or loan), then squad reviews. A summary label sits above it.
    /// </summary>
    private void BuildSquadPathways(TabPage page) {
        TableLayoutPanel panel = new TableLayoutPanel(); panel.Dock = DockStyle.Fill; panel.ColumnCount = 1; panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f)); panel.RowCount = 2; panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 95f)); panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        // The counted risks are positions with age risk and no successor. The risk rows below also
        // require a starter, so the count can be larger than the number of risk rows.
        int risks = 0; foreach (SquadPositionAnalysis position in squadReport.Positions) if (position.AgeRisk && position.Successor == null) risks++;
        panel.Controls.Add(CardLabel(risks + " succession risks · " + squadReport.Develop.Count + " development candidates · " + squadReport.Loan.Count + " possible loan pathways · " + squadReport.Review.Count + " squad reviews\nAge alone does not trigger recruitment. Loans and surplus are advisory, not FM statuses. No playing-time, injury, registration or financial data is available. Internal scope includes current youth and reserves; known outgoing owned players are excluded from external targets.", 10, muted, false), 0, 0);
        DataTable table = new DataTable(); table.Columns.Add("UID", typeof(uint)); table.Columns.Add("Player"); table.Columns.Add("Pathway");
        foreach (string name in new[] { "Age", "CA", "PA", "Growth" }) table.Columns.Add(name, typeof(int));
        table.Columns.Add("Rationale");
        foreach (SquadPositionAnalysis position in squadReport.Positions) if (position.AgeRisk && position.Successor == null && position.Starter != null) {
            SquadPlayer player = position.Starter;
            table.Rows.Add(player.Player.Id, player.Player.Name, "Succession risk: " + position.Position.Id, player.Player.Age.HasValue ? (object)player.Player.Age.Value : DBNull.Value, player.Player.CA, player.Player.PA, player.Player.Gap, "Age threshold met; no U23 internal successor meets baseline PA and headroom gates. " + position.Recommendation + ".");
        }
        // Collects the ids of development rows. HashSet.Add returns false for an id already
        // present, so a player found in both Develop and Review is listed only once, under
        // development.
        HashSet<uint> developmentIds = new HashSet<uint>();
        foreach (SquadPlayer player in squadReport.Develop) {
            // A development candidate who is also in the Loan list gets the loan pathway, which
            // also decides the rationale suffix below.
            string pathway = squadReport.Loan.Contains(player) ? "Consider playing-time / loan" : "Develop internally";
            List<string> supported = new List<string>();
            // Lists the position ids for which this player is the chosen successor, matching the
            // SquadPlayer instances with ==.
            foreach (SquadPositionAnalysis position in squadReport.Positions) if (position.Successor == player) supported.Add(position.Position.Id);
            table.Rows.Add(player.Player.Id, player.Player.Name, pathway, player.Player.Age.HasValue ? (object)player.Player.Age.Value : DBNull.Value,
                player.Player.CA, player.Player.PA, player.Player.Gap, (supported.Count > 0 ? "Potential successor: " + string.Join(", ", supported.ToArray()) : "PA meets squad baseline") + (pathway.Contains("loan") ? "; at least two stronger seniors in every qualifying group" : "; potential is not a guarantee"));
            developmentIds.Add(player.Player.Id);
        }
        foreach (SquadPlayer player in squadReport.Review) if (developmentIds.Add(player.Player.Id)) table.Rows.Add(player.Player.Id, player.Player.Name, "Possible squad review", player.Player.Age.HasValue ? (object)player.Player.Age.Value : DBNull.Value, player.Player.CA, player.Player.PA, player.Player.Gap, "Below baseline CA/PA; limited headroom; at least three stronger senior options in every listed group. Review circumstances in FM before acting.");
        panel.Controls.Add(SquadGrid(table), 0, 1); page.Controls.Add(panel);
    }
    /// <summary>
    /// Lists every loaded senior player with their best fully covered role model, above buttons to
    /// open the squad in search, compare the selection, or change the shortlist.
    /// </summary>
    private void BuildSquadPlayerTable(TabPage page) {
        TableLayoutPanel panel = new TableLayoutPanel(); panel.Dock = DockStyle.Fill; panel.ColumnCount = 1; panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f)); panel.RowCount = 2; panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 42f)); panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        FlowLayoutPanel actions = new FlowLayoutPanel(); actions.Dock = DockStyle.Fill; actions.AutoScroll = true; actions.WrapContents = false;
        DataTable table = new DataTable(); table.Columns.Add("UID", typeof(uint)); table.Columns.Add("Player"); table.Columns.Add("Position");
        foreach (string name in new[] { "Age", "CA", "PA", "Growth" }) table.Columns.Add(name, typeof(int));
        table.Columns.Add("ObtaVo squad role"); table.Columns.Add("Best mapped model"); table.Columns.Add("Model fit", typeof(double));
        foreach (SquadPlayer player in squadReport.Senior) {
            string bestModel = "—"; double best = -1;
            // Only roles with full coverage count; 99.999 allows for floating-point rounding just
            // below 100. The highest Score wins and the first one seen is kept on a tie. If no
            // role qualifies, best stays −1, the model shows "—" and the fit stays empty. GK rows
            // always get the fixed text and an empty fit.
            foreach (KeyValuePair<string, RecruitmentLogic.Result> result in player.Roles) if (result.Value.Coverage >= 99.999 && result.Value.Score > best) { bestModel = result.Key; best = result.Value.Score; }
            table.Rows.Add(player.Player.Id, player.Player.Name, player.Player.Position, player.Player.Age.HasValue ? (object)player.Player.Age.Value : DBNull.Value, player.Player.CA, player.Player.PA, player.Player.Gap, SquadRole(player), player.Player.Position == "GK" ? "No mapped GK model" : bestModel, player.Player.Position == "GK" || best < 0 ? DBNull.Value : (object)best);
        }
        DataGridView grid = SquadGrid(table);
        Button open = new Button(), compare = new Button(), add = new Button();
        SetupButton(open, "Open squad in Recruitment Search", 255, delegate { OpenSquadSearch(null, "Roster", ""); });
        // Resolves the grid's selected rows to player rows at click time, skipping any whose UID
        // is no longer found.
        Func<List<DataRow>> selected = delegate {
            List<DataRow> rows = new List<DataRow>();
            foreach (DataGridViewRow row in grid.SelectedRows) {
                DataRowView bound = row.DataBoundItem as DataRowView;
                DataRow data = bound == null ? null : FindPlayer((uint)bound["UID"]);
                if (data != null) rows.Add(data);
            }
            return rows;
        };
        SetupButton(compare, "Compare selected", 155, delegate { CompareRows(selected()); });
        SetupButton(add, "Add / remove shortlist", 190, delegate { SaveTargets(selected(), true); });
        actions.Controls.Add(open); actions.Controls.Add(compare); actions.Controls.Add(add); panel.Controls.Add(actions, 0, 0); panel.Controls.Add(grid, 0, 1); page.Controls.Add(panel);
    }
    /// <summary>
    /// Wraps FeatureDialog with a 690×480 minimum and limits the size to the working area of the
    /// screen showing this form, less 40 by 50. Example: 800×620 on a 768×600 area becomes 728×550.
    /// The size never falls below the minimum, even on a smaller screen.
    /// </summary>
    private Form SquadDialog(string title, Size size, int headerHeight, out FlowLayoutPanel header, out Panel body, out FlowLayoutPanel footer) {
        Form dialog = FeatureDialog(title, size, headerHeight, out header, out body, out footer);
        Rectangle area = Screen.FromControl(this).WorkingArea; dialog.MinimumSize = new Size(690, 480);
        dialog.Size = new Size(Math.Min(dialog.Width, area.Width - 40), Math.Min(dialog.Height, area.Height - 50));
        return dialog;
    }
    /// <summary>
    /// Shows the content in a read-only scrolling text box inside a modal dialog. The using block
    /// disposes the dialog once ShowDialog returns.
    /// </summary>
    private void ShowSquadText(string title, string content) {
        FlowLayoutPanel header, footer; Panel body;
        using (Form dialog = SquadDialog(title, new Size(800, 620), 40, out header, out body, out footer)) {
            header.Controls.Add(Note(title, 720, 32));
            // LiveScout.text is qualified because the local TextBox named text hides the colour
            // field.
            TextBox text = new TextBox(); text.Multiline = true; text.ReadOnly = true; text.ScrollBars = ScrollBars.Vertical; text.Dock = DockStyle.Fill; text.BackColor = navy; text.ForeColor = LiveScout.text; text.Text = content; body.Controls.Add(text);
            Button close = new Button(); SetupButton(close, "Close", 90, delegate { dialog.Close(); }); footer.Controls.Add(close); dialog.ShowDialog(this);
        }
    }
}
