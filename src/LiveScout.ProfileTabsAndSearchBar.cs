/*
 * Builds the overview, roles and development tabs of a player profile from a DataRow and its
 * PlayerAnalysis, opens a portrait settings dialog, and rebuilds the recruitment search bar and
 * results area around form-level controls. Each profile builder fills a TabPage with a
 * TableLayoutPanel and passes user actions back to the caller through delegates such as useRole
 * and openTracking. Development data comes from the current workspace's History table, matched to
 * the player by UID; with no workspace the count is zero and the list is empty.
 * InstallRecruitmentSearch rearranges searchRow and results, then wires events for the grid, sort,
 * hover, context menu and keyboard. Typed text is filtered after a pause, through
 * RequestSearchFilter and the searchDelay timer.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal partial class LiveScout : Form
{
    /// <summary>
    /// Lays out two columns split 73/27. The left column stacks the verdict (117px), the strength
    /// and concern lists (remaining height) and the technical, mental and physical groups (85px).
    /// The right column holds the intelligence panel, which spans all three rows.
    /// </summary>
    void BuildProfileOverview(TabPage page, DataRow player, PlayerAnalysis analysis)
    {
        var layout = new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=2, RowCount=3 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 73));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 27));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 117));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 85));
        page.Controls.Add(layout);
        layout.Controls.Add(TextSection("ObtaVo Verdict · " + analysis.Recommendation, analysis.Verdict, accent), 0, 0);
        var lists = new TableLayoutPanel { Dock=DockStyle.Fill, Margin=new Padding(0), ColumnCount=2, RowCount=1 };
        lists.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        lists.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        lists.Controls.Add(TextSection("Strengths · mapped attributes", Lines(analysis.Strengths, "No mapped attributes reach 15/20."), mint), 0, 0);
        lists.Controls.Add(TextSection("Concerns · active role", Lines(analysis.Concerns, "No known weighted attributes are 10/20 or lower. Other recruitment risks are not assessed."), orange), 1, 0);
        layout.Controls.Add(lists, 0, 1);
        var groups = new TableLayoutPanel { Dock=DockStyle.Fill, Margin=new Padding(0), ColumnCount=3, RowCount=1 };
        for (int i=0;i<3;i++) groups.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333f));
        groups.Controls.Add(TextSection("Technical", Lines(analysis.Technical, "No strengths at 15+."), accent), 0, 0);
        groups.Controls.Add(TextSection("Mental", Lines(analysis.Mental, "No strengths at 15+."), accent), 1, 0);
        groups.Controls.Add(TextSection("Physical", Lines(analysis.Physical, "No strengths at 15+."), accent), 2, 0);
        layout.Controls.Add(groups, 0, 2);
        // Joins the active role, target and squad context, coverage rounded to one decimal (87.46
        // becomes "87.5%"), the best complete role, the CA to PA growth gap, the requirement
        // summary and the snapshot count into one text block.
        var model = "ACTIVE MODEL\r\n" + analysis.ActiveRole + TargetProfileSummary(Convert.ToUInt32(player["UID"])) + SquadProfileContext(player) + "\r\n\r\nWeighted coverage\r\n" + Math.Round(analysis.Coverage, 1) +
            "%\r\n\r\nBest complete model tested\r\n" + analysis.BestRole +
            "\r\n\r\nAbility headroom\r\n" + player["Growth gap"] + " CA → PA\r\n\r\n" +
            analysis.RequirementSummary + "\r\n\r\nSaved development\r\n" + ProfileHistoryCount(player) + " snapshot(s)";
        var modelSection = TextSection("Intelligence", model, accent);
        // The row span is set after Add, so the intelligence panel covers rows 0 to 2 of the right
        // column.
        layout.Controls.Add(modelSection, 1, 0); layout.SetRowSpan(modelSection, 3);
    }
    void BuildProfileRoles(TabPage page, DataRow player, PlayerAnalysis analysis, Action<string> useRole)
    {
        var layout = new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=1, RowCount=3 };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        layout.Controls.Add(ProfileText("Six preset models plus your saved profiles. These test current attributes, not positional familiarity or FM role suitability.", 10, muted), 0, 0);
        // Score and Coverage are typed as double so the grid sorts them numerically rather than as
        // text.
        var rows = new DataTable(); rows.Columns.Add("Model"); rows.Columns.Add("Score /100", typeof(double)); rows.Columns.Add("Coverage %", typeof(double)); rows.Columns.Add("Data");
        // A coverage of 99.999 or more counts as Complete, which allows for floating-point
        // rounding: 99.9995 is Complete and 99.99 is Partial.
        foreach (var assessment in analysis.Roles) rows.Rows.Add(assessment.Name, Math.Round(assessment.Result.Score,1), Math.Round(assessment.Result.Coverage,1), assessment.Result.Coverage >= 99.999 ? "Complete" : "Partial");
        var grid = ReadGrid(rows); layout.Controls.Add(grid, 0, 1);
        // Reads the model name from the grid's current row and passes it to useRole; with no
        // current row the click does nothing.
        var use = new Button(); SetupButton(use, "Use selected model", 190, delegate { var row = grid.CurrentRow == null ? null : grid.CurrentRow.DataBoundItem as DataRowView; if (row != null) useRole(Convert.ToString(row["Model"])); });
        layout.Controls.Add(use, 0, 2);
        page.Controls.Add(layout);
    }
    /// <summary>
    /// Counts the History rows whose UID matches this player; returns 0 when no workspace is
    /// chosen.
    /// </summary>
    int ProfileHistoryCount(DataRow player)
    {
        if (workspace == null) return 0;
        // Both UIDs go through Convert.ToUInt32, so the match compares values whatever type each
        // column stores.
        int count = 0; foreach (DataRow row in workspace.Data.Tables["History"].Rows) if (Convert.ToUInt32(row["UID"]) == Convert.ToUInt32(player["UID"])) count++;
        return count;
    }
    void BuildProfileDevelopment(TabPage page, DataRow player, Action openTracking)
    {
        var layout = new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=1, RowCount=3 };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        // The note changes with whether a workspace is chosen, and names the workspace when there
        // is one.
        string note = workspace == null ? "Choose the workspace for this save to view or record development. No growth is inferred from PA." : "Saved snapshots for " + workspace.Name + ". Capture on different game dates to measure actual changes. Reload players after advancing FM before capturing.";
        layout.Controls.Add(ProfileText(note, 10, muted), 0, 0);
        var rows = new DataTable(); rows.Columns.Add("Game date", typeof(DateTime)); rows.Columns.Add("CA", typeof(int)); rows.Columns.Add("PA", typeof(int)); rows.Columns.Add("CA change"); rows.Columns.Add("PA change");
        // Gathers only this player's snapshots; without a workspace the list stays empty and the
        // placeholder section is shown.
        var matching = new List<DataRow>(); if (workspace != null) foreach (DataRow item in workspace.Data.Tables["History"].Rows) if (Convert.ToUInt32(item["UID"]) == Convert.ToUInt32(player["UID"])) matching.Add(item);
        // Sorts the snapshots by GameDate, oldest first, so each delta compares a snapshot with
        // the one dated just before it.
        matching.Sort(delegate(DataRow left, DataRow right) { return ((DateTime)left["GameDate"]).CompareTo((DateTime)right["GameDate"]); });
        // The first snapshot shows a dash because it has nothing before it. Each later row passes
        // the previous and current values to WorkspaceStore.Delta; for example, CA 120 and then
        // 124 gives Delta(120, 124).
        DataRow previous = null; foreach (DataRow item in matching) { rows.Rows.Add(item["GameDate"], item["CA"], item["PA"], previous == null ? (object)"—" : WorkspaceStore.Delta(Number(previous,"CA"), Number(item,"CA")), previous == null ? (object)"—" : WorkspaceStore.Delta(Number(previous,"PA"), Number(item,"PA"))); previous = item; }
        // With no snapshots, guidance text takes the grid's place.
        if (matching.Count == 0) layout.Controls.Add(TextSection("No saved development yet", "Use the button below to choose a save workspace and capture your first snapshot. At least two game dates are needed to compare progress.", accent), 0, 1);
        else { var grid = ReadGrid(rows); grid.Columns["Game date"].DefaultCellStyle.Format = "dd MMM yyyy"; layout.Controls.Add(grid, 0, 1); }
        var action = new Button(); SetupButton(action, "Capture / compare snapshots", 245, delegate { openTracking(); });
        layout.Controls.Add(action, 0, 2);
        page.Controls.Add(layout);
    }
    void ChooseProfileComparison(DataRow player, List<DataRow> initial) { AddComparePlayers(new List<DataRow> { player }, true); }
    void OpenPortraitSettings()
    {
        // FaceLibrary is initialized before its Folder and Status are read into the dialog.
        FaceLibrary.Initialize(); FlowLayoutPanel actions; Panel content; FlowLayoutPanel buttons;
        using (Form dialog = this.FeatureDialog("Settings · player portraits", new Size(760,440), 62, out actions, out content, out buttons)) {
            actions.Controls.Add(Note("ObtaVo 0.9.1 · Local facepack portraits. Match existing pictures by the player ID already loaded from FM.", 715, 56));
            var layout = new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=1, RowCount=4 };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 55)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 65)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            content.Controls.Add(layout);
            var folder = new TextBox { ReadOnly=true, Text=FaceLibrary.Folder, Dock=DockStyle.Fill, BackColor=panel, ForeColor=text };
            layout.Controls.Add(folder, 0, 0);
            var commands = new FlowLayoutPanel { Dock=DockStyle.Fill }; layout.Controls.Add(commands, 0, 1);
            var status = Note(FaceLibrary.Status, 705,60); status.Dock=DockStyle.Fill; layout.Controls.Add(status, 0, 2);
            layout.Controls.Add(Note("Choose the actual facepack folder containing config.xml and its pictures, or a folder of UID.png / UID.jpg files. Config subfolders are indexed in the background. Portraits appear in player profiles; unmatched or unreadable pictures keep the initials avatar.\r\n\r\nThis does not extract built-in game archives or generated 3D faces. No pictures are downloaded, bundled or uploaded.",705,125),0,3);
            var choose = new Button(); SetupButton(choose, "Choose facepack folder", 200, delegate {
                // Only a confirmed folder choice reconfigures the library; the path box and status
                // text are then refreshed from FaceLibrary.
                using (var browser = new FolderBrowserDialog { Description="Choose the FM facepack folder containing config.xml and its image files", SelectedPath=FaceLibrary.Folder }) if (browser.ShowDialog(dialog) == DialogResult.OK) { FaceLibrary.Configure(browser.SelectedPath); folder.Text=FaceLibrary.Folder; status.Text=FaceLibrary.Status; }
            }); commands.Controls.Add(choose);
            // Runs Configure again on the current folder, with the second argument false, and
            // shows the new status.
            var rescan = new Button(); SetupButton(rescan, "Rescan", 100, delegate { FaceLibrary.Configure(FaceLibrary.Folder, false); status.Text=FaceLibrary.Status; }); commands.Controls.Add(rescan);
            // Configuring with an empty path leaves players with initials avatars, and the path
            // box is cleared to match.
            var none = new Button(); SetupButton(none, "Use initials only", 145, delegate { FaceLibrary.Configure(""); folder.Clear(); status.Text=FaceLibrary.Status; }); commands.Controls.Add(none);
            // Setting CancelButton lets Escape close the dialog through the Done button.
            var close = new Button(); SetupButton(close, "Done", 90, delegate { dialog.Close(); }); buttons.Controls.Add(close); dialog.CancelButton=close;
            // Indexing continues in the background, so a one-second timer copies
            // FaceLibrary.Status into the label while the modal dialog is open. ShowDialog blocks
            // until the dialog closes; the timer is then stopped and disposed.
            using (var refresh = new Timer()) { refresh.Interval=1000; refresh.Tick += delegate { status.Text=FaceLibrary.Status; }; refresh.Start(); dialog.ShowDialog(this); refresh.Stop(); }
        }
    }
    void InstallRecruitmentSearch(TableLayoutPanel searchRow, FlowLayoutPanel commands, TableLayoutPanel results)
    {
        // The control at column 2 is taken before the row is cleared, so it can be placed again at
        // column 6.
        Control originalView = searchRow.GetControlFromPosition(2, 0);
        searchRow.SuspendLayout(); searchRow.Controls.Clear(); searchRow.ColumnStyles.Clear();
        // There are seven columns: scope (138px), search (fills the rest), then gender,
        // filterAccess, Save search, Saved searches and the original view, at 140, 118, 116, 130
        // and 166px.
        searchRow.ColumnCount = 7;
        searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 138));
        searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        foreach (int width in new[] {140,118,116,130,166}) searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,width));
        SetCombo(searchScope, new object[] {"Names or clubs", "Names only", "Clubs only"}); searchScope.Dock=DockStyle.Fill; searchScope.Margin=new Padding(0,6,9,6); searchScope.BackColor=LensTheme.Elevated; searchScope.ForeColor=text;
        searchRow.Controls.Add(searchScope,0,0); searchRow.Controls.Add(search,1,0);
        gender.FormattingEnabled = true;
        // Format changes only the displayed text, so the items keep their raw values for
        // filtering: "All genders" shows as "Gender: All" and "Female" as "Gender: Female".
        gender.Format += delegate(object sender, ListControlConvertEventArgs e) { string raw = Convert.ToString(e.ListItem); e.Value = raw == "All genders" ? "Gender: All" : "Gender: " + raw; };
        SetCombo(gender, GenderInfo.Filters); gender.Dock=DockStyle.Fill; gender.Margin=new Padding(0,6,8,6); gender.BackColor=LensTheme.Elevated; gender.ForeColor=text; gender.AccessibleName="Gender filter";
        premiumTips.SetToolTip(gender, "Gender: FM27 club category, not inferred from names. Female names are light green. Free agents and unmapped categories stay Unknown.");
        gender.SelectedIndexChanged += delegate { Filter(); };
        searchRow.Controls.Add(gender,2,0); searchRow.Controls.Add(filterAccess,3,0);
        var saveSearch = new Button(); SetupButton(saveSearch,"Save search",108, delegate{SaveCurrentSearch();}); saveSearch.Dock=DockStyle.Fill; saveSearch.Margin=new Padding(0,4,8,6); searchRow.Controls.Add(saveSearch,4,0);
        var saved = new Button(); SetupButton(saved,"Saved searches",122, delegate{OpenSavedSearches();}); saved.Dock=DockStyle.Fill; saved.Margin=new Padding(0,4,8,6); searchRow.Controls.Add(saved,5,0);
        searchRow.Controls.Add(originalView,6,0); searchRow.ResumeLayout();
        search.AccessibleName="Recruitment search"; search.MaxLength=500;
        // The cue banner needs a window handle, so it is set when the handle is created and again
        // whenever the scope changes; a scope change also refilters at once.
        search.HandleCreated += delegate{SetSearchCue();}; searchScope.SelectedIndexChanged += delegate{SetSearchCue(); Filter();};
        SetSearchCue();
        // The timer waits 220ms. Tick stops the timer before filtering, so each pause in typing
        // runs Filter only once.
        searchDelay.Interval=220; searchDelay.Tick += delegate{searchDelay.Stop(); Filter();};
        // The timer and the context menu are disposed when the form closes.
        FormClosed += delegate{searchDelay.Stop(); searchDelay.Dispose(); searchMenu.Dispose();};
        // split is removed and later added back at row 3. The rows above it are the header (36px),
        // actions (39px) and the chips row, which is set to 0px.
        searchResultsLayout=results; results.SuspendLayout(); results.Controls.Remove(split); results.RowStyles.Clear(); results.RowCount=4;
        results.RowStyles.Add(new RowStyle(SizeType.Absolute,36)); results.RowStyles.Add(new RowStyle(SizeType.Absolute,39)); results.RowStyles.Add(new RowStyle(SizeType.Absolute,0)); results.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        var actions = new FlowLayoutPanel { Dock=DockStyle.Fill, AutoScroll=true, WrapContents=false, Margin=new Padding(0) };
        selectionSummary.AutoSize=true; selectionSummary.MinimumSize=new Size(225,25); selectionSummary.ForeColor=muted; selectionSummary.Margin=new Padding(0,7,10,0);
        actions.Controls.Add(selectionSummary); actions.Controls.Add(Note("Columns",58,28)); view.Width=145; view.Margin=new Padding(0,3,12,0); view.BackColor=LensTheme.Elevated; view.ForeColor=text; actions.Controls.Add(view);
        actions.Controls.Add(Note("Sort",34,28)); var sortItems=new List<object>(); foreach(string sort in SortLabels) sortItems.Add(sort); SetCombo(searchSort,sortItems.ToArray()); searchSort.Width=165; searchSort.Margin=new Padding(0,3,12,0); searchSort.BackColor=LensTheme.Elevated; searchSort.ForeColor=text; actions.Controls.Add(searchSort);
        var clear = new Button(); SetupButton(clear,"Clear selection",130,delegate{grid.ClearSelection(); UpdateSearchState();}); actions.Controls.Add(clear);
        results.Controls.Add(actions,0,1);
        searchChips.Dock=DockStyle.Fill; searchChips.AutoScroll=true; searchChips.WrapContents=false; searchChips.Margin=new Padding(0); results.Controls.Add(searchChips,0,2);
        results.Controls.Add(split,0,3); results.ResumeLayout();
        searchSort.SelectedIndexChanged += delegate {
            // The handler ignores changes while syncingSearch is set, when nothing is selected,
            // and when the last label is chosen; that label is never applied as a sort.
            if(syncingSearch || searchSort.SelectedIndex<0 || searchSort.SelectedIndex==SortLabels.Length-1)return;
            pendingSearchSort=SortValues[searchSort.SelectedIndex];
            // If no table is loaded yet, the sort is kept in pendingSearchSort; otherwise it is
            // applied to the view at once and the pending value is cleared.
            if(table!=null){table.DefaultView.Sort=pendingSearchSort;pendingSearchSort=null;}
            UpdateSearchState();
        };
        grid.Sorted += delegate{UpdateSearchState();}; grid.SelectionChanged += delegate{UpdateSearchState();};
        // A left click on a cell in the Saved column saves that row's player as a target; any
        // exception goes to FeatureError.
        grid.CellMouseClick += delegate(object sender,DataGridViewCellMouseEventArgs e){if(e.Button==MouseButtons.Left&&e.RowIndex>=0&&e.ColumnIndex>=0&&grid.Columns[e.ColumnIndex].Name=="Saved"){var row=grid.Rows[e.RowIndex].DataBoundItem as DataRowView;if(row!=null)try{SaveTargets(new List<DataRow>{row.Row}, true);}catch(Exception ex){FeatureError(ex);}}};
        // Only one row is highlighted at a time. The earlier hover is cleared before the new row
        // gets the hover colour, and re-entering the same row is skipped.
        grid.CellMouseEnter += delegate(object sender,DataGridViewCellEventArgs e){if(searchHoverRow==e.RowIndex)return;ClearSearchHover();if(e.RowIndex>=0&&e.RowIndex<grid.Rows.Count){searchHoverRow=e.RowIndex;grid.Rows[e.RowIndex].DefaultCellStyle.BackColor=LensTheme.Hover;}};
        grid.MouseLeave += delegate{ClearSearchHover();}; SetupSearchMenu(); grid.ContextMenuStrip=searchMenu;
        // A right click on a row that is already selected keeps the whole multi-selection for the
        // context menu; a right click on an unselected row selects only that row.
        grid.CellMouseDown += delegate(object sender,DataGridViewCellMouseEventArgs e){
            if(e.Button!=MouseButtons.Right||e.RowIndex<0)return;
            DataGridViewRow row=grid.Rows[e.RowIndex]; bool wasSelected=row.Selected; var previous=new List<DataGridViewRow>();
            if(wasSelected) foreach(DataGridViewRow selected in grid.SelectedRows) previous.Add(selected); else grid.ClearSelection();
            // Setting CurrentCell can reset the selection, so the rows saved beforehand are
            // selected again afterwards.
            grid.CurrentCell=row.Cells["Name"]; row.Selected=true; foreach(DataGridViewRow selected in previous) selected.Selected=true;
        };
        searchEmpty.Dock=DockStyle.Fill; searchEmpty.BackColor=navy;
        var empty=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(35),ColumnCount=1,RowCount=4};
        empty.RowStyles.Add(new RowStyle(SizeType.Percent,40)); empty.RowStyles.Add(new RowStyle(SizeType.Absolute,42)); empty.RowStyles.Add(new RowStyle(SizeType.Absolute,64)); empty.RowStyles.Add(new RowStyle(SizeType.Percent,60));
        Label emptyTitle=CardLabel("No players to show",19,text,true); emptyTitle.Name="EmptyTitle"; empty.Controls.Add(emptyTitle,0,1);
        Label emptyMessage=CardLabel("Load FM players, or clear the current search filters.",10,muted,false); emptyMessage.Name="EmptyMessage"; empty.Controls.Add(emptyMessage,0,2);
        // The empty-state panel sits in the grid's split panel and is brought to the front,
        // covering the grid.
        searchEmpty.Controls.Add(empty); split.Panel1.Controls.Add(searchEmpty); searchEmpty.BringToFront();
        // KeyPreview lets the form handle these shortcuts before the focused child control sees
        // the key.
        KeyPreview=true; KeyDown += delegate(object sender,KeyEventArgs e){
            if(e.Control&&e.KeyCode==Keys.F){search.Focus();search.SelectAll();e.SuppressKeyPress=true;return;}
            if(e.KeyCode==Keys.F5){StartRead();e.SuppressKeyPress=true;return;}
            // Enter on the grid opens the profile, and Ctrl+Enter opens the comparison instead.
            if(grid.Focused&&e.KeyCode==Keys.Return){if(e.Control)Compare();else ShowProfile();e.SuppressKeyPress=true;}
        };
        premiumTips.SetToolTip(search,"Search names, clubs or both. Ctrl+F focuses search. F5 reloads FM players.");
        UpdateSearchState();
    }
    /// <summary>
    /// Color.Empty returns the row to the grid's default style, and -1 marks that no row is
    /// hovered.
    /// </summary>
    void ClearSearchHover(){if(searchHoverRow>=0&&searchHoverRow<grid.Rows.Count)grid.Rows[searchHoverRow].DefaultCellStyle.BackColor=Color.Empty;searchHoverRow=-1;}
    /// <summary>
    /// The cue is sent only on Win32NT and once the handle exists. Its text follows the scope:
    /// players, clubs, or both.
    /// </summary>
    void SetSearchCue(){if(Environment.OSVersion.Platform==PlatformID.Win32NT&&search.IsHandleCreated)SearchCue(search.Handle,0x1501,new IntPtr(1),Convert.ToString(searchScope.SelectedItem)=="Names only"?"Search players…":Convert.ToString(searchScope.SelectedItem)=="Clubs only"?"Search clubs…":"Search players or clubs…");}
    /// <summary>
    /// Requests made during initialization are ignored. Restarting the timer on each request delays
    /// Filter until 220ms after the last one.
    /// </summary>
    void RequestSearchFilter(){if(initializing)return;searchDelay.Stop();searchDelay.Start();}
}
