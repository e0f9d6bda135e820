/*
 * Unit tests for ComparisonService, the logic behind the compare page, fed hand-built
 * DecisionPlayer values without any form. The static constructor runs once before the first test
 * and points OBTAVO_DATA_ROOT at a new temporary folder unless the variable is already set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

public class ComparisonTests
{
    static ComparisonTests()
    {
        if (Environment.GetEnvironmentVariable("OBTAVO_DATA_ROOT") == null)
            Environment.SetEnvironmentVariable("OBTAVO_DATA_ROOT", Path.Combine(Path.GetTempPath(), "obtavo-tests-" + Guid.NewGuid().ToString("N")));
    }

    /// <summary>
    /// Attributes start empty, so each test sets only the fields it checks; fit defaults to none
    /// and coverage to 100.
    /// </summary>
    static DecisionPlayer Player(string name, int? age, int ca, int pa, double? fit = null, double coverage = 100)
    {
        return new DecisionPlayer { Name = name, Age = age, CA = ca, PA = pa, Fit = fit, Coverage = coverage, Attributes = new Dictionary<string, int?>() };
    }

    [Fact]
    public void CategoryMeansCountOnlyKnownFieldsOverTheThreeGroups()
    {
        DecisionCategory[] groups = ComparisonService.Categories;
        // Comparing the sorted field lists shows that the first three categories split
        // Schema.AttrNames between them, with no attribute left out or repeated.
        Assert.Equal(new[] { "Technical", "Mental", "Physical" }, groups.Take(3).Select(c => c.Name));
        Assert.Equal(Schema.AttrNames.OrderBy(a => a), groups.Take(3).SelectMany(c => c.Fields).OrderBy(a => a));

        DecisionPlayer p = Player("A", 20, 100, 120);
        // The ten technical fields are nine at 12 plus Crossing at 16, which gives 124 / 10 =
        // 12.4. A null mental field lowers the covered count but not the mean of 10. Physical has
        // no entries, so it gives null with 0 covered.
        foreach (string field in groups[0].Fields) p.Attributes[field] = 12;
        p.Attributes["Crossing"] = 16;
        foreach (string field in groups[1].Fields.Skip(1)) p.Attributes[field] = 10;
        p.Attributes[groups[1].Fields[0]] = null;
        int covered;
        Assert.Equal(12.4, ComparisonService.Category(p, groups[0], out covered).Value, 6);
        Assert.Equal(10, covered);
        Assert.Equal(10.0, ComparisonService.Category(p, groups[1], out covered).Value, 6);
        Assert.Equal(groups[1].Fields.Length - 1, covered);
        Assert.Null(ComparisonService.Category(p, groups[2], out covered));
        Assert.Equal(0, covered);
    }

    [Fact]
    public void DifferentTreatsMissingAsDistinctAndEqualAsSame()
    {
        Assert.False(ComparisonService.Different(new List<int?> { 14, 14, 14 }));
        Assert.False(ComparisonService.Different(new List<int?> { null, null }));
        Assert.True(ComparisonService.Different(new List<int?> { 14, null }));
        Assert.True(ComparisonService.Different(new List<int?> { null, 14 }));
        Assert.True(ComparisonService.Different(new List<int?> { 14, 14, 15 }));
    }

    [Fact]
    public void DevelopmentFollowsTheAgeAndHeadroomGates()
    {
        Assert.StartsWith("Development prospect", ComparisonService.Development(Player("A", 21, 120, 140)));
        Assert.StartsWith("Still developing", ComparisonService.Development(Player("B", 22, 120, 140)));
        Assert.StartsWith("Still developing", ComparisonService.Development(Player("C", 19, 120, 135)));
        Assert.StartsWith("Established", ComparisonService.Development(Player("D", 23, 120, 140)));
        Assert.StartsWith("At or near potential", ComparisonService.Development(Player("E", 30, 150, 152)));
        Assert.StartsWith("Unclassified", ComparisonService.Development(Player("F", null, 90, 170)));
    }

    [Fact]
    public void VerdictNeedsTwoPlayersAndNamesTheLeaders()
    {
        Assert.StartsWith("Add at least two players", ComparisonService.Verdict(new List<DecisionPlayer> { Player("Solo", 20, 100, 150) }));
        Assert.StartsWith("Add at least two players", ComparisonService.Verdict(new List<DecisionPlayer>()));

        string verdict = ComparisonService.Verdict(new List<DecisionPlayer> {
            Player("Ames", 19, 120, 170, fit: 95, coverage: 60),
            Player("Brook", 27, 150, 155, fit: 72, coverage: 100),
            Player("Cole", null, 140, 170, fit: 68, coverage: 100) });
        Assert.Contains("Role fit (complete data): Brook (72.0)", verdict);
        Assert.Contains("Current ability: Brook (150)", verdict);
        Assert.Contains("Potential: Ames / Cole (170)", verdict);
        Assert.Contains("Headroom: Ames (+50)", verdict);
        Assert.Contains("Youngest: Ames (19)", verdict);
        Assert.Contains("fees, wages and availability are not mapped", verdict);
    }
}
