/*
 * Drives the scouting form on a loaded snapshot of eight players, using its own controls and
 * private handlers. The helpers read private fields through TestSupport, list the names in the
 * DataView's current order, and run the message loop. A timer answers and closes modal dialogs
 * while a handler blocks. Each test then sets controls and checks the grid rows, filter chips,
 * labels, dashboard cards and files under the data root. The same checks cover search, filters,
 * sorting, column views, saved searches, similarity, score explanations, custom roles, CSV export
 * and keyboard shortcuts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>The Players page and the dashboard on a loaded snapshot, driven through the form's own controls and handlers.</summary>
public class SearchFormTests
{
    /// <summary>
    /// The data folder TestSupport gives this instance; files the form saves are looked for here.
    /// </summary>
    readonly string root;
    public SearchFormTests() { root = TestSupport.DataRoot(); }

    static LiveScout Loaded(Snapshot snapshot = null) { LiveScout f = TestSupport.Form(); TestSupport.Load(f, snapshot ?? TestSupport.Players()); return f; }
    static T Get<T>(LiveScout f, string field) { return TestSupport.Get<T>(f, field); }
    static ComboBox Box(LiveScout f, string n) { return Get<ComboBox>(f, n); }
    static NumericUpDown Num(LiveScout f, string n) { return Get<NumericUpDown>(f, n); }
    static TextBox Text(LiveScout f, string n) { return Get<TextBox>(f, n); }
    static DataGridView Grid(LiveScout f) { return Get<DataGridView>(f, "grid"); }
    static DataTable Table(LiveScout f) { return Get<DataTable>(f, "table"); }
    /// <summary>
    /// Lists names in the view's current filter and sort order, which is the order the grid shows.
    /// </summary>
    static string[] Shown(LiveScout f) { return Table(f).DefaultView.Cast<DataRowView>().Select(r => (string)r["Name"]).ToArray(); }
    /// <summary>
    /// Builds a DataTable.Select expression with the name inside single quotes. This works for the
    /// fixture names, none of which contain a quote.
    /// </summary>
    static DataRow Row(LiveScout f, string name) { return Table(f).Select("Name = '" + name + "'")[0]; }
    static string Chips(LiveScout f) { return string.Join(";", Get<FlowLayoutPanel>(f, "searchChips").Controls.Cast<Control>().Select(c => c.Text)); }
    /// <summary>
    /// Yields every descendant control depth-first, so buttons and text boxes nested in panels are
    /// found too.
    /// </summary>
    static IEnumerable<Control> All(Control c) { foreach (Control x in c.Controls) { yield return x; foreach (Control y in All(x)) yield return y; } }
    static void Click(Control c) { TestSupport.Call(c, "OnClick", EventArgs.Empty); }
    /// <summary>
    /// Keeps processing window messages for a fixed time, so WinForms timers and queued work on the
    /// UI thread get to run. The tests call it after typing into a search box, before they read the
    /// grid.
    /// </summary>
    static void Pump(int ms) { DateTime until = DateTime.UtcNow.AddMilliseconds(ms); while (DateTime.UtcNow < until) { Application.DoEvents(); Thread.Sleep(10); } }
    static void Select(LiveScout f, params string[] names)
    {
        // Throws if no row matches, because rows[0] is needed for CurrentCell.
        DataGridView grid = Grid(f); DataGridViewRow[] rows = grid.Rows.Cast<DataGridViewRow>().Where(r => names.Contains((string)((DataRowView)r.DataBoundItem)["Name"])).ToArray();
        // Setting CurrentCell can move the selection, so the selection is cleared afterwards and
        // only the named rows end up selected.
        grid.CurrentCell = rows[0].Cells["Name"]; grid.ClearSelection(); foreach (DataGridViewRow r in rows) r.Selected = true;
    }
    /// <summary>Runs act while a timer hands each new dialog to answer once and closes it later; returns "title | message" of each.</summary>
    static List<string> Dialogs(Action act, Action<Form> answer = null)
    {
        var seen = new List<string>(); var answered = new List<Form>();
        using (var timer = new System.Windows.Forms.Timer { Interval = 120 })
        {
            // A WinForms timer ticks on the UI thread, so it keeps firing inside the modal loop of
            // a dialog that act opens.
            timer.Tick += delegate {
                // The newest open form that is not the main form is taken as the current dialog.
                Form top = Application.OpenForms.Cast<Form>().LastOrDefault(x => !(x is LiveScout));
                if (top == null) return;
                // On its second tick a dialog that has already been answered is closed, so act can
                // return; a dialog the answer already closed is simply gone by then.
                if (answered.Contains(top)) { top.Close(); return; }
                // Message text is read from a private msgbox_text field when the dialog's type has
                // one; otherwise the text part is left empty.
                FieldInfo text = top.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                answered.Add(top); seen.Add(top.Text + " | " + (text == null ? "" : text.GetValue(top)));
                if (answer != null) answer(top);
            };
            timer.Start(); act(); timer.Stop();
        }
        return seen;
    }
    /// <summary>
    /// Mnemonic ampersands are removed before matching the caption. The click is posted with
    /// BeginInvoke, so it runs after the tick handler returns, and any dialog it opens does not run
    /// inside the tick.
    /// </summary>
    static void Press(Form dialog, string caption) { Button b = All(dialog).OfType<Button>().First(x => x.Text.Replace("&", "") == caption); dialog.BeginInvoke((Action)(() => Click(b))); }

    [Fact]
    public void TypingANameOrClubNarrowsTheGridAndCount()
    {
        using (LiveScout f = Loaded())
        {
            Assert.Equal("8 of 8 players shown", Get<Label>(f, "countLabel").Text);
            // A text edit only shows in the grid after the message loop has run, hence the pump.
            Text(f, "search").Text = "porto"; Pump(400);
            Assert.Equal(new[] { "Ana Lima", "Gil Rocha" }, Shown(f));
            Assert.Equal(2, Grid(f).Rows.Count);
            Assert.Equal("2 of 8 players shown", Get<Label>(f, "countLabel").Text);
            // Changing the scope filters at once, with no pump. The matches above came from club
            // names, so a names-only search leaves nothing and the empty panel shows.
            Box(f, "searchScope").SelectedItem = "Names only";
            Assert.Empty(Shown(f));
            Assert.Equal("No matching players", All(Get<Panel>(f, "searchEmpty")).First(c => c.Name == "EmptyTitle").Text);
            Text(f, "search").Text = ""; Text(f, "club").Text = "lee"; Pump(400);
            Assert.Equal(new[] { "Ben Carter", "Femi Ade" }, Shown(f));
        }
    }

    [Fact]
    public void EachFilterNarrowsTheGridAndShowsItsChip()
    {
        using (LiveScout f = Loaded())
        {
            // Each case resets all filters, sets one control, and expects the exact names in view
            // order and a chip labelled with its text plus "  ×".
            Action<string, string, Action> check = (chip, names, set) => { TestSupport.Call(f, "ResetFilters"); Assert.Equal(8, Shown(f).Length); set(); Assert.Equal(names.Split(','), Shown(f)); Assert.Contains(chip + "  ×", Chips(f)); };
            check("WBR", "Femi Ade", () => Box(f, "position").SelectedItem = "WBR");
            check("Foot: Left", "Ana Lima,Gil Rocha,Hugo Berg", () => Box(f, "foot").SelectedItem = "Left");
            check("Gender: Female", "Ana Lima,Eva Novak", () => Box(f, "gender").SelectedItem = "Female");
            check("Gender: Unknown", "Hugo Berg", () => Box(f, "gender").SelectedItem = "Unknown");
            check("Age 0–20", "Ana Lima,Carl Vos,Gil Rocha", () => Num(f, "ageMax").Value = 20);
            check("CA 140–200", "Ben Carter,Dan Moreau", () => Num(f, "caMin").Value = 140);
            check("PA 160–200", "Ana Lima,Carl Vos,Gil Rocha", () => Num(f, "paMin").Value = 160);
            check("Headroom ≥55", "Carl Vos,Gil Rocha", () => Num(f, "gapMin").Value = 55);
            check("Role fit ≥70", "Ana Lima,Ben Carter", () => Num(f, "ratingMin").Value = 70);
            // Attribute ranges have no control of their own here, so the rule is written into the
            // dictionary and Filter is called directly.
            check("Pace 12–20", "Dan Moreau,Gil Rocha", () => { Get<Dictionary<string, int[]>>(f, "attributeRules")["Pace"] = new[] { 12, 20 }; TestSupport.Call(f, "Filter"); });
        }
    }

    [Fact]
    public void FilterQuotesTextKeepsUnknownAgesUntilAnAgeRangeAndWaitsWhileInitializing()
    {
        // One row loses its age, and another club gets a percent sign and an apostrophe, to test
        // unknown ages and literal matching.
        Snapshot snapshot = TestSupport.Players(); snapshot.Table.Rows[3]["Age"] = DBNull.Value; snapshot.Table.Rows[4]["Club"] = "50% O'Slavia";
        using (LiveScout f = TestSupport.Form())
        {
            // Filtering before any snapshot is loaded leaves the count label empty.
            TestSupport.Call(f, "Filter"); Assert.Equal("", Get<Label>(f, "countLabel").Text);
            TestSupport.Load(f, snapshot);
            Assert.Equal(8, Shown(f).Length);
            // Any age range drops the row whose age is unknown, leaving 7 of 8.
            Num(f, "ageMax").Value = 99; Assert.DoesNotContain("Dan Moreau", Shown(f)); Assert.Equal(7, Shown(f).Length);
            TestSupport.Call(f, "ResetFilters");
            // Percent and apostrophe match literally and case-insensitively; without the space,
            // "0%o" matches nothing, so % is not a wildcard.
            Text(f, "club").Text = "0% o'"; Pump(400); Assert.Equal(new[] { "Eva Novak" }, Shown(f));
            Text(f, "club").Text = "0%o"; Pump(400); Assert.Empty(Shown(f));
            // While initializing is set, control changes do not refilter: the empty result from
            // the last search stays on screen.
            TestSupport.Set(f, "initializing", true); Text(f, "club").Text = ""; Box(f, "position").SelectedItem = "GK"; Pump(400);
            Assert.Empty(Shown(f));
        }
    }

    [Fact]
    public void AChipRemovesItsFilterAndResetFiltersBringsEveryRowBack()
    {
        using (LiveScout f = Loaded())
        {
            Box(f, "foot").SelectedItem = "Right"; Box(f, "position").SelectedItem = "DC"; Box(f, "role").SelectedItem = "Centre-back";
            Assert.Equal(new[] { "Carl Vos" }, Shown(f));
            // Clicking a chip clears only its own filter and puts the position box back to its
            // first item.
            Click(Get<FlowLayoutPanel>(f, "searchChips").Controls.Cast<Control>().First(c => c.Text == "DC  ×"));
            Assert.Equal(0, Box(f, "position").SelectedIndex);
            Assert.Equal(new[] { "Ben Carter", "Carl Vos", "Dan Moreau", "Femi Ade" }, Shown(f));
            Assert.Contains("Foot: Right  ×", Chips(f)); Assert.DoesNotContain("DC", Chips(f));
            Click(All(f).OfType<Button>().First(b => b.Text == "Reset filters"));
            Assert.Equal(8, Shown(f).Length);
            Assert.Equal("", Chips(f));
            // Resetting also puts the role picker back to the winger preset.
            Assert.Equal("Heavy metal winger", Box(f, "role").SelectedItem);
        }
    }

    [Fact]
    public void RoleProfileDrivesRoleScoreCoverageAndThePreview()
    {
        using (LiveScout f = Loaded())
        {
            Select(f, "Ben Carter");
            // The winger weighs Pace, which Ana lacks: a partial coverage still carries a score.
            Assert.Equal(new object[] { 75, 92, 50 }, new[] { "Role score", "Coverage", "Growth gap" }.Select(c => Row(f, "Ana Lima")[c]));
            Assert.Equal(71, Row(f, "Ben Carter")["Role score"]);
            Box(f, "role").SelectedItem = "Advanced playmaker";
            Assert.Equal(new object[] { 65, 100 }, new[] { "Role score", "Coverage" }.Select(c => Row(f, "Ana Lima")[c]));
            Assert.Equal(72, Row(f, "Ben Carter")["Role score"]);
            // The preview label follows the selected row and the chosen role, with a CRLF between
            // the role name and the score.
            Assert.StartsWith("Advanced playmaker\r\n72/100 · 100% coverage", Get<Label>(f, "ratingLabel").Text);
        }
    }

    [Fact]
    public void SortOptionsOrderRowsAsLabelledAndASortChosenBeforeLoadWaits()
    {
        using (LiveScout f = Loaded())
        {
            ComboBox sort = Box(f, "searchSort");
            // Each key is chosen so that a correctly sorted view comes out ascending: sorts
            // labelled "highest" are negated, and UID is stored as uint, so it is cast before it
            // is compared.
            var keys = new Dictionary<string, Func<DataRowView, int>> { { "Role fit: highest", r => -(int)r["Role score"] }, { "Potential: highest", r => -(int)r["PA"] }, { "Ability: highest", r => -(int)r["CA"] },
                { "Age: youngest", r => (int)r["Age"] }, { "Headroom: highest", r => -(int)r["Growth gap"] }, { "Default order", r => (int)(uint)r["UID"] } };
            foreach (var key in keys)
            {
                sort.SelectedItem = key.Key; int[] order = Table(f).DefaultView.Cast<DataRowView>().Select(key.Value).ToArray();
                Assert.Equal(order.OrderBy(x => x), order);
            }
            sort.SelectedItem = "Name: A–Z"; Assert.Equal(Shown(f).OrderBy(n => n, StringComparer.Ordinal), Shown(f));
            // Writing DefaultView.Sort directly stands in for a header click; "Column sort" keeps
            // that order instead of replacing it.
            sort.SelectedItem = "Name: A–Z"; Table(f).DefaultView.Sort = "Name DESC"; sort.SelectedItem = "Column sort";
            Assert.Equal("Hugo Berg", Shown(f)[0]);
        }
        using (LiveScout f = TestSupport.Form())
        {
            // A sort chosen before any data exists is held in pendingSearchSort, applied on load,
            // and then cleared.
            Box(f, "searchSort").SelectedItem = "Age: youngest";
            TestSupport.Load(f, TestSupport.Players());
            Assert.Equal("Carl Vos", Shown(f)[0]);
            Assert.Null(Get<string>(f, "pendingSearchSort"));
        }
    }

    [Fact]
    public void ColumnViewsShowTheirColumns()
    {
        using (LiveScout f = Loaded())
        {
            DataGridView grid = Grid(f);
            Func<string[]> visible = () => grid.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).Select(c => c.Name).ToArray();
            string[] overview = { "Saved", "Name", "Age", "Position", "Club", "Nationality", "Foot", "Gender", "CA", "PA", "Role score", "Coverage", "Growth gap" };
            Assert.Equal(overview.OrderBy(n => n), visible().OrderBy(n => n));
            // 10 + 9 + 8 = 27, so each view adds exactly its group's attribute columns to the 13
            // overview columns, and "All attributes" adds all of them.
            var views = new Dictionary<string, int> { { "Technical", 10 }, { "Mental", 9 }, { "Physical", 8 }, { "All attributes", 27 } };
            foreach (var v in views)
            {
                Box(f, "view").SelectedItem = v.Key;
                string[] shown = visible();
                Assert.Equal(overview.Length + v.Value, shown.Length);
                Assert.Subset(new HashSet<string>(shown), new HashSet<string>(overview));
            }
            Box(f, "view").SelectedItem = "Physical";
            Assert.Contains("Pace", visible()); Assert.DoesNotContain("Crossing", visible()); Assert.DoesNotContain("UID", visible());
        }
    }

    [Fact]
    public void SavedSearchRoundTripSurvivesANewFormAndDeletes()
    {
        using (LiveScout f = Loaded())
        {
            // Saving without a name shows a message with an empty title; the answer clicks Save
            // only in the save dialog itself.
            Assert.Contains(" | Give this search a name.", Dialogs(() => TestSupport.Call(f, "SaveCurrentSearch"), d => { if (d.Text.Contains("Save recruitment")) Press(d, "Save search"); }));
            Box(f, "foot").SelectedItem = "Left"; Num(f, "ageMax").Value = 21;
            Dialogs(() => TestSupport.Call(f, "SaveCurrentSearch"), d => { All(d).OfType<TextBox>().First().Text = "Young left-footers"; Press(d, "Save search"); });
            // The named search is written as XML under the data root.
            Assert.Contains("Young left-footers", File.ReadAllText(Path.Combine(root, "saved-searches.xml")));
        }
        // A fresh form starts with all rows shown; applying the saved search restores both the
        // rows and the foot control.
        using (LiveScout f = Loaded())
        {
            Assert.Equal(8, Shown(f).Length);
            Dialogs(() => TestSupport.Call(f, "OpenSavedSearches"), d => Press(d, "Apply search"));
            Assert.Equal(new[] { "Ana Lima", "Gil Rocha" }, Shown(f));
            Assert.Equal("Left", Box(f, "foot").SelectedItem);
            // Delete is pressed in the list dialog, and the confirmation that follows is accepted
            // by setting its DialogResult to OK.
            var seen = Dialogs(() => TestSupport.Call(f, "OpenSavedSearches"), d => { if (d.Text.StartsWith("ObtaVo | Saved")) Press(d, "Delete"); else d.DialogResult = DialogResult.OK; });
            Assert.Contains(seen, s => s.EndsWith("Delete saved search ‘Young left-footers’?"));
            Assert.Empty(SavedSearchStore.Read());
        }
    }

    [Fact]
    public void FindSimilarRanksBySimilarityAndClears()
    {
        using (LiveScout f = Loaded())
        {
            Grid(f).ClearSelection();
            // With nothing selected, FindSimilar shows a message instead of its dialog.
            Assert.Contains(" | Select the player you want to find alternatives for.", Dialogs(() => TestSupport.Call(f, "FindSimilar")));
            Select(f, "Eva Novak");
            // Unchecks the first check box in the dialog before it searches.
            Dialogs(() => TestSupport.Call(f, "FindSimilar"), d => { All(d).OfType<CheckBox>().First().Checked = false; Press(d, "Find matches"); });
            DataRowView[] rows = Table(f).DefaultView.Cast<DataRowView>().ToArray();
            Assert.Equal(7, rows.Length); Assert.DoesNotContain("Eva Novak", Shown(f));
            // The source player is left out and the other seven are ordered by Similarity, highest
            // first.
            Assert.Equal(rows.Select(r => (double)r["Similarity"]).OrderByDescending(x => x), rows.Select(r => (double)r["Similarity"]));
            Assert.Contains("Like Eva Novak  ×", Chips(f));
            Assert.True(Grid(f).Columns["Similarity"].Visible);
            // Clearing brings back all eight rows, removes the chip, and hides the Similarity
            // column again.
            Click(Get<Button>(f, "clearSimilarButton"));
            Assert.Equal(8, Shown(f).Length); Assert.Equal("", Chips(f));
            Assert.False(Grid(f).Columns["Similarity"].Visible);
        }
    }

    [Fact]
    public void WhyThisScoreExplainsTheSelectedPlayer()
    {
        using (LiveScout f = Loaded())
        {
            Grid(f).ClearSelection();
            Assert.Contains(" | Select a player first.", Dialogs(() => TestSupport.Call(f, "ExplainSelected")));
            Select(f, "Ana Lima"); string text = null;
            Dialogs(() => TestSupport.Call(f, "ExplainSelected"), d => text = All(d).OfType<TextBox>().First().Text);
            Assert.Contains("Pace: missing × weight 2", text);
            // 92.3 is the coverage that the grid showed rounded to 92 for the same player and
            // role.
            Assert.Contains("coverage 92.3% weighted", text);
        }
    }

    [Fact]
    public void CustomRoleBuilderSavesAndActivatesTheRole()
    {
        using (LiveScout f = Loaded())
        {
            // Opens the role builder, types the name, sets Pace to the given weight and every
            // other attribute to 0, and presses save. It returns the messages of any dialogs that
            // appeared.
            Func<string, int, List<string>> build = (name, pace) => Dialogs(() => TestSupport.Call(f, "EditRole"), d => {
                if (!d.Text.Contains("Custom role builder")) return;
                All(d).OfType<TextBox>().First().Text = name;
                DataTable weights = (DataTable)All(d).OfType<DataGridView>().First().DataSource;
                foreach (DataRow r in weights.Rows) r["Weight"] = (string)r["Attribute"] == "Pace" ? pace : 0;
                Press(d, "Save and use role"); });
            // A weight of 11 and an empty name are both refused with a message, and neither
            // attempt writes the roles file.
            List<string> seen = build("Sprinter", 11).Concat(build("", 5)).ToList();
            Assert.Contains(" | Use whole-number weights from 0 to 10.", seen); Assert.Contains(" | Give your role a name (1-60 characters).", seen);
            Assert.False(File.Exists(Path.Combine(root, "custom-roles.tsv")));
            build("Sprinter", 10);
            Assert.Equal("Custom: Sprinter", Box(f, "role").SelectedItem);
            Assert.True(File.Exists(Path.Combine(root, "custom-roles.tsv")));
            // Ana has no Pace: with nothing weighted present there is no score at all.
            Assert.Equal(DBNull.Value, Row(f, "Ana Lima")["Role score"]); Assert.Equal(0, Row(f, "Ana Lima")["Coverage"]);
            // With only Pace weighted, a score of 55 means this player's Pace is 11: 11 × 5 = 55.
            Assert.Equal(new object[] { 55, 100 }, new[] { "Role score", "Coverage" }.Select(c => Row(f, "Ben Carter")[c]));
        }
        // A new form lists the custom role, so the role is read back from custom-roles.tsv.
        using (LiveScout f = TestSupport.Form()) Assert.Contains("Custom: Sprinter", Box(f, "role").Items.Cast<object>());
    }

    [Fact]
    public void ExportWritesTheShownOrSelectedPlayersAsQuotedCsv()
    {
        Snapshot snapshot = TestSupport.Players(); snapshot.Table.Rows[1]["Club"] = "Leeds, \"United\"";
        using (LiveScout f = Loaded(snapshot))
        {
            Func<Action, string[]> export = act => { string path = Path.Combine(root, Guid.NewGuid().ToString("N") + ".csv");
                // Types the target path into the editable combo box of the save dialog, then
                // presses Save.
                Dialogs(act, d => { All(d).OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = path; Press(d, "Save"); });
                return File.ReadAllLines(path); };
            Box(f, "foot").SelectedItem = "Right";
            string[] lines = export(() => Click(Get<Button>(f, "export")));
            // The Right-foot filter leaves four players, so the file has a header plus four rows;
            // only shown rows are exported.
            Assert.Equal(5, lines.Length);
            Assert.StartsWith("UID,Name,Club,Nationality,Age,Position,Foot,Gender,Gender source,CA,PA,Crossing,", lines[0]);
            // A club containing a comma and quotes is wrapped in quotes, with each inner quote
            // doubled.
            Assert.StartsWith("1002,Ben Carter,\"Leeds, \"\"United\"\"\",England,27,ST,Right,", lines[1]);
            Select(f, "Dan Moreau", "Femi Ade");
            ToolStripItem item = Get<ContextMenuStrip>(f, "searchMenu").Items.Cast<ToolStripItem>().First(i => i.Text == "Export selected players…");
            lines = export(() => item.PerformClick());
            Assert.Equal(3, lines.Length); Assert.Contains(lines, l => l.StartsWith("1006,Femi Ade,Leeds,Nigeria,24,\"DR, WBR\",Right,"));
            // Null becomes an empty field. A value is quoted only when it contains a comma, a
            // quote or a line break, and its quotes are doubled.
            Assert.Equal(new[] { "", "plain", "\"a,b\"", "\"say \"\"hi\"\"\"", "\"two\r\nlines\"" }, new[] { null, "plain", "a,b", "say \"hi\"", "two\r\nlines" }.Select(v => (string)TestSupport.Call(f, "Csv", v)));
        }
    }

    [Fact]
    public void DashboardCardsAndCountsFollowTheLoadedPlayers()
    {
        using (LiveScout f = Loaded())
        {
            // The dashboard updates only after the message loop has run.
            Pump(400);
            LensStatCard[] kpis = Get<LensStatCard[]>(f, "kpis"); LensPlayerCard[] cards = Get<LensPlayerCard[]>(f, "featured");
            Assert.Equal(new[] { "8", "3", "0", "—" }, kpis.Select(k => k.Value));
            Assert.Equal("8 match your search", kpis[0].Detail);
            Assert.Equal(new[] { "Ben Carter", "Dan Moreau", "Eva Novak" }, cards.Select(c => c.Player));
            Text(f, "search").Text = "leeds"; Pump(600);
            Assert.Equal("2 match your search", kpis[0].Detail); Assert.Equal("0", kpis[1].Value);
            // When fewer candidates qualify after a search, the leftover card shows a placeholder
            // text instead of a player.
            Assert.Equal(new[] { "Ben Carter", "Femi Ade", "No qualifying candidate" }, cards.Select(c => c.Player));
        }
    }

    [Fact]
    public void KeyboardShortcutsFocusSearchReloadOpenAndCompare()
    {
        // Set before the form is created and shown.
        ProductServices.Preferences.OnboardingComplete = true;
        using (LiveScout f = Loaded())
        {
            f.Show(); Pump(200);
            Action<Keys> key = k => TestSupport.Call(f, "OnKeyDown", new KeyEventArgs(k));
            key(Keys.Control | Keys.F); Assert.Same(Text(f, "search"), f.ActiveControl);
            // Return with the search box focused opens nothing; only the grid acts on Return.
            Assert.Empty(Dialogs(() => key(Keys.Return)));
            // F5 tries to reload from the game and, with no game running, reports that in the
            // status label.
            key(Keys.F5); Assert.StartsWith("Football Manager is not running", Get<Label>(f, "status").Text);
            Select(f, "Ana Lima", "Ben Carter"); Grid(f).Focus();
            // One dialog: the player's profile, or its recovery view while the profile's own members are still missing.
            Assert.Single(Dialogs(() => key(Keys.Return)));
            // Ctrl+Return opens no dialog; it puts both selected players into the comparison
            // selection.
            Grid(f).Focus(); Assert.Empty(Dialogs(() => key(Keys.Control | Keys.Return)));
            Assert.Equal(2, Get<CompareSelection>(f, "decisionSelection").Ids.Count);
        }
    }
}
