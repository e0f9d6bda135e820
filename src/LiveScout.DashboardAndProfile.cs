/*
 * Drives the main window's player preview, the dashboard and the modal player profile. The grid's
 * current row feeds Profile for the preview pane. UpdateDashboard scans the filtered view of the
 * player table to fill four KPI tiles and three featured cards. A card click goes through
 * SelectPremiumPlayer to the grid selection and then to the profile dialog. Inside that dialog, a
 * local rebuild re-scores the player through AnalysisForRole and refills six tabs, while its
 * shortlist buttons write to the workspace and then refresh the grid, preview and dashboard.
 * Profile actions are allowed only while the row still belongs to the currently loaded table.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

partial class LiveScout : Form
{
    /// <summary>
    /// Splits the container between the profile side (Panel1) and the preview (Panel2), reserving
    /// at least 560 and 340 DPI-scaled pixels. For example, at 96 DPI with 1000 usable pixels, 1000
    /// ≥ 900, so the preview keeps 340 and the splitter goes to 660. At 150% scaling the minimums
    /// become 840 and 510, so the same width collapses the preview.
    /// </summary>
    void LayoutPlayerPreview()
    {
        // Skips re-entrant calls and calls made before the container has a usable width, when
        // every size computed below would be meaningless.
        if (arrangingPreview || split.IsDisposed || split.ClientSize.Width < 1) return;
        arrangingPreview = true;  // SplitterMoved is recursive when changing Panel2Collapsed.
        try
        {
            float scale = DpiScale();
            // Usable width excludes the splitter bar itself, so the two minimums are compared
            // against space the panels can actually occupy.
            int width = split.ClientSize.Width - split.SplitterWidth;
            int minPreview = Math.Max(split.Panel2MinSize, (int)Math.Ceiling(340 * scale));
            int minProfile = Math.Max(split.Panel1MinSize, (int)Math.Ceiling(560 * scale));
            if (width < minProfile + minPreview)
            {
                // Not enough room for both panels: the preview is hidden rather than squeezed
                // below its minimum.
                split.Panel2Collapsed = true; return;
            }
            split.Panel2Collapsed = false;
            int preferred = width - minPreview;
            // The preferred distance gives the preview exactly its minimum and the rest to the
            // profile. It is then clamped between Panel1MinSize and width minus Panel2MinSize, so
            // it stays inside the range the panels' minimum sizes allow.
            split.SplitterDistance = Math.Max(split.Panel1MinSize, Math.Min(preferred, width - split.Panel2MinSize));
        }
        finally { arrangingPreview = false; }
    }
    /// <summary>
    /// Fills the preview pane beside the grid from the current row: name, bio, the active role's score and one
    /// attribute row per mapped attribute. With no current row the pane returns to "Select a player".
    /// </summary>
    void Profile()
    {
        // Current() may return null when no grid row is current; each text below checks for that
        // case separately.
        DataRow player = Current();
        // Layout is suspended while the old rows are removed and up to one new row per attribute
        // is added, so the panel lays out once at ResumeLayout.
        attributes.SuspendLayout();
        // Old rows are disposed, which also removes them from the panel.
        while (attributes.Controls.Count > 0) attributes.Controls[0].Dispose();
        playerName.Text = player == null ? "Select a player" : Convert.ToString(player["Name"]); playerName.ForeColor = GenderInfo.NameColour(GenderInfo.Read(player), text);
        bio.Text = player == null ? "" : player["Club"] + " · Age " + (player.IsNull("Age") ? "—" : Convert.ToString(player["Age"])) + "\r\n" + player["Position"] + " · " + player["Foot"] + " foot · " + NationalityInfo.Read(player);
        // When the role score is null the line reads "No weighted data" instead of a score and
        // coverage, but CA and PA are appended in both cases.
        ratingLabel.Text = player == null ? "" : role.SelectedItem + "\r\n" + (player.IsNull("Role score") ? "No weighted data" : player["Role score"] + "/100 · " + player["Coverage"] + "% coverage") + " · CA " + player["CA"] + " / PA " + player["PA"];
        // Stripes alternate starting with the first attribute. Each row is at least 240 pixels
        // wide and otherwise fills the panel minus a vertical scroll bar width, so rows do not
        // slide under the bar when the list scrolls.
        if (player != null) for (int i = 0; i < Schema.AttrNames.Length; i++) attributes.Controls.Add(new LensAttributeRow { AttributeName = Schema.AttrNames[i], Value = Number(player, Schema.AttrNames[i]), Stripe = i % 2 == 0, Width = Math.Max(240, attributes.ClientSize.Width - SystemInformation.VerticalScrollBarWidth) });
        attributes.ResumeLayout();
    }
    /// <summary>
    /// Used after shortlist changes so the preview pane is redrawn from the current row.
    /// </summary>
    void UpdateDetails() { Profile(); }
    /// <summary>
    /// Ratio of the window's horizontal DPI to 96, so 1.0 at 96 DPI and 1.5 at 144 DPI; a Graphics
    /// object is created and disposed on each call.
    /// </summary>
    float DpiScale() { using (var graphics = CreateGraphics()) return graphics.DpiX / 96f; }
    void RefreshConnection()
    {
        // Without the dashboard root the pill and labels are not in use, so nothing is updated.
        if (premiumRoot == null) return;
        RefreshLicenceNavigation();
        bool loaded = table != null;
        // Text priority is: busy reading, then loaded, then the error stage, then disconnected. A
        // running reload therefore shows READING even while an older table is loaded.
        connectionPill.Text = worker.IsBusy ? "READING" : (loaded ? "READY" : (connectionStage == ConnectionStage.Error ? "NEEDS HELP" : "DISCONNECTED"));
        connectionPill.ForeColor = connectionStage == ConnectionStage.Error ? orange : (loaded || worker.IsBusy ? accent : muted);
        // The game date wins when known; otherwise the text reflects loaded, loading, connecting
        // or waiting, in that order. The workspace name is appended only when one is chosen.
        connectionText.Text = "FM27 · " + (loadedGameDate.HasValue ? loadedGameDate.Value.ToString("dd MMM yyyy") : (loaded ? "Players loaded" : (worker.IsBusy ? "Loading player database…" : (connectionStage == ConnectionStage.Connecting ? "Connecting to game…" : "Waiting for game")))) + (workspace == null ? "" : " · " + workspace.Name);
        premiumTips.SetToolTip(connectionPill, "Click for connection help. Reload after advancing or switching saves. This is a local validated snapshot, not continuous synchronisation.");
    }
    /// <summary>
    /// Counts every attribute rule individually and each other filter once. For example, one
    /// attribute rule plus an age range of 18–100 gives 2.
    /// </summary>
    int ActiveFilterCount()
    {
        int n = attributeRules.Count;
        if (squadSearch != null) n++;
        if (activeDiscovery.Length > 0) n++;
        if (discoveryAge != "Any age") n++;
        if (discoveryGroup != "ALL") n++;
        if (search.Text.Length > 0) n++; if (club.Text.Length > 0) n++;
        if (position.SelectedIndex > 0) n++; if (foot.SelectedIndex > 0) n++;
        // A range counts once when either bound has moved from its full span, here 0–100 for age
        // and 0–200 for CA and PA below.
        if (ageMin.Value > 0 || ageMax.Value < 100) n++;
        if (caMin.Value > 0 || caMax.Value < 200) n++;
        if (paMin.Value > 0 || paMax.Value < 200) n++;
        if (gapMin.Value > 0) n++; if (ratingMin.Value > 0) n++;
        if (similaritySource != null) n++;
        return n;
    }
    void QueueDashboard()
    {
        // Skipped before the dashboard exists or after the window is disposed, so a late call
        // cannot start the timer on a closed form.
        if (premiumRoot == null || IsDisposed) return;
        // Dashboard aggregates are presentation only; debounce rapid updates.
        dashboardTimer.Stop(); dashboardTimer.Start();
    }
    /// <summary>
    /// True only when every attribute with a positive weight in the active model has a value on the
    /// row; zero-weight entries are ignored. An empty model returns false, so with no model no row
    /// qualifies as a strong fit or a featured card.
    /// </summary>
    bool CompleteModel(DataRow row)
    {
        foreach (KeyValuePair<string, int> attr in model)
            if (attr.Value > 0 && row.IsNull(attr.Key)) return false;
        return model.Count > 0;
    }
    void UpdateDashboard()
    {
        if (premiumRoot == null) return;
        // The connection pill and the filter count are refreshed on every dashboard pass, not only
        // when KPI data changes.
        RefreshConnection();
        filterAccess.Text = "Filters (" + ActiveFilterCount() + ")";
        int young = 0, strong = 0;
        List<DataRow> top = new List<DataRow>();
        // DefaultView is the filtered and sorted view, so all three counts and the top three
        // follow the current search, not the whole table.
        if (table != null) foreach (DataRowView rowView in table.DefaultView)
        {
            DataRow row = rowView.Row;
            // Rows with a null age are never counted as young, even with high PA.
            if (!row.IsNull("Age") && Convert.ToInt32(row["Age"]) <= 21 && Convert.ToInt32(row["PA"]) >= 150) young++;
            if (!row.IsNull("Role score") && Convert.ToInt32(row["Role score"]) >= 80 && CompleteModel(row)) strong++;
            if (!row.IsNull("Role score") && CompleteModel(row))
            {
                // Keeps top as at most three rows sorted by descending role score. Equal scores
                // walk past existing entries, so an earlier row stays ahead. For example, [90, 85,
                // 80] plus 85 inserts at index 2, giving [90, 85, 85, 80], and then the last entry
                // is dropped.
                int pos = 0;
                while (pos < top.Count && Convert.ToInt32(top[pos]["Role score"]) >= Convert.ToInt32(row["Role score"])) pos++;
                if (pos < 3) { top.Insert(pos, row); if (top.Count > 3) top.RemoveAt(3); }
            }
        }
        string[] kpiCaptions = { "PLAYERS LOADED", "YOUNG POTENTIAL", "STRONG ROLE FITS", "ACTIVE SHORTLIST" };
        // PLAYERS LOADED counts all table rows, while its detail line below counts only the rows
        // the view still shows.
        string[] kpiValues = { table == null ? "—" : table.Rows.Count.ToString("N0"), table == null ? "—" : young.ToString("N0"), table == null ? "—" : strong.ToString("N0"), workspace == null ? "—" : ActiveTargetCount().ToString("N0") };
        string[] kpiDetails = { table == null ? "Open FM27 and load a save" : table.DefaultView.Count.ToString("N0") + " match your search", "Age ≤21 · PA ≥150 · search", "Score ≥80 · full coverage · search", workspace == null ? "Choose a save workspace" : "Saved in " + workspace.Name };
        // Each of the four tiles gets caption, value and detail, then Invalidate so it repaints
        // with the new text.
        for (int i = 0; i < 4; i++)
        {
            kpis[i].Caption = kpiCaptions[i]; kpis[i].Value = kpiValues[i]; kpis[i].Detail = kpiDetails[i]; kpis[i].Invalidate();
            premiumTips.SetToolTip(kpis[i], kpiCaptions[i] + ": " + kpiValues[i] + ". " + kpiDetails[i]);
        }
        dashboardCaption.Text = "Best current role fits · " + Convert.ToString(role.SelectedItem) + " · custom scores";
        // Cards beyond the number of qualifying rows show placeholder text and get no Open action,
        // so clicking them does nothing.
        for (int i = 0; i < 3; i++) {
            LensPlayerCard card = featured[i];
            if (i < top.Count) {
                // The UID is copied into a local so each card's delegate opens its own player even
                // after top is rebuilt. Errors from opening go to FeatureError instead of escaping
                // the click.
                DataRow row = top[i]; uint id = Convert.ToUInt32(row["UID"]); card.Gender = GenderInfo.Read(row); card.Player = Convert.ToString(row["Name"]); card.Score = Convert.ToString(row["Role score"]) + "/100"; card.Meta = row["Club"] + " · Age " + row["Age"] + "\n" + row["Position"]; card.Open = delegate { try { SelectPremiumPlayer(id); } catch (Exception error) { FeatureError(error); } }; card.AccessibleName = "Open " + row["Name"];
                premiumTips.SetToolTip(card, card.Player + " · " + card.Meta + " · Custom role score " + card.Score);
            } else { card.Gender = "Unknown"; card.Player = table == null ? "No player data yet" : "No qualifying candidate"; card.Meta = table == null ? "Start FM27, load a save and reload players." : "Adjust filters. Cards require complete weighted attributes."; card.Score = "—"; card.Open = null; }
            card.Invalidate();
        }
    }
    /// <summary>
    /// Scans the grid rows for the bound row with this UID. A player filtered out of the grid is
    /// not found, and then no profile opens.
    /// </summary>
    void SelectPremiumPlayer(uint uid)
    {
        foreach (DataGridViewRow row in grid.Rows)
        {
            DataRowView view = row.DataBoundItem as DataRowView;
            if (view != null && Convert.ToUInt32(view["UID"]) == uid)
            {
                // ShowProfile opens whatever Current() returns, so the selection and current cell
                // must move to this row before it is called.
                grid.ClearSelection(); row.Selected = true; grid.CurrentCell = row.Cells["Name"]; ShowProfile(); return;
            }
        }
    }
    void OpenPremiumFilters() { OpenStructuredFilters(false); }

    void OpenPremiumTools()
    {
        // The dialog borrows two panels that live in the main window (legacyFeatures and
        // legacyCareer) instead of creating new controls.
        using (Form dialog = FeatureDialog("Recruitment tools", new Size(990, 330), 64, out var header, out var body, out var buttons))
        {
            header.Controls.Add(Note("All existing recruitment tools remain available. Choose the workspace for your current save before saving shortlists or history.", 940, 58));
            TableLayoutPanel row = new TableLayoutPanel();
            row.Dock = DockStyle.Fill;
            row.ColumnCount = 1;
            row.RowCount = 2;
            row.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            row.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            body.Controls.Add(row);
            // Each borrowed panel fills its half of the two-row table. Flow panels are set to wrap
            // so their buttons stay within the dialog width.
            foreach (Control child in new Control[] { legacyFeatures, legacyCareer }) {
                FlowLayoutPanel flow = child as FlowLayoutPanel;
                if (flow != null) {
                    flow.WrapContents = true; flow.Padding = new Padding(0, 5, 0, 0);
                }
                child.Dock = DockStyle.Fill;
            }
            row.Controls.Add(legacyFeatures, 0, 0); row.Controls.Add(legacyCareer, 0, 1);
            Button done = new Button(); SetupButton(done, "Done", 90, delegate { dialog.Close(); });
            // On closing, both panels are detached before the using block disposes the dialog,
            // because disposing a form also disposes its child controls. Detaching keeps the
            // panels alive for the main window.
            buttons.Controls.Add(done); dialog.FormClosing += delegate { legacyFeatures.Parent = null; legacyCareer.Parent = null; }; dialog.CancelButton = done; dialog.ShowDialog(this);
        }
    }
    /// <summary>
    /// Scores with the role currently selected in the main window and the active model, unlike
    /// AnalysisForRole, which looks up weights by role name.
    /// </summary>
    PlayerAnalysis AnalysePlayer(DataRow player) => PlayerAnalysisService.Analyse(Values(player), Convert.ToString(role.SelectedItem), model, customRoles, attributeRules, Number(player, "Age"), Convert.ToInt32(player["CA"]), Convert.ToInt32(player["PA"]));
    bool CurrentProfileData(DataRow player)
    {
        // A reload replaces the table object, so a row from an older snapshot is detected by
        // reference, not by UID.
        if (table != null && ReferenceEquals(player.Table, table)) return true;
        MessageBox.Show("This profile is from an older snapshot. Reload players and open the profile again before taking this action.", "Snapshot changed");
        return false;
    }
    /// <summary>
    /// Uses the first letters of the first and last words: "Ana María López" gives "AL", a single
    /// word gives one letter, and an empty or blank name gives "?".
    /// </summary>
    string Initials(string name) { string[] parts = name.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries); if (parts.Length == 0) return "?"; return (parts[0].Substring(0, 1) + (parts.Length > 1 ? parts[parts.Length - 1].Substring(0, 1) : "")).ToUpperInvariant(); }
    /// <summary>
    /// A filled, left-aligned label; callers that need a fixed size reset Dock themselves.
    /// </summary>
    Label CardLabel(string value, int size, Color colour, bool bold) { return new Label { Text = value, Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular), ForeColor = colour, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }; }
    Color AttributeColor(int value) { return LensAttributeRow.RatingColour(value); }
    /// <summary>
    /// Long profile text is cut with an ellipsis instead of wrapping out of its fixed-height row.
    /// </summary>
    Label ProfileText(string value, int size, Color colour, bool bold = false) { Label l = CardLabel(value, size, colour, bold); l.AutoEllipsis = true; return l; }
    /// <summary>
    /// Builds a padded card with a 25-pixel title row and a read-only, vertically scrolling text
    /// body filling the rest.
    /// </summary>
    Panel TextSection(string title, string content, Color titleColour)
    {
        Panel section = new Panel(); section.Dock = DockStyle.Fill; section.BackColor = panel; section.Padding = new Padding(12); section.Margin = new Padding(0, 0, 10, 10);
        TableLayoutPanel layout = new TableLayoutPanel(); layout.Dock = DockStyle.Fill; layout.ColumnCount = 1; layout.RowCount = 2; layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 25)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.Controls.Add(ProfileText(title, 11, titleColour, true), 0, 0);
        // Keep full text instead of turning long rationale into unreadable narrow columns.
        RichTextBox body = new RichTextBox(); body.Multiline = true; body.ReadOnly = true; body.DetectUrls = false; body.BorderStyle = BorderStyle.None; body.BackColor = panel; body.ForeColor = text; body.Dock = DockStyle.Fill; body.ScrollBars = RichTextBoxScrollBars.Vertical; body.Font = new Font("Segoe UI", 10); body.Text = content;
        // Apply the same 1-20 attribute colouring to ratings in prose. The box counts each line
        // break as one character, so ratings are found in the text with line breaks as \n.
        foreach (Match match in Regex.Matches(content.Replace("\r\n", "\n"), "\\b([1-9]|1[0-9]|20)/20\\b")) { body.Select(match.Groups[1].Index, match.Groups[1].Length); body.SelectionColor = AttributeColor(int.Parse(match.Groups[1].Value)); }
        // Clears the selection left by the colouring loop, so the box opens with no highlighted
        // text and the caret at the start.
        body.Select(0, 0);
        layout.Controls.Add(body, 0, 1); section.Controls.Add(layout); return section;
    }
    /// <summary>
    /// An empty list shows the given placeholder; otherwise the items are joined one per line.
    /// </summary>
    string Lines(List<string> list, string empty) { return list.Count == 0 ? empty : string.Join("\r\n", list.ToArray()); }
    /// <summary>
    /// Lays out 10 technical, 9 mental and 8 physical attributes in three equal columns, the 27
    /// that the footer mentions. Each column has a 30-pixel title, one 25-pixel row per attribute
    /// and a final percentage row that absorbs any leftover height.
    /// </summary>
    TableLayoutPanel ProfileAttributeGroups(DataRow player)
    {
        string[][] groups = new string[][] { new string[] { "Crossing","Dribbling","Finishing","First Touch","Heading","Long Shots","Marking","Passing","Tackling","Technique" }, new string[] { "Anticipation","Composure","Concentration","Decisions","Off the Ball","Positioning","Teamwork","Vision","Work Rate" }, new string[] { "Acceleration","Agility","Balance","Jumping Reach","Natural Fitness","Pace","Stamina","Strength" } };
        string[] titles = { "Technical", "Mental", "Physical" };
        TableLayoutPanel area = new TableLayoutPanel(); area.Dock = DockStyle.Fill; area.ColumnCount = 3; area.RowCount = 1; area.Margin = new Padding(0);
        for (int c = 0; c < 3; c++)
        {
            area.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333f));
            TableLayoutPanel col = new TableLayoutPanel(); col.Dock = DockStyle.Fill; col.BackColor = panel; col.Margin = new Padding(0, 0, c == 2 ? 0 : 10, 0); col.Padding = new Padding(5); col.ColumnCount = 1; col.RowCount = groups[c].Length + 2; col.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            col.Controls.Add(ProfileText(titles[c], 11, accent, true), 0, 0);
            for (int r = 0; r < groups[c].Length; r++)
            {
                // Missing values are announced as "missing" to accessibility tools instead of as
                // an empty number.
                string name = groups[c][r]; LensAttributeRow row = new LensAttributeRow(); row.AttributeName = name; row.Value = Number(player, name); row.Stripe = r % 2 == 0; row.Dock = DockStyle.Fill; row.AccessibleName = name + " " + (row.Value.HasValue ? row.Value.Value.ToString() : "missing");
                col.RowStyles.Add(new RowStyle(SizeType.Absolute, 25)); col.Controls.Add(row, 0, r + 1);
            }
            col.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); area.Controls.Add(col, c, 0);
        }
        return area;
    }

    void ShowProfile() { OpenPlayerProfile(Current()); }
    void OpenPlayerProfile(DataRow player)
    {
        // Any failure while building or showing the profile is reported through FeatureError
        // rather than escaping to the caller's event handler.
        try { OpenPlayerProfileCore(player); } catch (Exception error) { FeatureError(error); }
    }
    void OpenPlayerProfileCore(DataRow player)
    {
        // No current row means no dialog is opened.
        if (player == null) return;
        // The first analysis only seeds the badge and the fit tile; rebuild computes a fresh one
        // through AnalysisForRole before the dialog is shown.
        PlayerAnalysis analysis = AnalysePlayer(player);
        uint uid = Convert.ToUInt32(player["UID"]);
        using (Form dialog = new Form())
        {
            dialog.Icon = AppIdentity.Icon; dialog.Text = player["Name"] + " | ObtaVo recruitment profile"; dialog.Font = new Font("Segoe UI", 10); dialog.BackColor = navy; dialog.ForeColor = text;
            dialog.AutoScaleMode = AutoScaleMode.Dpi; dialog.ClientSize = new Size(1140, 780); dialog.MinimumSize = new Size(900, 650);
            dialog.StartPosition = FormStartPosition.CenterParent; dialog.ShowInTaskbar = false;
            TableLayoutPanel root = new TableLayoutPanel(); root.Dock = DockStyle.Fill; root.Padding = new Padding(18, 12, 18, 8); root.ColumnCount = 1; root.RowCount = 4;
            // Four rows: 136-pixel header, 90-pixel metric tiles, tabs taking the remaining
            // height, and a 34-pixel footer.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 136)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 90)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            dialog.Controls.Add(root);
            TableLayoutPanel header = new TableLayoutPanel(); header.Dock = DockStyle.Fill; header.ColumnCount = 3; header.RowCount = 1; header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100)); header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 185));
            LensAvatar avatar = new LensAvatar { PlayerId = uid, Initials = Initials(Convert.ToString(player["Name"])), Dock = DockStyle.Fill };
            header.Controls.Add(avatar, 0, 0);
            TableLayoutPanel identity = new TableLayoutPanel(); identity.Dock = DockStyle.Fill; identity.ColumnCount = 1; identity.RowCount = 3; identity.RowStyles.Add(new RowStyle(SizeType.Absolute, 37)); identity.RowStyles.Add(new RowStyle(SizeType.Absolute, 52)); identity.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            identity.Controls.Add(ProfileText(Convert.ToString(player["Name"]), 24, GenderInfo.NameColour(GenderInfo.Read(player), text), true), 0, 0); identity.Controls.Add(ProfileText(player["Position"] + " · " + NationalityInfo.Read(player) + "\r\n" + player["Club"] + " · Age " + (player.IsNull("Age") ? "—" : Convert.ToString(player["Age"])) + " · " + player["Foot"] + " foot · " + GenderInfo.Read(player), 10, muted, false), 0, 1);
            FlowLayoutPanel actionFlow = new FlowLayoutPanel(); actionFlow.Dock = DockStyle.Fill; actionFlow.AutoScroll = true; actionFlow.WrapContents = false;
            Button save = new Button(), compare = new Button(), builder = new Button();
            // The buttons start with empty handlers; their real Click handlers are attached
            // further down, once localUpdate and rebuild exist.
            SetupButton(save, "Add to shortlist", 155, delegate { }); save.BackColor = accent; save.ForeColor = navy;
            SetupButton(compare, "Compare", 100, delegate { }); actionFlow.Controls.Add(save); actionFlow.Controls.Add(compare);
            SetupButton(builder, "Role builder", 120, delegate { }); actionFlow.Controls.Add(builder);
            // The lambda calls the local function ShowTargetPicker declared near the end of this
            // method. C# allows a local function to be used before its declaration.
            Button entry = DecisionButton("Shortlist entry", 125, () => ShowTargetPicker());
            actionFlow.Controls.Add(entry); identity.Controls.Add(actionFlow, 0, 2); header.Controls.Add(identity, 1, 0);
            LensScoreBadge scorePanel = new LensScoreBadge { Analysis = analysis, Dock = DockStyle.Fill, Margin = new Padding(8, 0, 0, 6) }; header.Controls.Add(scorePanel, 2, 0); root.Controls.Add(header, 0, 0);
            TableLayoutPanel metrics = new TableLayoutPanel(); metrics.Dock = DockStyle.Fill; metrics.ColumnCount = 4; metrics.RowCount = 1; metrics.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); metrics.Margin = new Padding(0, 0, 0, 8);
            for (int i = 0; i < 4; i++) metrics.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            // The value tile always shows a dash. The fit tile is kept in a variable so rebuild
            // can update its value.
            metrics.Controls.Add(AbilityTile("CURRENT ABILITY", player["CA"] + " / 200"), 0, 0); metrics.Controls.Add(AbilityTile("POTENTIAL ABILITY", player["PA"] + " / 200"), 1, 0); metrics.Controls.Add(AbilityTile("VALUE · NOT MAPPED", "—"), 2, 0); var fitTile = AbilityTile("CUSTOM ROLE FIT", Math.Round(analysis.Score, 1) + " / 100"); metrics.Controls.Add(fitTile, 3, 0); root.Controls.Add(metrics, 0, 1);
            // Tabs are owner-drawn at a fixed 124 by 34 size, with the active tab on the panel
            // colour and an accent underline.
            TabControl pages = new TabControl(); pages.Dock = DockStyle.Fill; pages.DrawMode = TabDrawMode.OwnerDrawFixed; pages.ItemSize = new Size(124, 34); pages.SizeMode = TabSizeMode.Fixed; pages.DrawItem += delegate(object sender, DrawItemEventArgs e)
            {
                Rectangle bounds = e.Bounds; TabPage candidate = pages.TabPages[e.Index]; bool active = pages.SelectedIndex == e.Index;
                using (SolidBrush background = new SolidBrush(active ? panel : navy)) e.Graphics.FillRectangle(background, bounds);
                // The text rectangle stops 3 pixels short of the bottom so the label sits clear of
                // the 3-pixel accent bar drawn for the active tab.
                Rectangle show = new Rectangle(bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 3);
                using (SolidBrush indicator = new SolidBrush(accent)) if (active) e.Graphics.FillRectangle(indicator, new Rectangle(bounds.X, bounds.Bottom - 3, bounds.Width, 3));
                using (SolidBrush foreground = new SolidBrush(active ? accent : muted)) using (Font font = new Font("Segoe UI", 9)) using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center }) e.Graphics.DrawString(candidate.Text, font, foreground, show, format);
            };
            string[] pageNames = { "Overview", "Attributes", "Roles", "Development", "Analysis", "Details" };
            foreach (string pageName in pageNames) { TabPage page = new TabPage(pageName); page.BackColor = navy; page.ForeColor = text; page.Padding = new Padding(10); pages.TabPages.Add(page); }
            root.Controls.Add(pages, 0, 2);
            FlowLayoutPanel footer = new FlowLayoutPanel(); footer.Dock = DockStyle.Fill; footer.WrapContents = false;
            Label source = Note("Snapshot " + (loadedGameDate.HasValue ? loadedGameDate.Value.ToString("dd MMM yyyy") : "date unavailable") + " · 27 mapped attributes · role-based analysis", 850, 25); footer.Controls.Add(source);
            root.Controls.Add(footer, 0, 3);
            // The shortlist button is usable only with a chosen workspace and a row from the
            // current table, the same test as CurrentProfileData. Otherwise it reads "Select
            // stable save". The shortlist-entry button follows the same state.
            Action localUpdate = delegate {
                save.Enabled = workspace != null && table != null && ReferenceEquals(player.Table, table);
                save.Text = save.Enabled ? (shortlist.Contains(uid) ? "Remove shortlist" : "Add to shortlist") : "Select stable save";
                entry.Enabled = save.Enabled;
                IList<string> statuses = CurrentShortlistStatuses();
                // No lists gives "Add to target list", one list shows that list's status, and
                // several give a count such as "3 target lists".
                entry.Text = statuses.Count == 0 ? "Add to target list" : (statuses.Count == 1 ? TargetStatusLabel(statuses[0]) : statuses.Count + " target lists");
            };
            localUpdate();
            Action rebuild = null; rebuild = delegate {
                // Re-scores for the role selected in the main window. The avatar stage, score
                // badge and fit tile are refreshed before the pages are refilled.
                PlayerAnalysis current = AnalysisForRole(player, Convert.ToString(role.SelectedItem)); avatar.Stage = current.Stage; scorePanel.Analysis = current; fitTile.Value = Math.Round(current.Score, 1) + " / 100"; fitTile.Invalidate();
                // The selected tab is remembered by its text, because every page's contents are
                // replaced below.
                Control selectedControl = pages.SelectedIndex < 0 ? null : pages.TabPages[pages.SelectedIndex]; string selected = selectedControl == null ? "" : selectedControl.Text;
                // Every page gets a new two-by-two table as its only control, which the page
                // helper below relies on.
                foreach (TabPage old in pages.TabPages) { old.Controls.Clear(); TableLayoutPanel pageLayout = new TableLayoutPanel(); pageLayout.Dock = DockStyle.Fill; pageLayout.ColumnCount = 2; pageLayout.RowCount = 2; old.Controls.Add(pageLayout); }
                // Returns the table just placed at index 0 of the given page.
                Func<int, TableLayoutPanel> page = index => (TableLayoutPanel)pages.TabPages[index].Controls[0];
                page(0).Controls.Add(TextSection("Player", "Status · " + Lines(current.Status, "No notable status") + "\r\nInjury proneness: " + GameText.Label(Mapped(player, "InjuryProneness")) + "\r\nConsistency: " + GameText.Label(Mapped(player, "Consistency")) + "\r\nImportant consistency: " + GameText.Label(Mapped(player, "ImportantMatches")), accent), 0, 0);
                page(0).Controls.Add(TextSection("Development", "Stage · " + current.Stage + "\r\nPotential gap: " + (Convert.ToInt32(player["PA"]) - Convert.ToInt32(player["CA"])) + "\r\nReadiness " + Math.Round(current.Readiness, 1) + " · Upside " + Math.Round(current.Upside, 1) + " · Risk " + Math.Round(current.RiskPenalty, 1) + "\r\nAdmin notes: " + Convert.ToString(Mapped(player, "Notes") ?? "not mapped"), accent), 1, 0);
                page(0).Controls.Add(TextSection("Decision", "Recommendation: " + current.Recommendation + "\r\nConfidence " + Math.Round(current.Confidence, 1) + "% · History " + ProfileHistoryCount(player) + " report(s)\r\nRated talent if spotted: " + Rating(player) + " · Adaptability " + Rating(player, "Adaptability") + " · Ambition " + Rating(player, "Ambition"), orange), 0, 1);
                page(1).Controls.Add(ProfileAttributeGroups(player));
                // Sorts by descending value, with ties in name order. For example, Pace 17,
                // Acceleration 17 and Stamina 15 give Acceleration, Pace, Stamina, which feeds
                // TopStrengths.
                List<KeyValuePair<string, int>> attributes = current.Values.ToList(); attributes.Sort(delegate(KeyValuePair<string, int> a, KeyValuePair<string, int> b) { return b.Value == a.Value ? a.Key.CompareTo(b.Key) : b.Value.CompareTo(a.Value); });
                page(2).Controls.Add(TextSection("Custom role fit", current.Position + " · " + current.SelectedPrimaryRole + "\r\nScore " + Math.Round(current.Score, 1) + " · Tactical " + Math.Round(current.Tactical, 1) + " · Stamina " + Math.Round(current.Stamina, 1) + "\r\nTop strengths: " + TopStrengths(attributes), accent), 0, 0);
                page(2).Controls.Add(TextSection("Weighted attributes", "Model weighted average:\r\n" + Lines(current.ModelStrengths, "No qualifying attributes") + "\r\n\nAttribute rules can override this:\r\n" + Lines(current.AttributeStrengths, "No attribute rules"), accent), 1, 0);
                page(3).Controls.Add(TextSection("Development", "Readiness " + Math.Round(current.Readiness, 1) + "/100\r\nUpside " + Math.Round(current.Upside, 1) + "/100\r\nRisk (lower is better) " + Math.Round(current.RiskPenalty, 1) + "/100\r\nPrimary stage: " + current.Stage, accent), 0, 0);
                page(3).Controls.Add(TextSection("Risk factors", Lines(current.Risk, "No major structural risks identified"), orange), 1, 0);
                page(4).Controls.Add(TextSection("Analysis", "Confidence " + Math.Round(current.Confidence, 1) + "/100\r\nRecommendation: " + current.Recommendation + "\r\n" + current.Explanation, accent), 0, 0);
                page(4).Controls.Add(TextSection("Limitations", "This FM27 release does not map match fitness, value, wage or release clause. The screen will never substitute those values.", muted), 1, 0);
                // Sizes each page's table after all sections are in place, because the row sizing
                // depends on which rows hold controls.
                foreach (string pageName in pageNames) {
                    TabPage selectedPage = null;
                    foreach (TabPage candidatePage in pages.TabPages) if (candidatePage.Text == pageName) selectedPage = candidatePage;
                    TableLayoutPanel pageGrid = selectedPage == null ? null : selectedPage.Controls.Count == 0 ? null : selectedPage.Controls[0] as TableLayoutPanel;
                    SetProfilePageGrid(pageGrid);
                }
                // Restores the earlier tab when one with the same text exists; otherwise the
                // selection is left as it is.
                for (int i = 0; i < pages.TabPages.Count; i++) if (pages.TabPages[i].Text == selected) pages.SelectedIndex = i;
                // Runs last so button labels reflect any shortlist or target changes made before
                // the rebuild.
                localUpdate();
            };
            save.Click += delegate { try {
                // Checked again at click time because the table or workspace can change while the
                // dialog is open.
                if (workspace == null || table == null || !ReferenceEquals(player.Table, table)) { FeatureError(new InvalidOperationException("Snapshot changed")); return; }
                // The same button adds the player to the active list or removes it. SaveTargets
                // commits the workspace and rewrites every row's Saved column from it, so the grid
                // matches what was stored.
                SaveTargets(new List<DataRow> { player }, true);
                // Grid, preview, dashboard and this dialog's buttons are all refreshed so each
                // reflects the new saved state.
                grid.Refresh(); UpdateDetails(); UpdateDashboard(); localUpdate();
            } catch (Exception error) { FeatureError(error); } };
            compare.Click += delegate { try { ChooseProfileComparison(player, SelectedPlayers()); } catch (Exception error) { FeatureError(error); } };
            // After the role editor closes, the whole profile is rebuilt so new weights show in
            // the score, tabs and tiles.
            builder.Click += delegate { try { EditRole(); rebuild(); } catch (Exception error) { FeatureError(error); } };
            // Re-reads the shortlist statuses into both button labels on each click of the entry
            // button.
            entry.Click += delegate { localUpdate(); };
            // The player's status on every list of the workspace where this player is a target.
            IList<string> CurrentShortlistStatuses()
            {
                List<string> statuses = new List<string>();
                // Targets are looked up by list id and UID as a two-value key. Only entries that
                // TargetWorkflow.Matches accepts for this row are counted, and a missing status is
                // reported as "Watching".
                if (workspace != null) foreach (DataRow list in workspace.Data.Tables["Lists"].Rows) { string id = Convert.ToString(list["ListId"]); DataRow target = workspace.Data.Tables["Targets"].Rows.Find(new object[] { id, uid }), meta = TargetWorkflow.Metadata(workspace.Data, id, uid); if (target != null && TargetWorkflow.Matches(target, meta, player)) statuses.Add(TargetWorkflow.Get(meta, "Status", "Watching")); }
                return statuses;
            }
            // Returns the stored status text unchanged as the button label.
            string TargetStatusLabel(string status) { return status; }
            // A player already on the active list opens its target workflow and notes; any other
            // player is added to that list first.
            void ShowTargetPicker()
            {
                // The lookup uses the active list only, so a player targeted only on other lists
                // is added to the active list.
                if (workspace != null && workspace.Data.Tables["Targets"].Rows.Find(new object[] { activeList, uid }) != null) EditTargets(new List<uint> { uid });
                else SaveTargets(new List<DataRow> { player }, false);
            }
            // Filled once before ShowDialog so the tabs already have content when the dialog first
            // appears.
            rebuild();
            dialog.ShowDialog(this);
        }
    }

    /// <summary>
    /// Re-scores the player for the named role, with the weights the squad models use for that name
    /// (the active model when the name is unknown), and fills the profile's view of it.
    /// </summary>
    PlayerAnalysis AnalysisForRole(DataRow player, string roleName)
    {
        // An unknown role name falls back to the active model's weights.
        Dictionary<string, int> weights; if (!SquadModels().TryGetValue(roleName, out weights)) weights = model;
        Dictionary<string, int?> values = Values(player); int? age = Number(player, "Age"); int ca = Convert.ToInt32(player["CA"]), pa = Convert.ToInt32(player["PA"]);
        PlayerAnalysis result = PlayerAnalysisService.Analyse(values, roleName, weights, customRoles, attributeRules, age, ca, pa);
        result.Position = Convert.ToString(player["Position"]); result.SelectedPrimaryRole = result.ActiveRole; result.Stage = ComparisonService.Development(new DecisionPlayer { Age = age, CA = ca, PA = pa });
        // Maps the service result onto the profile's fields. Confidence is the coverage, Tactical
        // repeats the score, and a missing Stamina value shows as 0.
        result.Confidence = result.Coverage; result.Tactical = result.Score; result.Stamina = values["Stamina"] ?? 0; result.Values = result.Strongest;
        result.ModelStrengths = result.Strengths; result.AttributeStrengths = result.Requirements; result.Risk = result.Concerns; result.Explanation = result.Verdict;
        result.Upside = DiscoverService.GrowthScore(new DiscoverPlayer { Age = age, CA = ca, PA = pa });
        // A role counts as fully covered at coverage ≥ 99.999, so a floating-point result just
        // under 100 still qualifies.
        result.Readiness = DiscoverService.ReadyScore(new DiscoverPlayer { Age = age, CA = ca, PA = pa, Fit = result.Score, FullRole = result.Coverage >= 99.999 });
        // The risk is the weighted share of role inputs the concerns name: missing, or 10/20 and below.
        double weighed = 0, risky = 0;
        // Only positively weighted attributes count. For example, Pace weight 3 at 12 and Passing
        // weight 2 at 9 give weighed 5, risky 2 and a penalty of 40.
        foreach (KeyValuePair<string, int> weight in weights) if (weight.Value > 0) { int? value; values.TryGetValue(weight.Key, out value); weighed += weight.Value; if (!value.HasValue || value.Value <= 10) risky += weight.Value; }
        // With no positive weights the penalty is the maximum, 100, instead of dividing by zero.
        result.RiskPenalty = weighed == 0 ? 100 : 100 * risky / weighed;
        return result;
    }
    LensMetricTile AbilityTile(string caption, string value) { return new LensMetricTile { Caption = caption, Value = value }; }
    /// <summary>
    /// Columns the reader does not make read as null, so the profile shows them as not mapped.
    /// </summary>
    object Mapped(DataRow player, string column) { return player.Table.Columns.Contains(column) ? player[column] : null; }
    /// <summary>
    /// This overload always returns "not mapped".
    /// </summary>
    string Rating(DataRow player) { return "not mapped"; }
    /// <summary>
    /// A missing column or a DBNull value gives "not mapped"; otherwise the value is shown as
    /// "n/20", which TextSection then colours.
    /// </summary>
    string Rating(DataRow player, string field) { object value = Mapped(player, field); return value == null || value is DBNull ? "not mapped" : Convert.ToInt32(value) + "/20"; }
    /// <summary>
    /// Each profile page is a two-by-two grid: the columns share the width, the rows holding sections
    /// share the height and an empty row takes none, so a lone section fills its page. A section
    /// added without a cell (row −1) lands in the first free cell, the top row.
    /// </summary>
    void SetProfilePageGrid(TableLayoutPanel grid)
    {
        // A page with no table gets no sizing applied.
        if (grid == null) return;
        grid.ColumnStyles.Clear(); grid.RowStyles.Clear();
        // Columns are rebuilt from scratch at 50% each, so repeated rebuilds do not accumulate
        // styles.
        for (int c = 0; c < grid.ColumnCount; c++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        // Overview uses both rows, which share the height. Roles, Development and Analysis use
        // only row 0, so row 1 collapses to zero. Details has no sections, so both of its rows
        // collapse.
        for (int r = 0; r < grid.RowCount; r++) { bool used = false; foreach (Control child in grid.Controls) if (Math.Max(0, grid.GetRow(child)) == r) used = true; grid.RowStyles.Add(used ? new RowStyle(SizeType.Percent, 50) : new RowStyle(SizeType.Absolute, 0)); }
        // A page with a single section, such as Attributes, spans it across both columns.
        if (grid.Controls.Count == 1) grid.SetColumnSpan(grid.Controls[0], grid.ColumnCount);
    }

    string TopStrengths(List<KeyValuePair<string, int>> attributes)
    {
        // Takes the first five entries of the list already sorted by rating, or all of them when
        // fewer, each as "Name n/20" on its own line.
        List<string> values = new List<string>(); for (int i = 0; i < Math.Min(5, attributes.Count) ; i++) values.Add(attributes[i].Key + " " + attributes[i].Value + "/20");
        return string.Join("\r\n", values.ToArray());
    }
}
