/*
 * Runs and displays a squad-scoped player search inside the recruitment grid, and builds the Squad
 * Intelligence page and the search bar that drives it. OpenSquadSearch records a scope, resets
 * filters, and calls PrepareSquadSearch, which finds the matching club, position and role. Results
 * come from a per-key cache or from a BackgroundWorker that calls
 * SquadReplacementService.Recommend. PublishSquadTargets then writes the results into the "Squad
 * …" columns of the shared DataTable and marks the key as ready. SquadSearchFilter,
 * ApplySquadSearchColumns and UpdateSquadSearchBar read squadSearch, squadReadyKey and
 * squadShownTargets to decide which rows, columns and bar text appear.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

internal partial class LiveScout : Form
    {
    /// <summary>
    /// Empty when no scope is active. "1 = 0" matches no rows, so while the current key has not yet
    /// been published, stale eligibility flags from an earlier scope never reach the grid.
    /// </summary>
    string SquadSearchFilter(){return squadSearch==null?"":(squadReadyKey!=SquadSearchKey()?"1 = 0":"[Squad eligible] = true");}
    /// <summary>
    /// Prefixing squadGeneration means that once the generation changes, earlier cache entries and
    /// ready or pending keys can no longer equal the current key.
    /// </summary>
    string SquadSearchKey(){return squadSearch==null?"":squadGeneration+":"+squadSearch.Identity;}
    void PrepareSquadSearch()
    {
        // Adds the squad columns before the evidence checks below, so the filter and column code
        // can refer to them even when no results can be produced.
        if(table==null||squadSearch==null)return;
        EnsureSquadSearchColumns();
        if(!squadEvidence.Valid)return;
        ManagedSquad selected=squadEvidence.Clubs.Find(delegate(ManagedSquad c){return c.ManagerId==squadSearch.Manager&&c.ClubId==squadSearch.Club;});
        if(selected==null)return;
        // Switching to a different club object clears the preference context and invalidates the
        // squad, and then the report is checked again before going on.
        if(!ReferenceEquals(managedSquad,selected)){managedSquad=selected;squadPreferenceContext="";InvalidateSquad();}
        if(squadReport==null)return;
        string key=SquadSearchKey();
        // Skips work when this exact key is already published or already has a worker running.
        if(squadReadyKey==key||squadPendingKey==key)return;
        if(squadSearch.Mode=="Roster")
        {
            squadShownTargets.Clear();
            // Roster mode lists every loaded senior player with no background work. The score is
            // half the CA, so a player with CA 150 gets 75.
            foreach(SquadPlayer player in squadReport.Senior)squadShownTargets[player.Player.Id]=new SquadTarget{Id=player.Player.Id,Score=player.Player.CA/2d,Why=SquadRole(player)+" · loaded senior squad record"};
            PublishSquadTargets(key);return;
        }
        SquadPositionAnalysis group=squadReport.Positions.Find(delegate(SquadPositionAnalysis p){return p.Position.Id==squadSearch.Position;});
        if(group==null)return;
        Dictionary<string,Dictionary<string,int>> models=SquadModels();
        // A role named in the scope but missing from the models stops the search, because the
        // weights are needed below.
        if(squadSearch.Role.Length>0&&!models.ContainsKey(squadSearch.Role))return;
        SquadPositionAnalysis request=new SquadPositionAnalysis{Position=group.Position,Baseline=group.Baseline,Starter=group.Starter,Role=squadSearch.Role};
        // Fills in the starter's score for the selected role on the live object before it is
        // copied, so the copy taken for the worker already holds it.
        if(request.Starter!=null&&request.Role.Length>0&&!request.Starter.Roles.ContainsKey(request.Role))request.Starter.Roles[request.Role]=RecruitmentLogic.Role(request.Starter.Attributes,models[request.Role]);
        List<SquadTarget> cachedTargets;
        // A cache hit republishes the stored list straight away, with no recalculation.
        if(squadRecommendationCache.TryGetValue(key,out cachedTargets))
        {
            squadShownTargets=new Dictionary<uint,SquadTarget>();
            foreach(SquadTarget target in cachedTargets)squadShownTargets[target.Id]=target;
            PublishSquadTargets(key);return;
        }
        List<SquadPlayer> inputs=new List<SquadPlayer>();
        // Internal and owned players of the managed club are never candidates, and the same set is
        // passed to Recommend.
        HashSet<uint> exclude=new HashSet<uint>();exclude.UnionWith(managedSquad.Internal);exclude.UnionWith(managedSquad.Owned);
        HashSet<uint> knownOwnership=new HashSet<uint>();
        foreach(DataRow row in table.Rows)
        {
            uint id=(uint)row["UID"];SquadLink link;
            // Only players with a squad-evidence link whose ownership is known become inputs.
            // knownOwnership then holds exactly the ids that were added.
            if(exclude.Contains(id)||!squadEvidence.Players.TryGetValue(id,out link)||!link.OwnershipKnown)continue;
            SquadPlayer input=SquadInput(row);
            if(input!=null){inputs.Add(input);knownOwnership.Add(id);}
        }
        // DoWork must never mutate UI-owned models while the foreground process is executing.
        if(request.Starter!=null)request.Starter=new SquadPlayer{Player=request.Starter.Player,Attributes=new Dictionary<string,int?>(request.Starter.Attributes),Roles=new Dictionary<string,RecruitmentLogic.Result>(request.Starter.Roles)};
        // The mode, the role and a copy of the weight dictionary are captured here, so the worker
        // does not read squadSearch or the shared model dictionary while it runs.
        string mode=squadSearch.Mode;string selectedRole=squadSearch.Role;Dictionary<string,int> weights=selectedRole.Length==0?null:new Dictionary<string,int>(models[selectedRole]);
        // The table and generation captured here are compared when the worker finishes, so results
        // for a replaced table or an older generation are dropped. The pending key marks this run
        // as in flight for the check earlier in this method.
        DataTable source=table;int generation=squadGeneration;squadPendingKey=key;
        BackgroundWorker calculation=new BackgroundWorker();
        calculation.DoWork+=delegate(object sender,DoWorkEventArgs e)
        {
            // Runs off the UI thread and writes role scores only into the SquadInput objects built
            // for this run.
            if(weights!=null)foreach(SquadPlayer player in inputs)player.Roles[selectedRole]=RecruitmentLogic.Role(player.Attributes,weights);
            e.Result=SquadReplacementService.Recommend(inputs,request,mode,exclude,knownOwnership);
        };
        calculation.RunWorkerCompleted+=delegate(object sender,RunWorkerCompletedEventArgs e)
        {
            calculation.Dispose();
            // Results are discarded if the form has closed, the generation has moved on, or the
            // table has been swapped since the worker started.
            if(IsDisposed||generation!=squadGeneration||!ReferenceEquals(source,table))return;
            if(squadPendingKey==key)squadPendingKey="";
            // A worker error is reported, and nothing is cached or published.
            if(e.Error!=null){FeatureError(e.Error);return;}
            List<SquadTarget> targets=(List<SquadTarget>)e.Result;
            if(!squadRecommendationCache.ContainsKey(key))
            {
                while(squadRecommendationCache.Count>=12&&squadCacheOrder.Count>0)squadRecommendationCache.Remove(squadCacheOrder.Dequeue());
                squadCacheOrder.Enqueue(key);
            }
            squadRecommendationCache[key]=targets;
            // The result is cached even when the user has already moved to another scope, but it
            // is only shown if its key is still the current one.
            if(SquadSearchKey()!=key)return;
            squadShownTargets=new Dictionary<uint,SquadTarget>();
            foreach(SquadTarget target in targets)squadShownTargets[target.Id]=target;
            // After publishing, the filter and column layout are reapplied so that the "1 = 0"
            // filter gives way to the eligibility filter.
            PublishSquadTargets(key);Filter();Columns();
        };
        calculation.RunWorkerAsync();
        UpdateSquadSearchBar();
    }
    void PublishSquadTargets(string key)
    {
        // Writes nothing unless the key is still current, so a late publish cannot overwrite
        // another scope's flags.
        if(table==null||SquadSearchKey()!=key)return;
        // BeginLoadData and EndLoadData bracket the bulk writes to every row, and finally makes
        // sure EndLoadData runs even if a write throws.
        table.BeginLoadData();
        try
        {
            foreach(DataRow row in table.Rows)
            {
                SquadTarget target;
                bool shown=squadShownTargets.TryGetValue((uint)row["UID"],out target);
                row["Squad eligible"]=shown;
                row["Squad match score"]=shown?(object)target.Score:DBNull.Value;
                // CA change is left null in Roster mode, and the fit is left null when the target
                // has none.
                row["Squad CA change"]=shown&&squadSearch.Mode!="Roster"?(object)target.Gain:DBNull.Value;
                row["Squad fit"]=shown&&target.Fit.HasValue?(object)target.Fit.Value:DBNull.Value;
                // Outside Roster mode the cell holds only a prompt. The full rationale is shown
                // through the tooltip, a click, or ExplainSquadTarget.
                row["Squad target"]=shown?(squadSearch.Mode=="Roster"?target.Why:"Why this target?"):"";
            }
        }
        finally{table.EndLoadData();}
        // Setting the ready key here is what switches SquadSearchFilter from hiding every row to
        // the eligibility filter.
        squadReadyKey=key;UpdateSquadSearchBar();
    }
    void ClearSquadSearch()
    {
        squadSearch=null;if(premiumPage=="Players")premiumHeading.Text="Recruitment Search";
        // A sort on a squad column is dropped, because those columns are hidden once no scope is
        // active.
        squadReadyKey=squadPendingKey="";squadShownTargets.Clear();if(table!=null&&table.DefaultView.Sort.Contains("Squad"))table.DefaultView.Sort="";UpdateSquadSearchBar();
    }
    void OpenSquadSearch(SquadPositionAnalysis position,string mode,string selectedRole)
    {
        if(managedSquad==null||squadReport==null)return;
        // Computed before ResetFilters, by comparing the requested role with the role list's
        // current selection.
        bool roleChanged=selectedRole.Length>0&&Convert.ToString(role.SelectedItem)!=selectedRole;
        ResetFilters();
        squadSearch=new SquadSearchScope{Manager=managedSquad.ManagerId,Club=managedSquad.ClubId,Position=position==null?"":position.Position.Id,Mode=mode,Role=selectedRole};
        initializing=true;tabs.SelectedIndex=0;
        if(selectedRole.Length>0&&role.Items.Contains(selectedRole))role.SelectedItem=selectedRole;
        // The role model is reset and results recalculated only when the requested role actually
        // differed.
        initializing=false;if(roleChanged)SetModel();
        if(roleChanged)Recalculate();
        EnsureSquadSearchColumns();
        // Roster mode sorts by CA. Other modes sort by match score, then CA, PA and name.
        pendingSearchSort=mode=="Roster"?"CA DESC, Name ASC":"[Squad match score] DESC, CA DESC, PA DESC, Name ASC";
        SetPremiumPage("Players");PrepareSquadSearch();Filter();Columns();
        if(grid.Rows.Count>0){grid.CurrentCell=grid.Rows[0].Cells["Name"];grid.HorizontalScrollingOffset=0;}
        UpdateSquadSearchBar();
    }
    void ApplySquadSearchColumns()
    {
        if(grid.Columns.Count==0)return;
        bool active=squadSearch!=null;bool roster=active&&squadSearch.Mode=="Roster";
        // Squad columns appear only while a scope is active, and "Squad eligible" is never shown.
        // In Roster mode only "Squad target" is visible.
        foreach(DataGridViewColumn column in grid.Columns)if(column.Name.StartsWith("Squad",StringComparison.Ordinal))column.Visible=active&&column.Name!="Squad eligible"&&(!roster||column.Name=="Squad target");
        if(!active)return;
        grid.Columns["Squad target"].HeaderText=roster?"ObtaVo squad role":"Why this target?";
        grid.Columns["Squad target"].Width=185;
        // The CA change format shows a sign, so 5 appears as "+5", -3 as "-3" and 0 as "0". The
        // other squad columns show one decimal place.
        foreach(string name in new string[]{"Squad match score","Squad CA change","Squad fit"}){grid.Columns[name].Width=110;grid.Columns[name].DefaultCellStyle.Format=name=="Squad CA change"?"+0;-0;0":"0.0";}
        // Each listed column is moved to position 0 in turn, pushing earlier ones right. The final
        // order is therefore the reverse of the array, starting with Saved, Name and Squad target.
        foreach(string name in roster?new string[]{"Squad target","Name","Saved"}:new string[]{"Squad CA change","Squad fit","Squad match score","Squad target","Name","Saved"})if(grid.Columns[name].DisplayIndex!=0)grid.Columns[name].DisplayIndex=0;
        // With no role selected outside Roster mode, the role-based fit, role score and coverage
        // columns are hidden.
        if(squadSearch.Role.Length==0&&!roster)
        {
            grid.Columns["Squad fit"].Visible=false;grid.Columns["Role score"].Visible=false;grid.Columns["Coverage"].Visible=false;
        }
    }
    void ExplainSquadTarget()
    {
        DataRow row=Current();
        SquadTarget target;
        // Only rows holding a published target have a rationale, and any other selection gets a
        // prompt instead.
        if(row==null||!squadShownTargets.TryGetValue((uint)row["UID"],out target))
        {
            MessageBox.Show(this,"Select a current squad-search result first.","Squad rationale");return;
        }
        ShowSquadText("Why this target?",target.Why);
    }
    void CompareSquadTarget()
    {
        if(squadSearch==null||squadReport==null||squadSearch.Mode=="Roster")return;
        SquadPositionAnalysis position=squadReport.Positions.Find(delegate(SquadPositionAnalysis p){return p.Position.Id==squadSearch.Position;});
        // The comparison partner is the position's current starter, found by id in the loaded
        // table.
        DataRow selected=Current();DataRow current=position==null||position.Starter==null?null:FindPlayer(position.Starter.Player.Id);
        if(current==null){MessageBox.Show(this,"There is no current player in this position to compare.","Compare with current");return;}
        // Nothing happens when no row is selected or the selected row is the starter itself.
        if(selected!=null&&!ReferenceEquals(selected,current))CompareRows(new List<DataRow>{current,selected});
    }
    void InstallSquadSearchBar()
    {
        // The search area is a small nested grid: ordinary results first, squad controls last.
        Panel resultArea=new Panel();resultArea.Dock=DockStyle.Fill;resultArea.Margin=new Padding(0);
        // The existing result bar is moved out of the layout into a shared panel with the squad
        // bar, and that panel is placed in row 3.
        searchResultsLayout.Controls.Remove(discoverResultBar);resultArea.Controls.Add(discoverResultBar);
        squadSearchBar=new FlowLayoutPanel();squadSearchBar.Dock=DockStyle.Fill;squadSearchBar.WrapContents=false;squadSearchBar.AutoScroll=true;resultArea.Controls.Add(squadSearchBar);
        searchResultsLayout.Controls.Add(resultArea,0,3);
        Button squad=new Button(),why=new Button(),compare=new Button();
        SetupButton(squad,"Squad Intelligence",160,delegate{SetPremiumPage("Squad");});
        SetupButton(why,"Why this target?",145,delegate{ExplainSquadTarget();});
        SetupButton(compare,"Compare with current",180,delegate{CompareSquadTarget();});
        squadSearchBar.Controls.Add(squad);
        squadSearchLabel.AutoSize=true;squadSearchLabel.ForeColor=accent;
        squadSearchLabel.Margin=new Padding(8,6,14,0);squadSearchBar.Controls.Add(squadSearchLabel);
        squadModeChoice.DropDownStyle=ComboBoxStyle.DropDownList;squadModeChoice.Width=110;squadModeChoice.BackColor=panel;squadModeChoice.ForeColor=text;
        squadModeChoice.Items.AddRange(new object[]{"Upgrade","Depth","Future"});squadSearchBar.Controls.Add(squadModeChoice);
        squadModeChoice.SelectedIndexChanged+=delegate
        {
            // syncingSquadMode is set while UpdateSquadSearchBar writes the selection, so that
            // programmatic change does not reopen the search.
            if(syncingSquadMode||squadSearch==null||squadReport==null||squadModeChoice.SelectedItem==null)return;
            SquadPositionAnalysis group=squadReport.Positions.Find(delegate(SquadPositionAnalysis p){return p.Position.Id==squadSearch.Position;});
            // Changing the mode reruns the whole scope for the same position and role, which gives
            // a new identity and key.
            if(group!=null)OpenSquadSearch(group,Convert.ToString(squadModeChoice.SelectedItem),squadSearch.Role);
        };
        squadSearchBar.Controls.Add(why);squadSearchBar.Controls.Add(compare);
        Button clear=new Button();SetupButton(clear,"Clear squad scope",155,delegate{ClearSquadSearch();Filter();Columns();});
        squadSearchBar.Controls.Add(clear);
        searchMenu.Items.Add("Why this squad target?",null,delegate{try{ExplainSquadTarget();}catch(Exception x){FeatureError(x);}});
        searchMenu.Items.Add("Compare with current squad player",null,delegate{try{CompareSquadTarget();}catch(Exception x){FeatureError(x);}});
        grid.CellMouseClick+=delegate(object sender,DataGridViewCellMouseEventArgs e)
        {if(e.Button==MouseButtons.Left&&e.RowIndex>=0&&e.ColumnIndex>=0&&grid.Columns[e.ColumnIndex].Name=="Squad target")ExplainSquadTarget();};
        grid.CellToolTipTextNeeded+=delegate(object sender,DataGridViewCellToolTipTextNeededEventArgs e)
        {
            if(e.RowIndex<0||e.ColumnIndex<0||grid.Columns[e.ColumnIndex].Name!="Squad target")return;
            DataRowView view=grid.Rows[e.RowIndex].DataBoundItem as DataRowView;SquadTarget target;
            // The tooltip shows the rationale only for rows that have a published target.
            if(view!=null&&squadShownTargets.TryGetValue((uint)view["UID"],out target))e.ToolTipText=target.Why;
        };
        UpdateSquadSearchBar();
    }
    void UpdateSquadSearchBar()
    {
        if(squadSearchBar==null)return;
        // The bar is hidden on the Discover and Squad pages even while a scope is active.
        bool show=squadSearch!=null&&premiumPage!="Discover"&&premiumPage!="Squad";
        squadSearchBar.Visible=show;
        if(show)
        {
            syncingSquadMode=true;
            try{squadModeChoice.Visible=squadSearch.Mode!="Roster";squadModeChoice.SelectedItem=squadSearch.Mode;}
            finally{syncingSquadMode=false;}
            squadSearchBar.BringToFront();
            // Row 3 of the results layout is 58 pixels high, scaled for DPI, while the bar is
            // visible. It is collapsed to 0 only when no discovery bar needs it either.
            searchResultsLayout.RowStyles[3].Height=58*DpiScale();
            // For example "Upgrade · ST · 24 base targets" once published. Before that it shows an
            // analysing message, or a notice when the squad evidence is invalid.
            squadSearchLabel.Text=squadSearch.Mode+" · "+(squadSearch.Position.Length==0?"senior squad":squadSearch.Position)+" · "+(squadReadyKey==SquadSearchKey()?squadShownTargets.Count.ToString("N0")+(squadSearch.Mode=="Roster"?" senior records":" base targets"):(squadEvidence.Valid?"Analysing / scope not resolved":"Managed squad unavailable"));
            premiumHeading.Text=squadSearch.Mode=="Roster"?"Squad Players":"Squad Targets · "+squadSearch.Position+" · "+squadSearch.Mode;
        }
        else if(activeDiscovery.Length==0)searchResultsLayout.RowStyles[3].Height=0;
    }
    string SquadRole(SquadPlayer player)
    {
        if(squadReport==null)return "Unassessed";
        double baseline=squadReport.Baseline;
        // Players in the report's review list take priority over every quality tier.
        if(squadReport.Review.Contains(player))return "Squad review";
        // With a baseline of 140, a player under 23 with CA below 128 and PA of at least 140 is a
        // development prospect.
        if(player.Player.Age.HasValue&&player.Player.Age.Value<23&&player.Player.CA<baseline-12&&player.Player.PA>=baseline)return "Development prospect";
        // With a baseline of 140, CA 150 is Key quality (at least 148), 135 is First-team (at
        // least 134), 125 is Rotation (at least 122), and 120 is Depth.
        if(player.Player.CA>=baseline+8)return "Key quality";
        if(player.Player.CA>=baseline-6)return "First-team quality";
        if(player.Player.CA>=baseline-18)return "Rotation quality";
        return "Depth quality";
    }
    string SquadProfileContext(DataRow row)
    {
        // Context is added only for rows of the current table that belong to the managed squad's
        // senior list and have internal squad data.
        if(squadReport==null||managedSquad==null||!ReferenceEquals(row.Table,table)||!managedSquad.Senior.Contains((uint)row["UID"]))return "";
        SquadPlayer player;if(!internalSquadPlayers.TryGetValue((uint)row["UID"],out player))return "";
        string role="";int rank=int.MaxValue;
        foreach(SquadPositionAnalysis group in squadReport.Positions)
        {
            int index=group.Options.FindIndex(delegate(SquadPlayer option){return option.Player.Id==player.Player.Id;});
            // Keeps the position where the player ranks highest, so index 0 under "DC" gives "#1
            // DC". On ties, the earlier position in report order wins because the comparison is
            // strict.
            if(index>=0&&index<rank){rank=index;role=("#"+(index+1)+" "+group.Position.Id);}
        }
        return "\r\n\r\nOBTAVO SQUAD CONTEXT\r\n"+managedSquad.Club+"\r\n"+SquadRole(player)+(role.Length>0?" · "+role:"")+"\r\nCalculated quality tier, not FM squad status.";
    }
    bool PartialSquad{get{return managedSquad!=null&&SquadCoverage.IsPartial(managedSquad.MissingSenior,managedSquad.MissingInternal);}}
    /// <summary>
    /// Any status outside the four named ones falls through to the red colour.
    /// </summary>
    internal static Color SquadColour(string status){return status=="STRONG"?mint:(status=="ADEQUATE"?accent:(status=="IMPROVE"?Color.FromArgb(235,205,76):(status=="PRIORITY"?orange:Color.FromArgb(245,91,96))));}
    void InstallSquad()
    {
        Panel container=premiumContent.Parent as Panel;
        squadPage=new Panel();squadPage.Dock=DockStyle.Fill;squadPage.Visible=false;squadPage.Padding=new Padding(18,10,12,0);
        container.Controls.Add(squadPage);
        squadLayout=new TableLayoutPanel();squadLayout.Dock=DockStyle.Fill;squadLayout.ColumnCount=1;squadLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
        // There are four rows: the heading, the control strip, the stats cards, and the tab area
        // that takes the rest.
        squadLayout.RowCount=4;squadLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,75));squadLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,42));squadLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,80));squadLayout.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        squadPage.Controls.Add(squadLayout);
        TableLayoutPanel header=new TableLayoutPanel();header.Dock=DockStyle.Fill;header.ColumnCount=1;header.RowCount=2;header.RowStyles.Add(new RowStyle(SizeType.Absolute,38));header.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        header.Controls.Add(CardLabel("Squad Intelligence",22,text,true),0,0);
        squadCoverageLabel=CardLabel("Analyse your squad, identify weaknesses and find the right replacements.",9,muted,false);
        header.Controls.Add(squadCoverageLabel,0,1);
        squadLayout.Controls.Add(header,0,0);
        FlowLayoutPanel controls=new FlowLayoutPanel();controls.Dock=DockStyle.Fill;controls.WrapContents=false;controls.AutoScroll=true;
        managedClubChooser.DropDownStyle=ComboBoxStyle.DropDownList;managedClubChooser.Width=330;managedClubChooser.DropDownWidth=680;managedClubChooser.BackColor=panel;managedClubChooser.ForeColor=text;
        controls.Controls.Add(managedClubChooser);
        Button retry=new Button(),diagnostics=new Button(),finder=new Button();
        SetupButton(retry,"Retry squad",125,delegate{RetrySquadScan();});
        SetupButton(diagnostics,"Diagnostics",125,delegate{ShowSquadText("Squad detection diagnostics",squadEvidence.Diagnostic+(managedSquad==null?"":"\r\n\r\nSelected: "+managedSquad+"\r\nLoaded senior records: "+managedSquad.Senior.Count+"; missing senior records: "+managedSquad.MissingSenior+"; missing internal records: "+managedSquad.MissingInternal));});
        SetupButton(finder,"Existing upgrade finder",195,delegate{FindUpgrades();});
        controls.Controls.Add(retry);controls.Controls.Add(diagnostics);controls.Controls.Add(finder);
        squadLayout.Controls.Add(controls,0,1);
        // syncingSquadView suppresses this handler during programmatic updates. A user choice
        // replaces managedSquad and invalidates the squad analysis.
        managedClubChooser.SelectedIndexChanged+=delegate{if(syncingSquadView)return;managedSquad=managedClubChooser.SelectedItem as ManagedSquad;squadPreferenceContext="";InvalidateSquad();};
        // There are five equal stat columns, each taking 20 percent of the width.
        squadStats=new TableLayoutPanel();squadStats.Dock=DockStyle.Fill;squadStats.ColumnCount=5;for(int i=0;i<5;i++)squadStats.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,20));
        squadLayout.Controls.Add(squadStats,0,2);
        squadTabs.Dock=DockStyle.Fill;squadTabs.Font=LensTheme.Body;squadLayout.Controls.Add(squadTabs,0,3);
        // The search bar and dashboard needs are installed before the first UpdateSquadSearchBar
        // and UpdateSquadView calls.
        InstallSquadSearchBar();
        InstallDashboardSquadNeeds();
        UpdateSquadView();
    }
    void LayoutSquadPage()
    {
        if(squadPage==null)return;
        bool show=premiumPage=="Squad";
        squadPage.Visible=show;
        // The Squad page replaces the premium content and discover landing while shown. Leaving it
        // only hides the page, and other code restores the rest.
        if(show){premiumContent.Visible=false;discoverLanding.Visible=false;squadPage.BringToFront();}
        UpdateSquadSearchBar();
    }
    }
