using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// The save-workspace jobs as a user runs them on the form: the dialogs are driven through their own controls.
/// </summary>
public class WorkspaceFormTests
{
    public WorkspaceFormTests() { TestSupport.DataRoot(); }

    static TextBox NameBox(Form chooser) { return Dialogs.Find<TextBox>(chooser, t => t.MaxLength == 80); }

    /// <summary>Creates (or, when it exists, uses) the named workspace through the chooser.</summary>
    static void Choose(LiveScout form, string name)
    {
        using (new Dialogs(d => {
            ComboBox existing = Dialogs.Find<ComboBox>(d, c => true);
            foreach (object item in existing.Items) if (item.ToString() == name) { existing.SelectedItem = item; Dialogs.Click(d, "Use selected"); return; }
            NameBox(d).Text = name; Dialogs.Click(d, "Create new");
        }))
            TestSupport.Call(form, "ChooseWorkspace");
    }

    [Fact]
    public void ChooseWorkspaceCreatesRefusesEmptyAndDuplicateNamesAndSkipsUnreadableFiles()
    {
        Directory.CreateDirectory(WorkspaceStore.Root);
        string broken = Path.Combine(WorkspaceStore.Root, "broken.xml");
        File.WriteAllText(broken, "<not a workspace");
        using (LiveScout form = TestSupport.Form())
        {
            Dialogs noTable, first, second;
            using (noTable = new Dialogs()) TestSupport.Call(form, "ChooseWorkspace");
            TestSupport.Load(form, TestSupport.Players());
            string note = null;
            using (first = new Dialogs(
                d => { note = Dialogs.Find<Label>(d, l => l.Text.Contains("unreadable")).Text; Dialogs.Click(d, "Create new"); },
                box => box.Close(),
                d => { NameBox(d).Text = "  Career 27 "; Dialogs.Click(d, "Create new"); }))
                TestSupport.Call(form, "ChooseWorkspace");
            WorkspaceStore created = TestSupport.Get<WorkspaceStore>(form, "workspace");
            Assert.Equal("Career 27", created.Name);
            Assert.Equal("1 unreadable workspace(s) skipped; files left unchanged.", note);

            using (second = new Dialogs(
                d => { NameBox(d).Text = "career 27"; Dialogs.Click(d, "Create new"); },
                box => box.Close(),
                d => Dialogs.Click(d, "Use selected")))
                TestSupport.Call(form, "ChooseWorkspace");
            Assert.Equal(new[] { "Load players from FM first." }, noTable.Seen.ToArray());
            Assert.Equal("Enter a workspace name.", first.Seen[1]);
            Assert.Equal("That name already exists. Choose it above or use a different name.", second.Seen[1]);
            Assert.Equal(created.PathName, TestSupport.Get<WorkspaceStore>(form, "workspace").PathName);
            Assert.Equal("Career 27", TestSupport.Get<Button>(form, "workspaceButton").Text);
            Assert.Equal(ScoutWorkspace.DefaultListName, TestSupport.Get<ComboBox>(form, "savedLists").SelectedItem.ToString());
            Assert.Equal("<not a workspace", File.ReadAllText(broken));
            Assert.Equal(2, Directory.GetFiles(WorkspaceStore.Root, "*.xml").Length);
        }
    }

    /// <summary>
    /// The shown form (grids bind only once visible) with the players loaded and the named workspace chosen; the
    /// caller disposes it. Onboarding is marked done so that its dialog does not open over the form.
    /// </summary>
    static LiveScout Ready(string name = "Career")
    {
        ProductServices.Preferences.OnboardingComplete = true;
        LiveScout form = TestSupport.ShownForm();
        TestSupport.Load(form, TestSupport.Players());
        Choose(form, name);
        return form;
    }

    static DataGridView Grid(LiveScout form) { return TestSupport.Get<DataGridView>(form, "grid"); }

    static void Select(DataGridView grid, params int[] rows)
    {
        grid.ClearSelection();
        foreach (int row in rows) grid.Rows[row].Selected = true;
    }

    static string Active(LiveScout form) { return TestSupport.Get<string>(form, "activeList"); }

    static DataRow Target(LiveScout form, uint uid)
    {
        return TestSupport.Get<WorkspaceStore>(form, "workspace").Data.Tables["Targets"].Rows.Find(new object[] { Active(form), uid });
    }

    [Fact]
    public void NewListBecomesTheActiveListAndRefusesEmptyOrTakenNames()
    {
        using (LiveScout form = Ready())
        {
            Dialogs dialogs;
            using (dialogs = new Dialogs(
                d => Dialogs.Click(d, "Create list"),
                box => box.Close(),
                d => { Dialogs.Find<TextBox>(d, t => true).Text = "shortlist"; Dialogs.Click(d, "Create list"); },
                box => box.Close(),
                d => { Dialogs.Find<TextBox>(d, t => true).Text = " Loans "; Dialogs.Click(d, "Create list"); }))
                TestSupport.Call(form, "NewList");
            Assert.Equal(new[] { "ObtaVo | New shortlist", "Enter a list name.", "ObtaVo | New shortlist", "That list already exists.", "ObtaVo | New shortlist" }, dialogs.Seen);
            ComboBox lists = TestSupport.Get<ComboBox>(form, "savedLists");
            Assert.Equal(2, lists.Items.Count);
            Assert.Equal("Loans", lists.SelectedItem.ToString());
            DataRow list = TestSupport.Get<WorkspaceStore>(form, "workspace").Data.Tables["Lists"].Rows.Find(Active(form));
            Assert.Equal("Loans", list["Name"]);
            Assert.Equal("Loans", WorkspaceStore.Open(TestSupport.Get<WorkspaceStore>(form, "workspace").PathName).Data.Tables["Lists"].Rows.Find(Active(form))["Name"]);
        }
    }

    [Fact]
    public void PlayersJoinTheActiveListFromTheButtonTheMenuAndTheSavedColumn()
    {
        using (LiveScout form = Ready())
        using (Dialogs errors = new Dialogs())
        {
            DataGridView grid = Grid(form);
            Select(grid, 0);
            TestSupport.Call(TestSupport.Get<Button>(form, "star"), "OnClick", EventArgs.Empty);
            Select(grid, 1);
            foreach (ToolStripItem item in TestSupport.Get<ContextMenuStrip>(form, "searchMenu").Items) if (item.Text == "Add / remove selected from active list") item.PerformClick();
            TestSupport.Call(grid, "OnCellMouseClick", new DataGridViewCellMouseEventArgs(grid.Columns["Saved"].Index, 2, 1, 1, new MouseEventArgs(MouseButtons.Left, 1, 1, 1, 0)));
            Assert.Empty(errors.Seen);
            DataTable table = TestSupport.Get<DataTable>(form, "table");
            for (int row = 0; row < 8; row++)
            {
                uint uid = (uint)table.Rows[row]["UID"];
                Assert.Equal(row < 3, (bool)table.Rows[row]["Saved"]);
                Assert.Equal(row < 3, TestSupport.Get<HashSet<uint>>(form, "shortlist").Contains(uid));
                Assert.Equal(row < 3 ? table.Rows[row]["Name"] : null, Target(form, uid)?["PlayerName"]);
            }
            DataRow meta = TargetWorkflow.Metadata(TestSupport.Get<WorkspaceStore>(form, "workspace").Data, Active(form), 1001u);
            Assert.Equal("Recruitment Search", meta["Source"]); Assert.Equal("AML", meta["Position"]);
        }
    }

    /// <summary>Shortlists these loaded rows through the code's own save path.</summary>
    static void Shortlist(LiveScout form, params int[] rows)
    {
        DataTable table = TestSupport.Get<DataTable>(form, "table");
        var players = new List<DataRow>(); foreach (int row in rows) players.Add(table.Rows[row]);
        TestSupport.Call(form, "SaveTargets", players, true);
    }

    /// <summary>Shortlists these rows and opens the Shortlist page with its filters reset.</summary>
    static void Board(LiveScout form, params int[] rows)
    {
        Shortlist(form, rows);
        TestSupport.Call(form, "SetPremiumPage", "Shortlist");
        Press(Page(form), "Reset");
    }

    static Panel Page(LiveScout form) { return TestSupport.Get<Panel>(form, "shortlistPage"); }

    /// <summary>A click on the button with this caption, run by its own Click handlers.</summary>
    static void Press(Control root, string caption)
    {
        TestSupport.Call(Dialogs.Find<Button>(root, b => b.Text == caption), "OnClick", EventArgs.Empty);
    }

    static ComboBox Choice(Control root, string item) { return Dialogs.Find<ComboBox>(root, c => c.Items.Contains(item)); }

    static DataGridView TargetGrid(LiveScout form, params uint[] selected)
    {
        DataGridView grid = TestSupport.Get<DataGridView>(form, "targetGrid");
        grid.ClearSelection();
        foreach (DataGridViewRow row in grid.Rows) if (Array.IndexOf(selected, (uint)((DataRowView)row.DataBoundItem)["UID"]) >= 0) row.Selected = true;
        return grid;
    }

    static List<string> Columns(LiveScout form)
    {
        var titles = new List<string>();
        Control board = TestSupport.Get<Panel>(form, "targetBody").Controls[0];
        foreach (Control column in board.Controls) titles.Add(column.Controls[0].Text);
        return titles;
    }

    [Fact]
    public void ShortlistBoardShowsTheTargetsAsTableStatusBoardAndPositionGroups()
    {
        using (LiveScout form = Ready())
        using (Dialogs errors = new Dialogs())
        {
            Board(form, 0, 1, 2);
            DataGridView grid = TargetGrid(form);
            var names = new List<string>(); foreach (DataGridViewRow row in grid.Rows) names.Add(Convert.ToString(row.Cells["Player"].Value));
            names.Sort();
            Assert.Equal(new[] { "Ana Lima", "Ben Carter", "Carl Vos" }, names);
            ComboBox mode = Choice(Page(form), "Status board");
            mode.SelectedItem = "Status board";
            Assert.Equal(new[] { "WATCHING · 3" }, Columns(form));
            mode.SelectedItem = "Position groups";
            Assert.Equal(new[] { "AML · 1", "DC · 1", "ST · 1" }, Columns(form));
            Assert.Empty(errors.Seen);
            DataSet saved = WorkspaceStore.Open(TestSupport.Get<WorkspaceStore>(form, "workspace").PathName).Data;
            Assert.Equal("Position groups", saved.Tables["DecisionPreferences"].Rows.Find("ShortlistView")["Value"]);
        }
    }

    [Fact]
    public void EditTargetsSetsOneTargetsWorkflowAndNoteAndBulkEditsKeepNotesAndMergeTags()
    {
        using (LiveScout form = Ready())
        {
            Board(form, 0, 1, 2);
            TargetGrid(form, 1001u);
            using (Dialogs dialogs = new Dialogs(d => {
                Choice(d, "2 · High").SelectedItem = "2 · High"; Choice(d, "Scouting").SelectedItem = "Scouting";
                Dialogs.Find<TextBox>(d, t => t.MaxLength == 1000).Text = "pace, U21";
                Dialogs.Find<TextBox>(d, t => t.MaxLength == 12000).Text = "Quick, two-footed winger";
                Dialogs.Click(d, "Save changes"); }))
                Press(Page(form), "Edit selected");
            TargetGrid(form, 1001u, 1003u);
            using (Dialogs dialogs = new Dialogs(d => {
                Choice(d, "Target").SelectedItem = "Target";
                Dialogs.Find<TextBox>(d, t => t.MaxLength == 1000).Text = "u21; Loan";
                Dialogs.Click(d, "Save changes"); }))
            {
                Press(Page(form), "Edit selected");
                Assert.Equal(new[] { "ObtaVo | Bulk target workflow" }, dialogs.Seen);
            }
            DataSet data = WorkspaceStore.Open(TestSupport.Get<WorkspaceStore>(form, "workspace").PathName).Data;
            DataRow ana = TargetWorkflow.Metadata(data, Active(form), 1001u), carl = TargetWorkflow.Metadata(data, Active(form), 1003u), ben = TargetWorkflow.Metadata(data, Active(form), 1002u);
            Assert.Equal(new object[] { 2, "Target", "pace; U21; Loan", "Quick, two-footed winger" }, new[] { ana["Priority"], ana["Status"], ana["Tags"], Target(form, 1001u)["Note"] });
            Assert.Equal(new object[] { 0, "Target", "u21; Loan", "" }, new[] { carl["Priority"], carl["Status"], carl["Tags"], Target(form, 1003u)["Note"] });
            Assert.Equal("Watching", ben["Status"]);
        }
    }

    [Fact]
    public void RemoveAsksFirstAndDropsOnlyTheChosenTarget()
    {
        using (LiveScout form = Ready())
        {
            Board(form, 0, 1, 2);
            TargetGrid(form, 1002u);
            using (new Dialogs(box => Dialogs.Click(box, "Cancel"))) Press(Page(form), "Remove");
            Assert.NotNull(Target(form, 1002u));
            TargetGrid(form, 1002u);
            Dialogs dialogs;
            using (dialogs = new Dialogs(box => Dialogs.Click(box, "OK"))) Press(Page(form), "Remove");
            Assert.Equal(new[] { "Remove 1 target(s) and their metadata from this named list? Other lists and development history are kept." }, dialogs.Seen);
            Assert.Null(Target(form, 1002u));
            Assert.Null(TargetWorkflow.Metadata(TestSupport.Get<WorkspaceStore>(form, "workspace").Data, Active(form), 1002u));
            Assert.Equal(new[] { true, false, true }, new[] { (bool)TestSupport.Get<DataTable>(form, "table").Rows[0]["Saved"], (bool)TestSupport.Get<DataTable>(form, "table").Rows[1]["Saved"], (bool)TestSupport.Get<DataTable>(form, "table").Rows[2]["Saved"] });
            Assert.Equal(2, TargetGrid(form).Rows.Count);
        }
    }

    [Fact]
    public void CompareTakesTwoSelectedTargetsToTheComparePage()
    {
        using (LiveScout form = Ready())
        {
            Board(form, 0, 1, 2);
            TargetGrid(form, 1001u);
            Dialogs dialogs;
            using (dialogs = new Dialogs()) Press(Page(form), "Compare");
            Assert.Equal(new[] { "Select two or three loaded targets in Table view." }, dialogs.Seen);
            TargetGrid(form, 1001u, 1003u);
            using (dialogs = new Dialogs()) Press(Page(form), "Compare");
            Assert.Empty(dialogs.Seen);
            Assert.Equal("Compare", TestSupport.Get<string>(form, "premiumPage"));
            var ids = new List<uint>(TestSupport.Get<CompareSelection>(form, "decisionSelection").Ids); ids.Sort();
            Assert.Equal(new[] { 1001u, 1003u }, ids);
        }
    }

    [Fact]
    public void ListsAndNotesSavesANoteAndExportsTheListWithNotes()
    {
        string csv = Path.Combine(AppPaths.Root, "notes.csv");
        using (LiveScout form = Ready())
        {
            Shortlist(form, 0, 2);
            Dialogs dialogs;
            using (dialogs = new Dialogs(
                d => { Dialogs.Find<TextBox>(d, t => t.Multiline).Text = "Watch \"live\", twice"; Dialogs.Click(d, "Save note"); },
                box => box.Close(),
                d => Dialogs.Click(d, "Export list + notes"),
                save => Dialogs.SaveAs(save, csv)))
                TestSupport.Call(form, "ManageNotes");
            Assert.Equal("Note saved.", dialogs.Seen[1]);
            Assert.Equal("Watch \"live\", twice", WorkspaceStore.Open(TestSupport.Get<WorkspaceStore>(form, "workspace").PathName).Data.Tables["Targets"].Rows.Find(new object[] { Active(form), 1001u })["Note"]);
            string[] lines = File.ReadAllLines(csv);
            Assert.Equal(3, lines.Length);
            Assert.Equal("ListId,UID,PlayerName,Note", lines[0].TrimStart('\uFEFF'));
            Assert.Contains("1001,Ana Lima,\"Watch \"\"live\"\", twice\"", lines[1] + lines[2]);
        }
    }

    [Fact]
    public void ANewFormChoosingTheSameWorkspaceSeesItsListsTargetsNotesAndView()
    {
        string list;
        using (LiveScout form = Ready("Career 27"))
        {
            using (new Dialogs(d => { Dialogs.Find<TextBox>(d, t => true).Text = "Loans"; Dialogs.Click(d, "Create list"); })) TestSupport.Call(form, "NewList");
            Board(form, 0, 4);
            TestSupport.Call(form, "CommitTargetEdit", new List<uint> { 1005u }, 1, "Negotiating", "Bid in January", "loan");
            Choice(Page(form), "Status board").SelectedItem = "Status board";
            list = Active(form);
        }
        using (LiveScout form = Ready("Career 27"))
        {
            ComboBox lists = TestSupport.Get<ComboBox>(form, "savedLists");
            Assert.Equal(new[] { ScoutWorkspace.DefaultListName, "Loans" }, new[] { lists.Items[0].ToString(), lists.Items[1].ToString() });
            lists.SelectedIndex = 1;
            Assert.Equal(list, Active(form));
            Assert.Equal(new HashSet<uint> { 1001u, 1005u }, TestSupport.Get<HashSet<uint>>(form, "shortlist"));
            Assert.True((bool)TestSupport.Get<DataTable>(form, "table").Rows[4]["Saved"]);
            Assert.Equal("Bid in January", Target(form, 1005u)["Note"]);
            Assert.Equal("Negotiating", TargetWorkflow.Metadata(TestSupport.Get<WorkspaceStore>(form, "workspace").Data, list, 1005u)["Status"]);
            Assert.Equal("Status board", TestSupport.Get<string>(form, "targetPresentation"));
        }
    }

    [Fact]
    public void DevelopmentCapturesTwoGameDatesShowsTheChangeAndExportsHistory()
    {
        string csv = Path.Combine(AppPaths.Root, "history.csv");
        using (LiveScout form = Ready())
        {
            ToolStripItem track = null;
            foreach (ToolStripItem item in TestSupport.Get<ContextMenuStrip>(form, "searchMenu").Items) if (item.Text == "Track development") track = item;
            Select(Grid(form), 0);
            Dialogs first;
            using (first = new Dialogs(d => Dialogs.Click(d, "Capture selected"), box => box.Close())) track.PerformClick();
            Assert.Equal("1 snapshot(s) saved for 01 Jul 2027. 0 already captured on this game date.\nReload players from FM after advancing the game before recording another date.", first.Seen[1]);

            // A reload detaches the workspace (StartRead) before the next snapshot arrives.
            TestSupport.Call(form, "DetachWorkspace");
            Snapshot later = TestSupport.Players("01 Oct 2027");
            later.Table.Rows[0]["CA"] = 131; later.Table.Rows[0]["Crossing"] = 20; later.Table.Rows[0]["Pace"] = 12;
            TestSupport.Load(form, later);
            Select(Grid(form), 0);
            string summary = null, from = null; DataTable shown = null;
            using (new Dialogs(
                d => Dialogs.Click(d, "Use selected"),
                d => Dialogs.Click(d, "Capture selected"),
                box => box.Close(),
                d => { summary = Dialogs.Find<Label>(d, l => l.Text.Contains("game days")).Text; ComboBox dates = Dialogs.Find<ComboBox>(d, c => true); from = dates.GetItemText(dates.SelectedItem); shown = (DataTable)Dialogs.Find<DataGridView>(d, g => true).DataSource; Dialogs.Click(d, "Export history"); },
                save => Dialogs.SaveAs(save, csv)))
                track.PerformClick();
            Assert.Equal("92 game days | CA +11 | PA 0 (headroom, not a forecast)", summary);
            Assert.Equal("01 Jul 2027", from);
            DataRow crossing = shown.Select("Field = 'Crossing'")[0], pace = shown.Select("Field = 'Pace'")[0];
            Assert.Equal("20", crossing["After"]); Assert.NotEqual("0", crossing["Change"]);
            Assert.Equal(new object[] { "—", "12", "—" }, new[] { pace["Before"], pace["After"], pace["Change"] });
            string[] lines = File.ReadAllLines(csv);
            Assert.Equal(3, lines.Length);
            Assert.Contains("Crossing", lines[0]); Assert.DoesNotContain("A0", lines[0]);
        }
    }

    [Fact]
    public void MatchTacticsTabReadsTheWorkspacesObservations()
    {
        using (LiveScout form = Ready())
        {
            WorkspaceStore workspace = TestSupport.Get<WorkspaceStore>(form, "workspace");
            DataTable none = MatchTacticsView.ForManager(workspace, 77u, "Ann Coach");
            Assert.Equal(3, none.Rows.Count);
            Assert.StartsWith("No observed match tactics", Convert.ToString(none.Rows[0]["ObtaVo availability"]));
            DataSet next = workspace.Data.Copy();
            MatchTacticsStore.Ensure(next).Rows.Add(77u, new DateTime(2027, 8, 14), 12, "In possession", "ST", "Leeds v Ajax", "Ann Coach", "Home", "Leeds", "Ben Carter", "Advanced Forward", "Observed", "1");
            workspace.Commit(next);
            DataTable seen = MatchTacticsView.ForManager(WorkspaceStore.Open(workspace.PathName), 77u, "Ann Coach");
            Assert.Equal(3, seen.Rows.Count);
            Assert.Equal(new object[] { "Leeds v Ajax", "14 Aug 2027", "Ben Carter · ST", "Advanced Forward", "Reader 1" },
                new[] { seen.Rows[0]["Fixture"], seen.Rows[0]["Game date"], seen.Rows[0]["Player / slot"], seen.Rows[0]["Observed value"], seen.Rows[0]["FM verification"] });
        }
    }
}
