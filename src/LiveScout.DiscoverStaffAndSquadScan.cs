using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

internal partial class LiveScout : Form
{
    private Control DiscoveryFeatured(DiscoverCategory category, DiscoverHit hit)
    {
        TableLayoutPanel featured = new TableLayoutPanel();
        featured.Width = (int)(300 * DpiScale());
        featured.Height = (int)(150 * DpiScale());
        featured.BackColor = panel;
        featured.Margin = new Padding(0, 0, 10, 0);
        featured.Padding = new Padding(10);
        featured.ColumnCount = 1;
        featured.RowCount = 3;
        featured.RowStyles.Add(new RowStyle(SizeType.Absolute, 25 * DpiScale()));
        featured.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        featured.RowStyles.Add(new RowStyle(SizeType.Absolute, 33 * DpiScale()));
        featured.Controls.Add(CardLabel(category.Title.ToUpperInvariant(), 9, accent, true), 0, 0);
        Label tile = CardLabel(hit.Player.Name + "\n" + hit.Player.Position +
            " · Age " + (hit.Player.Age == null ? "—" : hit.Player.Age.Value.ToString()) + "\n" + hit.Signal, 10, text, true);
        featured.Controls.Add(tile, 0, 1);
        premiumTips.SetToolTip(tile, hit.Why);
        FlowLayoutPanel actions = new FlowLayoutPanel();
        actions.Dock = DockStyle.Fill;
        actions.WrapContents = false;
        Button profile = new Button();
        Button save = new Button();
        Button compare = new Button();
        SetupButton(profile, "Profile", 70, delegate
        {
            WithDiscoveryPlayer(hit.Player.Id, delegate(DataRow row)
            {
                OpenPlayerProfile(row);
            }); UpdateDiscoverView();
        });
        SetupButton(save, shortlist.Contains(hit.Player.Id) ? "Listed" : "Shortlist", 80, delegate
        {
            WithDiscoveryPlayer(hit.Player.Id, delegate(DataRow row)
            {
                SaveTargets(new List<DataRow> { row }, true);
                UpdateDiscoverView();
            });
        });
        SetupButton(compare, "Compare", 85, delegate
        {
            WithDiscoveryPlayer(hit.Player.Id, delegate(DataRow row)
            {
                ChooseProfileComparison(row, SelectedPlayers());
            });
        });
        actions.Controls.Add(profile);
        actions.Controls.Add(save);
        actions.Controls.Add(compare);
        featured.Controls.Add(actions, 0, 2);
        return featured;
    }

    /// <summary>
    /// Acts on the first row with a matching UID. If there is no table or the player is no longer
    /// present, nothing happens.
    /// </summary>
    private void WithDiscoveryPlayer(uint uid, Action<DataRow> action)
    {
        if (table == null)
            return;
        foreach (DataRow row in table.Rows)
            if ((uint)row["UID"] == uid)
            {
                action(row);
                return;
            }
    }

    private void LayoutDiscoverLanding()
    {
        if (discoverLanding == null || discoverGrid == null)
            return;
        float scale = DpiScale();
        int margin = (int)(18 * scale);
        int width = Math.Max(300, discoverLanding.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - margin * 2);
        // Four columns when the usable width reaches 1200 at the current scale, otherwise two.
        int columns = width >= 1200 * scale ? 4 : 2;
        int gap = (int)(12 * scale);
        int tileWidth = width / columns;
        int tileHeight = (int)(218 * scale);
        // AutoScrollPosition is zero or negative once scrolled. Adding it places the manually
        // positioned controls relative to the scrolled content.
        Point location = discoverLanding.AutoScrollPosition;
        discoverTitle.SetBounds(margin + location.X, (int)(12 * scale) + location.Y, width, (int)(44 * scale));
        discoverInsights.SetBounds(margin + location.X, (int)(62 * scale) + location.Y, width, (int)(60 * scale));
        discoverTopTitle.SetBounds(margin + location.X, (int)(129 * scale) + location.Y, width, (int)(27 * scale));
        discoverTop.SetBounds(margin + location.X, (int)(162 * scale) + location.Y, width, (int)(165 * scale));
        discoverGrid.SetBounds(margin + location.X, (int)(342 * scale) + location.Y, width,
            (discoverCards.Count + columns - 1) / columns * (tileHeight + gap));
        foreach (LensDiscoverCard card in discoverCards)
        {
            card.Size = new Size(tileWidth - gap, tileHeight);
            card.Margin = new Padding(0, 0, gap, gap);
        }
        // A width of zero keeps the landing to vertical scrolling only.
        discoverLanding.AutoScrollMinSize = new Size(0, (int)(342 * scale) + discoverGrid.Height + gap);
    }

    private void ApplyDiscoveryColumns()
    {
        if (grid.Columns.Count == 0) return;

        // When a category is active, Saved, Name, Discovery and Discover score are indexed
        // directly and are expected to exist.
        var active = activeDiscovery.Length > 0;

        if (active)
        {
            if (grid.Columns["Saved"].DisplayIndex != 0)
                grid.Columns["Saved"].DisplayIndex = 0;
            if (grid.Columns["Name"].DisplayIndex != 1)
                grid.Columns["Name"].DisplayIndex = 1;
        }

        // Discover_ helper columns are always hidden, whether a category is active or not.
        foreach (DataGridViewColumn col in grid.Columns)
        {
            if (col.Name.StartsWith("Discover_", StringComparison.Ordinal))
                col.Visible = false;
        }

        if (grid.Columns.Contains("Discovery"))
        {
            grid.Columns["Discovery"].Visible = active;
            grid.Columns["Discovery"].HeaderText = "Discovery · Why?";
            grid.Columns["Discovery"].Width = (int)(210 * DpiScale());
            if (active && grid.Columns["Discovery"].DisplayIndex != 2)
                grid.Columns["Discovery"].DisplayIndex = 2;
        }

        if (grid.Columns.Contains("Discover score"))
        {
            grid.Columns["Discover score"].Visible = active;
            grid.Columns["Discover score"].HeaderText = "Category /100";
            grid.Columns["Discover score"].DefaultCellStyle.Format = "0.0";
            grid.Columns["Discover score"].Width = (int)(110 * DpiScale());
            if (active && grid.Columns["Discover score"].DisplayIndex != 3)
                grid.Columns["Discover score"].DisplayIndex = 3;
        }

        // Assigning a later DisplayIndex shifts the earlier columns. If Name has moved off 1,
        // each column is moved to 0 in reverse order, which leaves Saved 0, Name 1, Discovery
        // 2 and Discover score 3.
        if (active && grid.Columns["Name"].DisplayIndex != 1)
        {
            foreach (var c in new[] { "Discover score", "Discovery", "Name", "Saved" })
                if (grid.Columns[c].DisplayIndex != 0) grid.Columns[c].DisplayIndex = 0;
        }
    }

    private void ExplainDiscovery(DataRow player)
    {
        DiscoverHit hit = DiscoveryHit(player);
        if (hit == null)
        {
            MessageBox.Show(this, "Open a Discover category and select a result first.", "Why this player?");
            return;
        }
        FlowLayoutPanel panel;
        using (Form dialog = FeatureDialog("Why this player?", new Size(740, 620), 58, out panel, out Panel body, out FlowLayoutPanel actions))
        {
            panel.Controls.Add(Note(hit.Player.Name + " · " + hit.Signal, 680, 48));
            TextBox report = new TextBox();
            report.Multiline = true;
            report.ReadOnly = true;
            report.ScrollBars = ScrollBars.Vertical;
            report.BackColor = navy;
            report.ForeColor = text;
            report.BorderStyle = BorderStyle.None;
            report.Dock = DockStyle.Fill;
            // The explanation uses bare "\n", which a multiline TextBox does not break on, so it
            // is converted to Environment.NewLine.
            report.Text = hit.Why.Replace("\n", Environment.NewLine);
            // Only the Perfect Fits category adds the role-model breakdown.
            if (activeDiscovery == "perfect-fits")
                report.Text += Environment.NewLine + Environment.NewLine +
                    RecruitmentLogic.Explain(Values(player), model);
            body.Controls.Add(report);
            Button close = new Button();
            SetupButton(close, "Close", 90, delegate
            {
                dialog.Close();
            });
            actions.Controls.Add(close);
            dialog.ShowDialog(this);
        }
    }

    private void ShowDiscoveryCriteria()
    {
        // Requires a loaded discovery and an active category key. Results is indexed by that key
        // directly.
        if (discovery == null || activeDiscovery.Length == 0)
            return;
        FlowLayoutPanel panel;
        using (Form dialog = FeatureDialog("Discover criteria", new Size(700, 450), 50, out panel, out Panel body, out FlowLayoutPanel actions))
        {
            panel.Controls.Add(Note(discovery.Results[activeDiscovery].Category.Title, 640, 40));
            TextBox criteria = new TextBox();
            criteria.Multiline = true;
            criteria.ReadOnly = true;
            criteria.ScrollBars = ScrollBars.Vertical;
            criteria.Dock = DockStyle.Fill;
            criteria.BackColor = navy;
            criteria.ForeColor = text;
            criteria.Text = discovery.Results[activeDiscovery].Rules +
                Environment.NewLine + Environment.NewLine +
                "Category eligibility is retained while refining. More Filters adds age, CA/PA, position and attribute requirements. Perfect Fits uses your existing role selector. Remove the category chip or Reset filters to broaden beyond the category rules. Save Search preserves the category and refinements; percentiles recalculate on each loaded save.";
            body.Controls.Add(criteria);
            Button filters = new Button();
            SetupButton(filters, "More Filters", 135, delegate
            {
                dialog.Close();
                OpenStructuredFilters(false);
            });
            actions.Controls.Add(filters);
            Button close = new Button();
            SetupButton(close, "Close", 90, delegate
            {
                dialog.Close();
            });
            actions.Controls.Add(close);
            dialog.ShowDialog(this);
        }
    }

    internal static void ConfigureMatchTacticsColumns(DataGridView grid)
    {
        Dictionary<string, int> widths = new Dictionary<string, int>
        {
            {"Fixture", 170}, {"Manager", 150}, {"Player / slot", 170},
            {"Setting", 155}, {"Observed value", 115}, {"ObtaVo availability", 380},
            {"FM verification", 250}
        };
        foreach (KeyValuePair<string, int> width in widths)
            if (grid.Columns.Contains(width.Key)) grid.Columns[width.Key].Width = width.Value;
    }

    private void OpenStaffSearch()
    {
        FlowLayoutPanel panel;
        TabControl tabs; TabPage preferences, tactics; TableLayoutPanel tacticsPage;
        using (Form dialog = FeatureDialog("Staff Search", new Size(960, 640), 150,
            out panel, out Panel body, out FlowLayoutPanel actions))
        {
            TextBox query = new TextBox();
            ComboBox job = new ComboBox();
            ComboBox availability = new ComboBox();
            ComboBox attribute = new ComboBox();
            NumericUpDown currentAbility = DraftNumber(0, 200, 0);
            NumericUpDown potential = DraftNumber(0, 200, 0);
            NumericUpDown minimum = DraftNumber(0, 20, 0);
            SetCombo(job, new object[] {"Any job"});
            SetCombo(availability, new object[] {"Any availability", "Contracted", "Unattached", "Unknown"});
            SetCombo(attribute, StaffSearchReader.Attributes);
            AddField(panel, "Staff name or club", query, 235);
            AddField(panel, "Current job", job, 170);
            AddField(panel, "Availability", availability, 150);
            AddField(panel, "Min CA", currentAbility, 85);
            AddField(panel, "Min PA", potential, 85);
            AddField(panel, "Attribute", attribute, 215);
            AddField(panel, "Min rating", minimum, 85);
            Label note = Note("", 600, 40);
            panel.Controls.Add(note);
            tabs = new TabControl();
            tabs.Dock = DockStyle.Fill;
            preferences = new TabPage("Staff preferences");
            tactics = new TabPage("Match Tactics");
            preferences.BackColor = tactics.BackColor = LensTheme.Panel;
            tabs.TabPages.Add(preferences); tabs.TabPages.Add(tactics);
            body.Controls.Add(tabs);
            DataGridView results = new DataGridView();
            SetupGrid(results);
            results.Dock = DockStyle.Fill;
            preferences.Controls.Add(results);
            tacticsPage = new TableLayoutPanel();
            tacticsPage.Dock = DockStyle.Fill; tacticsPage.RowCount = 2; tacticsPage.ColumnCount = 1;
            tacticsPage.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
            tacticsPage.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Label tacticsNote = Note("Select a manager in Staff preferences to view observed match roles. Observations are stored per save workspace and never replace manager preferences.", 860, 55);
            tacticsPage.Controls.Add(tacticsNote, 0, 0);
            DataGridView matchTactics = new DataGridView(); SetupGrid(matchTactics); matchTactics.Dock = DockStyle.Fill;
            matchTactics.DataSource = MatchTacticsView.Empty();
            // Rebinding regenerates the columns, so widths are reapplied after each bind. Columns
            // missing from the current view are skipped.
            matchTactics.DataBindingComplete += delegate { ConfigureMatchTacticsColumns(matchTactics); };
            ConfigureMatchTacticsColumns(matchTactics);
            tacticsPage.Controls.Add(matchTactics, 0, 1); tactics.Controls.Add(tacticsPage);
            DataTable staff = null;
            Action renderTactics = delegate
            {
                DataRowView selected = results.CurrentRow == null ? null : results.CurrentRow.DataBoundItem as DataRowView;
                // Observed tactics exist only for managers. Any other selection, or no selection,
                // shows the empty view.
                if (selected == null || Convert.ToString(selected["Job"]) != "Manager")
                { matchTactics.DataSource = MatchTacticsView.Empty(); tacticsNote.Text = "Select a manager in Staff preferences to view observed match roles."; return; }
                uint uid = Convert.ToUInt32(selected["UID"]); string name = Convert.ToString(selected["Name"]);
                matchTactics.DataSource = MatchTacticsView.ForManager(workspace, uid, name);
                tacticsNote.Text = name + " · observed match tactics are separate from preferred formations · " + (workspace == null ? "choose a save workspace to retain observations" : "workspace " + workspace.Name);
            };
            results.SelectionChanged += delegate { renderTactics(); };
            Action filter = delegate
            {
                if (staff == null) return;
                List<string> clauses = new List<string>();
                if (query.Text.Trim().Length > 0)
                    clauses.Add(SearchExpressions.Query(query.Text.Trim(), "Names or clubs"));
                // Single quotes are doubled to escape them inside DataView filter string literals.
                if (job.SelectedIndex > 0) clauses.Add("Job = '" + Convert.ToString(job.SelectedItem).Replace("'", "''") + "'");
                if (availability.SelectedIndex > 0) clauses.Add("Availability = '" +
                    Convert.ToString(availability.SelectedItem).Replace("'", "''") + "'");
                if (currentAbility.Value > 0) clauses.Add("CA >= " + currentAbility.Value);
                if (potential.Value > 0) clauses.Add("PA >= " + potential.Value);
                // The attribute name is bracketed because column names may contain spaces. A value
                // of zero on any numeric control means no requirement. With no clauses, the filter
                // is empty and every row is shown.
                if (minimum.Value > 0) clauses.Add("[" + attribute.SelectedItem + "] >= " + minimum.Value);
                staff.DefaultView.RowFilter = string.Join(" AND ", clauses.ToArray());
                note.Text = staff.DefaultView.Count.ToString("N0") +
                    " staff shown. Formations are manager preferences, never observed match settings. Blank ratings are unavailable. Negative PA is a range code.";
            };
            query.TextChanged += delegate { filter(); };
            foreach (ComboBox combo in new[] {job, availability, attribute})
                combo.SelectedIndexChanged += delegate { filter(); };
            foreach (NumericUpDown range in new[] {currentAbility, potential, minimum})
                range.ValueChanged += delegate { filter(); };
            Button scan = new Button();
            Button close = new Button();
            SetupButton(scan, "Scan staff", 130, delegate
            {
                List<int> scanIds = Games();
                // Needs exactly one game process. With zero or several, nothing is scanned.
                if (scanIds.Count != 1)
                {
                    note.Text = "Open one FM27 instance with a save loaded, then scan staff.";
                    return;
                }
                scan.Enabled = false;
                // Dropping the table first makes filter() a no-op while the read is running.
                staff = null;
                results.DataSource = null;
                note.Text = "Reading staff. Keep FM paused.";
                BackgroundWorker scanWorker = new BackgroundWorker();
                scanWorker.DoWork += delegate(object sender, DoWorkEventArgs args)
                {
                    args.Result = StaffSearchReader.Load(scanIds[0]);
                };
                scanWorker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs args)
                {
                    scanWorker.Dispose();
                    // The dialog may have been closed during the read. Its controls are then
                    // disposed and must not be touched.
                    if (dialog.IsDisposed)
                        return;
                    scan.Enabled = true;
                    if (args.Error != null)
                    {
                        note.Text = args.Error.Message;
                        return;
                    }
                    staff = (DataTable)args.Result;
                    // The SortedSet removes duplicate job titles and lists them alphabetically
                    // after "Any job".
                    SortedSet<string> jobs = new SortedSet<string>();
                    foreach (DataRow row in staff.Rows)
                        jobs.Add(Convert.ToString(row["Job"]));
                    job.Items.Clear();
                    job.Items.Add("Any job");
                    foreach (string title in jobs)
                        job.Items.Add(title);
                    // This fires filter() while the data source is still unbound. The explicit
                    // call after binding applies the filter to the new view.
                    job.SelectedIndex = 0;
                    staff.DefaultView.Sort = "CA DESC, Name ASC";
                    results.DataSource = staff.DefaultView;
                    results.Columns["UID"].Visible = false;
                    results.Columns["Name"].Width = 190;
                    results.Columns["Job"].Width = 150;
                    results.Columns["Club"].Width = 150;
                    results.Columns["Preferred in possession"].Width = 180;
                    results.Columns["Preferred out of possession"].Width = 185;
                    filter();
                };
                scanWorker.RunWorkerAsync();
            });
            SetupButton(close, "Close", 95, delegate
            {
                dialog.Close();
            });
            actions.Controls.Add(scan);
            actions.Controls.Add(close);
            dialog.CancelButton = close;
            // Scanning starts as soon as the dialog is shown, so results appear without a click.
            dialog.Shown += delegate { scan.PerformClick(); };
            dialog.ShowDialog(this);
        }
    }

    /// <summary>
    /// Flagging the lease makes the running worker drop its result. Clearing the snapshot makes the
    /// next retry start a full read.
    /// </summary>
    private void CancelSquadScan()
    {
        if (squadScan != null) squadScan.Cancelled = true;
        squadScan = null;
        squadSnapshot = null;
    }

    /// <summary>
    /// The order of the checks matters. While players are still loading, nothing starts. Without a
    /// table or snapshot, a full read is started instead. Only after that is a second concurrent
    /// scan refused.
    /// </summary>
    private void RetrySquadScan()
    {
        if (worker.IsBusy || connectionStage == ConnectionStage.Connecting)
        {
            NotifyProduct("Players are still loading. Squad detection will follow automatically.");
            return;
        }
        if (table == null || squadSnapshot == null)
        {
            StartRead();
            return;
        }
        if (squadScan != null)
        {
            NotifyProduct("Squad detection is already running. Player search is available.");
            return;
        }
        BeginSquadScan(squadSnapshot);
    }

    private void BeginSquadScan(Snapshot snapshot)
    {
        try
        {
            BeginSquadScanCore(snapshot);
        }
        catch (Exception error)
        {
            SquadScanFailed(error);
        }
    }

    /// <summary>
    /// Can be reached from a catch block or from a UI callback. The view refresh and the log write
    /// are each wrapped so that a second failure here cannot escape. The diagnostic replaces the
    /// evidence, so the squad view shows why it stopped.
    /// </summary>
    private void SquadScanFailed(Exception error)
    {
        if (squadScan != null) squadScan.Cancelled = true;
        squadScan = null;
        squadEvidence = new SquadEvidence { Diagnostic = "Optional squad analysis stopped: " + error.Message };
        managedSquad = null; squadReport = null;
        try { UpdateSquadView(); UpdateDashboardSquadNeeds(); } catch { }
        try { ProductLog.Write("WARN", "squad.optional_failed", error); } catch { }
    }

    /// <summary>
    /// Runs the squad read on a pool thread against a private copy of UID, CA and PA. The worker
    /// never touches the live table, which can be replaced by a new player read while the scan is
    /// still running.
    /// </summary>
    private void BeginSquadScanCore(Snapshot snapshot)
    {
        if (IsDisposed || table == null) return;
        if (squadScan != null) squadScan.Cancelled = true;
        DataTable copy = new DataTable();
        copy.Columns.Add("UID", typeof(uint));
        copy.Columns.Add("CA", typeof(int));
        copy.Columns.Add("PA", typeof(int));
        foreach (DataRow row in table.Rows)
            copy.Rows.Add(row["UID"], row["CA"], row["PA"]);
        Snapshot input = new Snapshot { Table = copy, Summary = snapshot.Summary, Pid = snapshot.Pid, Build = snapshot.Build };
        squadSnapshot = snapshot;
        // The lease ties this scan to the current table, with a two-minute span. Its Check is
        // given the current UTC time during the read. Every callback tests that squadScan is still
        // this lease and that the lease still accepts the table, so results from a superseded scan
        // or an older table are dropped.
        SquadScanLease lease = new SquadScanLease(table, DateTime.UtcNow, TimeSpan.FromMinutes(2));
        squadScan = lease;
        squadScanMessage = "Identifying your managed club…";
        UpdateSquadView();
        UpdateDashboardSquadNeeds();
        ThreadPool.QueueUserWorkItem(delegate
        {
            SquadEvidence evidence = SquadReader.Load(input.Pid, input, message =>
            {
                // Progress is skipped once the scan is cancelled or the form has no handle.
                // BeginInvoke can still throw if the handle goes away between this test and the
                // call, so that exception is swallowed.
                if (lease.Cancelled || IsDisposed || !IsHandleCreated) return;
                try { BeginInvoke(new Action(delegate
                {
                    if (!ReferenceEquals(squadScan, lease) || !lease.CanAccept(table)) return;
                    squadScanMessage = message;
                    UpdateSquadView();
                })); } catch (InvalidOperationException) { }
            }, delegate { lease.Check(DateTime.UtcNow); });
            if (lease.Cancelled || IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke(new Action(delegate
            {
                if (!ReferenceEquals(squadScan, lease) || !lease.CanAccept(table)) return;
                // The scan slot is cleared before the evidence is accepted. A failure in
                // AcceptSquadEvidence then goes through SquadScanFailed, and RetrySquadScan does
                // not report the scan as still running.
                squadScan = null;
                try
                {
                    AcceptSquadEvidence(evidence);
                    ProductLog.Write("INFO", evidence.Valid ? "squad.detected" : "squad.unavailable");
                    RefreshConnection();
                }
                catch (Exception error) { SquadScanFailed(error); }
            })); } catch (InvalidOperationException) { }
        });
    }

    private Dictionary<string, Dictionary<string, int>> SquadModels()
    {
        Dictionary<string, Dictionary<string, int>> models = new Dictionary<string, Dictionary<string, int>>();
        foreach (string role in RoleCatalog.Names)
            models[role] = RoleCatalog.Preset(role);
        foreach (KeyValuePair<string, Dictionary<string, int>> role in customRoles)
            models["Custom: " + role.Key] = new Dictionary<string, int>(role.Value);
        return models;
    }

    private SquadPlayer SquadInput(DataRow row)
    {
        SquadLink link;
        // Returns null for players the squad evidence does not link. Callers skip those players.
        if (!squadEvidence.Players.TryGetValue((uint)row["UID"], out link))
            return null;
        return new SquadPlayer
        {
            Player = new DiscoverPlayer
            {
                Id = (uint)row["UID"], Name = Convert.ToString(row["Name"]),
                Club = Convert.ToString(row["Club"]), Position = Convert.ToString(row["Position"]),
                Age = Number(row, "Age"), CA = Convert.ToInt32(row["CA"]), PA = Convert.ToInt32(row["PA"])
            },
            Attributes = Values(row), Familiarity = new Dictionary<string, int>(link.Familiarity)
        };
    }

    private void AcceptSquadEvidence(SquadEvidence evidence)
    {
        // Null evidence is treated as empty. A managed squad is set only when the evidence is
        // valid and names exactly one club. Two or more clubs leave it null.
        squadEvidence = evidence ?? new SquadEvidence();
        managedSquad = squadEvidence.Valid && squadEvidence.Clubs.Count == 1 ? squadEvidence.Clubs[0] : null;
        // Resetting the context forces BuildSquadAnalysis to reread the stored preferences for the
        // newly detected manager and club.
        squadPreferenceContext = "";
        InvalidateSquad();
    }

    private void ClearSquadSnapshot()
    {
        // The generation is bumped and all squad caches are cleared together, so nothing from the
        // previous snapshot survives.
        squadGeneration++;
        squadEvidence = new SquadEvidence(); managedSquad = null; squadReport = null;
        internalSquadPlayers.Clear(); squadPreferences.Clear(); squadPreferenceContext = "";
        squadReadyKey = squadPendingKey = ""; squadShownTargets.Clear();
        squadRecommendationCache.Clear(); squadCacheOrder.Clear();
        UpdateSquadView(); UpdateDashboardSquadNeeds();
    }

    private void InvalidateSquad()
    {
        squadGeneration++;
        squadReadyKey = squadPendingKey = "";
        squadRecommendationCache.Clear(); squadCacheOrder.Clear(); squadShownTargets.Clear();
        BuildSquadAnalysis();
        UpdateSquadView(); UpdateDashboardSquadNeeds();
    }

    private void BuildSquadAnalysis()
    {
        squadReport = null;
        internalSquadPlayers.Clear();
        if (table == null || !SquadCoverage.CanAnalyse(squadEvidence.Valid,
            managedSquad != null, managedSquad == null ? 0 : managedSquad.Senior.Count))
            return;
        // The key is workspace path, manager and club, for example "unsaved:12:34". Preferences
        // are reread only when it changes. RefreshSquadWorkspace builds the same string, so the
        // two formats must stay identical.
        string context = (workspace == null ? "unsaved" : workspace.PathName) + ":" +
            managedSquad.ManagerId + ":" + managedSquad.ClubId;
        if (context != squadPreferenceContext)
        {
            squadPreferences = workspace == null ? new Dictionary<string, SquadPreference>()
                : SquadPreferences.Read(workspace.Data, managedSquad.ManagerId, managedSquad.ClubId);
            squadPreferenceContext = context;
        }
        List<SquadPlayer> squad = new List<SquadPlayer>(), internalSquad = new List<SquadPlayer>();
        foreach (DataRow row in table.Rows)
        {
            uint uid = (uint)row["UID"];
            // Players in the internal set or the senior set are analysed. A row without a squad
            // link in the evidence is skipped. The senior list is a subset of the internal list.
            if (!managedSquad.Internal.Contains(uid) && !managedSquad.Senior.Contains(uid)) continue;
            SquadPlayer player = SquadInput(row);
            if (player == null) continue;
            internalSquadPlayers[uid] = player; internalSquad.Add(player);
            if (managedSquad.Senior.Contains(uid)) squad.Add(player);
        }
        squadReport = SquadAnalysisService.Analyse(squad, internalSquad, SquadModels(), squadPreferences);
    }

    private void RefreshSquadWorkspace()
    {
        if (managedSquad == null) return;
        string context = (workspace == null ? "unsaved" : workspace.PathName) + ":" +
            managedSquad.ManagerId + ":" + managedSquad.ClubId;
        if (context != squadPreferenceContext) InvalidateSquad();
    }

    /// <summary>
    /// Safe to call repeatedly, because existing columns are left as they are. "Squad target" is
    /// created without a type, so it holds strings.
    /// </summary>
    private void EnsureSquadSearchColumns()
    {
        if (table == null) return;
        foreach (string column in new[] { "Squad match score", "Squad CA change", "Squad fit" })
            if (!table.Columns.Contains(column)) table.Columns.Add(column, typeof(double));
        if (!table.Columns.Contains("Squad target")) table.Columns.Add("Squad target");
        if (!table.Columns.Contains("Squad eligible")) table.Columns.Add("Squad eligible", typeof(bool));
    }
}
