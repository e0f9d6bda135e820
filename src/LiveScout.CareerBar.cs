/*
 * Builds the main form's career toolbar and the save-workspace features behind it: choosing a
 * workspace, named shortlists, per-target notes, CSV export and a squad upgrade finder. The shared
 * state is the loaded player `table`, the chosen `workspace`, the `activeList` id and the
 * `shortlist` UID set. Every edit copies `workspace.Data`, changes the copy and passes it to
 * `Commit`. `SyncShortlist` then rebuilds the shortlist and the table's Saved column from the
 * committed data. A player table must be loaded before a workspace can be chosen, and
 * `RequireWorkspace` opens the chooser whenever a feature needs one and none is set.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;

partial class LiveScout : Form {
  void AddCareerBar(TableLayoutPanel shell)
  {
    // Builds a single scrolling row that never wraps, holding the workspace button, the list
    // picker and the feature buttons, and places it in column 0, row 4 of the shell.
    FlowLayoutPanel bar = new FlowLayoutPanel(); bar.Dock=DockStyle.Fill; bar.WrapContents=false; bar.AutoScroll=true; bar.Padding=new Padding(14,4,0,0);
    SetupButton(workspaceButton, "Choose save workspace", 195, delegate { ChooseWorkspace(); });
    bar.Controls.Add(workspaceButton);
    savedLists.DropDownStyle = ComboBoxStyle.DropDownList; savedLists.Width = 170; savedLists.BackColor = panel; savedLists.ForeColor = text;
    // `FillLists` and `DetachWorkspace` raise `changingLists` while they clear and refill the
    // items, so this handler does not sync against a half-built list; `FillLists` sets
    // `activeList` and syncs by itself afterwards.
    savedLists.SelectedIndexChanged += delegate {
      if (changingLists) return;
      // Exceptions are reported through `FeatureError` rather than left to escape the event
      // handler.
      try { ListChoice c=savedLists.SelectedItem as ListChoice; if(c!=null) { activeList=c.Id; SyncShortlist(); } }
      catch(Exception x) { FeatureError(x); }
    };
    bar.Controls.Add(savedLists);
    Button newList = new Button(); SetupButton(newList, "New list", 90, delegate { NewList(); }); bar.Controls.Add(newList);
    Button notes = new Button(); SetupButton(notes, "Lists / notes", 115, delegate { ManageNotes(); }); bar.Controls.Add(notes);
    Button upgrades = new Button(); SetupButton(upgrades, "Find upgrades", 140, delegate { FindUpgrades(); }); bar.Controls.Add(upgrades);
    Button development = new Button(); SetupButton(development, "Development", 135, delegate { Development(); }); bar.Controls.Add(development);
    shell.Controls.Add(bar,0,4);
  }

  void SetLoadedDate(string summary)
  {
    loadedGameDate = null;
    // The date is the text after "Game date " up to the next '|' or the end, trimmed; the offset
    // 10 is the length of that marker.
    int i = summary.IndexOf("Game date ", StringComparison.Ordinal);
    if (i<0) return;
    string value = summary.Substring(i+10).Split('|')[0].Trim();
    DateTime date;
    // Parsing uses "dd MMM yyyy" with current-culture month abbreviations; text that is missing or
    // does not parse leaves the date null.
    if (DateTime.TryParseExact(value, "dd MMM yyyy", CultureInfo.CurrentCulture, DateTimeStyles.None, out date)) loadedGameDate=date.Date;
  }

  void DetachWorkspace()
  {
    // Raising `changingLists` around `Clear` keeps the selection handler from syncing a list that
    // no longer exists.
    workspace=null; activeList=""; changingLists=true; savedLists.Items.Clear(); changingLists=false;
    workspaceButton.Text="Choose save workspace";
    loadedGameDate=null;
  }

  bool RequireWorkspace()
  {
    // Returns true only when players are loaded and a workspace is set; if the chooser is
    // cancelled, `workspace` stays null and the caller stops.
    if (table==null) { MessageBox.Show("Load players from FM first."); return false; }
    if (workspace==null) ChooseWorkspace();
    return workspace!=null;
  }

  void ChooseWorkspace()
  {
    if (table==null) { MessageBox.Show("Load players from FM first."); return; }
    FlowLayoutPanel root, actions; Panel content;
    // The `using` block disposes the dialog once `ShowDialog` returns, after any button has closed
    // it.
    using (Form dialog=FeatureDialog("Choose save workspace", new Size(640, 330), 100, out root, out content, out actions)) {
      root.Controls.Add(Note("Choose the workspace for this loaded save. ObtaVo cannot identify the save automatically. Use a different workspace for a different career or branched save. Choosing a workspace replaces the session shortlist with that workspace's list.", 595, 94));
      FlowLayoutPanel choices=new FlowLayoutPanel(); choices.Dock=DockStyle.Fill; choices.FlowDirection=FlowDirection.TopDown; choices.WrapContents=false; content.Controls.Add(choices);
      ComboBox existing=new ComboBox(); existing.DropDownStyle=ComboBoxStyle.DropDownList; existing.Width=580; int skipped=0;
      // Each XML file under the store root is opened as a `WorkspaceStore`; any file that throws
      // is counted and left out of the combo box, which shows each item's `ToString` text.
      if (Directory.Exists(WorkspaceStore.Root)) foreach (string file in Directory.GetFiles(WorkspaceStore.Root, "*.xml")) {
          try { existing.Items.Add(WorkspaceStore.Open(file)); } catch { skipped++; }
        }
      if (existing.Items.Count>0) existing.SelectedIndex=0;
      choices.Controls.Add(existing);
      TextBox name=new TextBox(); name.Width=580; name.MaxLength=80;
      choices.Controls.Add(Note("Or enter a name for a new save workspace:", 580, 23)); choices.Controls.Add(name);
      if (skipped>0) choices.Controls.Add(Note(skipped+" unreadable workspace(s) skipped; files left unchanged.", 580, 30));
      Button use=new Button(); SetupButton(use, "Use selected", 130, delegate {
          WorkspaceStore selected=existing.SelectedItem as WorkspaceStore;
          if (selected==null) { MessageBox.Show("Select an existing workspace or create a new one."); return; }
          workspace=selected; FillLists(); dialog.Close();
        }); actions.Controls.Add(use);
      Button createNew=new Button(); SetupButton(createNew, "Create new", 120, delegate {
          string chosen=name.Text.Trim();
          if (chosen.Length==0) { MessageBox.Show("Enter a workspace name."); return; }
          // The name check is case-insensitive and compares only the workspaces that opened and
          // are listed above.
          foreach (WorkspaceStore item in existing.Items) if (string.Equals(item.Name, chosen, StringComparison.OrdinalIgnoreCase)) { MessageBox.Show("That name already exists. Choose it above or use a different name."); return; }
          workspace=WorkspaceStore.Create(chosen); FillLists(); dialog.Close();
        }); actions.Controls.Add(createNew);
      Button cancel=new Button(); SetupButton(cancel, "Cancel", 90, delegate { dialog.Close(); }); actions.Controls.Add(cancel);
      // Setting `CancelButton` makes Esc close the dialog without changing the workspace.
      dialog.CancelButton=cancel; dialog.ShowDialog(this);
    }
  }

  void FillLists()
  {
    // Items are rebuilt under the guard, so selecting index 0 fires no sync; `activeList` is set
    // explicitly below instead.
    changingLists=true; savedLists.Items.Clear();
    foreach (DataRow row in workspace.Data.Tables["Lists"].Rows) savedLists.Items.Add(new ListChoice { Id=Convert.ToString(row["ListId"]), Name=Convert.ToString(row["Name"]) });
    if (savedLists.Items.Count>0) savedLists.SelectedIndex=0; changingLists=false;
    // An empty workspace leaves nothing selected and `activeList` as "", which matches no target.
    ListChoice selected=savedLists.SelectedItem as ListChoice; activeList = selected==null ? "" : selected.Id;
    // The workspace button shows the workspace name, and the shortlist is resynced for the first
    // list.
    workspaceButton.Text=workspace.Name; LoadTargetPresentation(); SyncShortlist();
  }

  void SyncShortlist()
  {
    RefreshSquadWorkspace();
    shortlist.Clear();
    // A target counts only if its stored identity still matches the loaded row with that UID, as
    // `TargetWorkflow.Matches` judges; `FindPlayer` gives null for players who are not loaded.
    if (workspace!=null) foreach (DataRow target in workspace.Data.Tables["Targets"].Rows) if (Convert.ToString(target["ListId"])==activeList) { uint uid=Convert.ToUInt32(target["UID"]); if (TargetWorkflow.Matches(target, TargetWorkflow.Metadata(workspace.Data, activeList, uid), FindPlayer(uid))) shortlist.Add(uid); }
    // `BeginLoadData` suspends notifications and index upkeep during the bulk write of the Saved
    // flag, and `finally` guarantees `EndLoadData` runs; `Filter` then reapplies the grid filter.
    if (table!=null) { table.BeginLoadData(); try { foreach (DataRow row in table.Rows) row["Saved"]=shortlist.Contains(Convert.ToUInt32(row["UID"])); } finally { table.EndLoadData(); } Filter(); }
    RefreshDecisionPages();
  }

  void NewList()
  {
    if (!RequireWorkspace()) return;
    FlowLayoutPanel root, actions; Panel content;
    using (Form dialog=FeatureDialog("New shortlist", new Size(460, 210), 45, out root, out content, out actions)) {
      root.Controls.Add(Note("Create a named list in "+workspace.Name, 415, 40));
      TextBox name=new TextBox(); name.Dock=DockStyle.Top; name.MaxLength=80; content.Controls.Add(name);
      // The id is a GUID in "N" format, 32 hex digits without hyphens, and `Rows.Add(id, value)`
      // relies on the Lists column order ListId, Name. `FillLists` selects the first list, so the
      // loop then selects the new id; because `changingLists` is false by then, the selection
      // handler switches `activeList` and syncs.
      Button create=new Button(); SetupButton(create, "Create list", 120, delegate { string value=name.Text.Trim(); if (value.Length==0) { MessageBox.Show("Enter a list name."); return; } foreach (DataRow row in workspace.Data.Tables["Lists"].Rows) if (string.Equals(Convert.ToString(row["Name"]), value, StringComparison.OrdinalIgnoreCase)) { MessageBox.Show("That list already exists."); return; } DataSet next=workspace.Data.Copy(); string id=Guid.NewGuid().ToString("N"); next.Tables["Lists"].Rows.Add(id, value); workspace.Commit(next); FillLists(); for (int i=0;i<savedLists.Items.Count;i++) if (((ListChoice)savedLists.Items[i]).Id==id) savedLists.SelectedIndex=i; dialog.Close(); }); actions.Controls.Add(create);
      Button cancel=new Button(); SetupButton(cancel, "Cancel", 90, delegate { dialog.Close(); }); actions.Controls.Add(cancel); dialog.CancelButton=cancel; dialog.ShowDialog(this);
    }
  }

  List<DataRow> SelectedPlayers()
  {
    var players=new List<DataRow>();
    // Rows with no bound `DataRowView` are skipped, and the result keeps the order of
    // `SelectedRows`.
    foreach (DataGridViewRow row in grid.SelectedRows) {
      DataRowView view=row.DataBoundItem as DataRowView;
      if (view!=null) players.Add(view.Row);
    }
    return players;
  }

  DataRow Current()
  {
    // The grid's current row, as the table's own DataRow, while it is selected; after Clear selection there is none.
    DataRowView view=grid.CurrentRow==null || !grid.CurrentRow.Selected ? null : grid.CurrentRow.DataBoundItem as DataRowView;
    return view==null ? null : view.Row;
  }

  void SaveTargets(List<DataRow> players, bool toggle)
  {
    // The checks run in this order: the product feature gate, an empty selection, which does
    // nothing, and then the workspace, which may open the chooser.
    if (!RequireProductFeature("shortlist")) return;
    if (players.Count==0) return;
    if (!RequireWorkspace()) return;
    int existingCount=0;
    // Targets are looked up by the pair (list id, UID), which needs a two-column primary key on
    // the Targets table.
    foreach (DataRow player in players) if (workspace.Data.Tables["Targets"].Rows.Find(new object[] { activeList, Convert.ToUInt32(player["UID"]) })!=null) existingCount++;
    // With `toggle`, selected players who are already targets are removed and the rest are added.
    // For example, three selected with one saved asks "Remove 1", then removes one and adds two.
    // Without `toggle`, existing targets stay and only new ones are added.
    if (toggle && existingCount>0 && MessageBox.Show(this, "Remove "+existingCount+" existing target(s) from this named list? Any other selected players will be added.", "Update shortlist", MessageBoxButtons.OKCancel)!=DialogResult.OK) return;
    DataSet next=workspace.Data.Copy();
    foreach (DataRow selected in players) {
      // The rows must belong to the currently loaded table. The throw happens before `Commit`, so
      // the workspace keeps none of the batch.
      if (!object.ReferenceEquals(selected.Table, table)) throw new InvalidOperationException("Player snapshot changed. Reload and select the player again.");
      uint uid=Convert.ToUInt32(selected["UID"]);
      DataRow existing=next.Tables["Targets"].Rows.Find(new object[] { activeList, uid });
      // A UID whose stored identity does not match the loaded player also aborts the whole batch
      // before anything is committed.
      if (existing!=null && !TargetWorkflow.Matches(existing, TargetWorkflow.Metadata(next, activeList, uid), selected)) throw new InvalidOperationException("This saved UID belongs to a different player identity. Choose the correct save workspace, or remove the unavailable entry from Shortlist first.");
      if (existing!=null && toggle) TargetWorkflow.Remove(next, activeList, uid);
      else if (existing==null) TargetWorkflow.Add(next, activeList, uid, Convert.ToString(selected["Name"]), TargetSource(), TargetNeed(), Convert.ToString(selected["Position"]), DateTime.UtcNow);
    }
    // Committing first and then syncing refreshes the Saved column and the decision pages from the
    // stored data.
    workspace.Commit(next); SyncShortlist(); NotifyProduct("Shortlist saved.");
  }

  void TogglePersistentShortlist()
  {
    // Works on every selected grid row, in toggle mode.
    List<DataRow> players=SelectedPlayers();
    if (players.Count==0) { MessageBox.Show("Select one or more players first."); return; }
    SaveTargets(players, true);
  }

  DataGridView ReadGrid(DataTable data)
  {
    // `EditGrid` output is made read-only, and names are coloured by `GenderCell` on every
    // formatting pass.
    var view=EditGrid(data);
    view.ReadOnly=true;
    view.CellFormatting += GenderCell;
    return view;
  }

  void GenderCell(object sender, DataGridViewCellFormattingEventArgs e)
  {
    // Female names are light green in a Name or Player column. The gender comes from the bound row, or by UID from
    // the loaded players when the row has no Gender column.
    DataGridView view=(DataGridView)sender;
    // Header cells have index -1 and are ignored, as are all columns except Name and Player.
    if (e.RowIndex<0 || e.ColumnIndex<0 || (view.Columns[e.ColumnIndex].Name!="Name" && view.Columns[e.ColumnIndex].Name!="Player")) return;
    DataRowView row=view.Rows[e.RowIndex].DataBoundItem as DataRowView;
    if (row==null) return;
    string gender=row.Row.Table.Columns.Contains("Gender") ? GenderInfo.Read(row.Row) : GenderForDisplay(row.Row);
    // Both the normal and the selected text colours are set, so the colour stays visible on
    // highlighted rows.
    e.CellStyle.ForeColor=GenderInfo.NameColour(gender, e.CellStyle.ForeColor); e.CellStyle.SelectionForeColor=GenderInfo.NameColour(gender, e.CellStyle.SelectionForeColor);
  }

  string GenderForDisplay(DataRow target)
  {
    if (table==null || target==null || !target.Table.Columns.Contains("UID") || target.IsNull("UID")) return GenderInfo.Unknown;
    // The UID index is rebuilt only when the loaded table is replaced or its row count changes.
    if (!ReferenceEquals(genderSnapshot, table) || genderSnapshotCount!=table.Rows.Count) {
      genderIndex.Clear();
      // If UIDs repeat, the last row read wins. Edits that keep the same table and row count reuse
      // the cached genders.
      foreach (DataRow row in table.Rows) genderIndex[Convert.ToUInt32(row["UID"])]=GenderInfo.Read(row);
      genderSnapshot=table; genderSnapshotCount=table.Rows.Count;
    }
    string gender;
    return genderIndex.TryGetValue(Convert.ToUInt32(target["UID"]), out gender) ? gender : GenderInfo.Unknown;
  }

  void ManageNotes()
  {
    if (!RequireWorkspace()) return;
    FlowLayoutPanel root, actions; Panel content;
    using (Form dialog=FeatureDialog("Shortlist and notes", new Size(730, 570), 55, out root, out content, out actions)) {
      root.Controls.Add(Note(workspace.Name+" / "+savedLists.SelectedItem+" — includes unloaded targets. Save your note before selecting another player or closing.", 685, 49));
      TableLayoutPanel shell=new TableLayoutPanel(); shell.Dock=DockStyle.Fill; shell.ColumnCount=1; shell.RowCount=2; shell.RowStyles.Add(new RowStyle(SizeType.Percent, 55)); shell.RowStyles.Add(new RowStyle(SizeType.Percent, 45)); content.Controls.Add(shell);
      DataTable display=new DataTable(); display.Columns.Add("UID",typeof(uint)); display.Columns.Add("Player"); display.Columns.Add("Loaded");
      // The display is built once per dialog from the active list. It includes targets whose UID
      // is not in the loaded table, and Loaded records whether each one was found.
      foreach (DataRow target in workspace.Data.Tables["Targets"].Rows) if (Convert.ToString(target["ListId"])==activeList) display.Rows.Add(target["UID"], target["PlayerName"], FindPlayer(Convert.ToUInt32(target["UID"]))==null ? "No" : "Yes");
      DataGridView list=ReadGrid(display); shell.Controls.Add(list,0,0);
      list.CellDoubleClick += delegate(object sender, DataGridViewCellEventArgs e) {
        if (e.RowIndex<0) return;
        DataRowView view=list.Rows[e.RowIndex].DataBoundItem as DataRowView;
        DataRow player=view==null ? null : FindPlayer(Convert.ToUInt32(view["UID"]));
        if (player!=null) OpenPlayerProfile(player);
        else MessageBox.Show("This target is not in the loaded player snapshot.");
      };
      TextBox note=new TextBox(); note.Multiline=true; note.ScrollBars=ScrollBars.Vertical; note.Dock=DockStyle.Fill; note.MaxLength=12000; note.BackColor=panel; note.ForeColor=text; shell.Controls.Add(note,0,1);
      // Moving to another row reloads the stored note, so unsaved text in the box is discarded;
      // the header note warns about this.
      list.SelectionChanged += delegate {
        DataRowView view=list.CurrentRow==null ? null : list.CurrentRow.DataBoundItem as DataRowView;
        DataRow target=view==null ? null : workspace.Data.Tables["Targets"].Rows.Find(new object[] { activeList, Convert.ToUInt32(view["UID"]) });
        note.Text=target==null ? "" : Convert.ToString(target["Note"]);
      };
      dialog.Shown += delegate {
        // Selecting a row in code does not load its note reliably, so the first target's note is
        // loaded here directly.
        if (list.Rows.Count>0) { list.CurrentCell=list.Rows[0].Cells[0]; DataRow target=workspace.Data.Tables["Targets"].Rows.Find(new object[] { activeList, Convert.ToUInt32(display.Rows[0]["UID"]) }); note.Text=Convert.ToString(target["Note"]); }
      };
      Button save=new Button(); SetupButton(save, "Save note", 110, delegate {
        DataRowView view=list.CurrentRow==null ? null : list.CurrentRow.DataBoundItem as DataRowView;
        if (view==null) return;
        // The note is written into a copy and committed; the target row is found by the same (list
        // id, UID) key that built the display.
        DataSet next=workspace.Data.Copy(); next.Tables["Targets"].Rows.Find(new object[] { activeList, Convert.ToUInt32(view["UID"]) })["Note"]=note.Text;
        workspace.Commit(next); MessageBox.Show("Note saved.");
      }); actions.Controls.Add(save);
      Button export=new Button(); SetupButton(export, "Export list + notes", 165, delegate {
          DataTable rows=workspace.Data.Tables["Targets"].Clone();
          // `Clone` copies the schema only, and `ImportRow` copies each row of the active list, so
          // the export carries every Targets column, including the note.
          foreach (DataRow target in workspace.Data.Tables["Targets"].Rows) if (Convert.ToString(target["ListId"])==activeList) rows.ImportRow(target);
          ExportRows(rows, "obtavo-shortlist-notes.csv");
        });
      actions.Controls.Add(export);
      Button close=new Button(); SetupButton(close, "Close", 90, delegate { dialog.Close(); }); actions.Controls.Add(close);
      dialog.CancelButton=close; dialog.ShowDialog(this);
    }
  }

  DataRow FindPlayer(uint uid)
  {
    // Scans linearly and returns the first row with the UID, or null when no table is loaded.
    // Callers that loop over targets pay one scan per target.
    if (table!=null) foreach (DataRow row in table.Rows) if (Convert.ToUInt32(row["UID"])==uid) return row;
    return null;
  }

  void Export()
  {
    // The rows the grid shows, in its order.
    if (table==null) return;
    // `ToTable` on the default view applies the grid's current filter and sort.
    ExportRows(table.DefaultView.ToTable(), "obtavo-results.csv");
  }

  void ExportRows(DataTable rows, string filename)
  {
    // Blocked unless the export feature is allowed; cancelling the save dialog writes nothing.
    if (!RequireProductFeature("export")) return;
    using (SaveFileDialog save=new SaveFileDialog()) {
      save.Filter="CSV file (*.csv)|*.csv"; save.FileName=filename;
      if (save.ShowDialog(this)!=DialogResult.OK) return;
      // Overwrites any existing file and writes UTF-8 with a byte order mark.
      using (StreamWriter writer=new StreamWriter(save.FileName, false, new UTF8Encoding(true))) {
        var headers=new List<string>();
        foreach (DataColumn column in rows.Columns) headers.Add(Csv(column.ColumnName));
        writer.WriteLine(string.Join(",", headers.ToArray()));
        foreach (DataRow row in rows.Rows) {
          var values=new List<string>();
          // Invariant culture keeps numbers and dates in one format on any machine, so a double
          // always uses '.' as its decimal point.
          foreach (DataColumn column in rows.Columns) values.Add(Csv(Convert.ToString(row[column], CultureInfo.InvariantCulture)));
          writer.WriteLine(string.Join(",", values.ToArray()));
        }
      }
    }
  }

  string Csv(string value)
  {
    // A field holding a comma, a quote or a line break is quoted, with its quotes doubled.
    if (value==null) return "";
    // For example, the value a"b,c is written as "a""b,c", and a null value becomes an empty
    // field.
    return value.IndexOfAny(new char[] { ',', '"', '\r', '\n' })>=0 ? "\""+value.Replace("\"", "\"\"")+"\"" : value;
  }

  int? Number(DataRow row, string key)
  {
    // A DB null becomes null; any other value is converted with `Convert.ToInt32`.
    return row.IsNull(key) ? (int?)null : Convert.ToInt32(row[key]);
  }

  void FindUpgrades()
  {
    // The starter must be the grid's current row and selected; see `Current`.
    DataRow starter=Current();
    if (starter==null) { MessageBox.Show("Select your current starter first."); return; }
    // The model weights are copied, so every score in this dialog uses one fixed set even if the
    // model changes.
    Dictionary<string,int> weights=new Dictionary<string,int>(model);
    string roleName=Convert.ToString(role.SelectedItem);
    RecruitmentLogic.Result reference=RecruitmentLogic.Role(Values(starter), weights);
    // Coverage appears to be a percentage; 99.999 allows a little floating-point slack while still
    // requiring every weighted attribute.
    if (reference.Coverage<99.999) { MessageBox.Show("The starter needs every weighted attribute available for a fair comparison."); return; }
    // Name search, club search and similarity are cleared with `initializing` raised, and the
    // filter and columns are then applied once.
    initializing=true; search.Clear(); club.Clear(); tabs.SelectedIndex=0; ClearSimilarity(); initializing=false;
    Filter(); Columns();
    // Candidates are a one-time snapshot of the rows the filtered view shows, so the remaining
    // filters still limit the search.
    var candidates=new List<DataRow>(); foreach (DataRowView view in table.DefaultView) candidates.Add(view.Row);
    FlowLayoutPanel root, actions; Panel content;
    using (Form dialog=FeatureDialog("Squad upgrade finder", new Size(960, 620), 110, out root, out content, out actions)) {
      root.Controls.Add(Note("Replace "+starter["Name"]+" | "+roleName+" | starter score "+Math.Round(reference.Score,1)+"/100. Only positive gains with complete weighted attributes are shown. Other active filters apply; name, club and similarity searches were cleared.", 915, 66));
      CheckBox samePosition=new CheckBox(); samePosition.Text="Require a shared listed position"; samePosition.Checked=true; samePosition.ForeColor=text; samePosition.Width=400; root.Controls.Add(samePosition);
      DataTable results=new DataTable(); results.Columns.Add("UID",typeof(uint)); results.Columns.Add("Player"); results.Columns.Add("Club"); results.Columns.Add("Age",typeof(int)); results.Columns.Add("Role fit",typeof(double)); results.Columns.Add("Gain",typeof(double)); results.Columns.Add("CA change");
      foreach (string name in Schema.AttrNames) results.Columns.Add("Change: "+name);
      DataGridView list=ReadGrid(results); content.Controls.Add(list);
      // Only a plain click on a Player cell opens the profile, so Ctrl- and Shift-clicks can still
      // select rows.
      list.CellClick += delegate(object sender, DataGridViewCellEventArgs e) { if(e.RowIndex>=0 && e.ColumnIndex>=0 && list.Columns[e.ColumnIndex].Name=="Player" && ModifierKeys==Keys.None) { DataRowView view=list.Rows[e.RowIndex].DataBoundItem as DataRowView; if(view!=null) OpenPlayerProfile(FindPlayer(Convert.ToUInt32(view["UID"]))); } };
      Action populate = delegate {
        results.Clear();
        foreach (DataRow candidate in candidates) {
          // Skips the starter and, while the checkbox is ticked, any candidate with no listed
          // position shared with the starter.
          if (Convert.ToUInt32(candidate["UID"])==Convert.ToUInt32(starter["UID"]) || (samePosition.Checked && !SharesPosition(starter, candidate))) continue;
          RecruitmentLogic.Result score=RecruitmentLogic.Role(Values(candidate), weights);
          // A candidate must have full coverage and beat the starter by at least 0.05. For
          // example, with a starter at 70.0, a candidate at 70.4 shows a gain of 0.4, while one at
          // 70.03 is dropped.
          if (score.Coverage < 99.999 || score.Score-reference.Score < 0.05) continue;
          DataRow row=results.NewRow(); row["UID"]=candidate["UID"]; row["Player"]=candidate["Name"]; row["Club"]=candidate["Club"]; row["Age"]=candidate["Age"];
          // Each change column passes the starter's value first and the candidate's second to
          // `WorkspaceStore.Delta`; an attribute missing on either side is passed as null.
          row["Role fit"]=Math.Round(score.Score,1); row["Gain"]=Math.Round(score.Score-reference.Score,1); row["CA change"]=WorkspaceStore.Delta(Number(starter,"CA"),Number(candidate,"CA"));
          foreach (string name in Schema.AttrNames) row["Change: "+name]=WorkspaceStore.Delta(Number(starter,name),Number(candidate,name));
          results.Rows.Add(row);
        }
        // The biggest gain comes first, then higher role fit, then the player name alphabetically.
        results.DefaultView.Sort="Gain DESC, [Role fit] DESC, Player ASC";
      };
      populate();
      // Toggling the position rule reruns the scoring over the same candidate snapshot and starter
      // score.
      samePosition.CheckedChanged += delegate { try { populate(); } catch (Exception x) { FeatureError(x); } };
      list.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.None;
      foreach (DataGridViewColumn column in list.Columns) column.Width=(column.Name=="Player" || column.Name=="Club") ? 170 : 110;
      // UID is hidden but still read by the click and button handlers to find the loaded player.
      list.Columns["UID"].Visible=false;
      Button details=new Button(); SetupButton(details, "Compare details", 145, delegate {
        DataRowView view=list.CurrentRow==null ? null : list.CurrentRow.DataBoundItem as DataRowView;
        if (view!=null) { DataRow player=FindPlayer(Convert.ToUInt32(view["UID"])); if (player!=null) UpgradeDetails(starter, player, weights); }
      }); actions.Controls.Add(details);
      // Saves without toggling, so a player who is already a target is kept rather than removed.
      Button shortlistTarget=new Button(); SetupButton(shortlistTarget, "Shortlist selected", 155, delegate { DataRowView view=list.CurrentRow==null ? null : list.CurrentRow.DataBoundItem as DataRowView; if (view!=null) { DataRow player=FindPlayer(Convert.ToUInt32(view["UID"])); if (player!=null) SaveTargets(new List<DataRow> { player }, false); } }); actions.Controls.Add(shortlistTarget);
      // Exports the results in the grid's sorted order.
      Button export=new Button(); SetupButton(export, "Export upgrades", 145, delegate { ExportRows(results.DefaultView.ToTable(), "obtavo-upgrades.csv"); }); actions.Controls.Add(export);
      Button close=new Button(); SetupButton(close, "Close", 90, delegate { dialog.Close(); }); actions.Controls.Add(close); dialog.CancelButton=close; dialog.ShowDialog(this);
    }
  }
}
