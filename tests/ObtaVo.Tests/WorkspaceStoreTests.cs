/*
 * Exercises WorkspaceStore directly against files in a fresh temporary folder. The tests cover
 * creating workspaces, Open refusing malformed files, Commit failures keeping the old data and
 * file, rows, keys and column types surviving Commit then Open, and Delta formatting. The
 * constructor gives each test its own folder and sets OBTAVO_DATA_ROOT to it. Dispose deletes that
 * folder with everything in it.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
using Xunit;

public class WorkspaceStoreTests : IDisposable
{
    private readonly string root;

    public WorkspaceStoreTests()
    {
        // The "N" format gives 32 hex digits with no dashes, so each test instance gets a folder
        // of its own.
        root = Path.Combine(Path.GetTempPath(), "obtavo-ws-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        Environment.SetEnvironmentVariable("OBTAVO_DATA_ROOT", root);
    }

    public void Dispose() { Directory.Delete(root, true); }

    [Fact]
    public void OpenRefusesUnreadableFilesAndLeavesThemUnchanged()
    {
        WorkspaceStore store = WorkspaceStore.Create("Career");
        File.WriteAllText(Path.Combine(WorkspaceStore.Root, "garbage.xml"), "not a workspace");
        File.WriteAllText(Path.Combine(WorkspaceStore.Root, "empty.xml"), "");
        // A file with a DTD declaring an entity must be refused as well.
        File.WriteAllText(Path.Combine(WorkspaceStore.Root, "dtd.xml"), "<!DOCTYPE x [<!ENTITY a \"b\">]><x>&a;</x>");
        // Each copy of a valid store is broken in exactly one way: Targets without a primary key,
        // History missing, the Name property missing, or History with UID stored as text.
        DataSet unkeyed = store.Data.Copy(); unkeyed.Tables["Targets"].PrimaryKey = new DataColumn[0];
        unkeyed.WriteXml(Path.Combine(WorkspaceStore.Root, "unkeyed.xml"), XmlWriteMode.WriteSchema);
        DataSet noHistory = store.Data.Copy(); noHistory.Tables.Remove("History");
        noHistory.WriteXml(Path.Combine(WorkspaceStore.Root, "no-history.xml"), XmlWriteMode.WriteSchema);
        DataSet unnamed = store.Data.Copy(); unnamed.ExtendedProperties.Remove("Name");
        unnamed.WriteXml(Path.Combine(WorkspaceStore.Root, "unnamed.xml"), XmlWriteMode.WriteSchema);
        DataSet wrongType = store.Data.Copy(); wrongType.Tables.Remove("History"); DataTable history = store.Data.Tables["History"].Clone();
        // The clone keeps the UID and GameDate key but changes UID to string.
        history.PrimaryKey = null; history.Columns["UID"].DataType = typeof(string); history.PrimaryKey = new[] { history.Columns["UID"], history.Columns["GameDate"] }; wrongType.Tables.Add(history);
        wrongType.WriteXml(Path.Combine(WorkspaceStore.Root, "wrong-type.xml"), XmlWriteMode.WriteSchema);

        string[] before = Directory.GetFiles(WorkspaceStore.Root);
        foreach (string file in before)
        {
            // The valid store's own file is skipped; it is checked last.
            if (file == store.PathName) continue;
            byte[] bytes = File.ReadAllBytes(file);
            Assert.ThrowsAny<Exception>(() => WorkspaceStore.Open(file));
            // A refused file keeps its exact bytes.
            Assert.Equal(bytes, File.ReadAllBytes(file));
        }
        // The file list is unchanged, so no failed Open left a new file behind or removed one.
        Assert.Equal(before, Directory.GetFiles(WorkspaceStore.Root));
        Assert.Equal("Career", WorkspaceStore.Open(store.PathName).Name);
    }

    [Fact]
    public void CreateNeverOverwritesAndSeedsTheDefaultList()
    {
        // Creating the same name twice gives two distinct files, so Create never reuses an
        // existing path.
        WorkspaceStore first = WorkspaceStore.Create("Career"), second = WorkspaceStore.Create("Career");
        Assert.NotEqual(first.PathName, second.PathName);
        Assert.Equal(2, Directory.GetFiles(WorkspaceStore.Root, "*.xml").Length);
        WorkspaceStore opened = WorkspaceStore.Open(first.PathName);
        Assert.Equal("Career", opened.ToString());
        Assert.Equal(ScoutWorkspace.DefaultListName, opened.Data.Tables["Lists"].Rows.Find(ScoutWorkspace.DefaultListName)["Name"]);
        // A sum of 0 means both Targets and History start empty.
        Assert.Equal(0, opened.Data.Tables["Targets"].Rows.Count + opened.Data.Tables["History"].Rows.Count);
    }

    [Fact]
    public void FailedCommitKeepsDataAndFile()
    {
        WorkspaceStore store = WorkspaceStore.Create("Career");
        DataSet data = store.Data; byte[] bytes = File.ReadAllBytes(store.PathName);

        DataSet missing = data.Copy(); missing.Tables.Remove("Targets");
        // A DataSet without Targets is refused with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => store.Commit(missing));

        // A directory where the backup copy must go makes the file swap itself fail.
        Directory.CreateDirectory(store.PathName + ".bak");
        DataSet next = data.Copy(); TargetWorkflow.Add(next, ScoutWorkspace.DefaultListName, 7u, "Ann", "Test", "", "DC", DateTime.UtcNow);
        Assert.ThrowsAny<Exception>(() => store.Commit(next));

        // After both failures the store still holds the original DataSet instance, and the file
        // bytes are untouched.
        Assert.Same(data, store.Data);
        Assert.Equal(0, store.Data.Tables["Targets"].Rows.Count);
        Assert.Equal(bytes, File.ReadAllBytes(store.PathName));
    }

    [Fact]
    public void CommitAndOpenKeepRowsKeysAndTypes()
    {
        WorkspaceStore store = WorkspaceStore.Create("Career");
        DataSet next = store.Data.Copy();
        next.Tables["Lists"].Rows.Add("second", "Loans");
        // 4000000000 is above int.MaxValue, so the round trip checks that UIDs stay unsigned.
        TargetWorkflow.Add(next, "second", 4000000000u, "Ann", "Test", "Cover", "DC", DateTime.UtcNow);
        TargetWorkflow.Edit(next, "second", new uint[] { 4000000000u }, 2, "Scouting", "Good in the air", "aerial");
        DateTime date = new DateTime(2026, 8, 1);
        DataRow snapshot = next.Tables["History"].NewRow(); snapshot["UID"] = 4000000000u; snapshot["GameDate"] = date; snapshot["CapturedUtc"] = DateTime.UtcNow; snapshot["Name"] = "Ann"; snapshot["CA"] = 120; snapshot["A26"] = 15;
        next.Tables["History"].Rows.Add(snapshot);
        // Update returns a new DataSet, and that returned set is the one committed.
        next = SquadPreferences.Update(next, 1u, 2u, "CB", "Lower", "Ball-playing defender");
        store.Commit(next);
        // A successful Commit adopts the very instance it was given.
        Assert.Same(next, store.Data);

        WorkspaceStore opened = WorkspaceStore.Open(store.PathName);
        Assert.Equal("Loans", opened.Data.Tables["Lists"].Rows.Find("second")["Name"]);
        DataRow target = opened.Data.Tables["Targets"].Rows.Find(new object[] { "second", 4000000000u });
        Assert.Equal("Good in the air", target["Note"]);
        DataRow meta = TargetWorkflow.Metadata(opened.Data, "second", 4000000000u);
        Assert.Equal("Scouting", meta["Status"]); Assert.Equal(2, TargetWorkflow.Priority(meta)); Assert.Equal("aerial", meta["Tags"]);
        DataRow history = opened.Data.Tables["History"].Rows.Find(new object[] { 4000000000u, date });
        // GameDate reads back as DateTime, A26 keeps its value, and PA, never set, reads back as
        // null.
        Assert.Equal(typeof(DateTime), history["GameDate"].GetType()); Assert.Equal(15, history["A26"]); Assert.True(history.IsNull("PA"));
        Assert.Equal("Lower", opened.Data.Tables["SquadPreferences"].Rows.Find(new object[] { 1u, 2u, "CB" })["Priority"]);
    }

    [Fact]
    public void DeltaIsSignedAndDashesMissingValues()
    {
        // Delta gives the second value minus the first with a sign: 3 then 5 is "+2", equal values
        // give "0" with no sign, and a null on either side gives a dash.
        Assert.Equal("+2", WorkspaceStore.Delta(3, 5));
        Assert.Equal("-2", WorkspaceStore.Delta(5, 3));
        Assert.Equal("0", WorkspaceStore.Delta(4, 4));
        Assert.Equal("—", WorkspaceStore.Delta(null, 4));
        Assert.Equal("—", WorkspaceStore.Delta(4, null));
    }
}
