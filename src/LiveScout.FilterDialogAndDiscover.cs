/*
 * Builds the recruitment filter dialog and the Discover feature of the main form. The dialog edits
 * copies of the current search in its own controls and calls ApplySearch only when Apply passes
 * validation. Discover adds a landing page of category cards and a result bar above the grid.
 * InvalidateDiscover bumps a generation counter and restarts a 250 ms timer, whose tick runs
 * DiscoverService.Analyse on a BackgroundWorker. A finished result is kept only if neither the
 * generation nor the table has changed, and it is then written into Discover columns that
 * DiscoverFilter and DiscoverySort use to filter and sort rows for the active category.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO.Compression;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal partial class LiveScout : Form {
    /// <summary>
    /// Shows a modal dialog whose controls start from CaptureSearch(). Nothing reaches the live
    /// search until Apply builds a new preset, validates it and passes it to ApplySearch. Cancel
    /// and Clear all never touch the live search. showAttributes opens the dialog on the Attributes
    /// tab.
    /// </summary>
    void OpenStructuredFilters(bool showAttributes = false) {
        SearchPreset current = CaptureSearch();
        FlowLayoutPanel first, actions; Panel tabBody;
        using (Form dialog = FeatureDialog("Recruitment filters", new Size(760, 630), 60,
            out first, out tabBody, out actions)) {
            first.Controls.Add(Note("Set your recruitment requirements. Changes stay in this dialog until Apply filters. Enter an attribute range to enable it, or untick Use to skip it. Missing required values are excluded.", 715, 54));
            TabControl tabs = new TabControl(); tabs.Dock = DockStyle.Fill; tabs.ItemSize = new Size(150, 31);
            tabs.SizeMode = TabSizeMode.Fixed;
            tabBody.Controls.Add(tabs);

            // Each DraftPage call adds one tab, so tab order follows call order: General, Ability
            // / potential, Attributes and then Role fit.
            FlowLayoutPanel general = DraftPage(tabs, "General");
            TextBox query = new TextBox(), team = new TextBox();
            query.Text = current.Query; team.Text = current.Club; query.MaxLength = team.MaxLength = 500;
            ComboBox scope = DraftCombo(searchScope, current.Scope);
            ComboBox pos = DraftCombo(position, current.Position), preferred = DraftCombo(foot, current.Foot);
            ComboBox selectedGender = DraftCombo(gender, current.Gender);
            NumericUpDown amin = DraftNumber(0, 100, current.AgeMin), amax = DraftNumber(0, 100, current.AgeMax);
            AddField(general, "Search query", query, 310); AddField(general, "Search within", scope, 310);
            AddField(general, "Club contains", team, 310);
            AddField(general, "Listed position (exact)", pos, 160);
            AddField(general, "Preferred foot", preferred, 145);
            AddField(general, "Gender", selectedGender, 155);
            AddField(general, "Minimum age", amin, 160); AddField(general, "Maximum age", amax, 160);
            general.Controls.Add(Note("Gender uses the validated FM27 club category. Free agents and unreadable categories remain Unknown; Unknown is excluded from Male and Female searches. No name-based guesses. Primary nationality is shown in the player list and exports. Price and contract data are not mapped.", 650, 62));

            FlowLayoutPanel ability = DraftPage(tabs, "Ability / potential");
            NumericUpDown cmin = DraftNumber(0, 200, current.CaMin), cmax = DraftNumber(0, 200, current.CaMax);
            NumericUpDown pmin = DraftNumber(0, 200, current.PaMin), pmax = DraftNumber(0, 200, current.PaMax);
            NumericUpDown gap = DraftNumber(0, 200, current.Gap);
            AddField(ability, "Minimum CA", cmin, 180);
            AddField(ability, "Maximum CA", cmax, 180);
            AddField(ability, "Minimum PA", pmin, 180);
            AddField(ability, "Maximum PA", pmax, 180);
            AddField(ability, "Minimum CA → PA gap", gap, 240);
            ability.Controls.Add(Note("CA and PA use their existing 1–200 scale. The gap is ability headroom; it is not a forecast of future growth.", 650, 65));
            TabPage attributesTab = new TabPage("Attributes");
            attributesTab.BackColor = navy; attributesTab.Padding = new Padding(10);
            tabs.TabPages.Add(attributesTab);
            // Backing table for the attribute editor, with one row per Schema.AttrNames entry. A
            // row whose attribute is missing from the current preset starts unticked with the full
            // 1–20 range.
            DataTable ranges = new DataTable();
            ranges.Columns.Add("Enabled", typeof(bool)); ranges.Columns.Add("Attribute");
            ranges.Columns.Add("Min", typeof(int)); ranges.Columns.Add("Max", typeof(int));
            foreach (string attr in Schema.AttrNames) {
                int[] range; bool enabled = current.Attributes.TryGetValue(attr, out range);
                ranges.Rows.Add(enabled, attr, enabled ? range[0] : 1, enabled ? range[1] : 20);
            }
            DataGridView attributeEditor = EditGrid(ranges); attributesTab.Controls.Add(attributeEditor);
            attributeEditor.Columns["Enabled"].HeaderText = "Use";
            // Commits a checkbox click at once, so the Enabled value reaches the bound table
            // without the user leaving the cell.
            attributeEditor.CurrentCellDirtyStateChanged += (s, e) => { if (attributeEditor.IsCurrentCellDirty && attributeEditor.CurrentCell is DataGridViewCheckBoxCell) attributeEditor.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            // Holds the cell value from the moment editing starts, so CellEndEdit can tell a real
            // change from simply entering and leaving a cell.
            object previousBound = null;
            attributeEditor.CellBeginEdit += (s, e) => { previousBound = attributeEditor.Rows[e.RowIndex].Cells[e.ColumnIndex].Value; };
            // Ticks Use automatically when Min or Max actually changes. For example, changing Min
            // from 1 to 12 enables the row, while opening and closing the cell unchanged does not.
            attributeEditor.CellEndEdit += (s, e) => {
                string column = attributeEditor.Columns[e.ColumnIndex].Name;
                if (column != "Min" && column != "Max") return;
                DataGridViewRow edited = attributeEditor.Rows[e.RowIndex];
                if (!Equals(previousBound, edited.Cells[e.ColumnIndex].Value)) edited.Cells["Enabled"].Value = true;
            };

            FlowLayoutPanel fit = DraftPage(tabs, "Role fit");
            ComboBox selectedRole = DraftCombo(role, current.Role);
            NumericUpDown score = DraftNumber(0, 100, current.Score);
            AddField(fit, "Role model", selectedRole, 360);
            AddField(fit, "Minimum custom role score", score, 250);
            fit.Controls.Add(Note("Scores use the existing weighted attribute model. They do not measure positional familiarity or official FM suitability. Custom role creation remains available in Recruitment tools and the player profile.", 650, 100));

            // Apply handler. Any invalid input shows a message and returns early, leaving the
            // dialog open and the live search unchanged.
            Button apply = new Button(); SetupButton(apply, "Apply filters", 135, (s, e) => {
                // EndEdit fails when the grid rejects the pending cell value, so Apply stops
                // there.
                if (!attributeEditor.EndEdit()) return;
                // Pushes the grid's pending row edit into the DataTable, so the loop below reads
                // the values the user just typed.
                attributeEditor.BindingContext[ranges].EndCurrentEdit();
                // A fresh capture keeps any preset fields this dialog doesn't edit. The lines
                // below overwrite only the fields it shows.
                SearchPreset draft = CaptureSearch();
                draft.Query = query.Text; draft.Scope = Convert.ToString(scope.SelectedItem);
                draft.Club = team.Text; draft.Position = Convert.ToString(pos.SelectedItem);
                draft.Foot = Convert.ToString(preferred.SelectedItem); draft.Gender = Convert.ToString(selectedGender.SelectedItem);
                draft.AgeMin = (int)amin.Value; draft.AgeMax = (int)amax.Value;
                draft.CaMin = (int)cmin.Value; draft.CaMax = (int)cmax.Value;
                draft.PaMin = (int)pmin.Value; draft.PaMax = (int)pmax.Value; draft.Gap = (int)gap.Value;
                draft.Role = Convert.ToString(selectedRole.SelectedItem); draft.Score = (int)score.Value;
                // Attributes are rebuilt from scratch, so unticked rows drop out of the preset.
                draft.Attributes.Clear();
                foreach (DataRow range in ranges.Rows) if (Convert.ToBoolean(range["Enabled"])) {
                int rangeMin, rangeMax;
                // Empty cells become "" here and fail the parse, so a ticked row with a blank
                // bound is rejected. A range such as Min 15 and Max 10 is rejected too.
                if (!int.TryParse(Convert.ToString(range["Min"]), out rangeMin) ||
                    !int.TryParse(Convert.ToString(range["Max"]), out rangeMax) ||
                    rangeMin < 1 || rangeMax > 20 || rangeMin > rangeMax) {
                    MessageBox.Show("Attribute ranges must be whole numbers from 1 to 20, with Min no greater than Max.");
                    return;
                }
                draft.Attributes[Convert.ToString(range["Attribute"])] = new[] { rangeMin, rangeMax };
                }
                // Checks across the whole preset are left to SearchPreset.Validate. Any exception
                // it throws is shown as a message and keeps the dialog open.
                try { draft.Validate(); } catch (Exception ex) { MessageBox.Show(ex.Message, "Check filters"); return; }
                ApplySearch(draft);
                dialog.Close();
            });
            apply.BackColor = accent; apply.ForeColor = navy; actions.Controls.Add(apply);
            // Resets only the dialog's controls to their widest defaults. Until Apply is pressed,
            // the live search keeps its previous values.
            Button clear = new Button(); SetupButton(clear, "Clear all", 110, (s, e) => {
                query.Clear(); team.Clear(); scope.SelectedIndex = 0;
                pos.SelectedIndex = 0; preferred.SelectedIndex = 0; selectedGender.SelectedIndex = 0; amin.Value = 0; amax.Value = 100;
                cmin.Value = pmin.Value = 0; cmax.Value = pmax.Value = 200;
                gap.Value = score.Value = 0;
                // Discards an in-progress cell edit so it can't overwrite the reset row values
                // below.
                attributeEditor.CancelEdit();
                foreach (DataRow range in ranges.Rows) { range["Enabled"] = false; range["Min"] = 1; range["Max"] = 20; }
            });
            actions.Controls.Add(clear);
            Button close = new Button(); SetupButton(close, "Cancel", 100, (s, e) => dialog.Close());
            actions.Controls.Add(close); dialog.CancelButton = close;
            if (showAttributes) tabs.SelectedTab = attributesTab;
            dialog.ShowDialog(this);
        }
    }

    /// <summary>
    /// Builds the Discover landing page and the results bar once, and wires their events. The
    /// landing shares a fill panel with premiumContent, and visibility decides which one shows.
    /// </summary>
    void InstallDiscover() {
        discoverLanding = new Panel();
        discoverLanding.Dock = DockStyle.Fill; discoverLanding.AutoScroll = true;
        discoverLanding.Margin = new Padding(0); discoverLanding.Visible = false;
        Panel content = new Panel(); content.Dock = DockStyle.Fill; content.Margin = new Padding(0);
        // premiumContent is moved into the new content panel, and that panel takes its former cell
        // (1,1) in premiumRoot.
        premiumRoot.Controls.Remove(premiumContent);
        content.Controls.Add(premiumContent); content.Controls.Add(discoverLanding);
        premiumRoot.Controls.Add(content, 1, 1);

        discoverTitle.Text = "Discover";
        discoverTitle.Font = new Font("Segoe UI", 22, FontStyle.Bold); discoverTitle.ForeColor = text;
        discoverLanding.Controls.Add(discoverTitle);
        discoverInsights.ForeColor = muted; discoverInsights.Font = LensTheme.Body;
        discoverInsights.AutoEllipsis = true; discoverLanding.Controls.Add(discoverInsights);
        discoverTopTitle.Text = "TOP DISCOVERIES";
        discoverTopTitle.ForeColor = accent; discoverTopTitle.Font = LensTheme.Bold;
        discoverLanding.Controls.Add(discoverTopTitle);
        discoverTop = new FlowLayoutPanel(); discoverTop.WrapContents = false;
        discoverTop.AutoScroll = true; discoverTop.BackColor = navy;
        discoverLanding.Controls.Add(discoverTop);
        discoverGrid = new FlowLayoutPanel(); discoverGrid.WrapContents = true; discoverGrid.AutoScroll = false;
        discoverLanding.Controls.Add(discoverGrid);
        // Adds one card per DiscoverService category. Unsupported categories also get a card, and
        // OpenDiscovery answers them with a message.
        foreach (DiscoverCategory category in DiscoverService.Categories) {
            LensDiscoverCard card = new LensDiscoverCard();
            card.Category = category; card.AccessibleName = category.Title;
            // Any exception from opening a category goes to FeatureError, so it can't escape the
            // click handler.
            card.Click += (s, e) => { try { OpenDiscovery(category.Id); } catch (Exception ex) { FeatureError(ex); } };
            discoverCards.Add(card); discoverGrid.Controls.Add(card);
        }
        discoverLanding.SizeChanged += (s, e) => LayoutDiscoverLanding();

        discoverResultBar = new FlowLayoutPanel();
        discoverResultBar.Dock = DockStyle.Fill; discoverResultBar.WrapContents = false;
        discoverResultBar.AutoScroll = true; discoverResultBar.Margin = new Padding(0); discoverResultBar.Visible = false;
        // Inserts the result bar as row 3 and moves the grid split down to row 4. Style 3 is
        // removed first. When three styles remain, the appended Absolute 0 and Percent 100 styles
        // land at indexes 3 and 4, so the bar starts collapsed and the split fills the rest.
        searchResultsLayout.SuspendLayout();
        searchResultsLayout.ColumnStyles.Clear(); searchResultsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        searchResultsLayout.Controls.Remove(split);
        searchResultsLayout.RowCount = 5;
        searchResultsLayout.RowStyles.RemoveAt(3);
        searchResultsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 0f));
        searchResultsLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        searchResultsLayout.Controls.Add(discoverResultBar, 0, 3);
        searchResultsLayout.Controls.Add(split, 0, 4);
        searchResultsLayout.ResumeLayout();
        Button back = new Button();
        SetupButton(back, "Discover categories", 150, (s, e) => SetPremiumPage("Discover"));
        discoverResultBar.Controls.Add(back);
        SetCombo(discoverAge, "Any age", "U18", "U21", "U23", "24–29", "30+");
        discoverAge.Width = 98; discoverResultBar.Controls.Add(discoverAge);
        SetCombo(discoverPosition, "ALL", "GK", "DEF", "MID", "ATT");
        discoverPosition.Width = 85; discoverResultBar.Controls.Add(discoverPosition);
        discoverRole.DropDownStyle = ComboBoxStyle.DropDownList; discoverRole.Width = 190;
        discoverRole.BackColor = panel; discoverRole.ForeColor = text;
        discoverResultBar.Controls.Add(discoverRole);
        premiumTips.SetToolTip(discoverRole, "Active existing preset or custom role. No separate scoring algorithm or duty is created.");
        SetupButton(discoverWhy, "Why this player?", 145,
            (s, e) => ExplainDiscovery(Current()));
        discoverResultBar.Controls.Add(discoverWhy);
        Button refine = new Button();
        SetupButton(refine, "Criteria / Refine", 135, (s, e) => ShowDiscoveryCriteria());
        discoverResultBar.Controls.Add(refine);
        Button viewInSearch = new Button();
        SetupButton(viewInSearch, "View in Recruitment Search", 210, (s, e) => SetPremiumPage("Players"));
        discoverResultBar.Controls.Add(viewInSearch);
        // The syncingDiscover guard stops UpdateDiscoverView's own selection changes from feeding
        // back into the filter.
        discoverAge.SelectedIndexChanged += (s, e) => {
            if (syncingDiscover) return; discoveryAge = Convert.ToString(discoverAge.SelectedItem);
            Filter();
        };
        discoverPosition.SelectedIndexChanged += (s, e) => {
            if (syncingDiscover) return; discoveryGroup = Convert.ToString(discoverPosition.SelectedItem); Filter();
        };
        // The result-bar role list mirrors the main role combo, and any choice made here is
        // written back to that combo.
        discoverRole.SelectedIndexChanged += (s, e) => {
            if (!syncingDiscover && discoverRole.SelectedItem != null) role.SelectedItem = discoverRole.SelectedItem;
        };
        // Debounce timer: each InvalidateDiscover restarts it, and the tick stops it before
        // starting analysis, so a burst of changes within 250 ms leads to one analysis run.
        discoverDelay.Interval = 250;
        discoverDelay.Tick += (s, e) => { discoverDelay.Stop(); BeginDiscoverAnalysis(); };
        // Bumping the generation on close makes any analysis still running discard its result when
        // it completes.
        FormClosed += (s, e) => { discoveryGeneration++; discoverDelay.Stop(); discoverDelay.Dispose(); };
        // Tooltips and left clicks on the Discovery column explain the active category's hit for
        // that row. Rows without a hit get no tooltip.
        this.grid.CellToolTipTextNeeded += (s, e) => {
            if (e.RowIndex < 0 || e.ColumnIndex < 0 ||
                this.grid.Columns[e.ColumnIndex].Name != "Discovery") return;
            DataRowView view = this.grid.Rows[e.RowIndex].DataBoundItem as DataRowView;
            DiscoverHit hit = view == null ? null : DiscoveryHit(view.Row);
            if (hit != null) e.ToolTipText = hit.Why;
        };
        this.grid.CellMouseClick += (s, e) => {
            if (e.Button == MouseButtons.Left && e.RowIndex >= 0 && e.ColumnIndex >= 0 &&
                this.grid.Columns[e.ColumnIndex].Name == "Discovery") {
                DataRowView view = this.grid.Rows[e.RowIndex].DataBoundItem as DataRowView;
                if (view != null) ExplainDiscovery(view.Row);
            }
        };
        searchMenu.Items.Add("Why this Discover result?", null, (s, e) => {
            try { ExplainDiscovery(Current()); }
            catch (Exception ex) { FeatureError(ex); }
        });
        UpdateDiscoverView();
    }

    /// <summary>
    /// Adds the Discover columns to the loaded table when they are missing, so calling it again
    /// changes nothing. There is one double column per supported category plus the tie fit, score
    /// and Discovery text columns.
    /// </summary>
    void EnsureDiscoverColumns() {
        if (table == null) return;
        foreach (DiscoverCategory category in DiscoverService.Categories)
            if (category.Supported && !table.Columns.Contains("Discover_" + category.Id))
                table.Columns.Add("Discover_" + category.Id, typeof(double));
        if (!table.Columns.Contains("Discover tie fit")) table.Columns.Add("Discover tie fit", typeof(double));
        if (!table.Columns.Contains("Discover score")) table.Columns.Add("Discover score", typeof(double));
        if (!table.Columns.Contains("Discovery")) table.Columns.Add("Discovery", typeof(string));
    }

    /// <summary>
    /// Drops the current snapshot and bumps the generation, so any analysis in flight is ignored
    /// when it finishes. Once the landing exists, it restarts the debounce timer and shows the
    /// analysing state.
    /// </summary>
    void InvalidateDiscover() {
        discoveryGeneration++; discovery = null; discoveryTable = null;
        if (table != null) EnsureDiscoverColumns();
        if (discoverLanding == null) return;
        discoverDelay.Stop(); discoverDelay.Start(); UpdateDiscoverView();
    }

    /// <summary>
    /// Copies every row into DiscoverPlayer inputs on the UI thread, so the worker reads only this
    /// list and never the DataTable. The generation, table and role are captured now so the
    /// completed handler can tell whether its result is stale.
    /// </summary>
    void BeginDiscoverAnalysis() {
        if (table == null || IsDisposed) return;
        int generation = discoveryGeneration;
        DataTable source = table;
        string chosen = Convert.ToString(role.SelectedItem);
        List<DiscoverPlayer> inputs = new List<DiscoverPlayer>();
        // The (uint) cast unboxes UID, so the column has to hold uint values. Missing Age or Role
        // score become null rather than zero.
        foreach (DataRow row in source.Rows) inputs.Add(new DiscoverPlayer {
            Id = (uint)row["UID"], Name = Convert.ToString(row["Name"]), Club = Convert.ToString(row["Club"]),
            Position = Convert.ToString(row["Position"]), CA = Convert.ToInt32(row["CA"]), PA = Convert.ToInt32(row["PA"]),
            Age = row.IsNull("Age") ? (int?)null : Convert.ToInt32(row["Age"]),
            Fit = row.IsNull("Role score") ? (double?)null : Convert.ToDouble(row["Role score"]),
            FullRole = CompleteModel(row)
        });
        UpdateDiscoverView();
        BackgroundWorker calculation = new BackgroundWorker();
        calculation.DoWork += (s, e) => e.Result = DiscoverService.Analyse(inputs, chosen);
        calculation.RunWorkerCompleted += (s, e) => {
            calculation.Dispose();
            // The result is dropped if the form has closed, another invalidation happened, or a
            // different table was loaded meanwhile.
            if (IsDisposed || generation != discoveryGeneration || !ReferenceEquals(source, table)) return;
            if (e.Error != null) { discoverInsights.Text = "Discover analysis failed: " + e.Error.Message; return; }
            discovery = (DiscoverSnapshot)e.Result; discoveryTable = source;
            // BeginLoadData suspends notifications and index maintenance while every row is
            // rewritten. The finally block restores them even if a write throws.
            source.BeginLoadData();
            try {
                foreach (DataRow row in source.Rows) {
                    uint id = (uint)row["UID"];
                    // Rows without a complete role model or a role score get -1, so they sort
                    // below every real fit in the elite ordering.
                    row["Discover tie fit"] = CompleteModel(row) && !row.IsNull("Role score")
                        ? Convert.ToDouble(row["Role score"]) : -1d;
                    // Reading discovery.Results by category id expects the snapshot to hold a
                    // result for every supported category. Players with no hit get DBNull, which
                    // DiscoverFilter's IS NOT NULL clause excludes.
                    foreach (DiscoverCategory category in DiscoverService.Categories) if (category.Supported) {
                        DiscoverHit hit;
                        row["Discover_" + category.Id] = discovery.Results[category.Id].ById.TryGetValue(id, out hit)
                            ? (object)hit.Score : DBNull.Value;
                    }
                }
                PopulateDiscoverySignals();
            } finally { source.EndLoadData(); }
            UpdateDiscoverView();
            // Re-filtering is needed only when a category is open, because DiscoverFilter gave "1
            // = 0" while no valid snapshot existed.
            if (activeDiscovery.Length > 0) Filter();
            Columns();
        };
        calculation.RunWorkerAsync();
    }

    /// <summary>
    /// Writes the active category's score and signal text into every row. Without a hit, both are
    /// blank, so calling it after clearing the active category empties the columns.
    /// </summary>
    void PopulateDiscoverySignals() {
        if (table == null) return;
        foreach (DataRow row in table.Rows) {
            DiscoverHit hit = DiscoveryHit(row);
            row["Discover score"] = hit == null ? (object)DBNull.Value : hit.Score;
            row["Discovery"] = hit == null ? "" : hit.Signal;
        }
    }

    /// <summary>
    /// Returns null unless a snapshot exists, the row belongs to the table that was analysed, a
    /// category is active and the player has a hit in it.
    /// </summary>
    DiscoverHit DiscoveryHit(DataRow row) {
        if (row == null || discovery == null || !ReferenceEquals(row.Table, discoveryTable) ||
            activeDiscovery.Length == 0) return null;
        DiscoverResult result; DiscoverHit hit;
        return discovery.Results.TryGetValue(activeDiscovery, out result) &&
               result.ById.TryGetValue((uint)row["UID"], out hit) ? hit : null;
    }

    /// <summary>
    /// Builds a DataView row filter for the active category. An empty string means no Discover
    /// filter, while "1 = 0" hides every row while the snapshot is missing or belongs to an older
    /// table.
    /// </summary>
    string DiscoverFilter() {
        if (activeDiscovery.Length == 0) return "";
        if (discovery == null || !ReferenceEquals(table, discoveryTable)) return "1 = 0";
        string sql = "[Discover_" + activeDiscovery + "] IS NOT NULL", group = DiscoverService.PositionGroup(discoveryGroup);
        if (group.Length > 0) sql += " AND " + group;
        // The brackets overlap: U18 is Age < 18, but U21 and U23 include the boundary age. An
        // 18-year-old passes U21 and U23 but not U18, and a 21-year-old passes U21.
        if (discoveryAge == "U18") sql += " AND Age < 18";
        else if (discoveryAge == "U21") sql += " AND Age <= 21";
        else if (discoveryAge == "U23") sql += " AND Age <= 23";
        else if (discoveryAge == "24–29") sql += " AND Age >= 24 AND Age <= 29";
        else if (discoveryAge == "30+") sql += " AND Age >= 30";
        return sql;
    }

    /// <summary>
    /// The elite category ranks by CA and uses role fit only to break ties. Every other category
    /// ranks by its Discover score. Name and UID come last so equal values fall into a fixed order.
    /// </summary>
    string DiscoverySort() {
        return activeDiscovery == "elite" ? "CA DESC, [Discover tie fit] DESC, PA DESC, Name ASC, UID ASC" :
            "[Discover score] DESC, PA DESC, CA DESC, Name ASC, UID ASC";
    }

    /// <summary>
    /// Opens a category's result view. Unknown ids do nothing, unsupported ones show their
    /// Unavailable text, and a missing table shows a load prompt.
    /// </summary>
    void OpenDiscovery(string id) {
        DiscoverCategory category = DiscoverService.Category(id);
        if (category == null) return;
        if (!category.Supported) {
            MessageBox.Show(this, category.Unavailable, "Discover · " + category.Title,
                MessageBoxButtons.OK, MessageBoxIcon.Information); return;
        }
        if (table == null) {
            MessageBox.Show(this, "Load a Football Manager save first, then choose Reload from FM.", "Discover"); return;
        }
        bool changed = activeDiscovery != id;
        // Only switching to a different category resets the filters, age and position choices,
        // first tab and sort. Reopening the current category keeps the user's refinements.
        if (changed) {
            ResetFilters(); activeDiscovery = id; discoveryAge = "Any age"; discoveryGroup = "ALL";
            initializing = true; tabs.SelectedIndex = 0; initializing = false;
            // The signal columns are refilled for the new category, and its sort is kept in
            // pendingSearchSort rather than set directly.
            PopulateDiscoverySignals(); pendingSearchSort = DiscoverySort();
        }
        SetPremiumPage("DiscoverResults"); Filter(); Columns();
        // After a switch, selection moves to the first row's Name cell and the grid scrolls back
        // to its left edge.
        if (changed && grid.Rows.Count > 0) { grid.CurrentCell = grid.Rows[0].Cells["Name"]; grid.HorizontalScrollingOffset = 0; }
        UpdateDiscoverView();
    }

    /// <summary>
    /// Leaves Discover mode. With the category blank, the signal columns empty out, and a sort that
    /// refers to Discover columns is dropped, because those columns now hold no values.
    /// </summary>
    void ClearDiscovery() {
        activeDiscovery = ""; discoveryGroup = "ALL"; discoveryAge = "Any age";
        if (discoverResultBar != null) {
            discoverResultBar.Visible = false;
            searchResultsLayout.RowStyles[3].Height = 0;
        }
        if (table != null) { PopulateDiscoverySignals(); if (table.DefaultView.Sort.Contains("Discover")) table.DefaultView.Sort = ""; }
        if (premiumPage == "DiscoverResults") SetPremiumPage("Players");
    }

    /// <summary>
    /// Refreshes the landing text, the cards, the featured strip and the result-bar controls from
    /// the current state. Counts show only when the snapshot belongs to the loaded table.
    /// </summary>
    void UpdateDiscoverView() {
        if (discoverLanding == null) return;
        bool analysed = discovery != null && ReferenceEquals(table, discoveryTable);
        // The summary reads the wonderkids and perfect-fits results directly, so the snapshot must
        // contain both ids.
        discoverInsights.Text = "Find standout players without building the search yourself." + Environment.NewLine +
            (table == null ? "Recruitment intelligence across your loaded database. Load a save to begin." :
             (!analysed ? "Analysing recruitment database…" :
              discovery.Count.ToString("N0") + " players analysed  ·  " + discovery.Results["wonderkids"].Hits.Count.ToString("N0") +
              " wonderkids  ·  " + discovery.Results["perfect-fits"].Hits.Count.ToString("N0") +
              " complete role matches  ·  snapshot, not live tracking"));
        foreach (LensDiscoverCard card in discoverCards) {
            DiscoverCategory category = card.Category;
            card.Count = !category.Supported ? "Data unavailable" : !analysed ? "—" : 
                discovery.Results[category.Id].Hits.Count.ToString("N0") + " players";
            card.Preview = !category.Supported ? category.Unavailable :
                !analysed ? "Results use the full loaded database, independently of search filters." :
                discovery.Results[category.Id].Hits.Count == 0 ? "No players meet these rules in this save." :
                "Leading target: " + discovery.Results[category.Id].Hits[0].Player.Name;
            card.AccessibleDescription = category.Description + " " + card.Count;
            premiumTips.SetToolTip(card, analysed ? discovery.Results[category.Id].Rules : category.Description);
            card.Invalidate();
        }
        // Disposing a control removes it from its parent's Controls, so the loop ends once the
        // strip is empty.
        discoverTop.SuspendLayout(); while (discoverTop.Controls.Count > 0) discoverTop.Controls[0].Dispose();
        if (analysed) {
            // Each of the four featured categories shows its highest-listed hit not already
            // featured. For example, if the top wonderkid also leads ceilings, the ceilings slot
            // takes its next player, so no player appears twice.
            HashSet<uint> used = new HashSet<uint>();
            foreach (string id in new[] { "wonderkids", "ceilings", "perfect-fits", "ready-now" }) {
                DiscoverResult result = discovery.Results[id];
                DiscoverHit hit = result.Hits.Find(candidate => !used.Contains(candidate.Player.Id));
                if (hit == null) continue;
                used.Add(hit.Player.Id);
                discoverTop.Controls.Add(DiscoveryFeatured(result.Category, hit));
            }
        }
        discoverTop.ResumeLayout();
        // While syncingDiscover is set, the selection handlers ignore these programmatic changes,
        // so copying the role list and selections does not re-filter or write back to the main
        // role combo.
        syncingDiscover = true;
        try {
            discoverRole.Items.Clear(); foreach (object item in role.Items) discoverRole.Items.Add(item);
            discoverRole.SelectedItem = role.SelectedItem; discoverAge.SelectedItem = discoveryAge;
            discoverPosition.SelectedItem = discoveryGroup;
        } finally { syncingDiscover = false; }
        // The bar shows only when a category is active and the landing page is not in front.
        bool resultMode = activeDiscovery.Length > 0 && premiumPage != "Discover";
        discoverResultBar.Visible = resultMode;
        // The result bar row gets its height in results mode, scaled by DPI; at zero it takes no
        // space above the grid. A squad scope shares the row, so it is left to UpdateSquadSearchBar.
        if (resultMode || squadSearch == null) searchResultsLayout.RowStyles[3].Height = resultMode ? 58 * DpiScale() : 0;
        LayoutDiscoverLanding();
    }
}
