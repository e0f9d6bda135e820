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
}
