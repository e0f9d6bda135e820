using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
// Members still missing; each throws until its own issue fills it. This file is gone at the end.
internal static class ScoutWorkspace { public const string DefaultListName = "Shortlist"; }
internal sealed class WorkspaceStore {
    public static readonly string[] Attributes = (string[])Schema.AttrNames.Clone();
    public static string Root { get { throw new NotImplementedException(); } }
    public string Name { get { throw new NotImplementedException(); } }
    public string PathName { get { throw new NotImplementedException(); } }
    public DataSet Data { get { throw new NotImplementedException(); } }
    public static WorkspaceStore Open(string path) { throw new NotImplementedException(); }
    public static WorkspaceStore Create(string name) { throw new NotImplementedException(); }
    public void Commit(DataSet next) { throw new NotImplementedException(); }
    public static string Delta(int? before, int? after) { throw new NotImplementedException(); }
    public List<DataRow> ScoutingHistory(uint uid) { throw new NotImplementedException(); }
    public void Save(uint uid, string name, double score, string note) { throw new NotImplementedException(); }
    public void DeleteShortlist(uint uid) { throw new NotImplementedException(); }
    public HashSet<uint> LoadShortlist() { throw new NotImplementedException(); }
}
internal static class MatchTacticsStore { public static DataTable Ensure(DataSet data) { throw new NotImplementedException(); } }
sealed class CompareMetric { public string Name; public bool Higher, Attribute; public List<double?> Numbers = new List<double?>(); public List<string> Text = new List<string>(); }
static class ComparisonService {
    public static readonly DecisionCategory[] Categories = new DecisionCategory[0];
    public static double? Category(DecisionPlayer p, DecisionCategory c, out int covered) { throw new NotImplementedException(); }
    public static bool Different(List<int?> values) { throw new NotImplementedException(); }
    public static string Development(DecisionPlayer p) { throw new NotImplementedException(); }
    public static string Verdict(List<DecisionPlayer> players) { throw new NotImplementedException(); }
}
static class RoleService { public static Dictionary<string, int> Find(string name) { throw new NotImplementedException(); } }
sealed class CompareRadar : Control { public List<DecisionPlayer> Players; public static readonly Color[] Colours = new Color[3]; }
internal sealed class LensDecisionTabs : TabControl { }
internal sealed class FoundationSheet : Form { public FoundationSheet(string title, int width) { throw new NotImplementedException(); } }
static class GameText { public static string Label(object value) { throw new NotImplementedException(); } }
static class LensChoice {
    public const string JumpToTeam = "jump-to-team", RecruitNew = "recruit-new", ReinforceArea = "reinforce-area", Replacement = "replacement", BackupCover = "backup-cover", FuturePlanning = "future-planning";
    public const string Conservative = "conservative", Balanced = "balanced", Speculative = "speculative", Development = "development", NeedsFirstScan = "needs-first-scan";
    public const string ReadyNow = "ready-now", NeedsCoaching = "needs-coaching", WatchlistOnly = "watchlist-only", Reject = "reject";
    public static string[] Values(ComboBox box, string[] values) { throw new NotImplementedException(); }
}
static class ExecutiveOnboarding {
    public sealed class Recommendation { public string Title, Reason, Field, Format, Destination; }
    public static Recommendation Recommend(string mode) { throw new NotImplementedException(); }
    public static string Notes(string evidence, string usefulness, bool createShortlist) { throw new NotImplementedException(); }
}
internal sealed partial class PlayerAnalysis {
    public string Stage, Position, SelectedPrimaryRole, Explanation;
    public List<string> Status, ModelStrengths, AttributeStrengths, Risk;
    public double Readiness, Upside, RiskPenalty, Confidence, Tactical, Stamina;
    public Dictionary<string, int> Values;
}
partial class LiveScout {
    internal static void Run(string[] args) { throw new NotImplementedException(); }
    Label CardLabel(string value, int size, Color colour, bool bold) { throw new NotImplementedException(); }
    void AddField(FlowLayoutPanel group, string caption, Control control, int width) { throw new NotImplementedException(); }
    void SetCombo(ComboBox box, params object[] items) { throw new NotImplementedException(); }
    void Numeric(NumericUpDown box, int minimum, int maximum, int value) { throw new NotImplementedException(); }
    void Range(FlowLayoutPanel group, string caption, NumericUpDown low, NumericUpDown high, int minimum, int maximum, int highValue) { throw new NotImplementedException(); }
    void SetupGrid(DataGridView g) { throw new NotImplementedException(); }
    void FormatCell(object sender, DataGridViewCellFormattingEventArgs e) { throw new NotImplementedException(); }
    void GenderCell(object sender, DataGridViewCellFormattingEventArgs e) { throw new NotImplementedException(); }
    string GenderForDisplay(DataRow target) { throw new NotImplementedException(); }
    void Filter() { throw new NotImplementedException(); }
    void Columns() { throw new NotImplementedException(); }
    void SetModel() { throw new NotImplementedException(); }
    void Recalculate() { throw new NotImplementedException(); }
    void ResetFilters() { throw new NotImplementedException(); }
    DataRow Current() { throw new NotImplementedException(); }
    void Profile() { throw new NotImplementedException(); }
    void UpdateDetails() { throw new NotImplementedException(); }
    void ShowProfile() { throw new NotImplementedException(); }
    void Export() { throw new NotImplementedException(); }
    string Csv(string value) { throw new NotImplementedException(); }
    string Like(string text) { throw new NotImplementedException(); }
    void Compare() { throw new NotImplementedException(); }
    void CompareRows(List<DataRow> rows) { throw new NotImplementedException(); }
    void OpenCompare(DataRow player) { throw new NotImplementedException(); }
    void ShowRoleBuilder() { throw new NotImplementedException(); }
    void Detect() { throw new NotImplementedException(); }
    List<int> Games() { throw new NotImplementedException(); }
    void StartRead() { throw new NotImplementedException(); }
    void Clear() { throw new NotImplementedException(); }
    void HomeDestination(string destination) { throw new NotImplementedException(); }
    bool HasPersistedLicenceEnvelope() { throw new NotImplementedException(); }
    PlayerAnalysis AnalysisForRole(DataRow player, string roleName) { throw new NotImplementedException(); }
    LensMetricTile AbilityTile(string caption, string value) { throw new NotImplementedException(); }
    Color AttributeColor(int value) { throw new NotImplementedException(); }
    string Rating(DataRow player) { throw new NotImplementedException(); }
    string Rating(DataRow player, string field) { throw new NotImplementedException(); }
    void SetProfilePageGrid(TableLayoutPanel grid) { throw new NotImplementedException(); }
    IList<string> CurrentShortlistStatuses() { throw new NotImplementedException(); }
    string TargetStatusLabel(string status) { throw new NotImplementedException(); }
    void ShowTargetPicker() { throw new NotImplementedException(); }
}
