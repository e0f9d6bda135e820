/*
 * Checks the pure scoring helpers against hand-worked numbers: weighted role scores and their
 * coverage, inclusive requirement ranges, player-to-player similarity, the full analysis that
 * grades a player, and the text that explains a score. Values sit on a 1–20 scale and scores on
 * 0–100, so complete data with every value v scores v × 5. Each test builds its own dictionaries,
 * and the tests share no state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

public class RecruitmentLogicTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test points OBTAVO_DATA_ROOT at its own
    /// unused temp folder and cannot see files written by another test.
    /// </summary>
    public RecruitmentLogicTests() { Environment.SetEnvironmentVariable("OBTAVO_DATA_ROOT", Path.Combine(Path.GetTempPath(), "obtavo-" + Guid.NewGuid().ToString("N"))); }

    /// <summary>
    /// Sets every schema attribute to the same value, which gives complete data in one call.
    /// </summary>
    static Dictionary<string, int?> All(int value) { var v = new Dictionary<string, int?>(); foreach (string n in Schema.AttrNames) v[n] = value; return v; }

    [Fact]
    public void RoleScoresPresentWeightedInputsAndReportsWeightedCoverage()
    {
        var values = new Dictionary<string, int?> { { "Passing", 20 }, { "Vision", 12 }, { "Decisions", null }, { "Pace", 1 } };
        // Worked: (20×3 + 12×1) / (3+1) = 18 of 20, which is 90; both weighted inputs are present,
        // so coverage is 100.
        var full = RecruitmentLogic.Role(values, new Dictionary<string, int> { { "Passing", 3 }, { "Vision", 1 } });
        Assert.Equal(90, full.Score, 6); Assert.Equal(100, full.Coverage, 6);
        // A null value and an absent key are both missing; a zero weight adds nothing.
        var partial = RecruitmentLogic.Role(values, new Dictionary<string, int> { { "Passing", 3 }, { "Vision", 1 }, { "Decisions", 1 }, { "Finishing", 1 }, { "Pace", 0 } });
        // Present weight is 4 (Passing 3, Vision 1) out of a total weight of 6, so coverage is 4/6
        // = 66.7%. The score is taken only over present inputs, so it stays 90.
        Assert.Equal(90, partial.Score, 6); Assert.Equal(400.0 / 6, partial.Coverage, 6);
        // With no weighted input present, or with only zero weights, both results are 0 rather
        // than a division by zero.
        var none = RecruitmentLogic.Role(values, new Dictionary<string, int> { { "Decisions", 2 } });
        Assert.Equal(0, none.Score); Assert.Equal(0, none.Coverage);
        var noWeights = RecruitmentLogic.Role(values, new Dictionary<string, int> { { "Passing", 0 } });
        Assert.Equal(0, noWeights.Score); Assert.Equal(0, noWeights.Coverage);
    }

    [Fact]
    public void MeetsIsInclusiveAndMissingNeverMeets()
    {
        // Both ends of the range count as meeting it; a value one step outside either end fails.
        Assert.True(RecruitmentLogic.Meets(12, 12, 15)); Assert.True(RecruitmentLogic.Meets(15, 12, 15));
        Assert.False(RecruitmentLogic.Meets(11, 12, 15)); Assert.False(RecruitmentLogic.Meets(16, 12, 15));
        Assert.False(RecruitmentLogic.Meets(null, 1, 20));
    }

    [Fact]
    public void AnalysisGradesOnlyCompleteDataAndChecksRequirements()
    {
        var values = All(17); values["Finishing"] = null;
        var requirements = new Dictionary<string, int[]> { { "Pace", new[] { 17, 20 } }, { "Finishing", new[] { 1, 20 } } };
        // Every value is 17, so the score is 17 × 5 = 85. Finishing is null, which pulls coverage
        // below 100 and turns the grade to INCOMPLETE DATA even though a score exists.
        var a = PlayerAnalysisService.Analyse(values, "Channel forward", RoleCatalog.Preset("Channel forward"), new Dictionary<string, Dictionary<string, int>>(), requirements, 24, 140, 150);
        Assert.True(a.HasScore); Assert.Equal(85, a.Score, 6); Assert.True(a.Coverage < 99.999);
        Assert.Equal("INCOMPLETE DATA", a.Grade); Assert.Equal("REVIEW DATA", a.Recommendation);
        Assert.StartsWith("Missing role inputs", a.Concerns[0]);
        // Pace 17 falls inside 17–20, while Finishing has no value and so fails even its full 1–20
        // range: one of two requirements is met.
        Assert.Equal("1 / 2 attribute requirements met", a.RequirementSummary);
        Assert.Contains("Finishing: missing · needs 1–20 · DOES NOT MEET", a.Requirements);
        // Finishing is weighted only in Channel forward and the winger, so the other presets tie at 85 and sort by name.
        Assert.StartsWith("Advanced playmaker · 85/100", a.BestRole);
        // The same player with complete data and no requirements gets the top grade.
        var b = PlayerAnalysisService.Analyse(All(17), "Channel forward", RoleCatalog.Preset("Channel forward"), new Dictionary<string, Dictionary<string, int>>(), new Dictionary<string, int[]>(), 24, 140, 150);
        Assert.Equal("STRONG TARGET", b.Grade); Assert.Equal("STRONGLY CONSIDER", b.Recommendation);
    }

    [Fact]
    public void SimilarityCountsSharedAttributesEquallyAndScoresCloseness()
    {
        var same = RecruitmentLogic.Similarity(All(14), All(14));
        Assert.Equal(100, same.Score, 6); Assert.Equal(100, same.Coverage, 6);
        // A difference of 19, the whole 1–20 span, on every attribute gives 0.
        Assert.Equal(0, RecruitmentLogic.Similarity(All(1), All(20)).Score, 6);
        // 22 of 27 shared clears the 80% bar the finder applies; 21 does not.
        var candidate = All(14); for (int i = 0; i < 5; i++) candidate[Schema.AttrNames[i]] = null;
        var source = All(14); source["Unmapped"] = 3; source[Schema.AttrNames[5]] = 14 + 19;
        var r = RecruitmentLogic.Similarity(source, candidate);
        // The candidate lacks 5 of the 27 schema attributes, so 22 are shared: 22/27 = 81.5%.
        Assert.Equal(100.0 * 22 / 27, r.Coverage, 6); Assert.True(r.Coverage >= 80);
        // Only one shared attribute differs, by 19. Averaged over 22 that is 19/22, and divided by
        // 19 it is 1/22, so the score is 100 × 21/22 ≈ 95.45. The Unmapped key counts in neither
        // total.
        Assert.Equal(100 * (1 - 19.0 / 22 / 19), r.Score, 6);
        source[Schema.AttrNames[6]] = null;
        // Nulling one more source value leaves 21 of 27 shared, which is 77.8%.
        Assert.True(RecruitmentLogic.Similarity(source, candidate).Coverage < 80);
        var empty = RecruitmentLogic.Similarity(new Dictionary<string, int?>(), All(10));
        Assert.Equal(0, empty.Score); Assert.Equal(0, empty.Coverage);
    }

    [Fact]
    public void ExplainListsWeightedInputsWithWindowsLineBreaks()
    {
        var values = new Dictionary<string, int?> { { "Passing", 20 }, { "Vision", 12 }, { "Decisions", null }, { "Pace", 1 } };
        var weights = new Dictionary<string, int> { { "Passing", 3 }, { "Vision", 1 }, { "Decisions", 2 }, { "Pace", 0 } };
        string text = RecruitmentLogic.Explain(values, weights);
        // Removing every CRLF pair must leave no bare LF, so all line breaks are Windows style.
        Assert.DoesNotContain("\n", text.Replace("\r\n", ""));
        Assert.Contains("Passing: 20/20 × weight 3\r\n", text);
        Assert.Contains("Decisions: missing × weight 2\r\n", text);
        // Inputs with zero weight are left out of the text altogether, while a missing input with
        // a real weight is still listed.
        Assert.DoesNotContain("Pace", text);
        var r = RecruitmentLogic.Role(values, weights);
        // The footer repeats the Role result, with each number rounded to one decimal.
        Assert.Contains("Score " + Math.Round(r.Score, 1) + "/100 · coverage " + Math.Round(r.Coverage, 1) + "% weighted", text);
    }
}
