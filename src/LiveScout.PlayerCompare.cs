/*
 * Builds the Player Compare and Shortlist pages inside the premium area, plus a compare tray
 * docked under it. InstallDecisions must run first, because it creates the hidden pages and the
 * tray row; until then, LayoutDecisions and RefreshDecisionPages return without doing anything.
 * Players enter the shared decisionSelection through AddComparePlayers or the picker dialog and
 * leave through RemoveCompared or a clear. Each change redraws the tray and rebuilds the visible
 * page from scratch. DecisionData caches per-player analysis by UID and drops the cache whenever
 * the loaded table instance or the role-model signature changes.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

    internal partial class LiveScout : Form
    {
        /// <summary>
        /// Runs an action and sends any exception to FeatureError, so a failing decision action
        /// does not escape into the caller's event handler.
        /// </summary>
        void TryDecision(Action action)
        {
            try { action(); }
            catch (Exception error) { FeatureError(error); }
        }

        /// <summary>
        /// Counts the rows in the Targets table that belong to activeList and whose Status
        /// metadata, read with "Watching" as the default, is not archived. Returns 0 when no
        /// workspace is loaded.
        /// </summary>
        int ActiveTargetCount()
        {
            if (workspace == null) return 0;
            int count = 0;
            foreach (DataRow target in workspace.Data.Tables["Targets"].Rows)
                if (Convert.ToString(target["ListId"]) == activeList &&
                    !TargetWorkflow.Archived(TargetWorkflow.Get(TargetWorkflow.Metadata(workspace.Data, activeList, Convert.ToUInt32(target["UID"])), "Status", "Watching")))
                    count++;
            return count;
        }

        /// <summary>
        /// Creates a button whose click handler catches exceptions the same way TryDecision does.
        /// </summary>
        Button DecisionButton(string caption, int width, Action action)
        {
            var button = new Button();
            SetupButton(button, caption, width, delegate { try { action(); } catch (Exception error) { FeatureError(error); } });
            return button;
        }

        /// <summary>
        /// Read-only dropdown that preselects the first entry when there is one, so SelectedItem is
        /// not null for a non-empty list; an empty list leaves nothing selected.
        /// </summary>
        ComboBox DecisionChoice(IEnumerable<string> choices, int width)
        {
            var choice = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = width, BackColor = panel, ForeColor = text };
            foreach (var item in choices) choice.Items.Add(item);
            if (choice.Items.Count > 0) choice.SelectedIndex = 0;
            return choice;
        }

        /// <summary>
        /// Two-row heading: a fixed 33 px row holds the large title, and the subtitle takes the
        /// remaining height.
        /// </summary>
        Control DecisionHeading(string title, string subtitle)
        {
            var heading = new TableLayoutPanel
            { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = new Padding(0) };
            heading.RowStyles.Add(new RowStyle(SizeType.Absolute, 33));
            heading.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            heading.Controls.Add(CardLabel(title, 20, text, true), 0, 0);
            heading.Controls.Add(CardLabel(subtitle, 10, muted, false), 0, 1);
            return heading;
        }

        /// <summary>
        /// Single-row toolbar that scrolls horizontally instead of wrapping when its buttons
        /// overflow.
        /// </summary>
        FlowLayoutPanel DecisionBar()
        {
            return new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, WrapContents = false, Margin = new Padding(0), Padding = new Padding(0) };
        }

        void InstallDecisions()
        {
            // The decision pages are added beside premiumContent in the same parent, so
            // LayoutDecisions can swap between them by toggling visibility.
            var host = premiumContent.Parent;
            comparePage = new Panel { Dock = DockStyle.Fill, Visible = false, Padding = new Padding(18, 10, 14, 6) };
            shortlistPage = new Panel { Dock = DockStyle.Fill, Visible = false, Padding = new Padding(18, 10, 14, 6) };
            host.Controls.Add(comparePage);
            host.Controls.Add(shortlistPage);
            // Adds a third row to premiumRoot with zero height, so the tray stays collapsed until
            // LayoutDecisions gives the row a height once a player is selected.
            premiumRoot.RowCount = 3;
            premiumRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));
            compareTray = DecisionBar();
            compareTray.BackColor = LensTheme.Sidebar;
            compareTray.Padding = new Padding(12, 4, 4, 0);
            premiumRoot.Controls.Add(compareTray, 0, 2);
            premiumRoot.SetColumnSpan(compareTray, 2);
            // Changing the role clears cached analyses; the pages rebuild only while Compare or
            // Shortlist is showing.
            role.SelectedIndexChanged += delegate { decisionCache.Clear(); if (premiumPage == "Compare" || premiumPage == "Shortlist") RefreshDecisionPages(); };
            UpdateCompareTray();
        }

        /// <summary>
        /// Shows only the page that matches premiumPage. When a decision page is active, it hides
        /// the other premium views and brings the chosen page to the front.
        /// </summary>
        void LayoutDecisions()
        {
            if (comparePage == null) return;
            bool comparing = premiumPage == "Compare", shortlisting = premiumPage == "Shortlist";
            comparePage.Visible = comparing;
            shortlistPage.Visible = shortlisting;
            if (comparing || shortlisting)
            {
                premiumContent.Visible = false; discoverLanding.Visible = false;
                if (squadPage != null) squadPage.Visible = false;
                (comparing ? comparePage : shortlistPage).BringToFront();
            }
            // The tray row is 44 px scaled by DpiScale while any player is selected, for example
            // 66 px at a scale of 1.5, and collapses to 0 when the selection is empty.
            premiumRoot.RowStyles[2].Height = decisionSelection.Ids.Count > 0 ? 44f * DpiScale() : 0f;
        }

        /// <summary>
        /// Builds a key from the selected role, the model entries, every custom role's weights and
        /// the attribute rules, joined with "|". Any change to these inputs changes the key, which
        /// makes DecisionData drop its cache.
        /// </summary>
        string DecisionSignature()
        {
            var parts = new List<string> { Convert.ToString(role.SelectedItem) };
            foreach (var item in model) parts.Add(item.Key + item.Value);
            foreach (var pair in customRoles)
            {
                parts.Add(pair.Key);
                foreach (var weight in pair.Value) parts.Add(weight.Key + weight.Value);
            }
            foreach (var rule in attributeRules) parts.Add(rule.Key + rule.Value[0] + ":" + rule.Value[1]);
            return string.Join("|", parts.ToArray());
        }

        DecisionPlayer DecisionData(DataRow row)
        {
            // A null row yields null; callers such as CompareHeader treat null as a player missing
            // from the current snapshot.
            if (row == null) return null;
            string signature = DecisionSignature();
            // The table is compared by reference, so a reload that produces a new DataTable
            // instance invalidates the cache even when its contents are identical.
            if (!ReferenceEquals(decisionCacheTable, table) || decisionModelKey != signature)
            { decisionCache.Clear(); decisionCacheTable = table; decisionModelKey = signature; }
            uint id = Convert.ToUInt32(row["UID"]);
            DecisionPlayer cached;
            // AnalysePlayer runs only on a cache miss; later lookups for the same UID reuse the
            // stored DecisionPlayer until the cache is cleared.
            if (decisionCache.TryGetValue(id, out cached)) return cached;
            var analysis = AnalysePlayer(row);
            // Fit is left null when the analysis has no score, and the pages then show "—" instead
            // of a number.
            var player = new DecisionPlayer
            {
                Id = id, Gender = GenderInfo.Read(row), Name = Convert.ToString(row["Name"]), Position = Convert.ToString(row["Position"]),
                Club = Convert.ToString(row["Club"]), Age = Number(row, "Age"), CA = Convert.ToInt32(row["CA"]), PA = Convert.ToInt32(row["PA"]),
                Attributes = Values(row), Analysis = analysis, Fit = analysis.HasScore ? (double?)analysis.Score : null,
                Coverage = analysis.Coverage, BestRole = analysis.BestRole
            };
            decisionCache[id] = player;
            return player;
        }

        /// <summary>
        /// The refreshingDecisions flag makes any nested call during a rebuild return at once. The
        /// finally block resets the flag even when building a page throws.
        /// </summary>
        void RefreshDecisionPages()
        {
            if (comparePage == null || refreshingDecisions) return;
            refreshingDecisions = true;
            try
            {
                UpdateCompareTray();
                // Rebuilds only the page that is currently shown; a hidden page keeps its old
                // controls until it is opened again.
                if (premiumPage == "Compare") BuildComparePage();
                if (premiumPage == "Shortlist") BuildShortlistPage();
                LayoutDecisions();
            }
            finally { refreshingDecisions = false; }
        }

        /// <summary>
        /// Clears the selection and the cache, and sets decisionCacheTable to null so the next
        /// DecisionData call starts fresh against whatever table is loaded.
        /// </summary>
        void ResetDecisionSnapshot()
        {
            targetPresentation = "Table";
            decisionSelection.Clear();
            decisionCache.Clear();
            decisionCacheTable = null;
            RefreshDecisionPages();
        }

        void AddComparePlayers(List<DataRow> rows, bool open)
        {
            // Does nothing unless the "compare" product feature is available.
            if (!RequireProductFeature("compare")) return;
            foreach (var row in rows)
                if (row != null && ReferenceEquals(row.Table, table))
                {
                    uint id = Convert.ToUInt32(row["UID"]);
                    // When Add returns false, a message is shown and the remaining rows in the
                    // list are not added.
                    if (!decisionSelection.Add(id, Convert.ToString(row["Name"])))
                    { MessageBox.Show(this, "Maximum 3 players. Remove a player from the comparison tray first.", "Player Compare"); break; }
                }
            UpdateCompareTray();
            // With open set, it also switches to the Compare page; the picker passes false and
            // refreshes on its own.
            if (open) SetPremiumPage("Compare");
        }

        void RemoveCompared(uint id)
        {
            // After the id is removed from the selection, the tray and the active page are rebuilt
            // to match.
            decisionSelection.Remove(id);
            RefreshDecisionPages();
        }

        void UpdateCompareTray()
        {
            if (compareTray == null) return;
            compareTray.SuspendLayout();
            while (compareTray.Controls.Count > 0) compareTray.Controls[0].Dispose();
            var title = CardLabel("COMPARE · " + decisionSelection.Ids.Count + " / 3", 9, accent, true);
            title.Dock = DockStyle.None; title.Size = new Size(126, 28);
            compareTray.Controls.Add(title);
            foreach (uint id in decisionSelection.Ids)
            {
                string name = decisionSelection.Names[id];
                // Shortens long names for the button: a 25-character name becomes its first 19
                // characters followed by "…", 20 characters in all.
                if (name.Length > 20) name = name.Substring(0, 19) + "…";
                // Each iteration captures its own id, so each button removes only its own player.
                var remove = DecisionButton(name + "  ×", 180, delegate { RemoveCompared(id); });
                // The accessible name keeps the full, untruncated player name.
                remove.AccessibleName = "Remove " + decisionSelection.Names[id] + " from comparison";
                compareTray.Controls.Add(remove);
            }
            compareTray.Controls.Add(DecisionButton("Compare now", 125, delegate { SetPremiumPage("Compare"); }));
            compareTray.Controls.Add(DecisionButton("Add player", 108, PickComparePlayer));
            // Runs LayoutDecisions so the tray row grows or collapses to match the new selection
            // count.
            LayoutDecisions(); compareTray.ResumeLayout();
        }

        void PickComparePlayer()
        {
            if (table == null) { MessageBox.Show(this, "Load players from FM first."); return; }
            // Refuses to open the picker once the selection has reached CompareSelection.Maximum.
            if (decisionSelection.Ids.Count >= CompareSelection.Maximum) { MessageBox.Show(this, "Maximum 3 players. Remove or replace one first."); return; }
            FlowLayoutPanel top, buttons; Panel body;
            using (var picker = FeatureDialog("Add player to comparison", new Size(690, 540), 80, out top, out body, out buttons))
            {
                top.Controls.Add(Note("Search the loaded database by name or club. Your Recruitment Search filters stay unchanged.", 640, 36));
                var query = new TextBox { Width = 625, BackColor = panel, ForeColor = text }; top.Controls.Add(query);
                // A separate DataView over the table lets the search filter rows in the dialog
                // without changing the main search results.
                var candidates = new DataView(table); var pick = ReadGrid(table); pick.DataSource = candidates;
                pick.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
                // Only Name, Age, Club and Position are shown. Name and Club are 210 px wide and
                // the others are 100 px.
                foreach (DataGridViewColumn column in pick.Columns)
                { column.Visible = Array.IndexOf(new[] { "Name", "Age", "Club", "Position" }, column.Name) >= 0; column.Width = column.Name == "Name" || column.Name == "Club" ? 210 : 100; }
                body.Controls.Add(pick);
                // An empty query clears the filter. Otherwise rows match when the Name or Club
                // contains the text, after it has passed through Like.
                query.TextChanged += delegate { candidates.RowFilter = query.Text.Length == 0 ? "" : "Name LIKE '%" + Like(query.Text) + "%' OR Club LIKE '%" + Like(query.Text) + "%'"; };
                // Adds the highlighted row without switching pages, closes the dialog, then
                // rebuilds the decision pages. It does nothing when no row is current.
                Action add = delegate {
                    var view = pick.CurrentRow == null ? null : pick.CurrentRow.DataBoundItem as DataRowView;
                    if (view == null) return;
                    AddComparePlayers(new List<DataRow> { view.Row }, false); picker.Close(); RefreshDecisionPages(); };
                buttons.Controls.Add(DecisionButton("Add to comparison", 175, add));
                buttons.Controls.Add(DecisionButton("Cancel", 95, delegate { picker.Close(); }));
                // A double-click on a data row adds it; RowIndex is negative for header clicks,
                // which are ignored.
                pick.CellDoubleClick += delegate(object sender, DataGridViewCellEventArgs e) { if (e.RowIndex >= 0) add(); };
                picker.ShowDialog(this);
            }
        }

        /// <summary>
        /// Labels where a target came from, checking in order: an active squad search, then an
        /// active Discover category (falling back to "Discover" when it cannot be resolved), then
        /// the current page.
        /// </summary>
        string TargetSource()
        {
            if (squadSearch != null) return "Squad Intelligence · " + squadSearch.Mode;
            if (activeDiscovery.Length > 0) { var category = DiscoverService.Category(activeDiscovery); return category == null ? "Discover" : category.Title; }
            return premiumPage == "Compare" ? "Player Compare" : "Recruitment Search";
        }

        string TargetNeed()
        {
            // Returns empty unless a squad search is running in a mode other than Roster.
            // Otherwise it returns the searched position, followed by that position's status when
            // the squad report has a matching entry.
            if (squadSearch == null || squadSearch.Mode == "Roster") return "";
            var need = squadReport == null ? null : squadReport.Positions.Find(delegate(SquadPositionAnalysis item) { return item.Position.Id == squadSearch.Position; });
            return squadSearch.Position + (need == null ? "" : " · " + need.Status);
        }

        string TargetProfileSummary(uint uid)
        {
            if (workspace == null) return "";
            // Looks up the target entry by the composite key of active list and UID.
            var entry = workspace.Data.Tables["Targets"].Rows.Find(new object[] { activeList, uid });
            if (entry == null) return "";
            var metadata = TargetWorkflow.Metadata(workspace.Data, activeList, uid);
            // Returns nothing when the stored entry does not match the current metadata and player
            // row according to TargetWorkflow.Matches.
            if (!TargetWorkflow.Matches(entry, metadata, FindPlayer(uid))) return "";
            int priority = TargetWorkflow.Priority(metadata);
            // Clamps the priority to 0 to 4 before indexing Priorities, so a stored 7 reads as
            // index 4 and -1 reads as index 0.
            return "\r\n\r\nSHORTLIST · " + TargetWorkflow.Get(metadata, "Status", "Watching") + " · " + TargetWorkflow.Priorities[Math.Max(0, Math.Min(4, priority))] + "\r\n" + Convert.ToString(entry["Note"]);
        }

        void ShowTargetEntry(uint uid)
        {
            if (workspace == null) return;
            var metadata = TargetWorkflow.Metadata(workspace.Data, activeList, uid);
            // Opens the archive view only when the player's own status counts as archived, so the
            // entry lands in the view that can show it.
            targetArchive = TargetWorkflow.Archived(TargetWorkflow.Get(metadata, "Status", "Watching"));
            // Resets every shortlist filter to its widest value, so none of them can hide the
            // requested entry.
            targetPresentation = "Table"; targetQuery = ""; targetTag = ""; targetStatus = "All statuses";
            targetPriority = "All priorities"; targetPosition = "Any position"; targetModel = "Any best role";
            targetAge = 100; targetMinFit = 0;
            SetPremiumPage("Shortlist");
            if (targetGrid != null)
                foreach (DataGridViewRow row in targetGrid.Rows)
                {
                    var view = row.DataBoundItem as DataRowView;
                    // This unboxing cast requires the bound UID column to hold uint values.
                    if (view != null && (uint)view["UID"] == uid)
                    {
                        // Moving the current cell to the Player column scrolls the matching row
                        // into view and highlights it.
                        targetGrid.CurrentCell = row.Cells["Player"]; row.Selected = true; break;
                    }
                }
        }

        /// <summary>
        /// Tabs of a fixed 138 by 32 px, drawn by hand. The selected tab gets the panel background,
        /// accent text and a 2 px accent underline inset 6 px from each side.
        /// </summary>
        TabControl DecisionTabs(params string[] names)
        {
            var tabs = new LensDecisionTabs
            { Dock = DockStyle.Fill, DrawMode = TabDrawMode.OwnerDrawFixed, ItemSize = new Size(138, 32), SizeMode = TabSizeMode.Fixed };
            foreach (var name in names) tabs.TabPages.Add(new TabPage(name) { BackColor = navy, ForeColor = text, Padding = new Padding(8) });
            tabs.DrawItem += delegate(object sender, DrawItemEventArgs e)
            {
                bool chosen = tabs.SelectedIndex == e.Index;
                using (var brush = new SolidBrush(chosen ? panel : navy)) e.Graphics.FillRectangle(brush, e.Bounds);
                TextRenderer.DrawText(e.Graphics, tabs.TabPages[e.Index].Text, Font, e.Bounds,
                    chosen ? accent : muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                if (chosen) using (var pen = new Pen(accent, 2)) e.Graphics.DrawLine(pen,
                    e.Bounds.Left + 6, e.Bounds.Bottom - 2, e.Bounds.Right - 6, e.Bounds.Bottom - 2);
            };
            return tabs;
        }

        /// <summary>
        /// Returns analyses in selection order and skips ids that are no longer in the loaded
        /// table, so the result can be shorter than the selection.
        /// </summary>
        List<DecisionPlayer> ComparedAvailable()
        {
            var result = new List<DecisionPlayer>();
            foreach (uint id in decisionSelection.Ids)
            { var row = FindPlayer(id); if (row != null) result.Add(DecisionData(row)); }
            return result;
        }

        void BuildComparePage()
        {
            while (comparePage.Controls.Count > 0) comparePage.Controls[0].Dispose();
            // Six rows: 56 px heading, 40 px toolbar, 170 px player cards, 105 px summary, tabs
            // filling the remaining space, and a 28 px footer.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6 };
            foreach (float height in new[] { 56f, 40f, 170f, 105f })
            { root.RowStyles.Add(new RowStyle(SizeType.Absolute, height)); }
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            comparePage.Controls.Add(root);
            root.Controls.Add(DecisionHeading("PLAYER COMPARE", "Compare recruitment targets side by side."), 0, 0);
            var tools = DecisionBar();
            tools.Controls.Add(DecisionButton("Add player", 115, PickComparePlayer));
            tools.Controls.Add(DecisionButton("Clear comparison", 150, delegate { decisionSelection.Clear(); RefreshDecisionPages(); }));
            tools.Controls.Add(CardLabelInline("Shared role model", 130));
            var modelChoice = DecisionChoice(RoleNamesForDecisions(), 225);
            // The combo is seeded before its handler is attached, so seeding it does not write
            // back to role.
            modelChoice.SelectedItem = Convert.ToString(role.SelectedItem);
            // Picking a model sets the main role selector. Its SelectedIndexChanged handler clears
            // the cache and rebuilds this page.
            modelChoice.SelectedIndexChanged += delegate { if (modelChoice.SelectedItem != null) role.SelectedItem = Convert.ToString(modelChoice.SelectedItem); };
            tools.Controls.Add(modelChoice);
            tools.Controls.Add(DecisionButton("Custom role builder", 175, delegate { EditRole(); RefreshDecisionPages(); }));
            root.Controls.Add(tools, 0, 1);
            // At least two columns are used, so a single selected player takes half the width and
            // the placeholder fills the next slot.
            var headers = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = Math.Max(2, decisionSelection.Ids.Count), RowCount = 1, Margin = new Padding(0) };
            for (int column = 0; column < headers.ColumnCount; column++)
                headers.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / headers.ColumnCount));
            for (int column = 0; column < decisionSelection.Ids.Count; column++)
                headers.Controls.Add(CompareHeader(decisionSelection.Ids[column]), column, 0);
            if (decisionSelection.Ids.Count < 2)
            {
                var empty = TextSection("ADD A CANDIDATE", "Choose up to three players. Add from any player list, profile, Discover or squad recommendations. The tray stays with you across pages.", accent);
                // The placeholder goes in the first free column, which is column 0 with no players
                // and column 1 with one.
                headers.Controls.Add(empty, decisionSelection.Ids.Count, 0);
            }
            root.Controls.Add(headers, 0, 2);
            var data = ComparedAvailable();
            var result = TextSection("OBTAVO COMPARISON SUMMARY", ComparisonService.Verdict(data), accent);
            result.Margin = new Padding(0, 2, 0, 5);
            root.Controls.Add(result, 0, 3);
            var details = DecisionTabs("Overview", "Attributes", "Roles", "Development");
            // compareTab keeps the chosen tab across rebuilds; it is capped at 3 because there are
            // four tabs.
            details.SelectedIndex = Math.Min(3, compareTab);
            details.SelectedIndexChanged += delegate { compareTab = details.SelectedIndex; };
            root.Controls.Add(details, 0, 4);
            BuildCompareOverview(details.TabPages[0], data);
            BuildCompareAttributes(details.TabPages[1], data);
            BuildCompareRoles(details.TabPages[2], data);
            BuildCompareDevelopment(details.TabPages[3], data);
            root.Controls.Add(CardLabel("Role-based scores /100 · CA and PA /200 · no mapped fees, wages or availability · comparison clears on FM reload", 9, muted, false), 0, 5);
        }

        /// <summary>
        /// Lists custom roles first with a "Custom: " prefix, then Goalkeeper, then only the
        /// catalog names that RoleService can resolve.
        /// </summary>
        IEnumerable<string> RoleNamesForDecisions()
        {
            foreach (var item in customRoles) yield return "Custom: " + item.Key;
            yield return "Goalkeeper";
            foreach (var name in RoleCatalog.Names)
                if (RoleService.Find(name) != null) yield return name;
        }

        Label CardLabelInline(string value, int width)
        {
            var label = CardLabel(value, 9, muted, false); label.Dock = DockStyle.None; label.Size = new Size(width, 28); return label;
        }

        Control CompareHeader(uint id)
        {
            // When the id is not in the current table, the card falls back to the name stored with
            // the selection and disables the Profile and Shortlist buttons.
            var row = FindPlayer(id); var decision = row == null ? null : DecisionData(row);
            var card = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, BackColor = panel, Padding = new Padding(10, 8, 10, 7), Margin = new Padding(0, 0, 8, 2),
                ColumnCount = 1, RowCount = 5
            };
            card.RowStyles.Add(new RowStyle(SizeType.Absolute, 37));
            card.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            card.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
            card.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            card.RowStyles.Add(new RowStyle(SizeType.Absolute, 33));
            var identity = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Margin = new Padding(0) };
            identity.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 37));
            identity.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            identity.Controls.Add(new LensAvatar { PlayerId = id, Initials = Initials(decisionSelection.Names[id]), Dock = DockStyle.Fill }, 0, 0);
            identity.Controls.Add(CardLabel(decision == null ? decisionSelection.Names[id] : decision.Name, 14, decision == null ? text : GenderInfo.NameColour(decision.Gender, text), true), 1, 0);
            card.Controls.Add(identity, 0, 0);
            // The context label checks the managed senior squad before the shortlist, so a current
            // player who is also shortlisted shows CURRENT PLAYER.
            string context = managedSquad != null && managedSquad.Senior.Contains(id) ? "CURRENT PLAYER" : shortlist.Contains(id) ? "SHORTLIST TARGET" : "RECRUITMENT CANDIDATE";
            card.Controls.Add(CardLabel(decision == null ? "Player unavailable in current snapshot" : decision.Club + " · Age " + (decision.Age.HasValue ? decision.Age.ToString() : "—") + "\r\n" + decision.Position + " · " + context, 9, muted, false), 0, 1);
            card.Controls.Add(CardLabel(decision == null ? "—" : "CA " + decision.CA + "  ·  PA " + decision.PA + "  ·  Role fit " + (decision.Fit.HasValue ? decision.Fit.Value.ToString("0.0") : "—") + "/100", 10, accent, true), 0, 2);
            var rating = CardLabel(decision == null ? "Remove or replace this player." : "Best mapped model: " + decision.BestRole + " · TL score uses active role fit", 9, muted, false);
            premiumTips.SetToolTip(rating, rating.Text); card.Controls.Add(rating, 0, 3);
            var bar = DecisionBar();
            // Looks the player up again at click time, because the snapshot may have changed since
            // the card was built.
            var profile = DecisionButton("Profile", 75, delegate { var current = FindPlayer(id); if (current != null) OpenPlayerProfile(current); RefreshDecisionPages(); });
            profile.Enabled = decision != null; bar.Controls.Add(profile);
            // The caption reflects shortlist membership when the card is built; after saving, the
            // page rebuild refreshes it.
            var shortlisted = DecisionButton(shortlist.Contains(id) ? "Shortlisted" : "Shortlist", 94, delegate { var current = FindPlayer(id); if (current != null) SaveTargets(new List<DataRow> { current }, true); RefreshDecisionPages(); });
            shortlisted.Enabled = decision != null; bar.Controls.Add(shortlisted);
            bar.Controls.Add(DecisionButton("Remove", 78, delegate { RemoveCompared(id); }));
            card.Controls.Add(bar, 0, 4);
            return card;
        }

        /// <summary>
        /// Evaluates the selector once for each player, in order, keeping the raw number and its
        /// text together. A missing value shows as "—", and present values use "0.#", so 72.46
        /// shows as "72.5" and 80 shows as "80".
        /// </summary>
        CompareMetric Metric(string name, List<DecisionPlayer> players, Func<DecisionPlayer, double?> value, bool higher)
        {
            var metric = new CompareMetric { Name = name, Higher = higher };
            foreach (var item in players) { var number = value(item); metric.Numbers.Add(number); metric.Text.Add(number.HasValue ? number.Value.ToString("0.#") : "—"); }
            return metric;
        }
    }
