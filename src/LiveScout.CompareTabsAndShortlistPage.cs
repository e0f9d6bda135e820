/*
 * Builds the player comparison tabs and the recruitment shortlist page of the form. Each
 * comparison tab gathers CompareMetric rows for the chosen players and passes them to
 * CompareMetricGrid, which lays them out with one column per player and shades the best value in
 * rows where every player has a number. The shortlist page rebuilds all its controls from
 * form-level fields, and each filter control writes its value back into those fields before
 * filtering. The chosen shortlist view is stored in the workspace's DecisionPreferences table by
 * editing a copy of the data and committing it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

internal partial class LiveScout : Form
{
    /// <summary>
    /// Column 0 holds the metric name and column p+1 holds metric.Text[p], so every metric's Text
    /// must have at least players.Count entries or the indexing fails.
    /// </summary>
    private DataGridView CompareMetricGrid(List<DecisionPlayer> players, List<CompareMetric> metrics)
    {
        DataTable table = new DataTable();
        table.Columns.Add("Metric");
        // Columns are named P0, P1 and so on, and get player names only as header text later,
        // because DataTable column names must be unique and two players could share a name.
        for (int p = 0; p < players.Count; p++) table.Columns.Add("P" + p);
        foreach (CompareMetric metric in metrics) {
            DataRow row=table.NewRow(); row[0]=metric.Name;
            for (int p = 0; p < players.Count; p++) row[p+1]=metric.Text[p]; table.Rows.Add(row);
        }
        DataGridView grid = ReadGrid(table);
        grid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill; grid.RowTemplate.Height=27; grid.ColumnHeadersHeight=32;
        // Sorting is switched off because the formatter below finds a row's metric as
        // metrics[e.RowIndex], so the grid rows must stay in list order.
        foreach(DataGridViewColumn column in grid.Columns) column.SortMode=DataGridViewColumnSortMode.NotSortable;
        grid.Columns[0].FillWeight=140;
        for(int p=0;p<players.Count;p++){grid.Columns[p+1].FillWeight=100; grid.Columns[p+1].HeaderText=players[p].Name; grid.Columns[p+1].HeaderCell.Style.ForeColor=GenderInfo.NameColour(players[p].Gender,text); grid.Columns[p+1].DefaultCellStyle.Alignment=DataGridViewContentAlignment.MiddleCenter;}
        // Runs each time a cell is formatted and works out the row's best and worst values again
        // on every call.
        grid.CellFormatting += delegate(object sender, DataGridViewCellFormattingEventArgs e){
            // Returns early for header cells, the metric-name column, rows past the metric list
            // and players with no number, which covers text-only metrics whose Numbers list is
            // empty.
            if(e.RowIndex<0||e.ColumnIndex<1||e.RowIndex>=metrics.Count)return; CompareMetric m=metrics[e.RowIndex]; int index=e.ColumnIndex-1; if(index>=m.Numbers.Count)return;
            // The selection colour is set to the same colour so an attribute keeps its colour when
            // the cell is selected.
            double? value=m.Numbers[index]; if(m.Attribute&&value!=null){e.CellStyle.ForeColor=AttributeColor((int)value.Value);e.CellStyle.SelectionForeColor=e.CellStyle.ForeColor;}
            // Shading needs a number for every player and at least two players. Higher decides
            // whether the maximum or the minimum counts as best.
            bool allComplete=m.Numbers.Count==players.Count&&m.Numbers.Count>1; double best=m.Higher?double.MinValue:double.MaxValue,worst=m.Higher?double.MaxValue:double.MinValue;
            foreach(double? number in m.Numbers){if(number==null)allComplete=false;else{best=m.Higher?Math.Max(best,number.Value):Math.Min(best,number.Value);worst=m.Higher?Math.Min(worst,number.Value):Math.Max(worst,number.Value);}}
            // A cell is shaded when it equals the best within 1e-5 and best differs from worst, so
            // ties for best are all shaded and an all-equal row is not. Example with Higher: 12,
            // 15, 15 shades both 15s, while 14, 14 shades nothing.
            if(allComplete&&value!=null&&Math.Abs(value.Value-best)<0.00001&&Math.Abs(best-worst)>0.00001)e.CellStyle.BackColor=Color.FromArgb(20,65,65);
        };
        return grid;
    }
    /// <summary>
    /// Places the metric grid in the left 64% and a radar with a legend in the right 36%.
    /// </summary>
    private void BuildCompareOverview(TabPage page, List<DecisionPlayer> players)
    {
        TableLayoutPanel layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2};
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,64));layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,36));
        List<CompareMetric> metrics=new List<CompareMetric>();
        // The final argument is true for every metric except the age ones, whose labels say the
        // smaller value is the one highlighted.
        metrics.Add(Metric("TL score · active role /100",players,p=>p.Fit,true));
        metrics.Add(Metric("Weighted coverage %",players,p=>p.Coverage,true));
        metrics.Add(Metric("Current ability /200",players,p=>p.CA,true));
        metrics.Add(Metric("Potential ability /200",players,p=>p.PA,true));
        metrics.Add(Metric("CA–PA headroom",players,p=>p.Gap,true));
        metrics.Add(Metric("Age · youngest highlighted",players,p=>p.Age,false));
        // The baseline is the first compared player whose Id is in managedSquad.Senior. With no
        // managed squad or no such player, the three change rows are left out.
        DecisionPlayer baseline=null;foreach(DecisionPlayer p in players)if(managedSquad!=null&&managedSquad.Senior.Contains(p.Id)){baseline=p;break;}
        // Changes are player minus baseline, so a CA of 140 against a baseline of 132 gives 8, and
        // the baseline's own column gives 0. Role-fit change is given only when both coverages are
        // complete (at least 99.999), and otherwise it is null.
        if(baseline!=null){metrics.Add(Metric("CA change vs current · "+baseline.Name,players,p=>p.CA-baseline.CA,true));metrics.Add(Metric("Role-fit change vs current",players,p=>p.Coverage>=99.999&&baseline.Coverage>=99.999&&p.Fit!=null&&baseline.Fit!=null?p.Fit-baseline.Fit:(double?)null,true));metrics.Add(Metric("Age change vs current",players,p=>p.Age==null||baseline.Age==null?(double?)null:p.Age.Value-baseline.Age.Value,false));}
        // A category mean counts only when every field of the category is covered, and otherwise
        // it is null. A null also stops that row from being shaded.
        foreach(DecisionCategory category in ComparisonService.Categories){CompareMetric m=Metric(category.Name+" mean /20",players,p=>{int covered;double? value=ComparisonService.Category(p,category,out covered);return covered==category.Fields.Length?value:(double?)null;},true);metrics.Add(m);}
        layout.Controls.Add(CompareMetricGrid(players,metrics),0,0);
        TableLayoutPanel right=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=2};right.RowStyles.Add(new RowStyle(SizeType.Percent,100));right.RowStyles.Add(new RowStyle(SizeType.Absolute,62));
        CompareRadar radar=new CompareRadar{Dock=DockStyle.Fill,Players=players};right.Controls.Add(radar,0,0);
        FlowLayoutPanel legend=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoScroll=true};
        // Legend colours are taken from CompareRadar.Colours by player index, so that array needs
        // at least players.Count entries.
        for(int p=0;p<players.Count;p++)legend.Controls.Add(new Label{AutoSize=true,Text=players[p].Name,ForeColor=CompareRadar.Colours[p],Margin=new Padding(5)});
        Label note=new Label{AutoSize=true,Text="Mapped means /20 · complete radar groups only.",ForeColor=muted,Margin=new Padding(5)};legend.Controls.Add(note);right.Controls.Add(legend,0,1);
        layout.Controls.Add(right,1,0);page.Controls.Add(layout);
    }
    private void BuildCompareAttributes(TabPage page, List<DecisionPlayer> players)
    {
        TableLayoutPanel layout=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=2};
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute,32));layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        CheckBox differences=new CheckBox{Text="Show differences only · hides exactly equal values",ForeColor=text,Dock=DockStyle.Fill,Checked=compareDifferences};layout.Controls.Add(differences,0,0);
        Panel body=new Panel{Dock=DockStyle.Fill};layout.Controls.Add(body,0,1);
        // Disposing a child control removes it from body.Controls, which is how this loop ends.
        // Each redraw rebuilds the grid from scratch, and ticking the box stores
        // compareDifferences and redraws.
        Action draw=delegate{while(body.Controls.Count>0)body.Controls[0].Dispose();List<CompareMetric> metrics=new List<CompareMetric>();
            // Only the first three categories are listed. A field missing from a player's
            // Attributes gives null. The numbers are turned back into int? for
            // ComparisonService.Different, and when compareDifferences is off every row is kept.
            for(int c=0;c<3;c++)foreach(string field in ComparisonService.Categories[c].Fields){CompareMetric m=Metric(ComparisonService.Categories[c].Name+" · "+field,players,p=>{int? value;p.Attributes.TryGetValue(field,out value);return value;},true);m.Attribute=true;List<int?> values=new List<int?>();foreach(double? v in m.Numbers)values.Add(v==null?(int?)null:(int)v.Value);if(!compareDifferences||ComparisonService.Different(values))metrics.Add(m);}
            body.Controls.Add(CompareMetricGrid(players,metrics));
        };differences.CheckedChanged+=delegate{compareDifferences=differences.Checked;draw();};draw();page.Controls.Add(layout);
    }
    private void BuildCompareRoles(TabPage page, List<DecisionPlayer> players)
    {
        List<CompareMetric> metrics=new List<CompareMetric>();
        // For each role the score comes from the first assessment with that name and complete
        // coverage, and otherwise it is null.
        foreach(string roleName in RoleNamesForDecisions()){CompareMetric metric=Metric(roleName+" /100",players,p=>{foreach(RoleAssessment a in p.Analysis.Roles)if(a.Name==roleName&&a.Result.Coverage>=99.999)return a.Result.Score;return(double?)null;},true);metrics.Add(metric);}
        TableLayoutPanel layout=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=2};layout.RowStyles.Add(new RowStyle(SizeType.Absolute,47));layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        layout.Controls.Add(CardLabel("Same existing preset/custom models for every player. No duty variants are mapped; these are attribute fits, not FM suitability ratings. Partial role inputs show —.",9,muted,false),0,0);layout.Controls.Add(CompareMetricGrid(players,metrics),0,1);page.Controls.Add(layout);
    }
    private void BuildCompareDevelopment(TabPage page, List<DecisionPlayer> players)
    {
        List<CompareMetric> metrics=new List<CompareMetric>{Metric("Age",players,p=>p.Age,false),Metric("Current ability /200",players,p=>p.CA,true),Metric("Potential ability /200",players,p=>p.PA,true),Metric("CA–PA headroom",players,p=>p.Gap,true)};
        // No Numbers are added to these text rows, so the formatter's index check returns before
        // any colouring or shading.
        CompareMetric dev=new CompareMetric{Name="Development classification"};foreach(DecisionPlayer p in players)dev.Text.Add(ComparisonService.Development(p));metrics.Add(dev);
        CompareMetric role=new CompareMetric{Name="Best complete mapped role"};foreach(DecisionPlayer p in players)role.Text.Add(p.BestRole);metrics.Add(role);
        TableLayoutPanel layout=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=2};layout.RowStyles.Add(new RowStyle(SizeType.Absolute,49));layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        layout.Controls.Add(CardLabel("Headroom uses PA − CA. Young players with more headroom offer a development option, not guaranteed growth. Actual development history remains in each player profile.",9,muted,false),0,0);layout.Controls.Add(CompareMetricGrid(players,metrics),0,1);page.Controls.Add(layout);
    }
    /// <summary>
    /// The buildingTargets flag makes a call made during a build return at once. The finally block
    /// clears it even if a step throws.
    /// </summary>
    private void BuildShortlistPage(){
        if(buildingTargets)return;
        buildingTargets=true;
        try{
            while(shortlistPage.Controls.Count>0)shortlistPage.Controls[0].Dispose();targetGrid=null;targetData=null;
            // There are eight rows: heading, actions, summary, filters, thresholds, tools, the
            // target body that fills the remaining height, and a footer.
            TableLayoutPanel root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=8};
            foreach(float rowHeight in new float[]{56,41,54,36,36,38})root.RowStyles.Add(new RowStyle(SizeType.Absolute,rowHeight));
            root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,29));
            shortlistPage.Controls.Add(root);
            root.Controls.Add(DecisionHeading("RECRUITMENT SHORTLIST","Track, prioritise and compare your recruitment targets."),0,0);
            FlowLayoutPanel actions=DecisionBar();
            actions.Controls.Add(DecisionButton(workspace==null?"Choose save workspace":workspace.Name,200,delegate{ChooseWorkspace();RefreshDecisionPages();}));
            // This box copies the items and selection of savedLists. Picking an entry pushes the
            // index back, and the index comparison avoids setting the same index again.
            ComboBox lists=DecisionChoice(new string[0],175);foreach(object item in savedLists.Items)lists.Items.Add(item);if(savedLists.SelectedIndex>=0)lists.SelectedIndex=savedLists.SelectedIndex;
            lists.SelectedIndexChanged+=delegate{if(lists.SelectedIndex>=0&&lists.SelectedIndex!=savedLists.SelectedIndex)savedLists.SelectedIndex=lists.SelectedIndex;};
            actions.Controls.Add(lists);
            actions.Controls.Add(DecisionButton("New list",92,delegate{NewList();RefreshDecisionPages();}));
            ComboBox mode=DecisionChoice(new string[]{"Table","Status board","Position groups"},145);mode.SelectedItem=targetPresentation;
            // TryDecision wraps the save, and SaveTargetView puts the old presentation back if
            // saving fails.
            mode.SelectedIndexChanged+=delegate{TryDecision(delegate{SaveTargetView(Convert.ToString(mode.SelectedItem));});};actions.Controls.Add(mode);
            actions.Controls.Add(DecisionButton(targetArchive?"Show active":"Show archived",132,delegate{targetArchive=!targetArchive;RefreshDecisionPages();}));
            actions.Controls.Add(DecisionButton("Recruitment Search",170,delegate{SetPremiumPage("Players");}));root.Controls.Add(actions,0,1);
            targetSummary=CardLabel("",10,muted,false);root.Controls.Add(targetSummary,0,2);
            FlowLayoutPanel filters=DecisionBar();
            TextBox query=new TextBox{Text=targetQuery,Width=210,BackColor=panel,ForeColor=text,AccessibleName="Search shortlist by player, club or position"};filters.Controls.Add(CardLabelInline("Search shortlist",108));filters.Controls.Add(query);
            ComboBox statuses=DecisionChoice(WithAll("All statuses",TargetWorkflow.Statuses),150),priorities=DecisionChoice(WithAll("All priorities",TargetWorkflow.Priorities),145);
            statuses.SelectedItem=targetStatus;priorities.SelectedItem=targetPriority;filters.Controls.Add(statuses);filters.Controls.Add(priorities);
            ComboBox pos=DecisionChoice(new string[]{"Any position","GK","SW","DL","DC","DR","DM","ML","MC","MR","AML","AMC","AMR","ST","WBL","WBR"},115);pos.SelectedItem=targetPosition;filters.Controls.Add(pos);
            TextBox tags=new TextBox{Text=targetTag,Width=130,BackColor=panel,ForeColor=text,AccessibleName="Filter user tags"};filters.Controls.Add(CardLabelInline("Tag",28));filters.Controls.Add(tags);
            root.Controls.Add(filters,0,3);
            FlowLayoutPanel thresholds=DecisionBar();
            // Value must lie between 0 and 100, so a stored targetAge or targetMinFit outside that
            // range makes NumericUpDown throw when it is built.
            NumericUpDown age=new NumericUpDown{Minimum=0,Maximum=100,Value=targetAge,Width=55},fit=new NumericUpDown{Minimum=0,Maximum=100,Value=targetMinFit,Width=55};
            thresholds.Controls.Add(CardLabelInline("Max age",66));thresholds.Controls.Add(age);thresholds.Controls.Add(CardLabelInline("Min complete fit",110));thresholds.Controls.Add(fit);
            ComboBox best=DecisionChoice(WithAll("Any best role",new List<string>(RoleNamesForDecisions()).ToArray()),180);best.SelectedItem=targetModel;thresholds.Controls.Add(best);
            ComboBox sort=DecisionChoice(new string[]{"User priority, then role fit","Role fit","Current ability","Potential ability","Headroom","Age","Date added","Player"},185);sort.SelectedItem=targetSort;thresholds.Controls.Add(sort);
            FlowLayoutPanel tools=DecisionBar();
            tools.Controls.Add(DecisionButton("Edit selected",125,delegate{EditTargets(SelectedTargetIds());}));
            tools.Controls.Add(DecisionButton("Compare",100,delegate{CompareSelectedTargets();}));
            tools.Controls.Add(DecisionButton("Remove",95,delegate{RemoveTargets(SelectedTargetIds());}));
            // The export takes DefaultView, so the file holds the rows as they are currently
            // filtered and sorted.
            tools.Controls.Add(DecisionButton("Export",85,delegate{if(targetData!=null)ExportRows(targetData.DefaultView.ToTable(),"obtavo-recruitment-shortlist.csv");}));
            // Reset restores every filter default but leaves targetSort and targetPresentation as
            // they are.
            tools.Controls.Add(DecisionButton("Reset",75,delegate{targetQuery="";targetTag="";targetStatus="All statuses";targetPriority="All priorities";targetPosition="Any position";targetModel="Any best role";targetAge=100;targetMinFit=0;RefreshDecisionPages();}));
            // Each control is placed at an explicit cell, so the order of these Add calls does not
            // matter.
            root.Controls.Add(tools,0,5);root.Controls.Add(thresholds,0,4);
            targetBody=new Panel{Dock=DockStyle.Fill};root.Controls.Add(targetBody,0,6);
            root.Controls.Add(CardLabel((targetArchive?"ARCHIVED · Signed / Rejected":"ACTIVE TARGETS")+" · statuses and priorities are user-managed · choose the correct workspace for each FM save",9,muted,false),0,7);
            // Every control's value is copied into the fields so the next rebuild restores them,
            // and then the filter is applied again. The text boxes filter again on each keystroke.
            Action filter=delegate{targetQuery=query.Text;targetTag=tags.Text;targetStatus=Convert.ToString(statuses.SelectedItem);targetPriority=Convert.ToString(priorities.SelectedItem);targetPosition=Convert.ToString(pos.SelectedItem);targetModel=Convert.ToString(best.SelectedItem);targetAge=age.Value;targetMinFit=fit.Value;targetSort=Convert.ToString(sort.SelectedItem);FilterTargetData();};
            query.TextChanged+=delegate{filter();};tags.TextChanged+=delegate{filter();};statuses.SelectedIndexChanged+=delegate{filter();};priorities.SelectedIndexChanged+=delegate{filter();};pos.SelectedIndexChanged+=delegate{filter();};best.SelectedIndexChanged+=delegate{filter();};age.ValueChanged+=delegate{filter();};fit.ValueChanged+=delegate{filter();};sort.SelectedIndexChanged+=delegate{filter();};
            // The target data is built first so the filter has rows to work on.
            BuildTargetData();FilterTargetData();
        }finally{buildingTargets=false;}
    }
    /// <summary>
    /// Puts the "all" entry first. For example, ("All statuses", {"A","B"}) gives {"All
    /// statuses","A","B"}.
    /// </summary>
    private string[] WithAll(string all,string[] items){List<string> l=new List<string>{all};l.AddRange(items);return l.ToArray();}
    /// <summary>
    /// The field is set before saving because SaveTargetPresentation reads it. On failure the old
    /// value is restored and the error is thrown again, and rendering happens only after a
    /// successful save.
    /// </summary>
    private void SaveTargetView(string presentation){
        string previous=targetPresentation;targetPresentation=presentation;
        try{SaveTargetPresentation();}catch{targetPresentation=previous;throw;}
        RenderTargets();
    }
    /// <summary>
    /// With no workspace nothing is saved. Edits go to a copy, so a failure before Commit leaves
    /// workspace.Data unchanged. A new table gets Name as its primary key so that Rows.Find works.
    /// </summary>
    private void SaveTargetPresentation(){if(workspace==null)return;DataSet next=workspace.Data.Copy();DataTable prefs;if(!next.Tables.Contains("DecisionPreferences")){prefs=next.Tables.Add("DecisionPreferences");prefs.Columns.Add("Name");prefs.Columns.Add("Value");prefs.PrimaryKey=new DataColumn[]{prefs.Columns["Name"]};}
        // Adds the ShortlistView row or updates its value, so at most one such row exists.
        DataTable table=next.Tables["DecisionPreferences"];DataRow row=table.Rows.Find("ShortlistView");if(row==null)table.Rows.Add("ShortlistView",targetPresentation); else row["Value"]=targetPresentation;workspace.Commit(next);
    }
    /// <summary>
    /// Only one of the three known view names is accepted, and any other stored value leaves
    /// targetPresentation as it is.
    /// </summary>
    private void LoadTargetPresentation(){if(workspace==null||!workspace.Data.Tables.Contains("DecisionPreferences"))return;DataRow row=workspace.Data.Tables["DecisionPreferences"].Rows.Find("ShortlistView");if(row!=null&&Array.IndexOf(new string[]{"Table","Status board","Position groups"},Convert.ToString(row["Value"]))>=0)targetPresentation=Convert.ToString(row["Value"]);}
}
