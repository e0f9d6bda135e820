/*
 * Drives the LiveScout form to test the player profile, its role analysis, the shortlist button
 * and portrait lookup. Tests load a players snapshot through TestSupport, reach private fields and
 * methods by name with Get, Set and Call, and open a profile either by raising the grid's
 * protected click handler or by calling OpenPlayerProfile. Each Dialogs block receives handlers
 * for the modal dialogs in the order they appear and records their titles in Seen. Values are
 * captured inside the handlers and checked once the dialogs have closed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class ProfileTests
{
    readonly string root;
    public ProfileTests() { root = TestSupport.DataRoot(); }

    const string Title = " | ObtaVo recruitment profile";

    /// <summary>
    /// Walks depth-first over every descendant, parent before children, without yielding c itself.
    /// </summary>
    static IEnumerable<Control> All(Control c) { foreach (Control child in c.Controls) { yield return child; foreach (Control inner in All(child)) yield return inner; } }
    /// <summary>
    /// Joins the text of every RichTextBox on the page. Carriage returns are removed so the checks
    /// can use \n alone.
    /// </summary>
    static string PageText(TabPage page) { return string.Join("\n", All(page).OfType<RichTextBox>().Select(b => b.Text)).Replace("\r", ""); }

    [Fact]
    public void NameClickOpensTheProfileWithItsTabsAndThePlayersValuesWithoutAWorkspace()
    {
        using (LiveScout form = TestSupport.Form())
        {
            TestSupport.Load(form, TestSupport.Players());
            DataGridView grid = TestSupport.Get<DataGridView>(form, "grid");
            DataGridViewRow ben = grid.Rows.Cast<DataGridViewRow>().First(r => Convert.ToString(((DataRowView)r.DataBoundItem)["Name"]) == "Ben Carter");
            // A one-click left-button event at offset 5,5 on that player's Name cell.
            var click = new DataGridViewCellMouseEventArgs(grid.Columns["Name"].Index, ben.Index, 5, 5, new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
            // OnCellMouseClick is protected, so reflection invokes it to take the same path as a
            // real click on the cell.
            MethodInfo raise = typeof(DataGridView).GetMethod("OnCellMouseClick", BindingFlags.NonPublic | BindingFlags.Instance);
            // These are filled inside the dialog handler and checked after it returns. saveEnabled
            // starts true, so the final check proves the handler found the button disabled.
            string[] tabs = null; var pages = new Dictionary<string, string>(); string fit = null; bool saveEnabled = true; Dictionary<string, int?> shown = null;
            Dialogs dialogs;
            using (dialogs = new Dialogs(dialog => {
                TabControl tabControl = All(dialog).OfType<TabControl>().Single();
                tabs = tabControl.TabPages.Cast<TabPage>().Select(p => p.Text).ToArray();
                foreach (TabPage page in tabControl.TabPages) pages[page.Text] = PageText(page);
                // Switching to the Attributes tab and pumping events lets its layout run before
                // the rows are measured.
                tabControl.SelectedIndex = 1; Application.DoEvents();
                // Only rows with a height that end inside their parent count, so the key check
                // below needs every attribute to show without scrolling.
                shown = All(tabControl.TabPages[1]).OfType<LensAttributeRow>().Where(r => r.Height > 0 && r.Bottom <= r.Parent.Height).ToDictionary(r => r.AttributeName, r => r.Value);
                fit = All(dialog).OfType<LensMetricTile>().Single(t => t.Caption == "CUSTOM ROLE FIT").Value;
                saveEnabled = Dialogs.Find<Button>(dialog, b => b.Text == "Select stable save").Enabled;
                dialog.Close();
            })) raise.Invoke(grid, new object[] { click });
            Assert.Equal(new[] { "Ben Carter" + Title }, dialogs.Seen);
            Assert.Equal(new[] { "Overview", "Attributes", "Roles", "Development", "Analysis", "Details" }, tabs);
            DataRow row = ((DataRowView)ben.DataBoundItem).Row;
            string role = Convert.ToString(TestSupport.Get<ComboBox>(form, "role").SelectedItem);
            // The expected figures come from the form's own AnalysisForRole for the selected role,
            // and the tile must show that score rounded to one decimal.
            PlayerAnalysis expected = (PlayerAnalysis)TestSupport.Call(form, "AnalysisForRole", row, role);
            Assert.Equal(Math.Round(expected.Score, 1) + " / 100", fit);
            Assert.Equal(Schema.AttrNames.OrderBy(a => a), shown.Keys.OrderBy(a => a));
            Assert.Equal(Convert.ToInt32(row["Finishing"]), shown["Finishing"]);
            Assert.Contains("Injury proneness: not mapped\nConsistency: not mapped\nImportant consistency: not mapped", pages["Overview"]);
            Assert.Contains("Admin notes: not mapped", pages["Overview"]);
            Assert.Contains("History 0 report(s)", pages["Overview"]);
            Assert.Contains("Adaptability not mapped · Ambition not mapped", pages["Overview"]);
            Assert.Contains("Stage · At or near potential · CA 150", pages["Overview"]);
            Assert.Contains("ST · " + role + "\nScore " + Math.Round(expected.Score, 1), pages["Roles"]);
            Assert.Contains("Recommendation: " + expected.Recommendation, pages["Analysis"]);
            Assert.False(saveEnabled);
        }
    }

    [Fact]
    public void AnalysisForRoleScoresThePresetAndTheCustomRoleByTheirOwnWeights()
    {
        Snapshot snapshot = TestSupport.Players();
        // Row 0 gets every attribute at 12, then Marking 8, Pace missing, Stamina 15 and CA 140,
        // so each weight's effect can be traced.
        DataRow ana = snapshot.Table.Rows[0];
        foreach (string name in Schema.AttrNames) ana[name] = 12;
        ana["Marking"] = 8; ana["Pace"] = DBNull.Value; ana["Stamina"] = 15; ana["CA"] = 140;
        using (LiveScout form = TestSupport.Form())
        {
            TestSupport.Load(form, snapshot);
            // A custom role is added straight into the private dictionary and requested by its
            // name with a Custom: prefix.
            TestSupport.Get<Dictionary<string, Dictionary<string, int>>>(form, "customRoles")["Engine"] = new Dictionary<string, int> { { "Stamina", 5 }, { "Passing", 5 } };
            DataRow row = TestSupport.Get<DataTable>(form, "table").Rows[0];

            var back = (PlayerAnalysis)TestSupport.Call(form, "AnalysisForRole", row, "Centre-back");
            // Weights 16; Pace (1) is missing and Marking (2) is 8/20: score 172/15 × 5.
            Assert.Equal(172.0 / 15 * 5, back.Score, 6); Assert.Equal(back.Score, back.Tactical);
            // Confidence 93.75 is 15 of 16 weight present, and the risk line shows it rounded to
            // 93.8%.
            Assert.Equal(93.75, back.Confidence, 6); Assert.Equal(18.75, back.RiskPenalty, 6);
            Assert.Equal(70, back.Readiness, 6); Assert.Equal(32.5, back.Upside, 6); Assert.Equal(15, back.Stamina);
            Assert.Equal("Development prospect · +30 headroom", back.Stage);
            Assert.Equal("AML · Centre-back", back.Position + " · " + back.SelectedPrimaryRole);
            Assert.Equal(new[] { "Missing role inputs · 93.8% weighted coverage", "Marking 8/20 · weighted in Centre-back" }, back.Risk);
            Assert.Equal("REVIEW DATA", back.Recommendation);
            Assert.Equal(new KeyValuePair<string, int>("Stamina", 15), back.Values.First());
            Assert.Equal(new[] { "Stamina 15/20" }, back.ModelStrengths);

            var engine = (PlayerAnalysis)TestSupport.Call(form, "AnalysisForRole", row, "Custom: Engine");
            // Engine weights Stamina and Passing at 5 each: (15 × 5 + 12 × 5) / 10 = 13.5 of 20,
            // and 13.5 × 5 is 67.5. Both inputs are present, so confidence is 100 and there is no
            // penalty.
            Assert.Equal(67.5, engine.Score, 6); Assert.Equal(100, engine.Confidence, 6); Assert.Equal(0, engine.RiskPenalty, 6);
            // 0.9 × 70 + 0.1 × 67.5 = 63 + 6.75 = 69.75.
            Assert.Equal(0.9 * 70 + 0.1 * 67.5, engine.Readiness, 6);
            Assert.Empty(engine.Risk);
            Assert.Equal("DEVELOP", engine.Recommendation);
            Assert.StartsWith("Custom: Engine scores 67.5/100", engine.Explanation);
        }
    }

    [Fact]
    public void ShortlistButtonAddsAndRemovesThePlayerOnTheActiveList()
    {
        using (LiveScout form = TestSupport.Form())
        {
            TestSupport.Load(form, TestSupport.Players());
            WorkspaceStore workspace = WorkspaceStore.Create("Career");
            // The workspace goes into the private field, and FillLists refreshes the list controls
            // before the profile opens.
            TestSupport.Set(form, "workspace", workspace); TestSupport.Call(form, "FillLists");
            // Row 4 is the player whose UID, 1005, is looked up in Targets below.
            DataRow eva = TestSupport.Get<DataTable>(form, "table").Rows[4];
            var texts = new List<string>(); bool added = false, saved = false;
            // Pairs the shortlist button's text with that of the last button beside Compare, which
            // shows the target-list state.
            Func<Form, string> buttons = d => Dialogs.Find<Button>(d, b => b.Text.Contains("shortlist")).Text + " · " + Dialogs.Find<Button>(d, b => b.Text == "Compare").Parent.Controls.OfType<Button>().Last().Text;
            Dialogs dialogs;
            // Six handlers for six dialogs in turn: the profile, the removal confirmation, the
            // profile again, a confirmation, the recovery view and the profile once more.
            using (dialogs = new Dialogs(
                profile => {
                    texts.Add(buttons(profile));
                    Dialogs.Find<Button>(profile, b => b.Text == "Add to shortlist").PerformClick();
                    // The workspace is reopened from its file, so this proves the click committed
                    // to disk.
                    added = WorkspaceStore.Open(workspace.PathName).Data.Tables["Targets"].Rows.Find(new object[] { ScoutWorkspace.DefaultListName, 1005u }) != null;
                    saved = (bool)eva["Saved"];
                    texts.Add(buttons(profile));
                    Dialogs.Click(profile, "Remove shortlist");
                },
                confirm => Dialogs.Click(confirm, "OK"),
                profile => {
                    texts.Add(buttons(profile));
                    // The list now holds UID 1005 under another player's identity (a workspace of another save).
                    workspace.Commit(TargetWorkflow.Add(workspace.Data.Copy(), ScoutWorkspace.DefaultListName, 1005u, "Eva Novakova", "", "", "MC", DateTime.UtcNow).Table.DataSet);
                    Dialogs.Click(profile, "Add to shortlist");
                },
                confirm => Dialogs.Click(confirm, "OK"),
                recovery => recovery.Close(),
                profile => profile.Close()))
                TestSupport.Call(form, "OpenPlayerProfile", eva);
            Assert.True(added); Assert.True(saved);
            Assert.Equal(new[] { "Add to shortlist · Add to target list", "Remove shortlist · Watching", "Add to shortlist · Add to target list" }, texts);
            // The second title is the removal confirmation, for the one target added above.
            Assert.Equal(6, dialogs.Seen.Count); Assert.StartsWith("Remove 1 existing target(s)", dialogs.Seen[1]);
            // The other identity's entry is refused in the recovery view, and the profile stays open.
            Assert.Equal("ObtaVo · Recovery", dialogs.Seen[4]);
            Assert.Equal("Eva Novakova", WorkspaceStore.Open(workspace.PathName).Data.Tables["Targets"].Rows.Cast<DataRow>().Single()["PlayerName"]);
            Assert.False((bool)eva["Saved"]);
        }
    }

    [Fact]
    public void PortraitsComeFromConfigMappingsOrUidFilenamesInsideTheChosenFolder()
    {
        // Two portrait folders: a pack whose config.xml maps paths to person IDs, and a folder of
        // UID-named images.
        string pack = Path.Combine(root, "pack"), faces = Path.Combine(root, "faces");
        Directory.CreateDirectory(Path.Combine(pack, "people")); Directory.CreateDirectory(faces);
        using (var image = new Bitmap(4, 6))
        {
            image.Save(Path.Combine(pack, "people", "ana.png"), ImageFormat.Png);
            image.Save(Path.Combine(root, "outside.png"), ImageFormat.Png);
            image.Save(Path.Combine(faces, "1002.png"), ImageFormat.Png);
        }
        // The first mapping names people/ana without an extension and still loads ana.png. The
        // second climbs out of the pack with .. and must not be indexed.
        File.WriteAllText(Path.Combine(pack, "config.xml"), "<record><list id=\"maps\">" +
            "<record from=\"people/ana\" to=\"graphics/pictures/person/r-1001/portrait\"/>" +
            "<record from=\"../outside.png\" to=\"graphics/pictures/person/r-1003/portrait\"/></list></record>");

        FaceLibrary.Configure(pack);
        // Configure records the chosen folder in portrait-folder.txt under the data root.
        Assert.Equal(pack, File.ReadAllText(Path.Combine(root, "portrait-folder.txt")));
        // The status is polled for up to 100 × 50 ms, which is 5 s, until it reports the index.
        for (int i = 0; i < 100 && !FaceLibrary.Status.Contains("indexed"); i++) Thread.Sleep(50);
        // Only the mapping inside the pack counts, so 1003 finds no image.
        Assert.StartsWith("1 mapped portraits indexed from 1 config file(s).", FaceLibrary.Status);
        using (Image ana = FaceLibrary.Load(1001)) Assert.Equal(new Size(4, 6), ana.Size);
        Assert.Null(FaceLibrary.Load(1003));

        // After switching to a folder of UID-named files, the pack's mapping no longer applies and
        // 1001 loads nothing.
        FaceLibrary.Configure(faces);
        using (Image ben = FaceLibrary.Load(1002)) Assert.NotNull(ben);
        Assert.Null(FaceLibrary.Load(1001));

        // A missing folder throws and leaves the previous folder configured.
        var missing = Assert.Throws<DirectoryNotFoundException>(() => FaceLibrary.Configure(Path.Combine(root, "gone")));
        Assert.Equal("The portrait folder is unavailable.", missing.Message);
        Assert.Equal(faces, FaceLibrary.Folder);
        // FaceLibrary is static, so an empty folder is configured before the test ends and later
        // tests do not inherit this one.
        FaceLibrary.Configure("");
    }
}
