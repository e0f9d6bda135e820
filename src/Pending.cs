using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
// Members still missing; each throws until its own issue fills it. This file is gone at the end.
internal sealed class FoundationSheet : Form { public FoundationSheet(string title, int width) { throw new NotImplementedException(); } }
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
partial class LiveScout {
    void FormatCell(object sender, DataGridViewCellFormattingEventArgs e) { }
    void GenderCell(object sender, DataGridViewCellFormattingEventArgs e) { }
    string GenderForDisplay(DataRow target) { throw new NotImplementedException(); }
    void Filter() { }
    void Columns() { }
    void SetModel() { }
    void Recalculate() { }
    void ResetFilters() { throw new NotImplementedException(); }
    DataRow Current() { throw new NotImplementedException(); }
    void Profile() { }
    void ShowProfile() { throw new NotImplementedException(); }
    void Export() { throw new NotImplementedException(); }
    string Csv(string value) { throw new NotImplementedException(); }
    string Like(string text) { throw new NotImplementedException(); }
    void HomeDestination(string destination) { throw new NotImplementedException(); }
    bool HasPersistedLicenceEnvelope() { throw new NotImplementedException(); }
}
