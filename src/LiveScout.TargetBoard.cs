/*
 * Builds an in-memory table of shortlist targets for the active list and archive state, filters
 * and sorts it from the target filter fields, and draws it as either a grid or paged card columns.
 * BuildTargetData reads the workspace Targets rows and their metadata, joins live player data when
 * the stored target still matches, and ranks rows within each position group. FilterTargetData
 * then sets the DefaultView filter and sort and calls RenderTargets, which rebuilds targetBody
 * from scratch. Grid menus, double-clicks and card buttons all resolve players through
 * AvailableTarget, so a target that no longer matches the save counts as unavailable. Status and
 * other edits go through CommitTargetEdit, which changes a copy of the workspace DataSet and then
 * commits it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Windows.Forms;

internal partial class LiveScout : Form {
  /// <summary>
  /// Replaces targetData on every call, so any filter or sort must be reapplied afterwards by
  /// FilterTargetData.
  /// </summary>
  void BuildTargetData() {
    targetData=new DataTable();
    targetData.Columns.Add("UID",typeof(uint));
    foreach(string column in new[]{"Priority","Player","Position","Club","Best role","Status","Tags","Note","Added from","Squad need","Availability","Position group"})
      targetData.Columns.Add(column);
    foreach(string column in new[]{"Priority order","Age","CA","PA","Headroom","Position rank"}) targetData.Columns.Add(column,typeof(int));
    targetData.Columns.Add("Role fit",typeof(double));
    targetData.Columns.Add("Coverage %",typeof(double));
    targetData.Columns.Add("Date added",typeof(DateTime));
    // The named columns take ordinals 0 to 18 in this order. UID, Priority order and Position
    // group end up behind them, and the grid later hides them because they are not in its
    // defaults.
    string[] order={"Priority","Player","Age","Position","Club","Best role","Role fit","CA","PA","Headroom","Status","Tags","Note","Position rank","Coverage %","Date added","Added from","Squad need","Availability"};
    for(int index=0;index<order.Length;index++)
      targetData.Columns[order[index]].SetOrdinal(index);
    // With no workspace the table keeps its columns but has no rows, so RenderTargets shows the
    // empty-state message.
    if(workspace==null) return;
    TargetWorkflow.Ensure(workspace.Data);
    foreach(DataRow target in workspace.Data.Tables["Targets"].Rows) {
      if(Convert.ToString(target["ListId"])!=activeList) continue;
      uint uid=Convert.ToUInt32(target["UID"]);
      DataRow metadata=TargetWorkflow.Metadata(workspace.Data,activeList,uid);
      string state=TargetWorkflow.Get(metadata,"Status","Watching");
      // Active and archived targets are listed separately: a row is kept only when its status's
      // archived flag equals targetArchive. A missing status counts as "Watching".
      if(TargetWorkflow.Archived(state)!=targetArchive) continue;
      DataRow player=FindPlayer(uid);
      // A stored target that no longer matches the loaded player is treated as having no player.
      // The row then falls back to the stored name and position and is marked unavailable.
      if(!TargetWorkflow.Matches(target,metadata,player)) player=null;
      var data=DecisionData(player);
      // Clamping to 0–4 keeps the Priorities lookup in range. Priority 0 gets sort order 5 so it
      // sorts after 4. For example, 0 becomes 5 and 2 stays 2, and RenderTargets counts orders up
      // to 2 as high priority.
      int priority=Math.Max(0,Math.Min(4,TargetWorkflow.Priority(metadata)));
      DataRow row=targetData.NewRow();
      row["UID"]=uid; row["Player"]=data==null?Convert.ToString(target["PlayerName"]):data.Name;
      row["Priority"]=TargetWorkflow.Priorities[priority]; row["Priority order"]=priority==0?5:priority;
      row["Status"]=state; row["Tags"]=TargetWorkflow.Get(metadata,"Tags","");
      row["Note"]=target["Note"]; row["Added from"]=TargetWorkflow.Get(metadata,"Source","Legacy target · source unknown");
      row["Squad need"]=TargetWorkflow.Get(metadata,"Need","");
      row["Position"]=data==null?TargetWorkflow.Get(metadata,"Position",""):data.Position;
      row["Position group"]=TargetWorkflow.Primary(Convert.ToString(row["Position"]));
      row["Availability"]=data==null?"PLAYER UNAVAILABLE IN CURRENT SAVE":"Loaded";
      if(metadata!=null && !metadata.IsNull("AddedUtc")) row["Date added"]=metadata["AddedUtc"];
      if(data!=null) {
        // Best role and Role fit are filled only when coverage reaches 100; the 99.999 threshold
        // allows for rounding. Otherwise Best role shows a dash and Role fit stays null.
        row["Club"]=data.Club; row["Best role"]=data.Analysis.Roles.Count>0 && data.Analysis.Roles[0].Result.Coverage>=99.999?data.Analysis.Roles[0].Name:"—";
        row["Age"]=data.Age.HasValue?(object)data.Age.Value:DBNull.Value; row["CA"]=data.CA; row["PA"]=data.PA; row["Headroom"]=data.Gap;
        row["Role fit"]=data.Coverage>=99.999 && data.Fit.HasValue ? (object)Math.Round(data.Fit.Value,1) : DBNull.Value;
        row["Coverage %"]=data.Coverage;
      }
      targetData.Rows.Add(row);
    }
    // Ranks use a fixed order that does not depend on the user's chosen sort: priority order, then
    // role fit, PA, and UID as the final tie-break. TryGetValue yields 0 for a new group, so the
    // first row in each group gets rank 1. For example, two targets in one group with orders 1 and
    // 3 get ranks 1 and 2.
    var ordered=new DataView(targetData){Sort="[Priority order] ASC, [Role fit] DESC, PA DESC, UID ASC"};
    var ranks=new Dictionary<string,int>();
    foreach(DataRowView view in ordered) { string group=Convert.ToString(view["Position group"]); int rank; ranks.TryGetValue(group,out rank); ranks[group]=rank+1; view["Position rank"]=rank+1; }
  }

  string Like(string text) { return SearchExpressions.Escape(text); }
  void FilterTargetData() {
    if(targetData==null) return;
    var clauses=new List<string>();
    // One search term is matched against Player, Club or Position. Any of the three is enough.
    if(targetQuery.Length>0) { string like=Like(targetQuery); clauses.Add("(Player LIKE '%"+like+"%' OR Club LIKE '%"+like+"%' OR Position LIKE '%"+like+"%')"); }
    if(targetTag.Length>0) clauses.Add("Tags LIKE '%"+Like(targetTag)+"%'");
    // Doubling single quotes keeps a value with an apostrophe inside the string literal. The "All
    // …" and "Any …" sentinel values switch their clause off.
    if(targetStatus!="All statuses") clauses.Add("Status = '"+targetStatus.Replace("'","''")+"'");
    if(targetPriority!="All priorities") clauses.Add("Priority = '"+targetPriority.Replace("'","''")+"'");
    if(targetModel!="Any best role") clauses.Add("[Best role] = '"+targetModel.Replace("'","''")+"'");
    // An age limit of 100 or more means no age clause is added.
    if(targetAge<100) clauses.Add("Age <= "+targetAge);
    // Invariant culture makes the decimal separator a dot, which the DataView expression parser
    // expects.
    if(targetMinFit>0) clauses.Add("[Role fit] >= "+targetMinFit.ToString(CultureInfo.InvariantCulture));
    // Position can hold a comma-separated list, so exact matching is done here token by token. For
    // example, "D (C), DM" matches "DM" after trimming. Matching UIDs become an IN clause, and no
    // match gives "1 = 0", which hides every row instead of producing an empty IN list.
    if(targetPosition!="Any position") {
      var ids=new List<string>();
      foreach(DataRow row in targetData.Rows) {
        string[] positions=Convert.ToString(row["Position"]).Split(',');
        foreach(string item in positions) if(item.Trim()==targetPosition) { ids.Add(Convert.ToString(row["UID"])); break; }
      }
      clauses.Add(ids.Count==0 ? "1 = 0" : "UID IN ("+String.Join(",", ids.ToArray())+")");
    }
    // With no clauses the filter is an empty string and every row shows.
    targetData.DefaultView.RowFilter=String.Join(" AND ", clauses.ToArray());
    // Any unrecognised sort value falls back to priority order then role fit. The appended UID ASC
    // gives tied rows a stable order.
    string sort=targetSort=="Role fit"?"[Role fit] DESC":targetSort=="Current ability"?"CA DESC":targetSort=="Potential ability"?"PA DESC":
      targetSort=="Headroom"?"Headroom DESC":targetSort=="Age"?"Age ASC":targetSort=="Date added"?"[Date added] DESC":targetSort=="Player"?"Player ASC":
      "[Priority order] ASC, [Role fit] DESC";
    targetData.DefaultView.Sort=sort+", UID ASC"; RenderTargets();
  }

  void RenderTargets() {
    if(targetBody==null || targetData==null) return;
    // Disposing a control removes it from targetBody, so the loop ends once the panel is empty.
    // Clearing targetGrid makes SelectedTargetIds return nothing until a new grid is built.
    targetBody.SuspendLayout(); while(targetBody.Controls.Count>0) targetBody.Controls[0].Dispose(); targetGrid=null;
    // The summary counts only rows that pass the current filter. The average age skips rows with
    // no age; for example, ages 20 and 25 give "22.5", and no ages gives a dash.
    int high=0,withAge=0; double ageSum=0; var groups=new HashSet<string>();
    foreach(DataRowView row in targetData.DefaultView) {
      if(Convert.ToInt32(row["Priority order"])<=2) high++;
      groups.Add(Convert.ToString(row["Position group"]));
      if(!row.Row.IsNull("Age")) { withAge++; ageSum+=Convert.ToInt32(row["Age"]); }
    }
    targetSummary.Text=targetData.DefaultView.Count+" TARGETS     "+high+" HIGH / MUST SIGN     "+groups.Count+" POSITION GROUPS     AVG AGE "+(withAge==0?"—":(ageSum/withAge).ToString("0.0"))+
      "\r\n"+(workspace==null?"Choose the save workspace to load your existing lists.":workspace.Name+" · "+savedLists.SelectedItem+" · "+(targetArchive?"Archived":"Active")+" · ranking: user priority, then complete active-role fit. Primary listed position used once per player.");
    // This exits early, so ResumeLayout must be called here as well.
    if(targetData.DefaultView.Count==0) { targetBody.Controls.Add(TextSection("NO MATCHING TARGETS", workspace==null?"Choose the workspace for this FM save. Your existing lists and notes remain stored.":"Shortlist players from Search, Discover, Squad or Profile. Check Active/Archived or reset filters if targets are hidden.",accent)); targetBody.ResumeLayout(); return; }
    if(targetPresentation=="Table") {
      targetGrid=ReadGrid(targetData); targetGrid.DataSource=targetData.DefaultView; targetGrid.MultiSelect=true; targetGrid.AllowUserToOrderColumns=true;
      targetGrid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.None;
      string[] defaults={"Priority","Player","Position","Club","Age","CA","PA","Headroom","Role fit","Coverage %","Best role","Status","Tags","Note","Position rank","Date added","Added from","Squad need","Availability"};
      foreach(DataGridViewColumn column in targetGrid.Columns) {
        // Hidden columns such as UID stay bound, so handlers can still read them through
        // DataBoundItem.
        column.Visible=Array.IndexOf(defaults,column.Name)>=0;
        column.Width=column.Name=="Player"||column.Name=="Club"?185:column.Name=="Best role"?200:column.Name=="Note"?250:column.ValueType==typeof(string)?140:83;
        if(column.ValueType==typeof(double)) column.DefaultCellStyle.Format="0.0"; if(column.ValueType==typeof(DateTime)) column.DefaultCellStyle.Format="dd MMM yyyy";
      }
      targetGrid.Columns["Role fit"].HeaderText="Role fit /100"; targetGrid.Columns["Note"].HeaderText="Notes (user)";
      targetGrid.CellDoubleClick+=delegate(object sender, DataGridViewCellEventArgs e) {
        // A double-click on the header row has RowIndex -1 and is ignored.
        if(e.RowIndex>=0) { var row=targetGrid.Rows[e.RowIndex].DataBoundItem as DataRowView; if(row!=null) OpenTargetProfile((uint)row["UID"]); }
      };
      // The menu is not a child control, so it is disposed together with the grid. Every action
      // runs inside TryDecision.
      var menu=new ContextMenuStrip(); menu.Items.Add("View profile", null, delegate{TryDecision(delegate(){var ids=SelectedTargetIds(); if(ids.Count>0) OpenTargetProfile(ids[0]);});});
      menu.Items.Add("Edit priority / status / notes / tags", null, delegate{TryDecision(delegate{EditTargets(SelectedTargetIds());});});
      menu.Items.Add("Compare selected", null, delegate{TryDecision(CompareSelectedTargets);});
      menu.Items.Add("Remove selected…", null, delegate{TryDecision(delegate{RemoveTargets(SelectedTargetIds());});});
      targetGrid.ContextMenuStrip=menu; targetGrid.Disposed+=delegate{menu.Dispose();};
      // A right-click on an unselected row makes that row the only selection, so the menu acts on
      // it. Right-clicking a row that is already selected keeps the multi-selection.
      targetGrid.CellMouseDown+=delegate(object sender,DataGridViewCellMouseEventArgs e){ if(e.Button==MouseButtons.Right&&e.RowIndex>=0&&!targetGrid.Rows[e.RowIndex].Selected){ targetGrid.ClearSelection(); targetGrid.Rows[e.RowIndex].Selected=true; targetGrid.CurrentCell=targetGrid.Rows[e.RowIndex].Cells["Player"];} };
      targetBody.Controls.Add(targetGrid);
    } else {
      var board=new FlowLayoutPanel(){Dock=DockStyle.Fill,AutoScroll=true,WrapContents=false,FlowDirection=FlowDirection.LeftToRight};
      // The board groups rows by Status or by Position group. Column names are sorted
      // alphabetically, while the cards inside each column keep the view's sort order.
      var names=new List<string>(); string column=targetPresentation=="Status board"?"Status":"Position group";
      foreach(DataRowView row in targetData.DefaultView) { string value=Convert.ToString(row[column]); if(!names.Contains(value)) names.Add(value); }
      names.Sort();
      foreach(string name in names) {
        var rows=new List<DataRow>(); foreach(DataRowView row in targetData.DefaultView) if(Convert.ToString(row[column])==name) rows.Add(row.Row);
        board.Controls.Add(TargetBoardColumn(name,rows));
      }
      targetBody.Controls.Add(board);
      // On resize every column is stretched to the board height, with a minimum of 180.
      board.SizeChanged+=delegate{ foreach(Control item in board.Controls) item.Height=Math.Max(180,board.ClientSize.Height-24); };
    }
    targetBody.ResumeLayout();
  }

  Control TargetBoardColumn(string group, List<DataRow> rows) {
    // The page is stored per presentation and group, so it survives re-renders. A stored page past
    // the end is clamped to the last page. With 16 cards per page, 33 rows give pages = 32/16 = 2,
    // so there are three pages and the label reads "1 / 3".
    string key=targetPresentation+":"+group; int page; targetBoardPages.TryGetValue(key,out page);
    const int size=16; int pages=(rows.Count-1)/size; page=Math.Max(0,Math.Min(page,pages)); targetBoardPages[key]=page;
    var column=new TableLayoutPanel(){ColumnCount=1,RowCount=3,Width=300,Height=Math.Max(180,targetBody.Height-24),BackColor=panel,
      Padding=new Padding(7),Margin=new Padding(0,0,10,0)};
    column.RowStyles.Add(new RowStyle(SizeType.Absolute,29));
    column.RowStyles.Add(new RowStyle(SizeType.Absolute,34));
    column.RowStyles.Add(new RowStyle(SizeType.Percent,100));
    column.Controls.Add(CardLabel(group.ToUpperInvariant()+" · "+rows.Count,10,accent,true),0,0);
    // Both buttons capture the clamped page and redraw the whole view. They are disabled at the
    // first and last page.
    var pager=DecisionBar(); Button back=DecisionButton("Previous",80,delegate{targetBoardPages[key]=page-1;RenderTargets();}); Button next=DecisionButton("Next",65,delegate{targetBoardPages[key]=page+1;RenderTargets();});
    back.Enabled=page>0; next.Enabled=page<pages; pager.Controls.Add(back); pager.Controls.Add(CardLabelInline((page+1)+" / "+(pages+1),65)); pager.Controls.Add(next);
    column.Controls.Add(pager,0,1);
    var cards=new FlowLayoutPanel(){Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,Margin=new Padding(0)};
    for(int index=page*size;index<Math.Min(rows.Count,(page+1)*size);index++) cards.Controls.Add(TargetCard(rows[index]));
    column.Controls.Add(cards,0,2); return column;
  }

  Control TargetCard(DataRow target) {
    uint id=(uint)target["UID"];
    var card=new TableLayoutPanel(){Width=264,Height=211,ColumnCount=1,RowCount=5,Padding=new Padding(8),BackColor=navy,Margin=new Padding(0,0,0,8)};
    card.RowStyles.Add(new RowStyle(SizeType.Absolute,34));
    card.RowStyles.Add(new RowStyle(SizeType.Absolute,43));
    card.RowStyles.Add(new RowStyle(SizeType.Absolute,35));
    card.RowStyles.Add(new RowStyle(SizeType.Percent,100));
    card.RowStyles.Add(new RowStyle(SizeType.Absolute,34));
    var header=new TableLayoutPanel(){Dock=DockStyle.Fill,ColumnCount=2};
    header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,34));
    header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
    header.Controls.Add(new LensAvatar(){PlayerId=id,Initials=Initials(Convert.ToString(target["Player"])),Dock=DockStyle.Fill},0,0);
    header.Controls.Add(CardLabel(Convert.ToString(target["Player"]),11,GenderInfo.NameColour(GenderForDisplay(target),text),true),1,0);
    card.Controls.Add(header,0,0);
    card.Controls.Add(CardLabel(target["Club"]+"\r\n"+target["Position"]+" · Age "+(target.IsNull("Age")?"—":target["Age"].ToString()),9,muted,false),0,1);
    card.Controls.Add(CardLabel(target["Priority"]+" · #"+target["Position rank"]+" "+target["Position group"]+
      "\r\nRole fit / TL score: "+(target.IsNull("Role fit")?"—":target["Role fit"].ToString())+"/100",9,accent,true),0,2);
    // SelectedItem is set before the handler is attached, so showing the current status does not
    // trigger a commit. On failure the error is reported and the pages are refreshed.
    var state=DecisionChoice(TargetWorkflow.Statuses,235); state.SelectedItem=Convert.ToString(target["Status"]);
    state.SelectedIndexChanged+=delegate{try{CommitTargetEdit(new List<uint>{id},null,Convert.ToString(state.SelectedItem),null,null);}catch(Exception ex){FeatureError(ex);RefreshDecisionPages();}};
    card.Controls.Add(state,0,3);
    var actions=DecisionBar(); actions.Controls.Add(DecisionButton("Profile",70,delegate{OpenTargetProfile(id);}));
    // Compare adds the player only when AvailableTarget finds a match; otherwise the click does
    // nothing.
    actions.Controls.Add(DecisionButton("Compare",78,delegate{DataRow available=AvailableTarget(id); if(available!=null) AddComparePlayers(new List<DataRow>{available},true);}));
    actions.Controls.Add(DecisionButton("Edit",55,delegate{EditTargets(new List<uint>{id});}));
    card.Controls.Add(actions,0,4);
    return card;
  }

  List<uint> SelectedTargetIds() {
    var ids=new List<uint>();
    // Only the grid supplies a selection, so in board view this returns an empty list.
    if(targetGrid!=null) foreach(DataGridViewRow row in targetGrid.SelectedRows) { var data=row.DataBoundItem as DataRowView; if(data!=null) ids.Add((uint)data["UID"]); }
    return ids;
  }
  DataRow AvailableTarget(uint id) {
    // The lookup uses the list id and UID together as the row key. It returns null when the target
    // is not in the active list.
    if(workspace==null) return null; DataRow target=workspace.Data.Tables["Targets"].Rows.Find(new object[]{activeList,id});
    DataRow metadata=TargetWorkflow.Metadata(workspace.Data,activeList,id); DataRow player=FindPlayer(id);
    return target!=null && TargetWorkflow.Matches(target,metadata,player)?player:null;
  }
  /// <summary>
  /// The decision pages are refreshed whether or not the profile could be opened.
  /// </summary>
  void OpenTargetProfile(uint id) { DataRow player=AvailableTarget(id); if(player!=null) OpenPlayerProfile(player); else MessageBox.Show(this,"PLAYER UNAVAILABLE IN CURRENT SAVE\nThe record is retained. You can edit, archive or remove it.","Shortlist target"); RefreshDecisionPages(); }
  void CompareSelectedTargets() {
    var ids=SelectedTargetIds(); if(ids.Count<2 || ids.Count>CompareSelection.Maximum) { MessageBox.Show(this,"Select two or three loaded targets in Table view."); return; }
    // Any unavailable selection aborts the comparison before the existing selection is cleared.
    var rows=new List<DataRow>(); foreach(uint id in ids) { DataRow player=AvailableTarget(id); if(player==null) { MessageBox.Show(this,"A selected player is unavailable in this save."); return; } rows.Add(player); }
    decisionSelection.Clear(); AddComparePlayers(rows,true);
  }
  void Compare() { CompareRows(SelectedPlayers()); }
  void CompareRows(List<DataRow> rows) {
    // The rows replace whatever the tray held, as for targets; one row or more than three is refused.
    if(rows.Count<2 || rows.Count>CompareSelection.Maximum) { MessageBox.Show(this,"Select two or three players to compare.","Player Compare"); return; }
    decisionSelection.Clear(); AddComparePlayers(rows,true);
  }
  void CommitTargetEdit(List<uint> ids, int? priority, string state, string note, string tags) {
    // Edits are applied to a copy, so workspace.Data changes only through Commit. If Edit throws,
    // the workspace is left untouched and SyncShortlist does not run.
    if(workspace==null) return; DataSet candidate=workspace.Data.Copy();
    TargetWorkflow.Edit(candidate,activeList,ids,priority,state,note,tags); workspace.Commit(candidate); SyncShortlist();
  }
}
