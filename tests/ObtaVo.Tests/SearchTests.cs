/*
 * Tests the parts of search and shortlist handling that need no form. SavedSearchStore persistence
 * and SearchPreset.Validate are tested, along with the filter strings SearchExpressions builds for
 * DataTable.Select and TargetWorkflow edits on a DataSet. Each test gets a unique data root
 * through OBTAVO_DATA_ROOT, and Dispose deletes it, so store files never leak between tests.
 * Several tests check that a refused write or edit leaves the existing file or rows untouched.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Xunit;

public class SearchTests : IDisposable
{
    readonly string root = Path.Combine(Path.GetTempPath(), "obtavo-" + Guid.NewGuid().ToString("N"));
    public SearchTests() { Environment.SetEnvironmentVariable("OBTAVO_DATA_ROOT", root); }
    /// <summary>
    /// Removes the whole temp tree, if one was created, after each test.
    /// </summary>
    public void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }

    [Fact]
    public void SavedSearchesRoundTripAndDeleteUnderTheDataRoot()
    {
        Assert.Empty(SavedSearchStore.Read());
        // The values include an apostrophe, an attribute range and discovery fields, to prove they
        // all survive the file.
        var wingers = new SearchPreset { Name = "Wingers", Query = "O'Neil", Position = "AMR", Gender = "Female", AgeMax = 23, CaMin = 90, Score = 70, Discovery = "wonderkids", DiscoveryGroup = "ATT" };
        wingers.Attributes["Pace"] = new[] { 15, 20 };
        var squad = new SearchPreset { Name = "Squad depth", SquadMode = "Depth", SquadPosition = "CB", SquadRole = "Centre-back", SquadManager = 4, SquadClub = 8 };
        SavedSearchStore.Write(new List<SearchPreset> { wingers, squad });
        Assert.StartsWith(root, SavedSearchStore.FilePath);
        var read = SavedSearchStore.Read();
        Assert.Equal(new[] { "Wingers", "Squad depth" }, read.Select(p => p.Name));
        Assert.Equal("O'Neil", read[0].Query); Assert.Equal("Female", read[0].Gender); Assert.Equal(23, read[0].AgeMax); Assert.Equal("wonderkids", read[0].Discovery);
        Assert.Equal(new[] { 15, 20 }, read[0].Attributes["Pace"]); Assert.Empty(read[1].Attributes);
        // SquadClub reads back as a uint, so the assertion compares against 8u.
        Assert.Equal("Depth", read[1].SquadMode); Assert.Equal(8u, read[1].SquadClub);
        // Writing the shortened list replaces the file rather than appending to it.
        read.RemoveAt(0); SavedSearchStore.Write(read);
        Assert.Equal(new[] { "Squad depth" }, SavedSearchStore.Read().Select(p => p.Name));
    }

    [Fact]
    public void SavedSearchStoreRefusesInvalidFilesAndPresets()
    {
        string path = SavedSearchStore.FilePath; Directory.CreateDirectory(root);
        // An XML DataSet under a different name is refused on read.
        new DataSet("Other").WriteXml(path, XmlWriteMode.WriteSchema);
        Assert.Throws<InvalidDataException>(() => SavedSearchStore.Read());
        SavedSearchStore.Write(new List<SearchPreset> { new SearchPreset { Name = "Fine", Score = 60 } });
        // A hand-edited score of 101 is caught on read, not only on write.
        File.WriteAllText(path, File.ReadAllText(path).Replace("<Score>60</Score>", "<Score>101</Score>"));
        Assert.Throws<InvalidDataException>(() => SavedSearchStore.Read());
        string bad = File.ReadAllText(path);
        // Two names that differ only by case count as duplicates. The file text is unchanged
        // afterwards, so validation runs before anything is written.
        Assert.Throws<InvalidDataException>(() => SavedSearchStore.Write(new List<SearchPreset> { new SearchPreset { Name = "Same" }, new SearchPreset { Name = "SAME" } }));
        Assert.Equal(bad, File.ReadAllText(path));
    }

    [Fact]
    public void PresetValidationRefusesOutOfRangeState()
    {
        // A default preset is valid.
        new SearchPreset().Validate();
        // Each change breaks one rule: an unknown gender, squad mode, discovery or age value, a
        // name of 81 characters, a CA minimum above the maximum, a score over 100, an attribute
        // minimum of 0, an unknown attribute name, or a range with one bound. The last line shows
        // the Roster settings pass on their own, so the Roster case fails through its Discovery
        // value.
        Action<SearchPreset>[] broken = {
            p => p.Gender = "Any", p => p.SquadMode = "Upgrade", p => { p.SquadMode = "Roster"; p.SquadManager = 1; p.SquadClub = 1; p.Discovery = "elite"; },
            p => p.Discovery = "hidden-gems", p => p.DiscoveryAge = "U19", p => p.Name = new string('n', 81), p => { p.CaMin = 150; p.CaMax = 100; }, p => p.Score = 101,
            p => p.Attributes["Pace"] = new[] { 0, 20 }, p => p.Attributes["Speed"] = new[] { 1, 20 }, p => p.Attributes["Pace"] = new[] { 12 } };
        foreach (var change in broken) { var p = new SearchPreset(); change(p); Assert.Throws<InvalidDataException>(() => p.Validate()); }
        new SearchPreset { SquadMode = "Roster", SquadManager = 1, SquadClub = 1 }.Validate();
    }

    [Fact]
    public void SearchExpressionsMatchLiterallyAndWholePositions()
    {
        var t = new DataTable(); t.Columns.Add("Name"); t.Columns.Add("Club"); t.Columns.Add("Position");
        t.Rows.Add("Dan O'Neil", "50% United", "DM, MC, ST"); t.Rows.Add("Ann [B]", "Rovers", "DM"); t.Rows.Add("Cal", "O'Neil Town", "MC"); t.Rows.Add("Eve*", "X", "AML, ST");
        // Runs a built filter with DataTable.Select, sorted by name.
        Func<string, string[]> names = filter => t.Select(filter, "Name").Select(r => (string)r["Name"]).ToArray();
        Assert.Equal("", SearchExpressions.Query("", "Names only"));
        // Matching ignores case, and the apostrophe is escaped so it cannot end the quoted string.
        Assert.Equal(new[] { "Cal", "Dan O'Neil" }, names(SearchExpressions.Query("o'neil", "Names or clubs")));
        Assert.Equal(new[] { "Dan O'Neil" }, names(SearchExpressions.Query("O'Neil", "Names only")));
        Assert.Equal(new[] { "Cal" }, names(SearchExpressions.Query("O'Neil", "Clubs only")));
        Assert.Equal(new[] { "Dan O'Neil" }, names(SearchExpressions.Query("0% U", "Clubs only")));
        // % is matched literally, so "0%U" finds nothing; [ ] and * are literal as well.
        Assert.Empty(names(SearchExpressions.Query("0%U", "Clubs only")));
        Assert.Equal(new[] { "Ann [B]" }, names(SearchExpressions.Query("[B]", "Names only")));
        Assert.Equal(new[] { "Eve*" }, names(SearchExpressions.Query("e*", "Names only")));
        // Positions match whole comma-separated entries, so "M" matches no row even though it
        // occurs inside several entries.
        Assert.Equal(new[] { "Cal", "Dan O'Neil" }, names(SearchExpressions.Position("MC")));
        Assert.Equal(new[] { "Dan O'Neil", "Eve*" }, names(SearchExpressions.Position("ST")));
        Assert.Empty(names(SearchExpressions.Position("M")));
        Assert.Equal(new[] { "Ann [B]", "Cal", "Dan O'Neil" }, names(DiscoverService.PositionGroup("MID")));
    }

    static DataSet Workspace()
    {
        // Only the Targets table is created here, keyed on list and UID; the workflow calls add
        // the TargetWorkflow table themselves.
        var data = new DataSet(); var targets = data.Tables.Add("Targets");
        targets.Columns.Add("ListId"); targets.Columns.Add("UID", typeof(uint)); targets.Columns.Add("PlayerName"); targets.Columns.Add("Note");
        targets.PrimaryKey = new[] { targets.Columns["ListId"], targets.Columns["UID"] };
        return data;
    }

    [Fact]
    public void TargetWorkflowAddsOnceMatchesIdentityAndRemovesBothRows()
    {
        var data = Workspace(); var when = new DateTime(2026, 1, 2, 0, 0, 0, DateTimeKind.Utc);
        DataRow meta = TargetWorkflow.Add(data, "Shortlist", 5, "Dan Smith", "Discover", "ST", "ST, AMR", when);
        // A second Add for the same list and UID returns the same metadata row and keeps the first
        // name, with no second target row.
        Assert.Same(meta, TargetWorkflow.Add(data, "Shortlist", 5, "Other", "Squad", "", "GK", when.AddDays(1)));
        Assert.Single(data.Tables["Targets"].Rows); Assert.Equal("Dan Smith", TargetWorkflow.Get(meta, "IdentityName", ""));
        // New entries start as Watching with priority 0.
        Assert.Equal("Watching", TargetWorkflow.Get(meta, "Status", "")); Assert.Equal(0, TargetWorkflow.Priority(meta)); Assert.Equal("ST", TargetWorkflow.Primary(TargetWorkflow.Get(meta, "Position", "")));
        Assert.Null(TargetWorkflow.Metadata(data, "Other list", 5));
        var players = new DataTable(); players.Columns.Add("Name"); DataRow same = players.Rows.Add("DAN SMITH"), other = players.Rows.Add("Dan Smyth");
        DataRow target = data.Tables["Targets"].Rows[0];
        // A player row matches by name regardless of case. A different name or a null row does not
        // match.
        Assert.True(TargetWorkflow.Matches(target, meta, same)); Assert.False(TargetWorkflow.Matches(target, meta, other)); Assert.False(TargetWorkflow.Matches(target, meta, null));
        // Without a metadata row, the target row alone decides the match.
        Assert.True(TargetWorkflow.Matches(target, null, same));
        // Removing twice does not throw, and it clears both the target row and its metadata.
        TargetWorkflow.Remove(data, "Shortlist", 5); TargetWorkflow.Remove(data, "Shortlist", 5);
        Assert.Empty(data.Tables["Targets"].Rows); Assert.Empty(data.Tables["TargetWorkflow"].Rows);
    }

    [Fact]
    public void TargetWorkflowEditChecksEverythingBeforeChangingRows()
    {
        // A target row with no metadata, standing for data saved before workflow fields existed.
        var data = Workspace(); data.Tables["Targets"].Rows.Add("Shortlist", 5u, "Legacy", "");
        // Priority 5 and the status "Sold" are both refused, and the note is still empty
        // afterwards, so the checks run before any row changes.
        Assert.Throws<ArgumentOutOfRangeException>(() => TargetWorkflow.Edit(data, "Shortlist", new uint[] { 5 }, 5, null, "x", null));
        Assert.Throws<ArgumentException>(() => TargetWorkflow.Edit(data, "Shortlist", new uint[] { 5 }, null, "Sold", "x", null));
        Assert.Equal("", data.Tables["Targets"].Rows[0]["Note"]);
        TargetWorkflow.Edit(data, "Shortlist", new uint[] { 5 }, 1, "Signed", "Watch live", "  fast, left  ");
        DataRow meta = TargetWorkflow.Metadata(data, "Shortlist", 5);
        // Metadata is created on first edit: the identity comes from the row's PlayerName, and the
        // tags are trimmed.
        Assert.Equal("Legacy", meta["IdentityName"]); Assert.Equal(1, TargetWorkflow.Priority(meta)); Assert.Equal("fast, left", meta["Tags"]);
        Assert.Equal("Watch live", data.Tables["Targets"].Rows[0]["Note"]); Assert.True(TargetWorkflow.Archived(TargetWorkflow.Get(meta, "Status", "")));
        // Null for every field leaves the existing values as they are.
        TargetWorkflow.Edit(data, "Shortlist", new uint[] { 5 }, null, null, null, null);
        Assert.Equal("Signed", meta["Status"]);
        // A UID that is not on the list is refused with InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => TargetWorkflow.Edit(data, "Shortlist", new uint[] { 6 }, 2, null, null, null));
    }
}
