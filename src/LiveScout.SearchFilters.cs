/*
 * Turns the search controls into a DataView row filter and keeps the rest of the search panel in
 * step with it. Filter builds the filter, applies any pending sort, then calls RenderSearchChips
 * and UpdateSearchState to redraw the chips, counts and empty-state text. Each chip clears one
 * filter with initializing raised, so control events do not refilter part-way, and then runs
 * Filter once. CaptureSearch and ApplySearch copy between the controls and a SearchPreset;
 * ApplySearch checks the preset before changing any state. The save and open dialogs keep presets
 * in SavedSearchStore, and Columns picks the visible columns, resetting widths only when the
 * layout changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Data;
partial class LiveScout : Form {
 void UpdateSearchState(){
  // Returns before touching any search control while searchResultsLayout is null;
  // RenderSearchChips has the same guard.
  if(searchResultsLayout==null) return; UpdateSquadSearchBar();
  int selected=grid.SelectedRows.Count;
  // With a table, reads for example "1,234 matches / 50,000 loaded · 2 selected", where the
  // numbers use the current culture's group separator.
  selectionSummary.Text=(table==null?"No database loaded":table.DefaultView.Count.ToString("N0")+" matches / "+table.Rows.Count.ToString("N0")+" loaded")+" · "+selected+" selected";
  bool empty=table==null || table.DefaultView.Count==0; searchEmpty.Visible=empty;
  if(empty){searchEmpty.BringToFront(); var t=searchEmpty.Controls.Find("EmptyTitle",true); var m=searchEmpty.Controls.Find("EmptyMessage",true);
   // Each later assignment overrides the one before it, so the Discover title beats the squad
   // title, which beats the generic one; all three need a table.
   if(t.Length>0)t[0].Text=table==null?"Connect your Football Manager save":"No matching players"; if(squadSearch!=null && table!=null && t.Length>0)t[0].Text=!squadEvidence.Valid?"Managed squad unavailable":squadReadyKey!=SquadSearchKey()?"Resolving squad recruitment scope…":"No matching squad targets"; if(activeDiscovery.Length>0 && table!=null && t.Length>0)t[0].Text=discovery==null?"Analysing recruitment database…":"No "+DiscoverService.Category(activeDiscovery).Title.ToLowerInvariant()+" found";
   // The message checks in a different order from the title: squad scope first, then Discover,
   // then the generic text with or without a table.
   if(m.Length>0)m[0].Text=squadSearch!=null && table!=null?(!squadEvidence.Valid?"Open Squad Intelligence for diagnostics and rescan. The scope will not be guessed.":"Check the managed club, mode, role and filters. Clear the squad chip or Reset filters to broaden the search."):activeDiscovery.Length>0 && table!=null?(discovery==null?"Please wait. Discover results will appear when analysis finishes.":"No players meet the category rules and your filters. Use Criteria / Refine, remove filter chips, or Reset filters."):(table==null?"Open FM with a save loaded, pause the game and choose Reload from FM.":"Try a broader search, remove filter chips, or use Reset filters above.");}
  // syncingSearch is true only while the selector is set from the view's sort; a sort string not
  // found in SortValues selects the last label.
  if(table!=null){syncingSearch=true;var current=table.DefaultView.Sort;int index=Array.IndexOf(SortValues,current);searchSort.SelectedIndex=index<0?SortLabels.Length-1:index;syncingSearch=false;}
 }
 /// <summary>
 /// Builds the grid's row filter from every search control, then applies a pending sort and refreshes the count, the
 /// status line, the chips and the empty state. Nothing runs while the form is initializing; without a table only the
 /// chips and the empty state follow the controls, and a pending sort waits for the next load.
 /// </summary>
 void Filter(){if(initializing)return;
  // Every non-empty clause is wrapped in parentheses, so an OR inside one clause stays inside it:
  // "A OR B" and "Foot = 'Left'" become "(A OR B) AND (Foot = 'Left')". Empty clauses from the
  // helpers are dropped, and if all are empty the RowFilter is empty.
  if(table!=null){List<string> clauses=new List<string>();Action<string> add=delegate(string clause){if(clause.Length>0)clauses.Add("("+clause+")");};
   // Index 0 of position and foot means no filter, the same test the chips use; the trimmed club
   // text goes through Like before it enters the LIKE pattern.
   add(SearchExpressions.Query(search.Text.Trim(),Convert.ToString(searchScope.SelectedItem)));if(club.Text.Trim().Length>0)add("Club LIKE '%"+Like(club.Text.Trim())+"%'");if(position.SelectedIndex>0)add(SearchExpressions.Position(Convert.ToString(position.SelectedItem)));if(foot.SelectedIndex>0)add("Foot = '"+foot.SelectedItem+"'");add(GenderInfo.Expression(Convert.ToString(gender.SelectedItem),table));
   // A range applies only once either end leaves its default (0–100 age, 0–200 CA and PA), the rule ActiveFilterCount
   // uses, so players without an age stay in an untouched search. A missing attribute fails its rule's comparisons.
   if(ageMin.Value>0||ageMax.Value<100)add("Age >= "+(int)ageMin.Value+" AND Age <= "+(int)ageMax.Value);if(caMin.Value>0||caMax.Value<200)add("CA >= "+(int)caMin.Value+" AND CA <= "+(int)caMax.Value);if(paMin.Value>0||paMax.Value<200)add("PA >= "+(int)paMin.Value+" AND PA <= "+(int)paMax.Value);if(gapMin.Value>0)add("[Growth gap] >= "+(int)gapMin.Value);if(ratingMin.Value>0)add("[Role score] >= "+(int)ratingMin.Value);
   // Both bounds are inclusive, Value[0] being the minimum and Value[1] the maximum: a rule Pace →
   // [14,20] adds "([Pace] >= 14 AND [Pace] <= 20)".
   foreach(KeyValuePair<string,int[]> rule in attributeRules)add("["+rule.Key+"] >= "+rule.Value[0]+" AND ["+rule.Key+"] <= "+rule.Value[1]);
   // The Saved restriction depends on the tab alone and is not stored in presets; the Discover and
   // squad helpers may return empty strings, which add drops.
   if(similaritySource!=null)add("[Similarity] IS NOT NULL");if(tabs.SelectedIndex==1)add("Saved = true");add(DiscoverFilter());add(SquadSearchFilter());
   // The pending sort set by ApplySearch is applied once, after the new filter, and then cleared
   // so later refilters keep the user's sort.
   table.DefaultView.RowFilter=string.Join(" AND ",clauses.ToArray());if(pendingSearchSort!=null){table.DefaultView.Sort=pendingSearchSort;pendingSearchSort=null;}
   // status keeps its previous text when lastSummary is null.
   countLabel.Text=table.DefaultView.Count.ToString("N0")+" of "+table.Rows.Count.ToString("N0")+" players shown";if(lastSummary!=null)status.Text=lastSummary;}
  // These refresh steps run with or without a table, so the chips and empty state still follow the
  // controls before a load.
  RenderSearchChips();UpdateSearchState();QueueDashboard();}
 void RenderSearchChips(){
  // Disposing a chip removes it from searchChips, so taking index 0 each time ends when the panel
  // is empty; suspending layout avoids a relayout for each removal and addition.
  if(searchResultsLayout==null)return;searchChips.SuspendLayout();while(searchChips.Controls.Count>0)searchChips.Controls[0].Dispose();
  // The squad and Discover chips also call Columns, because both are part of the layout key that
  // Columns compares.
  if(squadSearch!=null)SearchChip("Squad: "+squadSearch.Mode+(squadSearch.Position.Length>0?" "+squadSearch.Position:""),delegate{ClearSquadSearch();Columns();});
  if(activeDiscovery.Length>0)SearchChip("Discover: "+DiscoverService.Category(activeDiscovery).Title,delegate{ClearDiscovery();Columns();});
  // The Discover age and group reset to their sentinels "Any age" and "ALL" and refresh the
  // Discover view instead of the columns.
  if(discoveryAge!="Any age")SearchChip(discoveryAge,delegate{discoveryAge="Any age";UpdateDiscoverView();});
  if(discoveryGroup!="ALL")SearchChip(discoveryGroup,delegate{discoveryGroup="ALL";UpdateDiscoverView();});
  if(search.Text.Length>0)SearchChip("Search: "+search.Text,delegate{search.Clear();});
  if(club.Text.Length>0)SearchChip("Club: "+club.Text,delegate{club.Clear();});
  if(position.SelectedIndex>0)SearchChip(Convert.ToString(position.SelectedItem),delegate{position.SelectedIndex=0;});
  if(gender.SelectedIndex>0)SearchChip("Gender: "+gender.SelectedItem,delegate{gender.SelectedIndex=0;});
  if(foot.SelectedIndex>0)SearchChip("Foot: "+foot.SelectedItem,delegate{foot.SelectedIndex=0;});
  // These range tests repeat the defaults that Filter uses, so a chip appears exactly when its
  // range clause is in the filter.
  if(ageMin.Value>0||ageMax.Value<100)SearchChip("Age "+ageMin.Value+"–"+ageMax.Value,delegate{ageMin.Value=0;ageMax.Value=100;});
  if(caMin.Value>0||caMax.Value<200)SearchChip("CA "+caMin.Value+"–"+caMax.Value,delegate{caMin.Value=0;caMax.Value=200;});
  if(paMin.Value>0||paMax.Value<200)SearchChip("PA "+paMin.Value+"–"+paMax.Value,delegate{paMin.Value=0;paMax.Value=200;});
  if(gapMin.Value>0)SearchChip("Headroom ≥"+gapMin.Value,delegate{gapMin.Value=0;});
  if(ratingMin.Value>0)SearchChip("Role fit ≥"+ratingMin.Value,delegate{ratingMin.Value=0;});
  // The key is copied into a local for each delegate, and the removal only runs when the chip is
  // clicked, after this loop has ended, so the dictionary is not changed during enumeration.
  foreach(var pair in attributeRules){string key=pair.Key;SearchChip(key+" "+pair.Value[0]+"–"+pair.Value[1],delegate{attributeRules.Remove(key);rulesButton.Text="Attribute filters ("+attributeRules.Count+")";});}
  if(similaritySource!=null)SearchChip("Like "+similaritySource["Name"],delegate{ClearSimilarity();Columns();});
  // Row 2 of the results layout collapses to zero height when there are no chips and is otherwise
  // 35 px scaled by DpiScale.
  searchResultsLayout.RowStyles[2].Height=searchChips.Controls.Count>0?35*DpiScale():0;searchChips.ResumeLayout();filterAccess.Text="Filters ("+ActiveFilterCount()+")";
 }
 /// <summary>
 /// The width is the measured caption plus 35, clamped to 90–290: a 40 px caption gives 90 and a
 /// 300 px caption gives 290. With initializing raised, any Filter call from a control event
 /// returns at once; the finally clears the flag even if remove throws, in which case the final
 /// Filter is skipped.
 /// </summary>
 void SearchChip(string caption,Action remove){Button chip=new Button();SetupButton(chip,caption+"  ×",Math.Min(290,Math.Max(90,TextRenderer.MeasureText(caption,LensTheme.Small).Width+35)),delegate{initializing=true;try{remove();}finally{initializing=false;}Filter();});chip.Height=27;chip.Font=LensTheme.Small;chip.Margin=new Padding(0,0,7,2);premiumTips.SetToolTip(chip,"Remove filter: "+caption);searchChips.Controls.Add(chip);}
 /// <summary>
 /// The column view shows the overview columns plus its attribute group (all three for "All attributes"), and the
 /// similarity columns while a similarity search is open. Widths and order are reset only when the table or the layout
 /// (view, Discover category, squad mode) changes, so widths the user has set survive a plain refresh.
 /// </summary>
 void Columns(){if(grid.Columns.Count==0)return;string mode=Convert.ToString(view.SelectedItem);string layout=mode+"|"+activeDiscovery+"|"+(squadSearch==null?"":squadSearch.Mode);bool reset=!ReferenceEquals(searchLayoutTable,table)||searchLayoutMode!=layout;searchLayoutTable=table;searchLayoutMode=layout;
  // "All attributes" adds every group's fields, and a named view adds only the group whose name
  // matches it.
  List<string> shown=new List<string>{"Saved","Name","Age","Position","Club","Nationality","Foot","Gender","CA","PA","Role score","Coverage","Growth gap"};foreach(DecisionCategory group in ComparisonService.Categories)if(mode=="All attributes"||mode==group.Name)shown.AddRange(group.Fields);if(similaritySource!=null){shown.Add("Similarity");shown.Add("Match coverage");}
  // The Discover and squad column passes run after ApplySearchColumns, so any settings they make
  // take precedence.
  foreach(DataGridViewColumn c in grid.Columns)c.Visible=shown.Contains(c.Name);ApplySearchColumns(reset);ApplyDiscoveryColumns();ApplySquadSearchColumns();}
 void ApplySearchColumns(bool reset){if(grid.Columns.Count==0)return;
  // Only these columns are renamed; every other header keeps its column name.
  var headers=new Dictionary<string,string>{{"Saved","List"},{"Name","Player"},{"Position","Position"},{"Role score","Role fit /100"},{"Coverage","Coverage %"},{"Growth gap","CA → PA gap"},{"Match coverage","Match data %"}};
  // Widths change only on reset, 95 px unless named here; the alignment is set on every call,
  // right for int and double columns and left otherwise.
  foreach(DataGridViewColumn c in grid.Columns){if(headers.ContainsKey(c.Name))c.HeaderText=headers[c.Name];if(reset)c.Width=c.Name=="Name"?205:c.Name=="Club"?175:c.Name=="Age"?50:c.Name=="Saved"?40:c.Name=="CA"||c.Name=="PA"?55:c.Name=="Position"?120:c.Name=="Foot"?65:95;c.DefaultCellStyle.Alignment=c.ValueType==typeof(int)||c.ValueType==typeof(double)?DataGridViewContentAlignment.MiddleRight:DataGridViewContentAlignment.MiddleLeft;}
  // Display indexes are given one after another, and only to names the grid has, so a missing
  // column leaves no gap.
  if(reset){string[] order={"Saved","Name","Age","Position","Club","Nationality","Foot","Gender","CA","PA","Role score","Coverage","Growth gap"};int index=0;foreach(string name in order)if(grid.Columns.Contains(name))grid.Columns[name].DisplayIndex=index++;}
  grid.RowTemplate.Height=27;grid.ColumnHeadersHeight=35;grid.CellBorderStyle=DataGridViewCellBorderStyle.SingleHorizontal;grid.ShowCellToolTips=true;
  if(grid.Columns.Contains("Name"))grid.Columns["Name"].ToolTipText="Click to open profile. Ctrl-click selects for comparison. Right-click for actions.";
 }
 /// <summary>
 /// Attribute cells take the 1–20 colours of the preview rows: plain to 10, orange 11–14, green 15–20.
 /// </summary>
 void FormatCell(object sender,DataGridViewCellFormattingEventArgs e){if(e.RowIndex<0||e.ColumnIndex<0||Array.IndexOf(Schema.AttrNames,grid.Columns[e.ColumnIndex].Name)<0)return;e.CellStyle.ForeColor=e.CellStyle.SelectionForeColor=LensAttributeRow.RatingColour(e.Value==null||e.Value==DBNull.Value?(int?)null:Convert.ToInt32(e.Value));}
 /// <summary>
 /// Each menu action runs inside a catch that passes exceptions to FeatureError rather than letting
 /// them leave the click handler.
 /// </summary>
 void SetupSearchMenu(){Action<string,Action> item=delegate(string title,Action action){searchMenu.Items.Add(title,null,delegate{try{action();}catch(Exception exception){FeatureError(exception);}});};
  item("Open player profile",delegate{ShowProfile();});item("Add / remove selected from active list",delegate{TogglePersistentShortlist();});item("Add selected to comparison tray",delegate{AddComparePlayers(SelectedPlayers(),false);});item("Compare selected players (2–3)",delegate{Compare();});
  searchMenu.Items.Add(new ToolStripSeparator());
  item("Find similar players",delegate{FindSimilar();});item("Explain role score",delegate{ExplainSelected();});item("Track development",delegate{Development();});
  // Clone copies only the schema, and ImportRow then copies each selected row into the export
  // table.
  item("Export selected players…",delegate{if(table==null)return;DataTable selectedTable=table.Clone();foreach(DataRow row in SelectedPlayers())selectedTable.ImportRow(row);ExportRows(selectedTable,"obtavo-selected.csv");});
  item("Copy player name and ID",delegate{DataRow row=Current();if(row!=null)Clipboard.SetText(row["Name"]+" · UID "+row["UID"]);});
  // The menu does not open without a table or a selected row, so no item runs in either state.
  searchMenu.Opening+=delegate(object sender,System.ComponentModel.CancelEventArgs e){e.Cancel=table==null||grid.SelectedRows.Count==0;};}
 /// <summary>
 /// The squad fields are written only while a scope is active; ApplySearch rebuilds a scope only
 /// when SquadMode is non-empty.
 /// </summary>
 SearchPreset CaptureSearch(){SearchPreset p=new SearchPreset();if(squadSearch!=null){p.SquadManager=squadSearch.Manager;p.SquadClub=squadSearch.Club;p.SquadPosition=squadSearch.Position;p.SquadMode=squadSearch.Mode;p.SquadRole=squadSearch.Role;}p.Discovery=activeDiscovery;p.DiscoveryAge=discoveryAge;p.DiscoveryGroup=discoveryGroup;p.Query=search.Text;p.Club=club.Text;p.Scope=Convert.ToString(searchScope.SelectedItem);p.Position=Convert.ToString(position.SelectedItem);p.Foot=Convert.ToString(foot.SelectedItem);p.Gender=Convert.ToString(gender.SelectedItem);p.View=Convert.ToString(view.SelectedItem);p.Role=Convert.ToString(role.SelectedItem);p.AgeMin=(int)ageMin.Value;p.AgeMax=(int)ageMax.Value;p.CaMin=(int)caMin.Value;p.CaMax=(int)caMax.Value;p.PaMin=(int)paMin.Value;p.PaMax=(int)paMax.Value;p.Gap=(int)gapMin.Value;p.Score=(int)ratingMin.Value;
  // Without a table, the sort still waiting to be applied is saved; each attribute range is
  // cloned, so later edits to attributeRules leave the preset unchanged.
  p.Sort=table==null?(pendingSearchSort??""):table.DefaultView.Sort;foreach(KeyValuePair<string,int[]> rule in attributeRules)p.Attributes[rule.Key]=(int[])rule.Value.Clone();return p;}
 /// <summary>
 /// Every combo value is checked before anything is assigned, so a preset naming a missing option
 /// or role throws and leaves the form as it was.
 /// </summary>
 void ApplySearch(SearchPreset p){p.Validate();EnsureDiscoverColumns();EnsureSquadSearchColumns();Dictionary<ComboBox,string> expected=new Dictionary<ComboBox,string>();expected.Add(searchScope,p.Scope);expected.Add(position,p.Position);expected.Add(foot,p.Foot);expected.Add(gender,p.Gender);expected.Add(view,p.View);expected.Add(role,p.Role);foreach(KeyValuePair<ComboBox,string> item in expected)if(!item.Key.Items.Contains(item.Value))throw new InvalidOperationException("Saved search references an unavailable option or role: "+item.Value+". Restore that role before applying this search.");
  // Setting Sort on a throwaway DataView throws for a sort the table cannot apply, so a bad sort
  // also fails before any control changes.
  if(table!=null)using(DataView check=new DataView(table){Sort=p.Sort}){}
  // With initializing raised, each assignment's change event cannot refilter; the squad keys are
  // cleared, similarity is dropped, and the sort is kept pending until a Filter runs with a table.
  initializing=true;try{squadSearch=p.SquadMode.Length==0?null:new SquadSearchScope{Manager=p.SquadManager,Club=p.SquadClub,Position=p.SquadPosition,Mode=p.SquadMode,Role=p.SquadRole};squadReadyKey=squadPendingKey="";activeDiscovery=p.Discovery;discoveryAge=p.DiscoveryAge;discoveryGroup=p.DiscoveryGroup;search.Text=p.Query;club.Text=p.Club;searchScope.SelectedItem=p.Scope;position.SelectedItem=p.Position;foot.SelectedItem=p.Foot;gender.SelectedItem=p.Gender;view.SelectedItem=p.View;role.SelectedItem=p.Role;ageMin.Value=p.AgeMin;ageMax.Value=p.AgeMax;caMin.Value=p.CaMin;caMax.Value=p.CaMax;paMin.Value=p.PaMin;paMax.Value=p.PaMax;gapMin.Value=p.Gap;ratingMin.Value=p.Score;attributeRules=new Dictionary<string,int[]>();foreach(KeyValuePair<string,int[]> rule in p.Attributes)attributeRules[rule.Key]=(int[])rule.Value.Clone();rulesButton.Text="Attribute filters ("+attributeRules.Count+")";ClearSimilarity();pendingSearchSort=p.Sort;}finally{initializing=false;}
  // Filter runs after SetModel and Recalculate and before Columns, and it is this Filter that
  // applies the pending sort.
  SetModel();Recalculate();Filter();Columns();SetSearchCue();UpdateDiscoverView();UpdateSquadSearchBar();}
 /// <summary>
 /// A new preset holds exactly the reset state, so Reset filters also drops the Discover category and the squad scope.
 /// </summary>
 void ResetFilters(){ApplySearch(new SearchPreset());}
 /// <summary>
 /// Names are matched without regard to case; a match is replaced in place after confirmation,
 /// otherwise the preset is appended. An empty or blank name stops the save.
 /// </summary>
 void SaveCurrentSearch(){FlowLayoutPanel layout;Panel content;FlowLayoutPanel actions;using(Form dialog=FeatureDialog("Save recruitment search",new Size(540,240),58,out layout,out content,out actions)){layout.Controls.Add(Note("Save filters, Discover category, scope, role, sort order and column view. Similarity targets and save/workspace identity are not stored.",495,52));TextBox name=new TextBox{MaxLength=80,Dock=DockStyle.Top,BackColor=panel,ForeColor=text};content.Controls.Add(name);Button save=new Button();SetupButton(save,"Save search",125,delegate{string title=name.Text.Trim();if(title.Length==0){MessageBox.Show("Give this search a name.");return;}List<SearchPreset> existing=SavedSearchStore.Read();int matchIndex=existing.FindIndex(delegate(SearchPreset item){return string.Equals(item.Name,title,StringComparison.OrdinalIgnoreCase);});if(matchIndex>=0&&MessageBox.Show("Replace the saved search ‘"+existing[matchIndex].Name+"’ with these filters?","Replace search",MessageBoxButtons.OKCancel)!=DialogResult.OK)return;SearchPreset preset=CaptureSearch();preset.Name=title;if(matchIndex>=0)existing[matchIndex]=preset;else existing.Add(preset);SavedSearchStore.Write(existing);dialog.Close();});actions.Controls.Add(save);Button cancel=new Button();SetupButton(cancel,"Cancel",90,delegate{dialog.Close();});actions.Controls.Add(cancel);dialog.CancelButton=cancel;dialog.ShowDialog(this);}}
 /// <summary>
 /// The list items are added in the same order as presets, so a list index also indexes presets.
 /// </summary>
 void OpenSavedSearches(){List<SearchPreset> presets=SavedSearchStore.Read();FlowLayoutPanel layout;Panel content;FlowLayoutPanel actions;using(Form dialog=FeatureDialog("Saved recruitment searches",new Size(600,470),65,out layout,out content,out actions)){layout.Controls.Add(Note("Saved searches work across loaded saves. They do not select a save workspace or restore similarity targets. Current shortlist-tab scope stays as selected.",555,59));ListBox list=new ListBox{Dock=DockStyle.Fill,BackColor=panel,ForeColor=text};foreach(SearchPreset preset in presets)list.Items.Add(preset.Name);content.Controls.Add(list);if(list.Items.Count>0)list.SelectedIndex=0;else layout.Controls.Add(Note("No saved searches yet.",500,25));
  // On delete, the shortened list is written and then becomes presets, keeping the indexes
  // aligned; the selection stays at the same index, or moves to the new last item.
  Button apply=new Button();SetupButton(apply,"Apply search",130,delegate{if(list.SelectedIndex<0)return;ApplySearch(presets[list.SelectedIndex]);dialog.Close();});actions.Controls.Add(apply);Button delete=new Button();SetupButton(delete,"Delete",95,delegate{int index=list.SelectedIndex;if(index<0)return;if(MessageBox.Show("Delete saved search ‘"+presets[index].Name+"’?","Delete search",MessageBoxButtons.OKCancel)!=DialogResult.OK)return;List<SearchPreset> remaining=new List<SearchPreset>(presets);remaining.RemoveAt(index);SavedSearchStore.Write(remaining);presets=remaining;list.Items.RemoveAt(index);if(list.Items.Count>0)list.SelectedIndex=Math.Min(index,list.Items.Count-1);});actions.Controls.Add(delete);Button close=new Button();SetupButton(close,"Close",90,delegate{dialog.Close();});actions.Controls.Add(close);dialog.CancelButton=close;dialog.ShowDialog(this);}}
 /// <summary>
 /// Copies the source's items into a new drop-down-only box and selects the given item.
 /// </summary>
 ComboBox DraftCombo(ComboBox source,string selected){ComboBox box=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList};foreach(object item in source.Items)box.Items.Add(item);box.SelectedItem=selected;box.BackColor=LensTheme.Elevated;box.ForeColor=text;return box;}
 NumericUpDown DraftNumber(int min,int max,int value){NumericUpDown box=new NumericUpDown();Numeric(box,min,max,value);return box;}
 /// <summary>
 /// Adds a tab page holding a scrolling, wrapping flow panel and returns that panel for the caller
 /// to fill.
 /// </summary>
 FlowLayoutPanel DraftPage(TabControl tabs,string title){TabPage page=new TabPage(title);page.BackColor=navy;page.Padding=new Padding(12);tabs.TabPages.Add(page);FlowLayoutPanel layout=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoScroll=true,WrapContents=true,Padding=new Padding(3)};page.Controls.Add(layout);return layout;}
}
