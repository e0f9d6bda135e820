using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
// Members still missing; each throws until its own issue fills it. This file is gone at the end.
internal sealed partial class WorkspaceStore {
    public List<DataRow> ScoutingHistory(uint uid) { throw new NotImplementedException(); }
    public void Save(uint uid, string name, double score, string note) { throw new NotImplementedException(); }
    public void DeleteShortlist(uint uid) { throw new NotImplementedException(); }
    public HashSet<uint> LoadShortlist() { throw new NotImplementedException(); }
}
static class GameText { public static string Label(object value) { throw new NotImplementedException(); } }
internal sealed partial class PlayerAnalysis {
    public string Stage, Position, SelectedPrimaryRole, Explanation;
    public List<string> Status, ModelStrengths, AttributeStrengths, Risk;
    public double Readiness, Upside, RiskPenalty, Confidence, Tactical, Stamina;
    public Dictionary<string, int> Values;
}
partial class LiveScout {
    void ShowRoleBuilder() { throw new NotImplementedException(); }
    PlayerAnalysis AnalysisForRole(DataRow player, string roleName) { throw new NotImplementedException(); }
    LensMetricTile AbilityTile(string caption, string value) { throw new NotImplementedException(); }
    string Rating(DataRow player) { throw new NotImplementedException(); }
    string Rating(DataRow player, string field) { throw new NotImplementedException(); }
    void SetProfilePageGrid(TableLayoutPanel grid) { throw new NotImplementedException(); }
    IList<string> CurrentShortlistStatuses() { throw new NotImplementedException(); }
    string TargetStatusLabel(string status) { throw new NotImplementedException(); }
    void ShowTargetPicker() { throw new NotImplementedException(); }
}
