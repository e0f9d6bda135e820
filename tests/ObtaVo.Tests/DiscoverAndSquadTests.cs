/*
 * Unit tests for the discover categories, squad analysis, replacement recommendations and stored
 * squad preferences, all built from small in-memory players. The constructor gives each test its
 * own OBTAVO_DATA_ROOT under the temp folder. P builds a discover player named after its id, All
 * sets every attribute to one value, and S wraps a player with attributes and a single position
 * familiarity. Hits lists a category's hit ids in the order they come back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Xunit;

public class DiscoverAndSquadTests
{
    public DiscoverAndSquadTests() { Environment.SetEnvironmentVariable("OBTAVO_DATA_ROOT", Path.Combine(Path.GetTempPath(), "obtavo-" + Guid.NewGuid().ToString("N"))); }

    static DiscoverPlayer P(uint id, int? age, int ca, int pa, double? fit = null, bool full = false) { return new DiscoverPlayer { Id = id, Name = "P" + id, Age = age, CA = ca, PA = pa, Fit = fit, FullRole = full }; }
    static Dictionary<string, int?> All(int value) { var v = new Dictionary<string, int?>(); foreach (string n in Schema.AttrNames) v[n] = value; return v; }
    static SquadPlayer S(uint id, int? age, int ca, int pa, string token, int familiarity, Dictionary<string, int?> attributes)
    { return new SquadPlayer { Player = P(id, age, ca, pa), Attributes = attributes, Familiarity = new Dictionary<string, int> { { token, familiarity } } }; }
    static List<uint> Hits(DiscoverSnapshot s, string id) { return s.Results[id].Hits.Select(h => h.Player.Id).ToList(); }

    [Fact]
    public void DiscoverSortsValidPlayersIntoCategoriesBehindFloorsAndPercentiles()
    {
        // Nine ordinary 28-year-olds pad the pool. Of the 14 players, only id 20 is dropped for
        // its PA of 201, which gives the Count of 13.
        var players = new List<DiscoverPlayer>();
        for (uint i = 10; i < 19; i++) players.Add(P(i, 28, 50, 55));
        players.Add(P(19, null, 45, 190));            // unknown age never enters an age-bound group
        players.Add(P(20, 20, 150, 201));             // PA out of range: not counted at all
        players.Add(P(1, 18, 100, 180));
        players.Add(P(2, 30, 170, 175, 85, true));
        players.Add(P(3, 27, 125, 130, 95, false));   // a fit without complete role data is no perfect fit
        DiscoverSnapshot s = DiscoverService.Analyse(players, "Heavy metal winger");
        Assert.Equal(13, s.Count); Assert.Equal(DiscoverService.Categories.Length, s.Results.Count);
        Assert.Equal(new uint[] { 1 }, Hits(s, "wonderkids"));
        Assert.Equal(new uint[] { 1 }, Hits(s, "ceilings"));
        Assert.Equal(new uint[] { 1 }, Hits(s, "high-growth"));
        Assert.Equal(new uint[] { 2, 3 }, Hits(s, "ready-now"));
        Assert.Equal(new uint[] { 2 }, Hits(s, "elite"));
        Assert.Equal(new uint[] { 2 }, Hits(s, "perfect-fits"));
        // Smart buys has no hits, and its Rules text is the category's Unavailable message.
        Assert.Empty(s.Results["smart-buys"].Hits); Assert.Equal(DiscoverService.Category("smart-buys").Unavailable, s.Results["smart-buys"].Rules);
        Assert.Contains("PA ≥ 180", s.Results["wonderkids"].Rules);
        // ready-now keeps each hit's score by id; player 2's score equals its fit of 85.
        Assert.Equal(85, s.Results["ready-now"].ById[2].Score, 6);
    }

    [Fact]
    public void SquadAnalysisFindsHolesDepthSuccessionAndHonoursPreferences()
    {
        var starter = S(1, 25, 130, 135, "ST", 20, All(15));
        var partial = All(18); partial["Finishing"] = null;
        var backup = S(2, 26, 110, 112, "ST", 18, partial);
        var keeper = S(3, 29, 120, 125, "GK", 20, All(12));
        var youth = S(4, 18, 80, 150, "ST", 16, All(10));
        var senior = new List<SquadPlayer> { starter, backup, keeper };
        var models = new Dictionary<string, Dictionary<string, int>> { { "Channel forward", RoleCatalog.Preset("Channel forward") } };
        var preferences = new Dictionary<string, SquadPreference> { { "GK", new SquadPreference { Priority = "Ignore" } }, { "CB", new SquadPreference { Role = "Deleted role" } } };
        SquadAnalysis a = SquadAnalysisService.Analyse(senior, new List<SquadPlayer> { starter, backup, keeper, youth }, models, preferences);
        // The baseline of 120 is both the mean and the median of the senior CAs 130, 110 and 120,
        // so this check does not tell the two apart.
        Assert.Equal(120, a.Baseline);
        // With every attribute at 15 the weighted mean is 15, and times 5 that is 75 whatever the
        // preset's weights are; the backup lacks Finishing, and Fit gives null for it.
        Assert.Equal(75, SquadAnalysisService.Fit(starter, "Channel forward").Value, 6);
        Assert.Null(SquadAnalysisService.Fit(backup, "Channel forward"));
        var st = a.Positions.Single(p => p.Position.Id == "ST");
        Assert.Same(starter, st.Starter); Assert.Same(backup, st.Backup); Assert.Same(youth, st.Successor);
        Assert.Equal("STRONG", st.Status); Assert.Equal("Develop internally", st.Recommendation);
        var cb = a.Positions.Single(p => p.Position.Id == "CB");
        // Nobody plays CB, so its need is 100, and the role name that models lacks is reported in
        // RoleUnavailable while Role stays empty.
        Assert.Equal(100, cb.Need); Assert.Equal("Recruit a starter", cb.Recommendation); Assert.Equal("Deleted role", cb.RoleUnavailable); Assert.Equal("", cb.Role);
        var gk = a.Positions.Single(p => p.Position.Id == "GK");
        // Ignore brings GK's effective need down to 0 and keeps it out of the priorities, which
        // leaves nine, with AM first and ST last.
        Assert.Equal(0, gk.EffectiveNeed); Assert.DoesNotContain(gk, a.Priorities);
        Assert.Equal(9, a.Priorities.Count); Assert.Equal("AM", a.Priorities[0].Position.Id); Assert.Equal("ST", a.Priorities[8].Position.Id);
        Assert.Equal(new[] { youth }, a.Develop); Assert.Equal(new[] { youth }, a.Loan);
        Assert.Equal(5, a.Plan.Count); Assert.StartsWith("Development focus: P4", a.Plan[4]);
    }

    [Fact]
    public void ReplacementsKeepOnlyEligibleCandidatesPerMode()
    {
        var models = RoleCatalog.Preset("Channel forward");
        var starter = S(1, 25, 130, 135, "ST", 20, All(15)); starter.Roles["Channel forward"] = RecruitmentLogic.Role(starter.Attributes, models);
        var partial = All(16); partial["Finishing"] = null;
        var candidates = new List<SquadPlayer> { S(11, 27, 140, 142, "ST", 20, All(16)), S(12, 27, 150, 150, "ST", 20, All(16)), S(13, 27, 150, 150, "ST", 20, All(16)),
            S(14, 27, 150, 150, "ST", 10, All(16)), S(15, 27, 150, 150, "ST", 20, partial), S(16, 27, 131, 140, "ST", 20, All(20)), S(17, 19, 90, 150, "ST", 16, All(12)) };
        // Each player's Channel forward score is stored in Roles before Recommend is called.
        foreach (var c in candidates) c.Roles["Channel forward"] = RecruitmentLogic.Role(c.Attributes, models);
        var exclude = new HashSet<uint> { 12 }; var known = new HashSet<uint> { 11, 12, 14, 15, 16, 17 };
        var need = new SquadPositionAnalysis { Position = SquadAnalysisService.Position("ST"), Baseline = 120, Starter = starter, Role = "Channel forward" };
        var upgrade = SquadReplacementService.Recommend(candidates, need, "Upgrade", exclude, known);
        // Only 11 survives the Upgrade mode with a role: 12 is excluded, 13 is not in known, and
        // the others fail on familiarity, data or score. The Gain of 10 matches 11's CA of 140
        // less the starter's 130.
        Assert.Equal(new uint[] { 11 }, upgrade.Select(t => t.Id));
        Assert.Equal(74, upgrade[0].Score, 6); Assert.Equal(10, upgrade[0].Gain);
        need.Role = "";
        // With no role set, the partial 15 becomes eligible and ranks ahead of 11; Future keeps
        // only the 19-year-old 17, and an unknown mode throws.
        Assert.Equal(new uint[] { 15, 11 }, SquadReplacementService.Recommend(candidates, need, "Upgrade", exclude, known).Select(t => t.Id));
        Assert.Equal(new uint[] { 17 }, SquadReplacementService.Recommend(candidates, need, "Future", exclude, known).Select(t => t.Id));
        Assert.Throws<InvalidDataException>(() => SquadReplacementService.Recommend(candidates, need, "Sell", exclude, known));
    }

    [Fact]
    public void SquadPreferencesUpsertOnACopyAndRefuseUnknownValues()
    {
        // Update returns a new DataSet and leaves its input alone, so original never gains the
        // table and once still reads Lower. A second update with the same two numbers and position
        // replaces that row, while 7, 10, GK is a separate row that Read(7, 9) leaves out.
        var original = new DataSet();
        var once = SquadPreferences.Update(original, 7, 9, "ST", "Lower", "Channel forward");
        var twice = SquadPreferences.Update(once, 7, 9, "ST", "Ignore", "");
        twice = SquadPreferences.Update(twice, 7, 10, "GK", "System", "");
        Assert.False(original.Tables.Contains("SquadPreferences")); Assert.Equal("Lower", SquadPreferences.Read(once, 7, 9)["ST"].Priority);
        var read = SquadPreferences.Read(twice, 7, 9);
        Assert.Single(read); Assert.Equal("Ignore", read["ST"].Priority); Assert.Equal("", read["ST"].Role);
        // An unknown position, an unknown priority and a 101-character role are each refused, and
        // Read also throws on a stored unknown priority.
        Assert.Throws<InvalidDataException>(() => SquadPreferences.Update(twice, 7, 9, "XX", "System", ""));
        Assert.Throws<InvalidDataException>(() => SquadPreferences.Update(twice, 7, 9, "ST", "Urgent", ""));
        Assert.Throws<InvalidDataException>(() => SquadPreferences.Update(twice, 7, 9, "ST", "System", new string('r', 101)));
        twice.Tables["SquadPreferences"].Rows[0]["Priority"] = "Urgent";
        Assert.Throws<InvalidDataException>(() => SquadPreferences.Read(twice, 7, 9));
    }
}
