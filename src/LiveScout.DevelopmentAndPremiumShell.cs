/*
 * Builds the upgrade comparison and development tracking dialogs, and replaces the form's older
 * layout with a shell made of a header, a navigation sidebar and a content area. A history capture
 * copies the workspace data set, adds History rows keyed by player UID and game date, and commits
 * the copy only when at least one row was added. The development dialog reads those rows back to
 * fill its date pickers and its change grid. Each navigation button goes through NavigatePremium,
 * which checks product features before SetPremiumPage records the page, sets the heading and the
 * highlighted button, and calls LayoutPremium to size the sidebar and dashboard from the client
 * size and DPI scale.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

internal partial class LiveScout : Form {
    /// <summary>
    /// Shows a modal table for CA, PA and every Schema.AttrNames field. A null value shows as a
    /// dash. Delta gets the starter value first and the candidate value second. The role weight
    /// column is filled only for fields present in weights, so a field that is missing from the
    /// dictionary shows a dash.
    /// </summary>
    private void UpgradeDetails(DataRow starter, DataRow player, Dictionary<string,int> weights) {
        // The using block disposes the dialog and its controls once ShowDialog returns.
        using(Form dialog=FeatureDialog("Upgrade comparison",new Size(740,620),60,out FlowLayoutPanel commands,out Panel body,out FlowLayoutPanel footer)) {
            commands.Controls.Add(Note(starter["Name"]+" → "+player["Name"]+". Change = candidate minus starter.",695,54));
            DataTable display=new DataTable();display.Columns.Add("Field");display.Columns.Add("Starter");display.Columns.Add("Candidate");display.Columns.Add("Change");display.Columns.Add("Role weight");
            List<string> fields=new List<string>{"CA","PA"};fields.AddRange(Schema.AttrNames);
            foreach(string field in fields) {
                display.Rows.Add(field,starter.IsNull(field)?"—":Convert.ToString(starter[field]),player.IsNull(field)?"—":Convert.ToString(player[field]),WorkspaceStore.Delta(Number(starter,field),Number(player,field)),weights.TryGetValue(field,out int weight)?weight.ToString():"—");
            }
            body.Controls.Add(ReadGrid(display));
            // Setting CancelButton lets Escape close the dialog the same way the Close button
            // does.
            Button close=new Button();SetupButton(close,"Close",90,delegate{dialog.Close();});footer.Controls.Add(close);dialog.CancelButton=close;
            dialog.ShowDialog(this);
        }
    }
    /// <summary>
    /// Uses the current row as the player whose history is shown, and the selected rows as the set
    /// that the "Capture selected" button records.
    /// </summary>
    private void Development() { Development(Current(), SelectedPlayers()); }
    /// <summary>
    /// With a single player, that player is also the only row the capture button records.
    /// </summary>
    private void Development(DataRow player) { Development(player,new List<DataRow>{player}); }
    /// <summary>
    /// Needs a workspace and a readable game date from the loaded snapshot. For each player it adds
    /// one History row, keyed by UID and the date part of that game date, unless such a row already
    /// exists. Example: with two players and one already captured on this date, it reports 1 saved
    /// and 1 already captured.
    /// </summary>
    private void CaptureHistory(List<DataRow> players) {
        if(!RequireWorkspace()) return;
        if(!loadedGameDate.HasValue) { MessageBox.Show("The loaded snapshot has no readable game date. Reload FM players before capturing."); return; }
        if(players.Count==0) { MessageBox.Show("No loaded players selected for capture."); return; }
        // The edits go into a copy of the data set, so the workspace changes only when Commit is
        // called. Rows.Find with two values needs a two-column primary key whose column order
        // matches (UID, game date).
        DataSet set=workspace.Data.Copy();DataTable history=set.Tables["History"];int saved=0,existing=0;
        foreach(DataRow row in players) {
            // Using .Date drops the time of day, so two captures of the same snapshot count as
            // duplicates rather than as separate entries.
            uint uid=Convert.ToUInt32(row["UID"]);DateTime date=loadedGameDate.Value.Date;
            if(history.Rows.Find(new object[]{uid,date})!=null) {existing++;continue;}
            DataRow item=history.NewRow();item["UID"]=uid;item["GameDate"]=date;item["CapturedUtc"]=DateTime.UtcNow;item["Name"]=row["Name"];item["CA"]=row["CA"];item["PA"]=row["PA"];
            // Attributes are stored in positional columns A0, A1 and so on, in
            // WorkspaceStore.Attributes order. The development grid and the export use that same
            // order to turn the columns back into attribute names.
            for(int a=0;a<WorkspaceStore.Attributes.Length;a++) item["A"+a]=row[WorkspaceStore.Attributes[a]];
            history.Rows.Add(item);saved++;
        }
        // When nothing new was saved the copy is discarded and no commit happens, but the summary
        // message is still shown.
        if(saved>0) workspace.Commit(set);
        MessageBox.Show(saved+" snapshot(s) saved for "+loadedGameDate.Value.ToString("dd MMM yyyy") + ". "+existing+" already captured on this game date.\nReload players from FM after advancing the game before recording another date.","Development tracking");
    }
    private void Development(DataRow player,List<DataRow> selected) {
        if(player==null){MessageBox.Show("Select a player to view their development.");return;}
        uint uid=Convert.ToUInt32(player["UID"]);
        if(!RequireWorkspace()) return;
        // The command area is 145 high so it can hold the note, both date pickers and the summary
        // line.
        using(Form dialog=FeatureDialog("Development tracking",new Size(810,680),145,out FlowLayoutPanel commands,out Panel body,out FlowLayoutPanel footer)) {
            commands.Controls.Add(Note(workspace.Name+" | "+player["Name"]+"\nLoaded game date: "+(loadedGameDate.HasValue?loadedGameDate.Value.ToString("dd MMM yyyy"):"unknown")+". Captures use the currently loaded snapshot. Advance the game and reload players to track a new date.",765,65));
            // DropDownList means only captured dates can be picked. FormattingEnabled with
            // FormatString shows each DateTime item as day, short month and year.
            ComboBox before=new ComboBox(),after=new ComboBox();before.DropDownStyle=after.DropDownStyle=ComboBoxStyle.DropDownList;before.Width=after.Width=210;before.FormattingEnabled=after.FormattingEnabled=true;before.FormatString=after.FormatString="dd MMM yyyy";
            commands.Controls.Add(Note("From",50,27));commands.Controls.Add(before);commands.Controls.Add(Note("To",30,27));commands.Controls.Add(after);
            Label summary=Note("",755,28);commands.Controls.Add(summary);
            DataTable display=new DataTable();display.Columns.Add("Field");display.Columns.Add("Before");display.Columns.Add("After");display.Columns.Add("Change");
            DataGridView grid=ReadGrid(display);body.Controls.Add(grid);
            // Rebuilds the grid from the two selected captures. It clears the old rows first, so
            // any early return leaves an empty grid with an explanatory summary.
            Action render=delegate {
                display.Clear();if(before.SelectedItem==null||after.SelectedItem==null){summary.Text="Capture this player on at least two game dates to compare development.";return;}
                // Choosing the same date in both pickers is rejected. With only one capture, both
                // pickers select it and this message appears.
                DateTime b=(DateTime)before.SelectedItem,a=(DateTime)after.SelectedItem;if(b>=a){summary.Text="Choose an earlier From date than the To date.";return;}
                // If either capture row cannot be found, the grid stays empty and the summary
                // keeps its previous text.
                DataTable hist=workspace.Data.Tables["History"];DataRow first=hist.Rows.Find(new object[]{uid,b});DataRow second=hist.Rows.Find(new object[]{uid,a});if(first==null||second==null) return;
                // The number of game days is the whole-day difference between the two dates, so
                // two captures 90 days apart show "90 game days".
                summary.Text=(a-b).Days+" game days | CA "+WorkspaceStore.Delta(Number(first,"CA"),Number(second,"CA")) + " | PA "+WorkspaceStore.Delta(Number(first,"PA"),Number(second,"PA"))+" (headroom, not a forecast)";
                List<string> fields=new List<string>{"CA","PA"};for(int i=0;i<WorkspaceStore.Attributes.Length;i++) fields.Add("A"+i);
                foreach(string field in fields) {
                    // The label for a stored column such as "A12" is the attribute at index 12,
                    // parsed with the invariant culture. "CA" and "PA" do not start with "A", so
                    // they are shown as they are.
                    string label=field.StartsWith("A",StringComparison.Ordinal)?WorkspaceStore.Attributes[int.Parse(field.Substring(1),System.Globalization.CultureInfo.InvariantCulture)]:field;
                    display.Rows.Add(label,first.IsNull(field)?"—":Convert.ToString(first[field]),second.IsNull(field)?"—":Convert.ToString(second[field]),WorkspaceStore.Delta(Number(first,field),Number(second,field)));
                }
            };
            // Reloads both pickers with this player's capture dates in ascending order, then
            // selects the earliest date as From and the latest as To. It calls render explicitly
            // so the view also updates when no dates exist and no selection event fires.
            Action dates=delegate {
                before.Items.Clear();after.Items.Clear();
                List<DateTime> values=new List<DateTime>();foreach(DataRow item in workspace.Data.Tables["History"].Rows) if(Convert.ToUInt32(item["UID"])==uid) values.Add(((DateTime)item["GameDate"]).Date);values.Sort();
                foreach(DateTime value in values){before.Items.Add(value);after.Items.Add(value);}if(values.Count>0){before.SelectedIndex=0;after.SelectedIndex=values.Count-1;}render();
            };
            // The handlers are attached before the first dates() call, so render runs on each
            // selection change made while filling the pickers, as well as at the end.
            before.SelectedIndexChanged+=delegate{render();};after.SelectedIndexChanged+=delegate{render();};dates();
            // Calling dates() after a capture refreshes the pickers so a newly added game date
            // becomes selectable without reopening the dialog.
            Button capture=new Button();SetupButton(capture,"Capture selected",150,delegate{CaptureHistory(selected);dates();});footer.Controls.Add(capture);
            // Collects the loaded rows whose UID is in the shortlist set and captures all of them.
            Button captureAll=new Button();SetupButton(captureAll,"Capture active list",165,delegate{List<DataRow> list=new List<DataRow>();foreach(DataRow item in table.Rows) if(shortlist.Contains(Convert.ToUInt32(item["UID"]))) list.Add(item);CaptureHistory(list);dates();});footer.Controls.Add(captureAll);
            // Exports only this player's history. The A-columns are renamed to attribute names on
            // the cloned table only, so the stored History schema is left unchanged.
            Button exportHistory=new Button();SetupButton(exportHistory,"Export history",140,delegate{DataTable history=workspace.Data.Tables["History"].Clone();foreach(DataRow row in workspace.Data.Tables["History"].Rows) if(Convert.ToUInt32(row["UID"])==uid) history.ImportRow(row);for(int a=0;a<WorkspaceStore.Attributes.Length;a++) history.Columns["A"+a].ColumnName=WorkspaceStore.Attributes[a];ExportRows(history,"obtavo-player-history.csv");});footer.Controls.Add(exportHistory);
            Button close=new Button();SetupButton(close,"Close",90,delegate{dialog.Close();});footer.Controls.Add(close);dialog.CancelButton=close;
            dialog.ShowDialog(this);
        }
    }

    /// <summary>
    /// Takes the filters panel and the controls at cells (0,3) and (0,4) of the old layout into
    /// fields, then builds the new root grid. Existing controls such as the command bar, footer,
    /// tabs, split and search box are moved into it before the old layout is disposed.
    /// </summary>
    private void InstallPremiumShell(TableLayoutPanel oldShell, FlowLayoutPanel filters, FlowLayoutPanel commands, Panel footer) {
        // Layout is suspended while dozens of controls are added, and resumed with a full layout
        // at the end of the method.
        SuspendLayout();
        legacyFilters=filters;legacyFeatures=oldShell.GetControlFromPosition(0,3);legacyCareer=oldShell.GetControlFromPosition(0,4);
        // Detaching these three controls keeps them from being disposed together with oldShell.
        // They are disposed instead in the FormClosed handler below.
        legacyFilters.Parent=null;legacyFeatures.Parent=null;legacyCareer.Parent=null;
        premiumRoot=new TableLayoutPanel{Dock=DockStyle.Fill,Margin=new Padding(0),ColumnCount=2,RowCount=2};
        premiumRoot.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,185));premiumRoot.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
        premiumRoot.RowStyles.Add(new RowStyle(SizeType.Absolute,62));premiumRoot.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        Panel header=new Panel{Dock=DockStyle.Fill,BackColor=LensTheme.Sidebar,Margin=new Padding(0),Padding=new Padding(18,0,16,0)};
        TableLayoutPanel brand=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=3};
        brand.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,245));brand.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));brand.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,122));
        // The left padding of 36 leaves room for the ring-and-crosshair icon, which the Paint
        // handler draws with the accent pen.
        Label brandText=CardLabel("OBTAVO",18,text,true);brandText.Padding=new Padding(36,0,0,0);brandText.Paint+=delegate(object sender,PaintEventArgs e){
            using(Pen p=new Pen(accent,2.0f)) { e.Graphics.DrawEllipse(p,3,19,24,24);e.Graphics.DrawEllipse(p,11,27,8,8);e.Graphics.DrawLine(p,15,14,15,23);e.Graphics.DrawLine(p,15,39,15,47);e.Graphics.DrawLine(p,0,31,7,31);e.Graphics.DrawLine(p,23,31,32,31);}};
        connectionText=CardLabel("FM27 · Waiting for game",10,muted,false);connectionPill=CardLabel("WAITING",9,muted,true);
        connectionPill.TextAlign=ContentAlignment.MiddleCenter;connectionPill.Margin=new Padding(8,15,0,15);connectionPill.BackColor=LensTheme.Elevated;
        brand.Controls.Add(brandText,0,0);brand.Controls.Add(connectionText,1,0);brand.Controls.Add(connectionPill,2,0);header.Controls.Add(brand);
        premiumRoot.Controls.Add(header,0,0);premiumRoot.SetColumnSpan(header,2);
        premiumNav=new FlowLayoutPanel{Dock=DockStyle.Fill,BackColor=LensTheme.Sidebar,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,Padding=new Padding(0,18,0,0),Margin=new Padding(0)};
        string[] labels={"Dashboard","Discover","Players","Squad","Compare","Shortlist","Intelligence","Settings","Staff Search"};
        for(int n=0;n<labels.Length;n++){
            // The icon index follows the button position, except that "Staff Search" (index 8)
            // uses icon 2.
            LensNavButton b=new LensNavButton{Text=labels[n],AccessibleName=labels[n],IconKind=n==8?2:n,Width=168};
            // Each iteration gets its own copy of the label in target, so every click handler
            // navigates to its own page. An exception thrown during navigation is passed to
            // FeatureError instead of propagating.
            string target=labels[n];b.Click+=delegate{try{NavigatePremium(target);}catch(Exception error){FeatureError(error);}};
            // This tooltip is replaced later by LayoutPremium, which sets a tooltip on every
            // navigation button.
            if(n==3) premiumTips.SetToolTip(b,"Managed squad, positional depth and recruitment priorities.");
            navigation.Add(b);premiumNav.Controls.Add(b);
        }
        premiumRoot.Controls.Add(premiumNav,0,1);
        premiumContent=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(18,8,12,0),Margin=new Padding(0),ColumnCount=1,RowCount=6};
        // The six rows hold the title, dashboard, search row, command bar, results and footer. The
        // dashboard height of 252 is overwritten by LayoutPremium.
        premiumContent.RowStyles.Add(new RowStyle(SizeType.Absolute,66));premiumContent.RowStyles.Add(new RowStyle(SizeType.Absolute,252));premiumContent.RowStyles.Add(new RowStyle(SizeType.Absolute,44));premiumContent.RowStyles.Add(new RowStyle(SizeType.Absolute,40));premiumContent.RowStyles.Add(new RowStyle(SizeType.Percent,100));premiumContent.RowStyles.Add(new RowStyle(SizeType.Absolute,32));
        premiumHeading=CardLabel("Recruitment Centre",22,text,true);TableLayoutPanel title=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2};title.RowStyles.Add(new RowStyle(SizeType.Absolute,37));title.RowStyles.Add(new RowStyle(SizeType.Percent,100));title.Controls.Add(premiumHeading,0,0);title.Controls.Add(CardLabel("Find, filter and analyse players across the loaded Football Manager database.",9,muted,false),0,1);premiumContent.Controls.Add(title,0,0);
        dashboard=new TableLayoutPanel{Dock=DockStyle.Fill,Margin=new Padding(0),ColumnCount=1,RowCount=3};dashboard.RowStyles.Add(new RowStyle(SizeType.Absolute,108));dashboard.RowStyles.Add(new RowStyle(SizeType.Absolute,32));dashboard.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        TableLayoutPanel kpiRow=new TableLayoutPanel{Dock=DockStyle.Fill,Margin=new Padding(0),ColumnCount=4,RowCount=1};
        // Four KPI cards fill equal quarters of the row. The kpis array must have at least four
        // slots.
        for(int i=0;i<4;i++){kpiRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,25));kpis[i]=new LensStatCard{Dock=DockStyle.Fill,IconKind=i==0?0:i==1?2:i==2?6:5};kpiRow.Controls.Add(kpis[i],i,0);}
        dashboard.Controls.Add(kpiRow,0,0);dashboardCaption=CardLabel("Best current role fits · your active search",11,text,true);dashboard.Controls.Add(dashboardCaption,0,1);
        // Three featured player cards split the width into thirds. The featured array must have at
        // least three slots.
        featuredArea=new TableLayoutPanel{Dock=DockStyle.Fill,Margin=new Padding(0),ColumnCount=3,RowCount=1};for(int i=0;i<3;i++){featuredArea.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,33.333f));featured[i]=new LensPlayerCard{Dock=DockStyle.Fill};featuredArea.Controls.Add(featured[i],i,0);}dashboard.Controls.Add(featuredArea,0,2);
        premiumContent.Controls.Add(dashboard,0,1);
        TableLayoutPanel searchRow=new TableLayoutPanel{Dock=DockStyle.Fill,Margin=new Padding(0),ColumnCount=3};searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,126));searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,178));
        search.BackColor=LensTheme.Elevated;search.ForeColor=text;search.Font=new Font("Segoe UI",11);search.Dock=DockStyle.Fill;search.Margin=new Padding(0,5,12,7);search.AccessibleName="Search player name";premiumTips.SetToolTip(search,"Search players by name. Open Filters for club, position, age, ability and role controls.");searchRow.Controls.Add(search,0,0);
        SetupButton(filterAccess,"Filters",115,delegate{OpenPremiumFilters();});filterAccess.Dock=DockStyle.Fill;filterAccess.Margin=new Padding(0,4,10,6);searchRow.Controls.Add(filterAccess,1,0);
        Button tools=new Button();SetupButton(tools,"Recruitment tools",165,delegate{OpenPremiumTools();});tools.Dock=DockStyle.Fill;tools.Margin=new Padding(0,4,10,6);searchRow.Controls.Add(tools,2,0);premiumContent.Controls.Add(searchRow,0,2);
        // The command bar passed in is reused here, scrolling instead of wrapping when its buttons
        // overflow the width.
        commands.Padding=new Padding(0,3,0,0);commands.AutoScroll=true;commands.Dock=DockStyle.Fill;premiumContent.Controls.Add(commands,0,3);
        refresh.Text="Reload from FM";star.Text="Add / remove shortlist";export.Text="Export results";
        TableLayoutPanel results=new TableLayoutPanel{Dock=DockStyle.Fill,Margin=new Padding(0),ColumnCount=1,RowCount=2};results.RowStyles.Add(new RowStyle(SizeType.Absolute,36));results.RowStyles.Add(new RowStyle(SizeType.Percent,100));results.Controls.Add(tabs,0,0);results.Controls.Add(split,0,1);premiumContent.Controls.Add(results,0,4);premiumContent.Controls.Add(footer,0,5);
        // The old layout is disposed only after its reused children have been moved into the new
        // tree.
        premiumRoot.Controls.Add(premiumContent,1,1);Controls.Remove(oldShell);Controls.Add(premiumRoot);oldShell.Dispose();
        // Every status text change refreshes the connection label and pill, and queues a dashboard
        // update.
        status.TextChanged+=delegate{RefreshConnection();QueueDashboard();};
        // The tick handler stops the timer before calling UpdateDashboard, so each start of the
        // 180 ms timer produces at most one update. On close, the detached legacy controls are
        // disposed here because they are no longer part of the form's control tree.
        dashboardTimer.Interval=180;dashboardTimer.Tick+=delegate{dashboardTimer.Stop();try{UpdateDashboard();}catch(Exception error){FeatureError(error);}};Resize+=delegate{LayoutPremium();};split.SizeChanged+=delegate{LayoutPlayerPreview();};FormClosed+=delegate{dashboardTimer.Stop();dashboardTimer.Dispose();premiumTips.Dispose();legacyFilters.Dispose();legacyFeatures.Dispose();legacyCareer.Dispose();};
        // Search wiring runs before the other installers, which may rely on the search row and
        // results layout being in place.
        InstallRecruitmentSearch(searchRow,commands,results);
        FaceLibrary.Initialize();InstallDiscover();InstallSquad();InstallDecisions();InstallFoundation();
        // The initial page is Dashboard. The heading, layout, connection state and dashboard are
        // computed once before layout resumes.
        SetPremiumPage("Dashboard");LayoutPremium();RefreshConnection();UpdateDashboard();
        ResumeLayout(true);
    }

    /// <summary>
    /// "Staff Search" skips the feature check entirely. Discover, Squad, Compare and Shortlist must
    /// pass RequireProductFeature. "Intelligence" and "Settings" open their features without
    /// changing the current page.
    /// </summary>
    private void NavigatePremium(string page) {
        if (page == "Staff Search") { OpenStaffSearch(); return; }
        string feature = page == "Discover" ? "discover" : page == "Squad" ? "squad" :
                         page == "Compare" ? "compare" : page == "Shortlist" ? "shortlist" : "";
        // When the feature check fails the method returns, so the current page and highlighted
        // button stay unchanged.
        if (feature.Length > 0 && !RequireProductFeature(feature)) return;
        if(page=="Discover") {SetPremiumPage(page);return;}
        if(page=="Dashboard"||page=="Players"||page=="Shortlist") {SetPremiumPage(page);return;}
        if(page=="Compare") SetPremiumPage(page);
        else if(page=="Squad") {SetPremiumPage("Squad");RefreshSquadWorkspace();}
        else if(page=="Intelligence") ExplainSelected();
        else if(page=="Settings") OpenFoundationSettings();
    }

    private void SetPremiumPage(string page) {
        // Features are checked again by page here, so calls that do not go through
        // NavigatePremium, such as Dashboard at startup, are gated as well.
        string feature = ProductFeatures.ForPage(page);
        if (feature.Length > 0 && !RequireProductFeature(feature)) return;
        premiumPage=page;
        // "DiscoverResults" takes the title of the active discovery category when one exists.
        // Players, Squad and any other page fall back to "Recruitment Search".
        premiumHeading.Text=page=="Compare"?"Player Compare":page=="Dashboard" ? "Recruitment Centre" : page=="Shortlist"?"Recruitment Shortlist":page=="Discover"?"Discover":page=="DiscoverResults"&&DiscoverService.Category(activeDiscovery)!=null?DiscoverService.Category(activeDiscovery).Title:"Recruitment Search";
        // Results pages highlight the Discover button. Invalidate repaints each button so the
        // change in selection becomes visible.
        foreach (LensNavButton button in navigation) { button.Selected = button.Text == (page == "DiscoverResults" ? "Discover" : page); button.Invalidate(); }
        // The second tab is selected only on the Shortlist page. Every other page shows the first
        // tab.
        tabs.SelectedIndex=page=="Shortlist"?1:0;
        LayoutPremium();
        UpdateDiscoverView();
        UpdateSquadSearchBar();
        RefreshDecisionPages();
        QueueDashboard();
    }

    /// <summary>
    /// Returns early until the shell is installed. Sizes scale with DPI. Example: at a scale of
    /// 1.5, the layout becomes compact below 1800 pixels of width, where the sidebar is 96 pixels
    /// wide instead of 277.5.
    /// </summary>
    private void LayoutPremium() {
        if (premiumRoot == null) return;
        float scale = DpiScale();
        bool compact = ClientSize.Width < 1200 * scale;
        premiumRoot.ColumnStyles[0].Width = (compact ? 64 : 185) * scale;
        // In compact mode the buttons show only icons, so each one gets its label as a tooltip. At
        // full width only Squad keeps a tooltip, and the other buttons have theirs cleared.
        foreach (LensNavButton button in navigation) { button.Compact = compact; button.Width = (int)((compact ? 48 : 168) * scale); button.Invalidate(); premiumTips.SetToolTip(button, compact ? button.Text : button.Text == "Squad" ? "Squad Intelligence" : ""); }
        // At a scale of 1, a client area at least 860 high counts as tall.
        bool tall = ClientSize.Height >= 860 * scale; bool dashboardRows = premiumPage == "Dashboard";
        // The dashboard row collapses to zero on every other page. On the Dashboard page it is 312
        // high when tall and 176 when not, multiplied by the scale.
        dashboard.Visible = dashboardRows; premiumContent.RowStyles[1].Height = dashboardRows ? (tall ? 312 : 176) * scale : 0;
        // The caption and featured cards are shown only on tall windows, so shorter windows show
        // the KPI cards alone.
        dashboardCaption.Visible = featuredArea.Visible = tall; dashboard.RowStyles[1].Height = 60*scale; dashboard.RowStyles[2].Height = tall?32*scale:0;
        // The preview and the discover, squad and decision layouts are recomputed on every layout
        // pass, so each of them must cope with the page currently shown.
        LayoutPlayerPreview();
        LayoutDiscoverPage();
        LayoutSquadPage();
        LayoutDecisions();
    }

    /// <summary>
    /// Returns early until the discover landing panel exists. On the Discover page it hides the
    /// whole content grid and brings the landing panel to the front in its place.
    /// </summary>
    private void LayoutDiscoverPage() {
        if (discoverLanding == null) return;
        bool discover = premiumPage == "Discover";
        premiumContent.Visible = !discover;
        discoverLanding.Visible = discover;
        if (discover) discoverLanding.BringToFront();
        LayoutDiscoverLanding();
    }
}
