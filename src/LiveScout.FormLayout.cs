/*
 * Builds the main scouting window: the constructor creates every control and collection, then
 * stacks an eight-row table with a header, an action bar, the filter groups, the tab strip, a grid
 * beside a profile pane, and a status bar. Filter controls call Filter or RequestSearchFilter
 * whenever they change, and grid events open or fill the player profile. A background worker runs
 * Reader.Load off the UI thread. When it finishes, the worker adds computed columns to the
 * returned table, binds it to the grid and starts a squad scan. Small helpers give buttons,
 * groups, fields, number ranges and grids a shared look.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

partial class LiveScout : Form {
    /// <summary>
    /// Everything is created first, then placed, then wired. The initializing flag is cleared only
    /// after SetModel and LoadRoles have run, so the role handler skips its work until setup is
    /// done.
    /// </summary>
    LiveScout() {
        // The form's controls, timers, worker and collections are created here, before the layout below uses them.
        status=new Label();countLabel=new Label();playerName=new Label();bio=new Label();ratingLabel=new Label();similarityLabel=new Label();selectionSummary=new Label();discoverInsights=new Label();discoverTopTitle=new Label();discoverTitle=new Label();squadSearchLabel=new Label();
        refresh=new Button();star=new Button();export=new Button();rulesButton=new Button();similarButton=new Button();clearSimilarButton=new Button();workspaceButton=new Button();filterAccess=new Button();discoverWhy=new Button();search=new TextBox();club=new TextBox();
        position=new ComboBox();foot=new ComboBox();role=new ComboBox();view=new ComboBox();gender=new ComboBox();savedLists=new ComboBox();searchScope=new ComboBox();searchSort=new ComboBox();discoverRole=new ComboBox();discoverAge=new ComboBox();discoverPosition=new ComboBox();squadModeChoice=new ComboBox();managedClubChooser=new ComboBox();
        ageMin=new NumericUpDown();ageMax=new NumericUpDown();caMin=new NumericUpDown();caMax=new NumericUpDown();paMin=new NumericUpDown();paMax=new NumericUpDown();gapMin=new NumericUpDown();ratingMin=new NumericUpDown();
        tabs=new TabControl();squadTabs=new LensDecisionTabs();playersPage=new TabPage("Players");shortPage=new TabPage("Shortlist");grid=new LensPlayerGrid();split=new SplitContainer();attributes=new FlowLayoutPanel();searchChips=new FlowLayoutPanel();searchEmpty=new Panel();
        timer=new System.Windows.Forms.Timer();dashboardTimer=new System.Windows.Forms.Timer();searchDelay=new System.Windows.Forms.Timer();discoverDelay=new System.Windows.Forms.Timer();productNoticeTimer=new System.Windows.Forms.Timer();worker=new BackgroundWorker();premiumTips=new ToolTip();searchMenu=new ContextMenuStrip();
        // The KPI cards and featured cards are fixed-size arrays of four and three slots.
        kpis=new LensStatCard[4];featured=new LensPlayerCard[3];navigation=new List<LensNavButton>();discoverCards=new List<LensDiscoverCard>();dashboardNeedButtons=new List<Button>();decisionSelection=new CompareSelection();decisionCache=new Dictionary<uint,DecisionPlayer>();targetBoardPages=new Dictionary<string,int>();
        customRoles=new Dictionary<string,Dictionary<string,int>>();attributeRules=new Dictionary<string,int[]>();shortlist=new HashSet<uint>();activeDiscovery="";squadEvidence=new SquadEvidence();squadShownTargets=new Dictionary<uint,SquadTarget>();internalSquadPlayers=new Dictionary<uint,SquadPlayer>();squadRecommendationCache=new Dictionary<string,List<SquadTarget>>();squadCacheOrder=new Queue<string>();
        // MinimumSize stops the window from shrinking below the 1100×700 that the fixed-width
        // filter groups and split panes need.
        Text = AppIdentity.Display + " | Scouting room"; Icon = AppIdentity.Icon; Size = new Size(1490, 940); MinimumSize = new Size(1100, 700); StartPosition = FormStartPosition.CenterScreen; BackColor = navy; ForeColor = text; Font = new Font("Segoe UI", 9F); AutoScaleMode = AutoScaleMode.Dpi;
        TableLayoutPanel root = new TableLayoutPanel(); root.Dock = DockStyle.Fill; root.RowCount = 8; root.ColumnCount = 1;
        // The fixed rows add up to 69+43+165+44+44+40+34 = 439 px, and the percent row gets
        // whatever is left. At the 700 px minimum height, the grid row gets less than 261 px once
        // the window frame is taken off.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 69));root.RowStyles.Add(new RowStyle(SizeType.Absolute, 43));root.RowStyles.Add(new RowStyle(SizeType.Absolute, 165));root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));root.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34)); Controls.Add(root);
        Panel header = new Panel(); header.Dock = DockStyle.Fill; header.BackColor = panel;
        Panel logo = new Panel(); logo.SetBounds(20,15,40,40); logo.Paint += delegate(object sender, PaintEventArgs e){ e.Graphics.SmoothingMode = SmoothingMode.AntiAlias; using(Pen p=new Pen(accent,3)){e.Graphics.DrawEllipse(p,3,3,24,24);e.Graphics.DrawLine(p,24,24,35,35);}using(Pen w=new Pen(text,2)){e.Graphics.DrawLine(w,10,15,20,15);e.Graphics.DrawLine(w,15,10,15,20);} }; header.Controls.Add(logo);
        // "Lens" is placed right after the measured width of "Talent", less 6 px, because
        // TextRenderer.MeasureText includes side padding that would otherwise leave a gap between
        // the two words.
        Label title = new Label(); title.Text="Talent"; title.Font=new Font("Segoe UI",22,FontStyle.Bold); title.ForeColor=text; title.AutoSize=true; title.Location=new Point(69,12); header.Controls.Add(title); Label secondWord = new Label(); secondWord.Text="Lens"; secondWord.Font=title.Font; secondWord.ForeColor=accent; secondWord.AutoSize=true; secondWord.Location=new Point(69+TextRenderer.MeasureText("Talent",title.Font).Width-6,12); header.Controls.Add(secondWord);
        Label subtitle = new Label(); subtitle.Text="SEE THE PLAYER. SPOT THE POTENTIAL."; subtitle.ForeColor=muted; subtitle.SetBounds(370,29,400,22); header.Controls.Add(subtitle);
        root.Controls.Add(header,0,0);
        FlowLayoutPanel actions = new FlowLayoutPanel(); actions.Dock=DockStyle.Fill; actions.Padding=new Padding(14,4,0,0); actions.WrapContents=false;
        // Reload is the only action styled with the accent fill, which marks it as the main
        // button.
        SetupButton(refresh, "↻ Reload from FM", 155, delegate {StartRead();});refresh.BackColor=accent;refresh.ForeColor=navy;refresh.FlatAppearance.BorderColor=accent;actions.Controls.Add(refresh);
        SetupButton(star, "☆ Add / remove shortlist", 200, delegate {TogglePersistentShortlist();});actions.Controls.Add(star);
        // Export starts disabled and is enabled only in the worker's completion handler, after a
        // table has loaded.
        SetupButton(export, "↓ Export current results", 185, delegate {Export();});actions.Controls.Add(export);export.Enabled=false;
        Button reset = new Button(); SetupButton(reset, "Reset filters", 115, delegate {ResetFilters();});actions.Controls.Add(reset);
        Button cmp = new Button(); SetupButton(cmp, "Compare selected", 155, delegate {Compare();});actions.Controls.Add(cmp);
        // The action bar does not wrap, so buttons that don't fit are cut off rather than moved to
        // a new line.
        actions.Controls.Add(new Label(){Text="Read-only · Pause FM when reloading", ForeColor=muted, AutoSize=true, Margin=new Padding(16,9,0,0)});root.Controls.Add(actions,0,1);
        FlowLayoutPanel filters = new FlowLayoutPanel(); filters.Dock=DockStyle.Fill; filters.Padding=new Padding(14,4,0,0); filters.AutoScroll=true; filters.WrapContents=false;
        // Every combo is filled before AddField sizes it. Item 0 ("Any" or "Overview") is the
        // unfiltered default that SetCombo selects.
        FlowLayoutPanel command = Group("PLAYER SEARCH",425); AddField(command,"Club",club,185); SetCombo(position,new object[]{"Any","GK","DC","DL","DR","WBL","WBR","DM","MC","ML","MR","AML","AMR","AMC","ST"}); AddField(command,"Position",position,100); SetCombo(foot,new object[]{"Any","Left","Right","Either"});AddField(command,"Foot",foot,100); SetCombo(view,new object[]{"Overview","Technical","Mental","Physical","All attributes"});AddField(command,"Columns",view,155); filters.Controls.Add(command);
        // Age starts at 0–100 and both abilities at 0–200, which is each box's full range. The gap
        // minimum starts at 0.
        FlowLayoutPanel development = Group("AGE & ABILITY",360); Range(development,"Age",ageMin,ageMax,0,100,100);Range(development,"Current ability",caMin,caMax,0,200,200);Range(development,"Potential ability",paMin,paMax,0,200,200);Numeric(gapMin,0,200,0);AddField(development,"Min PA − CA",gapMin,105);filters.Controls.Add(development);
        // Inside a FlowLayoutPanel, the location from SetBounds is ignored. Only the size and
        // margin decide where the note sits.
        FlowLayoutPanel fit = Group("TACTICAL FIT · CUSTOM MODEL",330); SetCombo(role,new object[]{"Heavy metal winger","Channel forward","Advanced playmaker","Holding midfielder","Centre-back","Wing-back"}); AddField(fit,"Role profile",role,190);Numeric(ratingMin,0,100,0);AddField(fit,"Min score /100",ratingMin,100); Label modelNote = new Label(); modelNote.Text="Weighted current attributes, not FM's role rating or a prediction of future attributes."; modelNote.ForeColor=muted; modelNote.SetBounds(10,0,300,40);modelNote.Size=new Size(300,40);modelNote.Margin=new Padding(8,4,0,0); fit.Controls.Add(modelNote); filters.Controls.Add(fit);
        root.Controls.Add(filters,0,2);AddFeatureBar(root);
        AddCareerBar(root);
        // The tabs are owner-drawn. The selected tab gets an accent fill with navy text, and the
        // others get panel fill with normal text. Switching tabs runs Filter again, so Players and
        // Shortlist each show their own subset.
        tabs.DrawMode=TabDrawMode.OwnerDrawFixed;tabs.ItemSize=new Size(150,30);tabs.SizeMode=TabSizeMode.Fixed;tabs.DrawItem+=delegate(object sender, DrawItemEventArgs e){bool selected=e.Index==tabs.SelectedIndex;using(SolidBrush b=new SolidBrush(selected?accent:panel))e.Graphics.FillRectangle(b,e.Bounds);TextRenderer.DrawText(e.Graphics,tabs.TabPages[e.Index].Text,this.Font,e.Bounds,selected?navy:text,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);};playersPage.BackColor=navy;shortPage.BackColor=navy;tabs.Dock=DockStyle.Fill;tabs.Controls.Add(playersPage);tabs.Controls.Add(shortPage);tabs.SelectedIndexChanged += delegate {Filter();}; root.Controls.Add(tabs,0,5);
        // The size is set before the splitter distance so that 1080 is valid: 1080 ≥ 500 for
        // Panel1, and 1400 − 1080 = 320 ≥ 280 for Panel2. FixedPanel keeps the profile pane's
        // width when the window resizes, and the grid takes up the change.
        split.Size=new Size(1400,500);split.SplitterDistance=1080;split.Panel1MinSize=500;split.Panel2MinSize=280;split.FixedPanel=FixedPanel.Panel2;split.BackColor=navy;split.Dock=DockStyle.Fill;root.Controls.Add(split,0,6);
        // Double-clicking any cell except Name opens ShowProfile. RowIndex or ColumnIndex of −1
        // (headers) is ignored.
        SetupGrid(grid);grid.Dock=DockStyle.Fill;grid.MultiSelect=true;grid.SelectionChanged += delegate {Profile();};grid.CellDoubleClick += delegate(object sender, DataGridViewCellEventArgs e){if(e.RowIndex>=0&&e.ColumnIndex>=0&&grid.Columns[e.ColumnIndex].Name!="Name")ShowProfile();};
        // A plain left click on a Name cell opens that row's bound DataRow. The click is ignored
        // while any modifier key is held, so Ctrl- and Shift-clicks still extend the
        // multi-selection. The two CellFormatting handlers run in the order they were subscribed.
        grid.CellMouseClick += delegate(object sender, DataGridViewCellMouseEventArgs e){if(e.Button==MouseButtons.Left&&e.RowIndex>=0&&e.ColumnIndex>=0&&grid.Columns[e.ColumnIndex].Name=="Name"&&ModifierKeys==Keys.None){var row=grid.Rows[e.RowIndex].DataBoundItem as DataRowView;if(row!=null)OpenPlayerProfile(row.Row);}};grid.CellFormatting+=FormatCell;grid.CellFormatting+=GenderCell;grid.DataBindingComplete+=delegate {Columns();}; split.Panel1.Controls.Add(grid);
        // The profile column has fixed 62, 65 and 72 px rows for name, bio and rating, and the
        // attribute list below fills the rest.
        TableLayoutPanel right = new TableLayoutPanel(); right.Dock=DockStyle.Fill;right.Padding=new Padding(16,12,12,0);right.BackColor=panel;right.ColumnCount=1;right.RowCount=4;right.RowStyles.Add(new RowStyle(SizeType.Absolute,62));right.RowStyles.Add(new RowStyle(SizeType.Absolute,65));right.RowStyles.Add(new RowStyle(SizeType.Absolute,72));right.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        playerName.Text="Select a player"; playerName.AutoEllipsis=true; bio.AutoEllipsis=true;playerName.Font=new Font("Segoe UI",18,FontStyle.Bold); playerName.Dock=DockStyle.Fill; right.Controls.Add(playerName,0,0);bio.Dock=DockStyle.Fill;bio.ForeColor=muted;right.Controls.Add(bio,0,1);
        ratingLabel.Dock=DockStyle.Fill;ratingLabel.Font=new Font("Segoe UI",10,FontStyle.Bold);ratingLabel.AutoEllipsis=true;ratingLabel.ForeColor=accent;right.Controls.Add(ratingLabel,0,2);
        // The attribute list flows top-down without wrapping and scrolls, so a long attribute set
        // stays in one column.
        attributes.Dock=DockStyle.Fill;attributes.AutoScroll=true;attributes.FlowDirection=FlowDirection.TopDown;attributes.WrapContents=false;right.Controls.Add(attributes,0,3);split.Panel2.Controls.Add(right);
        // The count label is docked right with a fixed 235 px width, and the status label fills
        // what is left.
        Panel bottom = new Panel(); bottom.Dock=DockStyle.Fill;status.Dock=DockStyle.Fill;status.Padding=new Padding(15,7,0,0);status.ForeColor=muted;bottom.Controls.Add(status);countLabel.Dock=DockStyle.Right;countLabel.Width=235;countLabel.TextAlign=ContentAlignment.MiddleRight;countLabel.Padding=new Padding(0,0,15,0);countLabel.ForeColor=accent;bottom.Controls.Add(countLabel);root.Controls.Add(bottom,0,7);
        // Text boxes go through RequestSearchFilter, while combos and number boxes call Filter
        // directly. Changing the column view only rebuilds columns, and changing the role rebuilds
        // the model and scores before filtering.
        foreach(TextBox box in new[]{search,club})box.TextChanged += delegate {RequestSearchFilter();};foreach(ComboBox box in new[]{position,foot})box.SelectedIndexChanged += delegate {Filter();};foreach(NumericUpDown box in new[]{ageMin,ageMax,caMin,caMax,paMin,paMax,gapMin,ratingMin})box.ValueChanged += delegate {Filter();};view.SelectedIndexChanged += delegate {Columns();};role.SelectedIndexChanged += delegate {if(initializing)return;SetModel();Recalculate();Filter();};
        // Reader.Load runs on the worker thread and takes the int argument passed to the worker.
        // Its progress messages go through ReportProgress, so the status label and connection
        // state are updated on the UI thread.
        worker.WorkerReportsProgress=true;worker.DoWork+=delegate(object sender, DoWorkEventArgs e){e.Result=Reader.Load((int)e.Argument,delegate(string message){worker.ReportProgress(0,message);});};worker.ProgressChanged+=delegate(object sender, ProgressChangedEventArgs e){ProductLog.Write("DEBUG","reader.progress");connectionStage=ConnectionStage.Reading;status.Text=(string)e.UserState;RefreshConnection();};worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e) {
            // Returns early when the window was closed during the read, so no disposed control is
            // touched.
            if (IsDisposed) return;
            refresh.Enabled = true;
            // On failure, the current data is cleared before the error is reported.
            if (e.Error != null) { Clear(); ConnectionFailed(e.Error); }
            else { Snapshot next = (Snapshot)e.Result; attachedPid = next.Pid; table = next.Table; SetLoadedDate(next.Summary); table.Columns.Add("Growth gap",typeof(int));table.Columns.Add("Role score",typeof(int));table.Columns.Add("Coverage",typeof(int));
                // The computed columns are added before Recalculate and before binding, so their
                // values exist by the time the grid first shows the table. The summary is stored
                // without the experimental comparison note. Squad evidence is reset to an empty
                // set so that scores are not computed against the previous load's evidence.
                table.Columns.Add("Saved",typeof(bool));table.Columns.Add("Similarity",typeof(double));table.Columns.Add("Match coverage",typeof(double));lastSummary=next.Summary.Replace(" | Experimental: compare at least two players against FM.","");AcceptSquadEvidence(new SquadEvidence());Recalculate();grid.DataSource=table;
                // The squad scan starts last, after the grid, filter, columns and connection state
                // all reflect the new snapshot.
                export.Enabled=true;Filter();Columns();ConnectionSucceeded(next);RefreshConnection();BeginSquadScan(next); }
        };
        // Detection runs once when the window is shown, then every 5000 ms. On close, the squad
        // scan is cancelled and the timer is stopped and disposed, so no tick fires on a closed
        // form.
        timer.Interval=5000;timer.Tick += delegate {Detect();};Shown += delegate {LayoutPlayerPreview();Activate();Detect();timer.Start();};FormClosed += delegate {CancelSquadScan();timer.Stop();timer.Dispose();}; SetModel();LoadRoles(); initializing=false;
        // The premium shell is installed last and gets the finished root, filter bar, action bar
        // and status bar.
        InstallPremiumShell(root, filters, actions, bottom);
    }
    /// <summary>
    /// Every click goes through a try/catch, so an exception from any action is passed to
    /// FeatureError instead of escaping the Click event.
    /// </summary>
    void SetupButton(Button b, string text, int width, EventHandler action) {
        b.Text=text;b.Size=new Size(width,30);b.FlatStyle=FlatStyle.Flat;b.FlatAppearance.BorderColor=LensTheme.Border;
        b.FlatAppearance.MouseOverBackColor=LensTheme.Hover;b.FlatAppearance.MouseDownBackColor=Color.FromArgb(14,70,72);
        b.BackColor=panel;b.ForeColor=LiveScout.text;b.Margin=new Padding(3,0,5,0);b.Click+=delegate(object sender, EventArgs e){
            try { action(sender,e); } catch(Exception ex){ FeatureError(ex); }
        };
    }
    /// <summary>
    /// The 145 px height fits inside the 165 px filter row. The bold accent heading is always the
    /// group's first control, and fields added later flow after it.
    /// </summary>
    FlowLayoutPanel Group(string title, int width) {
        FlowLayoutPanel g=new FlowLayoutPanel();g.Width=width;g.Height=145;g.BackColor=panel;g.Padding=new Padding(5);g.Margin=new Padding(3,0,9,0);g.WrapContents=true;Label h=new Label();h.Text=title;h.Font=new Font("Segoe UI",9,FontStyle.Bold);h.ForeColor=accent;h.Size=new Size(width-20,22);g.Controls.Add(h);return g;
    }
    /// <summary>
    /// The first item is selected, so every combo starts on its default ("Any", "Overview", the first role).
    /// </summary>
    void SetCombo(ComboBox box, params object[] items) {
        // DropDownList blocks typed text, so the selection is always one of the given items. The
        // list is cleared first, so calling SetCombo again replaces the items instead of adding to
        // them.
        box.DropDownStyle=ComboBoxStyle.DropDownList;box.BackColor=panel;box.ForeColor=text;box.Items.Clear();box.Items.AddRange(items);if(box.Items.Count>0)box.SelectedIndex=0;
    }
    /// <summary>
    /// A captioned cell: a muted caption above the control, added to the group.
    /// </summary>
    void AddField(FlowLayoutPanel group, string caption, Control control, int width) {
        // The 52 px cell holds the 17 px caption plus a control of about 30 px. The extra 6 px of
        // width leaves room for margins.
        FlowLayoutPanel cell=new FlowLayoutPanel{FlowDirection=FlowDirection.TopDown,WrapContents=false,Size=new Size(width+6,52),Margin=new Padding(3,0,6,4)};cell.Controls.Add(new Label{Text=caption,ForeColor=muted,Size=new Size(width,17),Margin=new Padding(0)});
        // Only text and number boxes are coloured here, because combos are already coloured in
        // SetCombo.
        control.Width=width;control.Margin=new Padding(0,1,0,0);if(control is TextBox||control is NumericUpDown){control.BackColor=panel;control.ForeColor=text;}cell.Controls.Add(control);group.Controls.Add(cell);
    }
    /// <summary>
    /// The bounds are set before the value, so a value outside the old bounds cannot throw.
    /// </summary>
    void Numeric(NumericUpDown box, int minimum, int maximum, int value) {
        // The value must lie between minimum and maximum. Otherwise the NumericUpDown throws when
        // it is assigned.
        box.Minimum=minimum;box.Maximum=maximum;box.Value=value;box.BackColor=panel;box.ForeColor=text;
    }
    /// <summary>
    /// A low and high box in one captioned cell; the low box starts at the minimum.
    /// </summary>
    void Range(FlowLayoutPanel group, string caption, NumericUpDown low, NumericUpDown high, int minimum, int maximum, int highValue) {
        // The pair is 150 px wide: two 68 px boxes, a 6 px gap and 8 px spare. The caller's
        // highValue sets the starting upper bound.
        Numeric(low,minimum,maximum,minimum);Numeric(high,minimum,maximum,highValue);FlowLayoutPanel pair=new FlowLayoutPanel{WrapContents=false,Size=new Size(150,26),Margin=new Padding(0)};low.Width=68;high.Width=68;low.Margin=new Padding(0,0,6,0);high.Margin=new Padding(0);pair.Controls.Add(low);pair.Controls.Add(high);AddField(group,caption,pair,150);
    }
    /// <summary>
    /// Grids are read-only, row-selecting and dark; EditGrid and the staff grids change what they need afterwards.
    /// </summary>
    void SetupGrid(DataGridView g) {
        // Users may drag columns into a new order but cannot resize rows, add rows or delete rows.
        g.ReadOnly=true;g.AllowUserToAddRows=false;g.AllowUserToDeleteRows=false;g.AllowUserToOrderColumns=true;g.AllowUserToResizeRows=false;g.SelectionMode=DataGridViewSelectionMode.FullRowSelect;g.RowHeadersVisible=false;g.BorderStyle=BorderStyle.None;g.BackgroundColor=navy;g.GridColor=LensTheme.Border;g.EnableHeadersVisualStyles=false;
        // The header colours take effect only because EnableHeadersVisualStyles was turned off
        // above. Otherwise the system theme would draw the headers.
        g.ColumnHeadersDefaultCellStyle.BackColor=panel;g.ColumnHeadersDefaultCellStyle.ForeColor=text;g.ColumnHeadersDefaultCellStyle.Font=LensTheme.Bold;g.DefaultCellStyle.BackColor=navy;g.DefaultCellStyle.ForeColor=text;g.DefaultCellStyle.SelectionBackColor=LensTheme.Hover;g.DefaultCellStyle.SelectionForeColor=accent;
    }
}
