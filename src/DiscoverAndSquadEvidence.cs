using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

internal static class DiscoverService {
    public static readonly DiscoverCategory[] Categories = new DiscoverCategory[] {
        new DiscoverCategory("wonderkids", "Wonderkids", "Young players combining high potential with meaningful current ability.", 5, true, ""),
        new DiscoverCategory("hidden-gems", "Hidden Gems", "Quality that the market or reputation may overlook.", 1, false, "Value and reputation are not mapped by this reader. There is no reliable hidden-gem signal yet."),
        new DiscoverCategory("ceilings", "Biggest Ceilings", "High potential, useful current ability and development still available.", 6, true, ""),
        new DiscoverCategory("ready-now", "Ready Now", "Current quality in the top tier of your loaded database.", 2, true, ""),
        new DiscoverCategory("perfect-fits", "Perfect Fits", "Complete attribute matches for your active preset or custom role.", 7, true, ""),
        new DiscoverCategory("smart-buys", "Smart Buys", "Quality relative to a verified cost.", 4, false, "Player value, wages and transfer cost are not mapped. Financial efficiency cannot be ranked honestly yet."),
        new DiscoverCategory("high-growth", "High Growth", "Raw young prospects with substantial ability headroom.", 6, true, ""),
        new DiscoverCategory("elite", "Elite Talent", "The highest current ability in the save, regardless of age.", 5, true, "")
    };
    public static DiscoverCategory Category(string id) { foreach (DiscoverCategory c in Categories) if (c.Id == id) return c; return null; }
    public static bool Valid(string id) { return id == "" || (Category(id) != null && Category(id).Supported); }
    /// <summary>
    /// Nearest-rank percentile: index is ceil(count × fraction) − 1, clamped. With 20 values and
    /// 0.85, ceil(17) − 1 gives index 16. Sorts the caller's list in place, and an empty list
    /// yields 0, so the floors in Analyse then decide the threshold.
    /// </summary>
    public static int Percentile(List<int> values, double fraction) { if (values.Count == 0) return 0; values.Sort(); return values[Math.Max(0, Math.Min(values.Count - 1, (int)Math.Ceiling(values.Count * fraction) - 1))]; }
    private static string N(double n) { return n.ToString("0.0", CultureInfo.InvariantCulture); }
    /// <summary>
    /// Linear youth from 100 at age 15 down to 0 at the given maximum, clamped to 0–100. With
    /// maximum 23, age 19 gives (23 − 19) × 100 / 8 = 50. A missing age scores 0, and Max(1, …)
    /// guards the divisor when maximum is 15 or lower.
    /// </summary>
    private static double Youth(DiscoverPlayer p, int maximum) { return !p.Age.HasValue ? 0.0 : Math.Max(0.0, Math.Min(100.0, ((double)(maximum - p.Age.Value)) * 100.0 / Math.Max(1, maximum - 15))); }
    /// <summary>
    /// Values out of 200 are halved so each term sits on a 0–100 scale. Gap 40, PA 160, age 19
    /// gives 0.7 × 20 + 0.2 × 80 + 0.1 × 50 = 35.
    /// </summary>
    public static double GrowthScore(DiscoverPlayer p) { return 0.7 * p.Gap / 2.0 + 0.2 * p.PA / 2.0 + 0.1 * Youth(p, 23); }
    /// <summary>
    /// The Ready Now score: 90% CA/2 + 10% complete role fit, or CA/2 for that part when the fit is
    /// incomplete. CA 160 with a complete fit of 70 gives 72 + 7 = 79.
    /// </summary>
    public static double ReadyScore(DiscoverPlayer p) { return .9 * p.CA / 2.0 + .1 * (p.FullRole && p.Fit.HasValue ? p.Fit.Value : p.CA / 2.0); }
    public static DiscoverSnapshot Analyse(List<DiscoverPlayer> source, string role) {
        DiscoverSnapshot result = new DiscoverSnapshot(); result.Role = role;
        // Only players whose CA and PA both lie in 1–200 are counted or ranked; the rest are
        // dropped before any percentile is taken.
        List<DiscoverPlayer> p = source.FindAll(delegate(DiscoverPlayer x) { return x.CA >= 1 && x.CA <= 200 && x.PA >= 1 && x.PA <= 200; }); result.Count = p.Count;
        List<int> ca = new List<int>(), pa = new List<int>(), youthPa = new List<int>();
        foreach (DiscoverPlayer x in p) { ca.Add(x.CA); pa.Add(x.PA); if (x.Age.HasValue && x.Age.Value >= 15 && x.Age.Value <= 21) youthPa.Add(x.PA); }
        // Every threshold takes the larger of a fixed floor and a database percentile, so a weak
        // or small save cannot lower the bar below the floor. With no player aged 15–21, youthPa
        // is empty and keyPa falls back to 140.
        int keyPa = Math.Max(140, Percentile(youthPa, .85)), keyCa = Math.Max(70, Percentile(ca, .4)), ceilingPa = Math.Max(150, Percentile(pa, .9)), ceilingCa = Math.Max(80, Percentile(ca, .4)), eliteCa = Math.Max(120, Percentile(ca, .85)), supremeCa = Math.Max(150, Percentile(ca, .97)), growthPa = Math.Max(120, Percentile(pa, .65));
        foreach (DiscoverCategory c in Categories) {
            DiscoverResult r = new DiscoverResult(); r.Category = c; result.Results.Add(c.Id, r);
            // Unsupported groups still get a result entry, holding their explanation and no hits,
            // so lookups by id always find an entry.
            if (!c.Supported) { r.Rules = c.Unavailable; continue; }
            // These rule texts repeat the conditions and weights below; change both together or
            // the Why text will disagree with the ranking.
            if (c.Id == "wonderkids") r.Rules = "Age 15–21; PA ≥ " + keyPa + " (max of 140 and U21 PA P85); CA ≥ " + keyCa + " (max of 70 and database CA P40). Score: 55% PA/2 + 25% CA/2 + 12% youth + 8% headroom/2. Youth: 100 at 15, 0 at 21.";
            if (c.Id == "ceilings") r.Rules = "Age 15–25; PA ≥ " + ceilingPa + " (max of 150 and PA P90); CA ≥ " + ceilingCa + " (max of 80 and CA P40); headroom ≥15. Score: 65% PA/2 + 25% headroom/2 + 10% CA/2.";
            if (c.Id == "high-growth") r.Rules = "Age 15–23; CA ≥40; PA ≥ " + growthPa + " (max of 120 and PA P65); headroom ≥25. Score: 70% headroom/2 + 20% PA/2 + 10% youth (100 at 15, 0 at 23).";
            if (c.Id == "ready-now") r.Rules = "CA ≥ " + eliteCa + " (max of 120 and CA P85). Score: 90% CA/2 + 10% complete active-role fit. If role data is incomplete, use CA/2 for that component. Global quality signal, not a squad-relative or positional guarantee.";
            if (c.Id == "elite") r.Rules = "CA ≥ " + supremeCa + " (max of 150 and CA P97). Rank CA first, complete active-role fit second, PA third. Score is CA/2. Age has no effect.";
            if (c.Id == "perfect-fits") r.Rules = "Active role: " + role + ". Existing weighted attribute score ≥80/100 and every weighted attribute present. Refine can increase the minimum or restrict position. Attribute fit does not assert positional familiarity or an FM duty.";
            foreach (DiscoverPlayer x in p) {
                // A null age fails the age ≥ 15 test, so age-bound groups never match players of
                // unknown age; GetValueOrDefault below is only reached once adult is true.
                bool adult = x.Age.HasValue && x.Age.Value >= 15; bool matched = false; double score = 0.0; string signal = "";
                switch (c.Id) {
                    case "wonderkids": matched = adult && x.Age.GetValueOrDefault() <= 21 && x.PA >= keyPa && x.CA >= keyCa; score = .55 * x.PA / 2.0 + .25 * x.CA / 2.0 + .12 * Youth(x, 21) + .08 * x.Gap / 2.0; signal = "PA " + x.PA + " · Age " + x.Age; break;
                    case "ceilings": matched = adult && x.Age.GetValueOrDefault() <= 25 && x.PA >= ceilingPa && x.CA >= ceilingCa && x.Gap >= 15; score = .65 * x.PA / 2.0 + .25 * x.Gap / 2.0 + .1 * x.CA / 2.0; signal = "PA " + x.PA + " · +" + x.Gap + " headroom"; break;
                    case "high-growth": matched = adult && x.Age.GetValueOrDefault() <= 23 && x.CA >= 40 && x.PA >= growthPa && x.Gap >= 25; score = GrowthScore(x); signal = "+" + x.Gap + " headroom · Age " + x.Age; break;
                    // When the complete role fit is missing, the 10% part falls back to CA/2, so
                    // such players are neither rewarded nor penalised against the CA-only ranking.
                    case "ready-now": matched = x.CA >= eliteCa; score = ReadyScore(x); signal = "CA " + x.CA + " · current quality"; break;
                    case "elite": matched = x.CA >= supremeCa; score = x.CA / 2.0; signal = "CA " + x.CA + " · elite now"; break;
                    case "perfect-fits": matched = x.FullRole && x.Fit.HasValue && x.Fit.Value >= 80; score = x.Fit.HasValue ? x.Fit.Value : 0.0; signal = N(score) + "/100 role fit"; break;
                }
                if (!matched) continue;
                // The score is rounded to two places before sorting, so near-equal scores tie and
                // fall through to the tie-breakers.
                DiscoverHit h = new DiscoverHit(); h.Player = x; h.Score = Math.Round(score, 2); h.Signal = signal;
                h.Why = c.Title + " · " + x.Name + "\n\nCA " + x.CA + " / 200 · PA " + x.PA + " / 200 · headroom +" + x.Gap + " (PA − CA)\nAge " + (x.Age.HasValue ? x.Age.Value.ToString() : "unknown") + " · " + x.Position + "\nActive model: " + role + "\n" + (x.FullRole && x.Fit.HasValue ? "Complete role fit: " + N(x.Fit.Value) + " / 100" : "Complete role fit unavailable") + "\n\nCategory score: " + N(score) + " / 100. This is not the ObtaVo role score.\n\nRules and ranking\n" + r.Rules + "\n\nCA and PA are database values. Headroom is not a prediction of development. Costs, reputation and recruitment risks are not assessed.";
                // ById uses the indexer, so a repeated player Id replaces the earlier lookup entry
                // while both stay in Hits.
                r.Hits.Add(h); r.ById[x.Id] = h;
            }
            bool elite = c.Id == "elite";
            // Descending order. Elite ranks on raw CA, then role fit, where no complete fit counts
            // as −1 and sorts last. Every group then breaks ties by PA, CA, ordinal name and
            // finally ascending Id, so equal entries get a stable, repeatable order even though
            // List.Sort is unstable.
            r.Hits.Sort(delegate(DiscoverHit a, DiscoverHit b) { int k = elite ? b.Player.CA.CompareTo(a.Player.CA) : b.Score.CompareTo(a.Score); if (k == 0 && elite) k = (b.Player.FullRole ? (b.Player.Fit.HasValue ? b.Player.Fit.Value : -1.0) : -1.0).CompareTo(a.Player.FullRole ? (a.Player.Fit.HasValue ? a.Player.Fit.Value : -1.0) : -1.0); if (k == 0) k = b.Player.PA.CompareTo(a.Player.PA); if (k == 0) k = b.Player.CA.CompareTo(a.Player.CA); if (k == 0) k = string.Compare(a.Player.Name, b.Player.Name, StringComparison.Ordinal); return k == 0 ? a.Player.Id.CompareTo(b.Player.Id) : k; });
        }
        return result;
    }
    /// <summary>
    /// Builds an OR of position expressions for GK, DEF, MID or ATT; any other group gives an empty
    /// string.
    /// </summary>
    public static string PositionGroup(string group) { string[] roles = group == "GK" ? new string[]{"GK"} : group == "DEF" ? new string[]{"DL","DC","DR","WBL","WBR"} : group == "MID" ? new string[]{"DM","MC","ML","MR","AMC"} : group == "ATT" ? new string[]{"AML","AMR","ST"} : new string[0]; List<string> v = new List<string>(); foreach (string r in roles) v.Add(SearchExpressions.Position(r)); return v.Count == 0 ? "" : "(" + string.Join(" OR ", v.ToArray()) + ")"; }
}

internal sealed class LensDiscoverCard : Button {
    public DiscoverCategory Category;
    public string Count = "—";
    public string Preview = "";
    public string Rule = "";
    private bool hover;
    public LensDiscoverCard() { DoubleBuffered = true; FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0; BackColor = LensTheme.Panel; Cursor = Cursors.Hand; Margin = new Padding(0, 0, 12, 12); Font = LensTheme.Body; }
    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnPaint(PaintEventArgs e) {
        // Nothing is painted until a category is assigned.
        if (Category == null) return;
        // Sizes are in 96-DPI units scaled by the device DPI, and the row height comes from
        // measuring the bold font, so the layout follows both display scaling and font size.
        float scale = e.Graphics.DpiX / 96.0f; int margin = (int)(14.0f * scale), y = margin; int rowH = TextRenderer.MeasureText(e.Graphics, "Ag", LensTheme.Bold).Height;
        Color accent = Category.Supported ? LensTheme.Teal : LensTheme.Secondary;
        // The accent colour draws the 2-pixel left bar always, but the outer border only while
        // hovered.
        e.Graphics.Clear(hover ? LensTheme.Hover : LensTheme.Panel); using (Pen p = new Pen(hover ? accent : LensTheme.Border)) e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1); using (Pen p = new Pen(accent, 2)) e.Graphics.DrawLine(p, 1, 1, 1, Height - 2);
        LensTheme.Icon(e.Graphics, Category.Icon, new Rectangle(margin, y, (int)(22.0f * scale), (int)(22.0f * scale)), accent);
        TextRenderer.DrawText(e.Graphics, Category.Title.ToUpperInvariant(), LensTheme.Bold, new Rectangle(margin + (int)(32.0f * scale), y, Width - 2 * margin - (int)(32.0f * scale), rowH + 5), LensTheme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine); y += rowH + (int)(14.0f * scale);
        // The description gets a fixed three-row box, so the count and preview start at the same
        // height on every card whatever the text length.
        TextRenderer.DrawText(e.Graphics, Category.Description, LensTheme.Small, new Rectangle(margin, y, Width - 2 * margin, rowH * 3), LensTheme.Secondary, TextFormatFlags.EndEllipsis | TextFormatFlags.WordBreak); y += rowH * 3 + (int)(6.0f * scale);
        TextRenderer.DrawText(e.Graphics, Count, LensTheme.Bold, new Rectangle(margin, y, Width - 2 * margin, rowH + 5), accent, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine); y += rowH + (int)(9.0f * scale);
        // The preview uses the remaining height but at least one row, so it still draws on a short
        // card.
        TextRenderer.DrawText(e.Graphics, Preview, LensTheme.Small, new Rectangle(margin, y, Width - 2 * margin, Math.Max(rowH, Height - y - margin)), LensTheme.Secondary, TextFormatFlags.EndEllipsis | TextFormatFlags.WordBreak);
        if (Focused) ControlPaint.DrawFocusRectangle(e.Graphics, new Rectangle(4, 4, Width - 8, Height - 8));
    }
}

internal sealed class SquadLink { public uint Id; public long Team; public long Club; public long OwnerClub; public bool OwnershipKnown; public Dictionary<string,int> Familiarity = new Dictionary<string,int>(); }
internal sealed class ManagedSquad { public uint ManagerId, ClubId; public long ClubAddress, SeniorTeam; public string Manager="", Club=""; public HashSet<long> ClubGroup=new HashSet<long>(); public HashSet<uint> Senior=new HashSet<uint>(), Internal=new HashSet<uint>(), Owned=new HashSet<uint>(); public int MissingSenior, MissingInternal; public override string ToString() { return Club + " · " + Manager + " · UID " + ClubId; } }
internal sealed class SquadEvidence { public DateTime? Date; public bool Valid; public List<ManagedSquad> Clubs = new List<ManagedSquad>(); public Dictionary<uint,SquadLink> Players = new Dictionary<uint,SquadLink>(); public string Diagnostic = "Squad data has not been read."; }
