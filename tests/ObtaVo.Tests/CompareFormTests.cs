/*
 * Drives the live scouting form through the compare workflow as a user would: it selects grid
 * rows, clicks context-menu entries and buttons, and reads back the tray, the compare page's tabs,
 * the summary text and the radar. Each test builds its own loaded form through Loaded, so no tray
 * or page state carries over between tests. The helpers find controls by type and exact caption,
 * and they pump the message loop with Application.DoEvents after each click so that handlers and
 * bindings have run before anything is asserted. Refusals appear as modal messages, and their text
 * is captured through TestSupport.Modal and compared word for word.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

/// <summary>The compare jobs as a user runs them: the tray, "Compare selected" and the Compare page.</summary>
public class CompareFormTests
{
    public CompareFormTests() { TestSupport.DataRoot(); }

    static LiveScout Loaded()
    {
        LiveScout form = null;
        TestSupport.Modal(() => form = TestSupport.ShownForm()); // a fresh data root opens the welcome dialog first
        TestSupport.Load(form, TestSupport.Players());
        return form;
    }

    /// <summary>
    /// Rows are matched by the Name column of each row's bound DataRowView, so the grid's sort
    /// order does not matter. Any earlier selection is cleared first, so only the named rows end up
    /// selected, and a name that is not in the grid is ignored without error.
    /// </summary>
    static void Select(LiveScout form, params string[] names)
    {
        DataGridView grid = TestSupport.Get<DataGridView>(form, "grid");
        grid.ClearSelection();
        foreach (DataGridViewRow row in grid.Rows)
            if (names.Contains(Convert.ToString(((DataRowView)row.DataBoundItem)["Name"]))) row.Selected = true;
    }

    /// <summary>
    /// Returns the names in the tray's own order: Ids gives the order and Names maps each id to its
    /// display name. Tests that only check membership sort the result, while ComparePageTabs uses
    /// this order as the column position of each player.
    /// </summary>
    static List<string> Tray(LiveScout form)
    {
        CompareSelection selection = TestSupport.Get<CompareSelection>(form, "decisionSelection");
        return selection.Ids.Select(id => selection.Names[id]).ToList();
    }

    /// <summary>
    /// Clicks the search grid's context-menu entry whose text matches exactly and pumps messages so
    /// its effects can be seen. An unknown caption throws with the caption as its message, so a
    /// renamed entry fails the test clearly.
    /// </summary>
    static void Menu(LiveScout form, string item)
    {
        foreach (ToolStripItem entry in TestSupport.Get<ContextMenuStrip>(form, "searchMenu").Items)
            if (entry.Text == item) { entry.PerformClick(); Application.DoEvents(); return; }
        throw new InvalidOperationException(item);
    }

    /// <summary>
    /// Walks the tree depth-first and yields every descendant of type T, including controls nested
    /// inside other T controls; root itself is never yielded.
    /// </summary>
    static IEnumerable<T> All<T>(Control root) where T : Control
    {
        foreach (Control child in root.Controls)
        {
            if (child is T) yield return (T)child;
            foreach (T inner in All<T>(child)) yield return inner;
        }
    }

    /// <summary>
    /// First throws if no button with exactly this caption exists under root; when several match,
    /// the first one in depth-first order is clicked.
    /// </summary>
    static void Click(Control root, string caption)
    {
        All<Button>(root).First(b => b.Text == caption).PerformClick();
        Application.DoEvents();
    }

    /// <summary>
    /// Lookups for tabs, the radar and the summary are scoped under this panel, so that controls of
    /// the same type elsewhere on the form are not picked up.
    /// </summary>
    static Control Page(LiveScout form) { return TestSupport.Get<Panel>(form, "comparePage"); }

    /// <summary>
    /// Expects exactly one TabControl on the page and exactly one grid on each tab; Single throws
    /// if either expectation is broken.
    /// </summary>
    static DataGridView Tab(LiveScout form, string name)
    {
        TabControl tabs = All<TabControl>(Page(form)).Single();
        tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().Single(p => p.Text == name); // its grid binds once shown
        Application.DoEvents();
        return All<DataGridView>(tabs.SelectedTab).Single();
    }

    /// <summary>
    /// Drops the first cell, which holds the metric label, so index i is the i-th player column.
    /// Single fails if the label is missing or appears twice.
    /// </summary>
    static string[] Row(DataGridView grid, string metric)
    {
        DataGridViewRow row = grid.Rows.Cast<DataGridViewRow>().Single(r => Convert.ToString(r.Cells[0].Value) == metric);
        return row.Cells.Cast<DataGridViewCell>().Skip(1).Select(c => Convert.ToString(c.Value)).ToArray();
    }

    /// <summary>The columns whose cell the page shades as the best value of that metric row.</summary>
    static int[] Marked(DataGridView grid, string metric)
    {
        // The shading is not stored in the cells, so the helper listens to CellFormatting while it
        // reads each player cell and records a column when the handler has left the highlight
        // colour 20,65,65. Subtracting 1 turns the grid column into a player index, the same index
        // that Row and Tray use.
        int index = grid.Rows.Cast<DataGridViewRow>().Single(r => Convert.ToString(r.Cells[0].Value) == metric).Index;
        var marked = new List<int>();
        DataGridViewCellFormattingEventHandler seen = (s, e) => { if (e.CellStyle.BackColor == Color.FromArgb(20, 65, 65)) marked.Add(e.ColumnIndex - 1); };
        grid.CellFormatting += seen;
        // Reading FormattedValue raises CellFormatting for that cell; the value itself is thrown
        // away.
        for (int c = 1; c < grid.ColumnCount; c++) { object shown = grid.Rows[index].Cells[c].FormattedValue; }
        // Detached again so that later formatting passes do not keep adding to this list.
        grid.CellFormatting -= seen;
        return marked.ToArray();
    }

    /// <summary>
    /// The tray holds at most three players: its label reads 3 / 3 and each entry gets a removal
    /// button captioned with the name and a cross. A fourth add from the menu is refused with a
    /// modal message, and the tray stays as it was.
    /// </summary>
    [Fact]
    public void ContextMenuAddsToTheTrayAndAFourthIsRefused()
    {
        using (LiveScout form = Loaded())
        {
            Select(form, "Carl Vos", "Eva Novak", "Hugo Berg");
            Menu(form, "Add selected to comparison tray");
            Assert.Equal(new[] { "Carl Vos", "Eva Novak", "Hugo Berg" }, Tray(form).OrderBy(n => n));
            FlowLayoutPanel tray = TestSupport.Get<FlowLayoutPanel>(form, "compareTray");
            Assert.Contains(All<Label>(tray), l => l.Text == "COMPARE · 3 / 3");
            Assert.Contains(All<Button>(tray), b => b.Text == "Eva Novak  ×");
            Assert.True(tray.Height > 0);

            Select(form, "Ben Carter");
            Assert.Equal("Maximum 3 players. Remove a player from the comparison tray first.", TestSupport.Modal(() => Menu(form, "Add selected to comparison tray")));
            Assert.DoesNotContain("Ben Carter", Tray(form));
        }
    }

    /// <summary>
    /// The tray's Add player button opens a picker. Typing Slavia filters it down to one row, and
    /// adding that row puts Eva Novak after Carl Vos; the unsorted comparison checks this order.
    /// When the tray is full, this path refuses with its own wording, which differs from the
    /// menu's.
    /// </summary>
    [Fact]
    public void TrayPickerFindsAndAddsAPlayerAndRefusesWhenFull()
    {
        using (LiveScout form = Loaded())
        {
            Select(form, "Carl Vos");
            Menu(form, "Add selected to comparison tray");
            FlowLayoutPanel tray = TestSupport.Get<FlowLayoutPanel>(form, "compareTray");
            // The lambda acts on the picker while it is open; the text returned is checked below
            // by its ending only.
            string title = TestSupport.Modal(() => Click(tray, "Add player"), picker =>
            {
                All<TextBox>(picker).Single().Text = "Slavia";
                DataGridView pick = All<DataGridView>(picker).Single();
                Assert.Equal(1, pick.Rows.Count);
                // Rows[0] is the only row left after filtering, and setting CurrentCell marks the
                // row that the Add button acts on.
                pick.CurrentCell = pick.Rows[0].Cells["Name"];
                Click(picker, "Add to comparison");
            });
            Assert.EndsWith("Add player to comparison", title);
            Assert.Equal(new[] { "Carl Vos", "Eva Novak" }, Tray(form));

            Select(form, "Hugo Berg");
            Menu(form, "Add selected to comparison tray");
            Assert.Equal("Maximum 3 players. Remove or replace one first.", TestSupport.Modal(() => Click(tray, "Add player")));
            Assert.Equal(3, Tray(form).Count);
        }
    }

    /// <summary>
    /// One selected row is refused and leaves the tray empty, while two rows fill the tray and
    /// switch premiumPage to Compare. A later three-row compare from the context menu replaces the
    /// two players instead of adding to them.
    /// </summary>
    [Fact]
    public void CompareSelectedTakesTwoOrThreeRowsAndOpensThePage()
    {
        using (LiveScout form = Loaded())
        {
            Select(form, "Carl Vos");
            Assert.Equal("Select two or three players to compare.", TestSupport.Modal(() => Click(form, "Compare selected")));
            Assert.Empty(Tray(form));

            Select(form, "Carl Vos", "Eva Novak");
            Click(form, "Compare selected");
            Assert.Equal("Compare", TestSupport.Get<string>(form, "premiumPage"));
            Assert.True(Page(form).Visible);
            Assert.Equal(new[] { "Carl Vos", "Eva Novak" }, Tray(form).OrderBy(n => n));

            // Three rows replace the two, from the grid's context menu.
            Select(form, "Ben Carter", "Femi Ade", "Hugo Berg");
            Menu(form, "Compare selected players (2–3)");
            Assert.Equal(new[] { "Ben Carter", "Femi Ade", "Hugo Berg" }, Tray(form).OrderBy(n => n));
            // After the label column, the Overview grid has one column per tray player, headed by
            // that player's name.
            Assert.Equal(new[] { "Ben Carter", "Femi Ade", "Hugo Berg" }, Tab(form, "Overview").Columns.Cast<DataGridViewColumn>().Skip(1).Select(c => c.HeaderText).OrderBy(n => n));

            // Renders the radar offscreen and collects every pixel. Each colour in
            // CompareRadar.Colours must appear within a summed RGB distance below 60; for example,
            // a drawn (200,100,40) matches (210,110,50) at distance 10+10+10 = 30.
            CompareRadar radar = All<CompareRadar>(Page(form)).Single();
            using (var image = new Bitmap(radar.Width, radar.Height))
            {
                radar.DrawToBitmap(image, new Rectangle(Point.Empty, radar.Size));
                var drawn = new List<Color>();
                for (int x = 0; x < image.Width; x++) for (int y = 0; y < image.Height; y++) drawn.Add(image.GetPixel(x, y));
                // Each outline shows in its colour, tinted at most by the translucent fills drawn over it.
                Assert.All(CompareRadar.Colours, c => Assert.Contains(drawn, d => Math.Abs(d.R - c.R) + Math.Abs(d.G - c.G) + Math.Abs(d.B - c.B) < 60));
            }
        }
    }

    [Fact]
    public void ComparePageTabsShowEachPlayerMarkTheBestAndNameTheLeaders()
    {
        using (LiveScout form = Loaded())
        {
            Select(form, "Carl Vos", "Eva Novak", "Hugo Berg");
            Menu(form, "Compare selected players (2–3)");
            List<string> order = Tray(form);
            // Player indexes come from the tray order, because the Overview columns follow it.
            int carl = order.IndexOf("Carl Vos"), hugo = order.IndexOf("Hugo Berg");

            DataGridView overview = Tab(form, "Overview");
            Assert.Equal("135", Row(overview, "Current ability /200")[hugo]);
            // Hugo's 135 is the top current ability, so his column is the only one marked; in the
            // age row only Carl, the youngest, is marked.
            Assert.Equal(new[] { hugo }, Marked(overview, "Current ability /200"));
            Assert.Equal(new[] { carl }, Marked(overview, "Age · youngest highlighted"));
            // A dash marks a missing value, so each of the three players needs at least one known
            // physical attribute.
            Assert.All(Row(overview, "Physical mean /20"), v => Assert.NotEqual("—", v));

            string summary = All<RichTextBox>(Page(form)).Single(r => r.Text.StartsWith("Role fit")).Text;
            Assert.Contains("Current ability: Hugo Berg (135)", summary);
            Assert.Contains("Potential: Carl Vos (160)", summary);
            Assert.Contains("Youngest: Carl Vos (17)", summary);

            // Carl, Eva and Hugo hold equal values in 18 of the 27 attributes.
            DataGridView attributes = Tab(form, "Attributes");
            Assert.Equal(27, attributes.Rows.Count);
            All<CheckBox>(Page(form)).Single(c => c.Text.StartsWith("Show differences only")).Checked = true;
            Application.DoEvents();
            // The grid is fetched again through Tab after the checkbox change and DoEvents, so the
            // count reflects the filtered rows.
            Assert.Equal(9, Tab(form, "Attributes").Rows.Count);

            DataGridView roles = Tab(form, "Roles");
            // Centre-back must have a score for every player, while Holding midfielder only needs
            // a score for at least one of them.
            Assert.All(Row(roles, "Centre-back /100"), v => Assert.NotEqual("—", v));
            Assert.Contains(Row(roles, "Holding midfielder /100"), v => v != "—");

            // The +70 is the headroom, potential minus current ability; with Carl's potential of
            // 160 from the summary, it means a current ability of 90.
            Assert.StartsWith("Development prospect · +70", Row(Tab(form, "Development"), "Development classification")[carl]);
        }
    }

    [Fact]
    public void SharedRoleModelDrivesTheActiveRoleRows()
    {
        // A saved custom role, loaded at start as "Custom: Runner" (stamina 3, work rate 2).
        string weights = string.Join(",", Schema.AttrNames.Select(a => a == "Stamina" ? "3" : a == "Work Rate" ? "2" : "0"));
        // The line holds the base64 of the name, a tab, then one weight per attribute in
        // Schema.AttrNames order. The file must exist before Loaded runs so that the role can be
        // picked below.
        File.WriteAllText(AppPaths.In("custom-roles.tsv"), Convert.ToBase64String(Encoding.UTF8.GetBytes("Runner")) + "\t" + weights + "\n");
        using (LiveScout form = Loaded())
        {
            Select(form, "Carl Vos", "Eva Novak", "Hugo Berg");
            Menu(form, "Compare selected players (2–3)");
            // Choosing a model in the compare page's combo must also change the main form's role
            // combo. The Overview's active-role row must then equal that model's row on the Roles
            // tab, with no player left without a score.
            foreach (string model in new[] { "Centre-back", "Custom: Runner" })
            {
                All<ComboBox>(Page(form)).Single(c => c.Items.Contains("Centre-back")).SelectedItem = model;
                Application.DoEvents();
                Assert.Equal(model, Convert.ToString(TestSupport.Get<ComboBox>(form, "role").SelectedItem));
                string[] fits = Row(Tab(form, "Overview"), "TL score · active role /100");
                Assert.Equal(Row(Tab(form, "Roles"), model + " /100"), fits);
                Assert.DoesNotContain("—", fits);
            }
            // After the loop the custom role is active, so its scores must differ from
            // Centre-back's; this shows the Overview row follows the chosen model.
            Assert.NotEqual(Row(Tab(form, "Roles"), "Centre-back /100"), Row(Tab(form, "Overview"), "TL score · active role /100"));
        }
    }

    /// <summary>
    /// Clearing empties the tray, collapses its panel to zero height and puts the page back into
    /// its empty state: an add-candidate label, the two-player prompt in the summary and a radar
    /// with no players.
    /// </summary>
    [Fact]
    public void ClearComparisonEmptiesTrayAndPage()
    {
        using (LiveScout form = Loaded())
        {
            Select(form, "Carl Vos", "Eva Novak");
            Click(form, "Compare selected");
            Click(Page(form), "Clear comparison");
            Assert.Empty(Tray(form));
            Assert.Equal(0, TestSupport.Get<FlowLayoutPanel>(form, "compareTray").Height);
            Assert.Contains(All<Label>(Page(form)), l => l.Text == "ADD A CANDIDATE");
            Assert.Contains(All<RichTextBox>(Page(form)), r => r.Text.StartsWith("Add at least two players"));
            Assert.Empty(All<CompareRadar>(Page(form)).Single().Players);
        }
    }
}
