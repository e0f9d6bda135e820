/*
 * Drives the LiveScout form through its own handlers and dialogs to check workspace choice, named
 * lists, shortlisting, the Shortlist board, target editing, notes export, development history and
 * match tactics. Most tests start from Ready, which shows a form, loads the same player table and
 * chooses a workspace by name. The helpers reach the form's members by name through TestSupport,
 * and each Dialogs instance answers dialogs with its handlers in the order they open while
 * recording what they showed in Seen. Results are checked on the form and also on a fresh
 * WorkspaceStore.Open of the workspace file, so a change counts only once it is written to disk.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// The save-workspace jobs as a user runs them on the form; dialogs are driven through their own controls.
/// </summary>
public class WorkspaceFormTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so DataRoot runs before every test.
    /// </summary>
    public WorkspaceFormTests() { TestSupport.DataRoot(); }

    static WorkspaceStore Workspace(LiveScout form) { return TestSupport.Get<WorkspaceStore>(form, "workspace"); }
    /// <summary>
    /// Reopens the file instead of reading the live Data, so an assertion on it proves the change
    /// was committed.
    /// </summary>
    static DataSet Saved(LiveScout form) { return WorkspaceStore.Open(Workspace(form).PathName).Data; }
    static string Active(LiveScout form) { return TestSupport.Get<string>(form, "activeList"); }
    /// <summary>
    /// Targets is keyed by list id and then UID, so a target is found only within the active list.
    /// </summary>
    static DataRow Target(LiveScout form, uint uid) { return Workspace(form).Data.Tables["Targets"].Rows.Find(new object[] { Active(form), uid }); }
    /// <summary>
    /// One Saved flag for each loaded row, in load order.
    /// </summary>
    static bool[] SavedColumn(LiveScout form) { return TestSupport.Get<DataTable>(form, "table").Rows.Cast<DataRow>().Select(r => (bool)r["Saved"]).ToArray(); }
    /// <summary>
    /// Text boxes are told apart by MaxLength: in these dialogs 80 marks a name box, 1000 a tags
    /// box and 12000 a note box.
    /// </summary>
    static TextBox Box(Form dialog, int maxLength) { return Dialogs.Find<TextBox>(dialog, t => t.MaxLength == maxLength); }
    /// <summary>
    /// Finds a combo box by one of its items. For example, "2 · High" finds the priority box.
    /// </summary>
    static ComboBox Choice(Control root, string item) { return Dialogs.Find<ComboBox>(root, c => c.Items.Contains(item)); }
    static Panel Page(LiveScout form) { return TestSupport.Get<Panel>(form, "shortlistPage"); }

    /// <summary>A click on the button with this caption, run by its own Click handlers.</summary>
    static void Press(Control root, string caption) { TestSupport.Call(Dialogs.Find<Button>(root, b => b.Text == caption), "OnClick", EventArgs.Empty); }

    /// <summary>
    /// Items are matched by exact text, and First throws if no caption matches.
    /// </summary>
    static ToolStripItem Menu(LiveScout form, string text) { return TestSupport.Get<ContextMenuStrip>(form, "searchMenu").Items.Cast<ToolStripItem>().First(i => i.Text == text); }

    static void Select(LiveScout form, params int[] rows)
    {
        DataGridView grid = TestSupport.Get<DataGridView>(form, "grid");
        // Clears the selection first so that only the listed rows count as selected.
        grid.ClearSelection();
        foreach (int row in rows) grid.Rows[row].Selected = true;
    }

    /// <summary>Uses the named workspace through the chooser, creating it when it is not listed.</summary>
    static void Choose(LiveScout form, string name)
    {
        using (new Dialogs(d => {
            // The chooser has one combo box. The name is selected there if it is listed; otherwise
            // it is typed into the 80-character name box.
            ComboBox existing = Dialogs.Find<ComboBox>(d, c => true);
            existing.SelectedItem = existing.Items.Cast<object>().FirstOrDefault(i => i.ToString() == name);
            if (existing.SelectedItem == null) Box(d, 80).Text = name;
            // The button depends on whether a match was found, so a workspace that already exists
            // is reused rather than created again.
            Dialogs.Click(d, existing.SelectedItem == null ? "Create new" : "Use selected");
        }))
            TestSupport.Call(form, "ChooseWorkspace");
    }

    /// <summary>
    /// The shown form (grids bind rows only once visible) with the players loaded and the named workspace chosen;
    /// onboarding counts as done while it is shown, so that its dialog does not open over the form.
    /// </summary>
    static LiveScout Ready(string name = "Career")
    {
        // The preference is forced on only while the form is shown and is restored afterwards, so
        // other tests see the value it had.
        bool onboarded = ProductServices.Preferences.OnboardingComplete;
        ProductServices.Preferences.OnboardingComplete = true;
        LiveScout form = TestSupport.ShownForm();
        ProductServices.Preferences.OnboardingComplete = onboarded;
        // Players are loaded before the chooser opens, because without them the chooser only shows
        // a message (see the first test).
        TestSupport.Load(form, TestSupport.Players());
        Choose(form, name);
        return form;
    }

    /// <summary>Shortlists these loaded rows through the code's own save path.</summary>
    static void Shortlist(LiveScout form, params int[] rows)
    {
        DataTable table = TestSupport.Get<DataTable>(form, "table");
        // Passes the DataRows straight to SaveTargets, bypassing grid selection and buttons.
        TestSupport.Call(form, "SaveTargets", rows.Select(r => table.Rows[r]).ToList(), true);
    }

    /// <summary>Shortlists these rows and opens the Shortlist page with its filters reset.</summary>
    static void Board(LiveScout form, params int[] rows)
    {
        Shortlist(form, rows);
        TestSupport.Call(form, "SetPremiumPage", "Shortlist");
        // Reset clears the page filters so that every shortlisted target appears in the target
        // grid.
        Press(Page(form), "Reset");
    }

    static DataGridView TargetGrid(LiveScout form, params uint[] selected)
    {
        DataGridView grid = TestSupport.Get<DataGridView>(form, "targetGrid");
        grid.ClearSelection();
        // Rows are matched by their bound UID rather than by index, so the selection does not
        // depend on how the board sorts its rows.
        foreach (DataGridViewRow row in grid.Rows) row.Selected = selected.Contains((uint)((DataRowView)row.DataBoundItem)["UID"]);
        return grid;
    }

    [Fact]
    public void ChooseWorkspaceCreatesRefusesEmptyAndDuplicateNamesAndSkipsUnreadableFiles()
    {
        // An unreadable file is planted before the form exists, so the chooser has to report it
        // and skip it.
        string broken = Path.Combine(Directory.CreateDirectory(WorkspaceStore.Root).FullName, "broken.xml");
        File.WriteAllText(broken, "<not a workspace");
        using (LiveScout form = TestSupport.Form())
        {
            Dialogs noTable, first, second; string note = null;
            // With no players loaded, the chooser shows only the message checked below.
            using (noTable = new Dialogs()) TestSupport.Call(form, "ChooseWorkspace");
            TestSupport.Load(form, TestSupport.Players());
            // Three dialogs in order. First the chooser: its note is read and Create new is
            // pressed with an empty name. Then the refusal box is closed. Then the chooser returns
            // with a padded name, which is stored trimmed as "Career 27".
            using (first = new Dialogs(
                d => { note = Dialogs.Find<Label>(d, l => l.Text.Contains("unreadable")).Text; Dialogs.Click(d, "Create new"); },
                box => box.Close(),
                d => { Box(d, 80).Text = "  Career 27 "; Dialogs.Click(d, "Create new"); }))
                TestSupport.Call(form, "ChooseWorkspace");
            WorkspaceStore created = Workspace(form);
            // A name that differs only in case is refused. Use selected then keeps the first
            // workspace, and the path check below shows that no second file was made.
            using (second = new Dialogs(
                d => { Box(d, 80).Text = "career 27"; Dialogs.Click(d, "Create new"); },
                box => box.Close(),
                d => Dialogs.Click(d, "Use selected")))
                TestSupport.Call(form, "ChooseWorkspace");
            Assert.Equal(new[] { "Load players from FM first." }, noTable.Seen);
            Assert.Equal("1 unreadable workspace(s) skipped; files left unchanged.", note);
            Assert.Equal("Enter a workspace name.", first.Seen[1]);
            Assert.Equal("That name already exists. Choose it above or use a different name.", second.Seen[1]);
            Assert.Equal(created.PathName, Workspace(form).PathName);
            Assert.Equal("Career 27", TestSupport.Get<Button>(form, "workspaceButton").Text);
            // A newly created workspace starts on its seeded default list.
            Assert.Equal(ScoutWorkspace.DefaultListName, TestSupport.Get<ComboBox>(form, "savedLists").SelectedItem.ToString());
            // The skipped file keeps its exact text.
            Assert.Equal("<not a workspace", File.ReadAllText(broken));
        }
    }

    [Fact]
    public void NewListBecomesTheActiveListAndRefusesEmptyOrTakenNames()
    {
        using (LiveScout form = Ready())
        {
            Dialogs dialogs;
            // Three rounds of the list dialog, each followed by a closed message box: an empty
            // name, then "shortlist", which is refused as taken, then " Loans ", which is stored
            // trimmed.
            using (dialogs = new Dialogs(
                d => Dialogs.Click(d, "Create list"), box => box.Close(),
                d => { Box(d, 80).Text = "shortlist"; Dialogs.Click(d, "Create list"); }, box => box.Close(),
                d => { Box(d, 80).Text = " Loans "; Dialogs.Click(d, "Create list"); }))
                TestSupport.Call(form, "NewList");
            // Seen entries 1 and 3 are the two refusal messages between the dialog rounds.
            Assert.Equal(new[] { "Enter a list name.", "That list already exists." }, new[] { dialogs.Seen[1], dialogs.Seen[3] });
            ComboBox lists = TestSupport.Get<ComboBox>(form, "savedLists");
            Assert.Equal(new[] { ScoutWorkspace.DefaultListName, "Loans" }, lists.Items.Cast<object>().Select(i => i.ToString()));
            Assert.Equal("Loans", lists.SelectedItem.ToString());
            // Reads the saved file, so the new list is both committed and active.
            Assert.Equal("Loans", Saved(form).Tables["Lists"].Rows.Find(Active(form))["Name"]);
        }
    }

    [Fact]
    public void PlayersJoinTheActiveListFromTheButtonTheMenuAndTheSavedColumn()
    {
        using (LiveScout form = Ready())
        using (Dialogs errors = new Dialogs())
        {
            // Each add path is used once: the star button for row 0, the context menu for row 1,
            // and a left click in row 2's Saved cell.
            Select(form, 0);
            TestSupport.Call(TestSupport.Get<Button>(form, "star"), "OnClick", EventArgs.Empty);
            Select(form, 1);
            Menu(form, "Add / remove selected from active list").PerformClick();
            DataGridView grid = TestSupport.Get<DataGridView>(form, "grid");
            TestSupport.Call(grid, "OnCellMouseClick", new DataGridViewCellMouseEventArgs(grid.Columns["Saved"].Index, 2, 1, 1, new MouseEventArgs(MouseButtons.Left, 1, 1, 1, 0)));
            Assert.Empty(errors.Seen);
            // Of the eight loaded rows, only the first three are now on the list.
            Assert.Equal(new[] { true, true, true, false, false, false, false, false }, SavedColumn(form));
            Assert.Equal(new[] { "Ana Lima", "Ben Carter", "Carl Vos" }, Saved(form).Tables["Targets"].Rows.Cast<DataRow>().Select(r => (string)r["PlayerName"]).OrderBy(n => n));
        }
    }

    [Fact]
    public void ShortlistBoardShowsTheTargetsAsTableStatusBoardAndPositionGroups()
    {
        using (LiveScout form = Ready())
        using (Dialogs errors = new Dialogs())
        {
            Board(form, 0, 1, 2);
            Assert.Equal(new[] { "Ana Lima", "Ben Carter", "Carl Vos" }, TargetGrid(form).Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["Player"].Value).OrderBy(n => n));
            // Each board column's first child control carries its heading text.
            Func<string[]> columns = () => TestSupport.Get<Panel>(form, "targetBody").Controls[0].Controls.Cast<Control>().Select(c => c.Controls[0].Text).ToArray();
            Choice(Page(form), "Status board").SelectedItem = "Status board";
            // All three targets start with the same status, so the status board has one column
            // holding all 3.
            Assert.Equal(new[] { "WATCHING · 3" }, columns());
            Choice(Page(form), "Position groups").SelectedItem = "Position groups";
            // Position groups give one column for each position, and each of the three targets
            // plays a different position.
            Assert.Equal(new[] { "AML · 1", "DC · 1", "ST · 1" }, columns());
            Assert.Empty(errors.Seen);
            // The chosen view is committed to DecisionPreferences under the ShortlistView key.
            Assert.Equal("Position groups", Saved(form).Tables["DecisionPreferences"].Rows.Find("ShortlistView")["Value"]);
        }
    }

    [Fact]
    public void EditTargetsSetsOneTargetsWorkflowAndNoteAndBulkEditsKeepNotesAndMergeTags()
    {
        using (LiveScout form = Ready())
        {
            Board(form, 0, 1, 2);
            // With a single target selected, Edit selected opens the single-target editor.
            TargetGrid(form, 1001u);
            using (new Dialogs(d => {
                Choice(d, "2 · High").SelectedItem = "2 · High"; Choice(d, "Scouting").SelectedItem = "Scouting";
                Box(d, 1000).Text = "pace, U21"; Box(d, 12000).Text = "Quick, two-footed winger";
                Dialogs.Click(d, "Save changes"); }))
                Press(Page(form), "Edit selected");
            // With two targets selected, the bulk editor opens instead; its title is the only text
            // Seen records.
            TargetGrid(form, 1001u, 1003u);
            Dialogs bulk;
            using (bulk = new Dialogs(d => { Choice(d, "Target").SelectedItem = "Target"; Box(d, 1000).Text = "u21; Loan"; Dialogs.Click(d, "Save changes"); }))
                Press(Page(form), "Edit selected");
            Assert.Equal(new[] { "ObtaVo | Bulk target workflow" }, bulk.Seen);
            DataSet data = Saved(form);
            Func<uint, object[]> state = uid => { DataRow meta = TargetWorkflow.Metadata(data, Active(form), uid); return new[] { meta["Priority"], meta["Status"], meta["Tags"], data.Tables["Targets"].Rows.Find(new object[] { Active(form), uid })["Note"] }; };
            // UID 1001 keeps priority 2 and its note, because the bulk edit sets neither. Its
            // comma-separated tags come back joined with "; ". Merging "u21; Loan" adds only Loan,
            // since u21 matches the existing U21 apart from case.
            Assert.Equal(new object[] { 2, "Target", "pace; U21; Loan", "Quick, two-footed winger" }, state(1001u));
            // UID 1003 takes the bulk status and the tags as typed. UID 1002 was not selected, so
            // it keeps priority 0, Watching and no tags.
            Assert.Equal(new object[] { 0, "Target", "u21; Loan", "" }, state(1003u));
            Assert.Equal(new object[] { 0, "Watching", "", "" }, state(1002u));
        }
    }

    [Fact]
    public void RemoveAsksFirstAndDropsOnlyTheChosenTarget()
    {
        using (LiveScout form = Ready())
        {
            Board(form, 0, 1, 2);
            TargetGrid(form, 1002u);
            // Cancelling the confirmation leaves the target in place.
            using (new Dialogs(box => Dialogs.Click(box, "Cancel"))) Press(Page(form), "Remove");
            Assert.NotNull(Target(form, 1002u));
            TargetGrid(form, 1002u);
            Dialogs dialogs;
            using (dialogs = new Dialogs(box => Dialogs.Click(box, "OK"))) Press(Page(form), "Remove");
            // The confirmation counts the selected targets, here 1.
            Assert.Equal(new[] { "Remove 1 target(s) and their metadata from this named list? Other lists and development history are kept." }, dialogs.Seen);
            Assert.Null(Target(form, 1002u));
            // Row 1 (UID 1002) loses its Saved flag, while rows 0 and 2 keep theirs.
            Assert.Equal(new[] { true, false, true }, SavedColumn(form).Take(3));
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
            Dialogs one, two;
            using (one = new Dialogs()) Press(Page(form), "Compare");
            TargetGrid(form, 1001u, 1003u);
            using (two = new Dialogs()) Press(Page(form), "Compare");
            // A single target is refused with a message; two targets pass without one.
            Assert.Equal(new[] { "Select two or three loaded targets in Table view." }, one.Seen);
            Assert.Empty(two.Seen);
            Assert.Equal("Compare", TestSupport.Get<string>(form, "premiumPage"));
            // Both selected UIDs are carried over to the Compare page's selection.
            Assert.Equal(new[] { 1001u, 1003u }, TestSupport.Get<CompareSelection>(form, "decisionSelection").Ids.OrderBy(i => i));
        }
    }

    [Fact]
    public void ListsAndNotesSavesANoteAndExportsTheListWithNotes()
    {
        string csv = Path.Combine(AppPaths.Root, "notes.csv");
        using (LiveScout form = Ready())
        {
            // Rows 0 and 2 are UIDs 1001 and 1003.
            Shortlist(form, 0, 2);
            Dialogs dialogs;
            // Notes flow: save a note containing quotes and a comma, close the confirmation, press
            // export, and answer the save dialog with the csv path.
            using (dialogs = new Dialogs(
                d => { Box(d, 12000).Text = "Watch \"live\", twice"; Dialogs.Click(d, "Save note"); },
                box => box.Close(),
                d => Dialogs.Click(d, "Export list + notes"),
                save => Dialogs.SaveAs(save, csv)))
                TestSupport.Call(form, "ManageNotes");
            Assert.Equal("Note saved.", dialogs.Seen[1]);
            Assert.Equal("Watch \"live\", twice", Saved(form).Tables["Targets"].Rows.Find(new object[] { Active(form), 1001u })["Note"]);
            // CSV quoting: a note holding quotes and a comma is wrapped in quotes with each inner
            // quote doubled. The empty note for 1003 leaves a trailing comma.
            Assert.Equal(new[] { "ListId,UID,PlayerName,Note", "Shortlist,1001,Ana Lima,\"Watch \"\"live\"\", twice\"", "Shortlist,1003,Carl Vos," }, File.ReadAllLines(csv));
        }
    }

    [Fact]
    public void ANewFormChoosingTheSameWorkspaceSeesItsListsTargetsNotesAndView()
    {
        string list;
        using (LiveScout form = Ready("Career 27"))
        {
            // The new list Loans becomes active, so Board adds rows 0 and 4 (UIDs 1001 and 1005)
            // to it.
            using (new Dialogs(d => { Box(d, 80).Text = "Loans"; Dialogs.Click(d, "Create list"); })) TestSupport.Call(form, "NewList");
            Board(form, 0, 4);
            // The arguments are the UIDs, priority 1, status, note and tags; the second form reads
            // back the status and note.
            TestSupport.Call(form, "CommitTargetEdit", new List<uint> { 1005u }, 1, "Negotiating", "Bid in January", "loan");
            Choice(Page(form), "Status board").SelectedItem = "Status board";
            list = Active(form);
        }
        // Ready finds "Career 27" in the chooser and selects it, so this second form reopens the
        // same file.
        using (LiveScout form = Ready("Career 27"))
        {
            ComboBox lists = TestSupport.Get<ComboBox>(form, "savedLists");
            Assert.Equal(new[] { ScoutWorkspace.DefaultListName, "Loans" }, lists.Items.Cast<object>().Select(i => i.ToString()));
            lists.SelectedIndex = 1;
            Assert.Equal(list, Active(form));
            // The form's shortlist set follows the selected list, which is Loans here.
            Assert.Equal(new HashSet<uint> { 1001u, 1005u }, TestSupport.Get<HashSet<uint>>(form, "shortlist"));
            Assert.Equal("Bid in January", Target(form, 1005u)["Note"]);
            Assert.Equal("Negotiating", TargetWorkflow.Metadata(Workspace(form).Data, list, 1005u)["Status"]);
            // The Status board view chosen on the first form is restored.
            Assert.Equal("Status board", TestSupport.Get<string>(form, "targetPresentation"));
        }
    }

    [Fact]
    public void DevelopmentCapturesTwoGameDatesShowsTheChangeAndExportsHistory()
    {
        string csv = Path.Combine(AppPaths.Root, "history.csv");
        using (LiveScout form = Ready())
        {
            Select(form, 0);
            Dialogs first;
            using (first = new Dialogs(d => Dialogs.Click(d, "Capture selected"), box => box.Close())) Menu(form, "Track development").PerformClick();
            // The first capture is dated by the loaded snapshot's game date, 01 Jul 2027.
            Assert.StartsWith("1 snapshot(s) saved for 01 Jul 2027. 0 already captured", first.Seen[1]);

            // A reload detaches the workspace (StartRead) before the next snapshot arrives.
            TestSupport.Call(form, "DetachWorkspace");
            // The second snapshot is three months later, with CA 131, Crossing 20 and Pace 12 set
            // on row 0.
            Snapshot later = TestSupport.Players("01 Oct 2027");
            later.Table.Rows[0]["CA"] = 131; later.Table.Rows[0]["Crossing"] = 20; later.Table.Rows[0]["Pace"] = 12;
            TestSupport.Load(form, later);
            Select(form, 0);
            string summary = null, from = null; DataTable shown = null;
            // Because the workspace was detached, the chooser opens first and Use selected
            // reattaches it. Then come the capture dialog, its message box, the development dialog
            // and finally the save dialog.
            using (new Dialogs(
                d => Dialogs.Click(d, "Use selected"),
                d => Dialogs.Click(d, "Capture selected"),
                box => box.Close(),
                d => {
                    summary = Dialogs.Find<Label>(d, l => l.Text.Contains("game days")).Text;
                    ComboBox dates = Dialogs.Find<ComboBox>(d, c => true); from = dates.GetItemText(dates.SelectedItem);
                    shown = (DataTable)Dialogs.Find<DataGridView>(d, g => true).DataSource; Dialogs.Click(d, "Export history"); },
                save => Dialogs.SaveAs(save, csv)))
                Menu(form, "Track development").PerformClick();
            // 01 Jul to 01 Oct 2027 is 31 + 31 + 30 = 92 days. CA rose to 131 from the first
            // snapshot's value, which gives +11.
            Assert.Equal("92 game days | CA +11 | PA 0 (headroom, not a forecast)", summary);
            Assert.Equal("01 Jul 2027", from);
            // Skips the first column (the field name) and leaves the earlier value, the later
            // value and the change.
            Func<string, object[]> field = name => shown.Select("Field = '" + name + "'")[0].ItemArray.Skip(1).ToArray();
            // Crossing went from 10 to 20, a change of +10.
            Assert.Equal(new object[] { "10", "20", "+10" }, field("Crossing"));
            // Pace had no value on the first date, so both its earlier value and its change show a
            // dash.
            Assert.Equal(new object[] { "—", "12", "—" }, field("Pace"));
            string[] lines = File.ReadAllLines(csv);
            Assert.Equal(3, lines.Length);
            // The header names the attribute as Crossing and holds no "A0" text.
            Assert.Contains(",Crossing,", lines[0]); Assert.DoesNotContain("A0", lines[0]);
        }
    }

    [Fact]
    public void MatchTacticsTabReadsObservationsKeptInTheChosenWorkspace()
    {
        using (LiveScout form = Ready())
        {
            // The change is made on a copy and handed to Commit, which replaces the store's data.
            DataSet next = Workspace(form).Data.Copy();
            MatchTacticsStore.Ensure(next).Rows.Add(77u, new DateTime(2027, 8, 14), 12, "In possession", "ST", "Leeds v Ajax", "Ann Coach", "Home", "Leeds", "Ben Carter", "Advanced Forward", "Observed", "1");
            Workspace(form).Commit(next);
            // Reads through a freshly opened store, so the view sees only what reached the file.
            // ForManager selects rows by the id 77 and the manager name.
            DataRow seen = MatchTacticsView.ForManager(WorkspaceStore.Open(Workspace(form).PathName), 77u, "Ann Coach").Rows[0];
            // The view formats the date as "14 Aug 2027", joins player and slot with " · ", and
            // shows the trailing "1" as "Reader 1".
            Assert.Equal(new object[] { "Leeds v Ajax", "14 Aug 2027", "Ben Carter · ST", "Advanced Forward", "Reader 1" },
                new[] { "Fixture", "Game date", "Player / slot", "Observed value", "FM verification" }.Select(c => seen[c]));
        }
    }
}
