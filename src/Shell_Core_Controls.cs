/*
 * Dark-themed Windows Forms controls and the player-scoring helpers they display. LensTheme
 * supplies shared colours, fonts and vector icons drawn by kind number. Each control paints itself
 * in OnPaint from plain public fields that callers set, and repaints itself only on hover changes,
 * so a caller that changes a field must call Invalidate. RoleCatalog supplies attribute-weight
 * presets. PlayerAnalysisService.Analyse scores one player against the active weights, every
 * preset and any custom roles, then builds the grade, concerns, requirement checks and verdict
 * text that LensScoreBadge and other views read. ExecutiveOnboarding turns LensChoice ids into a
 * recommended page and note text.
 */
using System;
using System.Linq;
using System.IO.Compression;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Collections.Generic;
/// <summary>
/// The dark teal theme every Lens control and the main form take their colours, fonts and icons from.
/// </summary>
internal static class LensTheme {
    /// <summary>
    /// Static and shared by every control, so these values are read-only theme constants; a control
    /// that wants another shade sets its own BackColor instead.
    /// </summary>
    public static readonly Color Background = Color.FromArgb(11, 21, 27), Sidebar = Color.FromArgb(8, 17, 22),
        Panel = Color.FromArgb(18, 31, 38), Elevated = Color.FromArgb(26, 42, 50), Border = Color.FromArgb(44, 62, 70),
        Hover = Color.FromArgb(24, 50, 56), Teal = Color.FromArgb(0, 200, 180), Secondary = Color.FromArgb(140, 160, 170),
        Text = Color.White;
    /// <summary>
    /// These fonts are created once and shared, so no control may dispose them; LensAvatar builds
    /// its own font per paint for that reason and disposes only that one.
    /// </summary>
    public static readonly Font Body = new Font("Segoe UI", 9F), Bold = new Font("Segoe UI", 9F, FontStyle.Bold),
        Small = new Font("Segoe UI", 8.25F), Large = new Font("Segoe UI", 20F, FontStyle.Bold);
    /// <summary>
    /// Draws glyph kind (0 dashboard, 1 discover, 2 person, 3 squad, 4 compare, 5 star, 6 intelligence,
    /// 7 settings) inside bounds; an unknown kind draws nothing.
    /// </summary>
    public static void Icon(Graphics g, int kind, Rectangle bounds, Color colour) {
        // Saving and restoring the state keeps the anti-alias mode set below from leaking into the
        // caller's later drawing.
        GraphicsState state = g.Save();
        g.SmoothingMode = SmoothingMode.AntiAlias;
        float x = bounds.X, y = bounds.Y, w = bounds.Width, h = bounds.Height;
        // Stroke width grows with the box but never drops below 1.4: a 21-pixel box gives 21/12 =
        // 1.75, while a 12-pixel box would give 1.0 and is raised to 1.4.
        using(Pen p = new Pen(colour, Math.Max(1.4f, w / 12f))) {
            switch(kind) {
                case 0: g.DrawRectangle(p, x + w * .1f, y + h * .1f, w * .35f, h * .35f); g.DrawRectangle(p, x + w * .55f, y + h * .1f, w * .35f, h * .35f);
                    g.DrawRectangle(p, x + w * .1f, y + h * .55f, w * .35f, h * .35f); g.DrawRectangle(p, x + w * .55f, y + h * .55f, w * .35f, h * .35f); break;
                case 1: g.DrawEllipse(p, x + w * .1f, y + h * .1f, w * .8f, h * .8f); g.DrawPolygon(p, new[] { new PointF(x + w * .65f, y + h * .35f), new PointF(x + w * .55f, y + h * .55f), new PointF(x + w * .35f, y + h * .65f), new PointF(x + w * .45f, y + h * .45f) }); break;
                case 2: g.DrawEllipse(p, x + w * .32f, y + h * .08f, w * .36f, h * .36f); g.DrawArc(p, x + w * .12f, y + h * .52f, w * .76f, h * .8f, 180, 180); break;
                case 3: g.DrawEllipse(p, x + w * .08f, y + h * .2f, w * .3f, h * .3f); g.DrawEllipse(p, x + w * .62f, y + h * .2f, w * .3f, h * .3f); g.DrawEllipse(p, x + w * .35f, y + h * .08f, w * .3f, h * .3f);
                    g.DrawArc(p, x + w * .05f, y + h * .55f, w * .9f, h * .7f, 180, 180); break;
                case 4: g.DrawRectangle(p, x + w * .1f, y + h * .45f, w * .2f, h * .45f); g.DrawRectangle(p, x + w * .4f, y + h * .15f, w * .2f, h * .75f); g.DrawRectangle(p, x + w * .7f, y + h * .3f, w * .2f, h * .6f); break;
                // Ten vertices alternate between radius .45 and .2 in 36-degree steps, starting at
                // -90 degrees so the first point is the top tip: i=0 gives (x+.5w, y+.07h), since
                // .52 - .45 = .07.
                case 5: PointF[] star = new PointF[10]; for(int i = 0; i < 10; i++) { double a = -Math.PI / 2 + i * Math.PI / 5; float r = i % 2 == 0 ? .45f : .2f; star[i] = new PointF(x + w * (.5f + r * (float)Math.Cos(a)), y + h * (.52f + r * (float)Math.Sin(a))); } g.DrawPolygon(p, star); break;
                case 6: g.DrawLines(p, new[] { new PointF(x + w * .08f, y + h * .8f), new PointF(x + w * .38f, y + h * .5f), new PointF(x + w * .58f, y + h * .65f), new PointF(x + w * .92f, y + h * .2f) }); g.DrawLine(p, x + w * .7f, y + h * .2f, x + w * .92f, y + h * .2f); g.DrawLine(p, x + w * .92f, y + h * .2f, x + w * .92f, y + h * .42f); break;
                // A hub of diameter .36 with eight spokes, one every 45 degrees, each running from
                // radius .3 out to radius .45 of the box.
                case 7: g.DrawEllipse(p, x + w * .32f, y + h * .32f, w * .36f, h * .36f); for(int i = 0; i < 8; i++) { double a = i * Math.PI / 4; g.DrawLine(p, x + w * (.5f + .3f * (float)Math.Cos(a)), y + h * (.5f + .3f * (float)Math.Sin(a)), x + w * (.5f + .45f * (float)Math.Cos(a)), y + h * (.5f + .45f * (float)Math.Sin(a))); } break;
            }
        }
        g.Restore(state);
    }
}
/// <summary>
/// A sidebar entry whose IconKind, Selected, Compact and Locked fields are read only while
/// painting; changing them takes effect on the next repaint.
/// </summary>
internal class LensNavButton : Button {
    public int IconKind;
    public bool Selected, Compact, Locked;
    private bool hover;
    public LensNavButton() {
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Height = 48;
        Margin = new Padding(8, 3, 8, 3);
        BackColor = LensTheme.Sidebar;
        ForeColor = LensTheme.Text;
        Font = LensTheme.Bold;
        // UserPaint means OnPaint below draws the whole button; base.OnPaint is never called, so
        // the flat-style look set above is not what appears on screen.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer, true);
    }
    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnPaint(PaintEventArgs e) {
        // Selected wins over hover, so a selected entry keeps its tint while the mouse is over it.
        e.Graphics.Clear(
            Selected ? Color.FromArgb(12, 62, 64) :
            hover ? LensTheme.Hover : LensTheme.Sidebar);
        // A 3-pixel teal bar on the left edge, inset 6 pixels at top and bottom, marks the
        // selected entry.
        if(Selected)
            using(SolidBrush a = new SolidBrush(LensTheme.Teal))
                e.Graphics.FillRectangle(a, 0, 6, 3, Height - 12);
        // The 21-pixel icon is centred vertically: at the default height of 48, (48 - 21) / 2 =
        // 13. Disabled entries get a fixed grey instead of the theme colours.
        LensTheme.Icon(e.Graphics, IconKind, new Rectangle(14, (Height - 21) / 2, 21, 21),
            Enabled ? (Selected ? LensTheme.Teal : LensTheme.Secondary) : Color.FromArgb(67, 80, 88));
        // Compact mode shows only the icon. Text starts at 49, which is the icon's 14-pixel inset
        // plus its 21-pixel width plus a 14-pixel gap, and stops 4 pixels short of the right edge.
        if(!Compact)
            TextRenderer.DrawText(e.Graphics, Text, Font,
                new Rectangle(49, 0, Width - 53, Height),
                Enabled ? LensTheme.Text : LensTheme.Secondary,
                TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        if(Locked)
            using(Pen a = new Pen(LensTheme.Secondary, 1.4f)) {
                // The padlock is a 10x8 body whose shackle is the upper half of a 6x8 ellipse, so
                // the shackle spans from y-6 down to the body's top edge at y-2.
                int x = Width - 20, y = Height / 2 - 2;
                e.Graphics.DrawRectangle(a, x, y, 10, 8);
                e.Graphics.DrawArc(a, x + 2, y - 6, 6, 8, 180, 180);
            }
        // Because painting is custom, the keyboard focus cue must be drawn here or it would not
        // appear at all.
        if(Focused) ControlPaint.DrawFocusRectangle(e.Graphics, ClientRectangle);
    }
}
/// <summary>
/// A fixed-layout tile: caption at y 12, large value at y 37 and detail at y 81, so the control
/// must be about 102 pixels tall for the detail line to show.
/// </summary>
internal class LensStatCard : Control {
    public int IconKind;
    public string Caption = "", Value = "—", Detail = "";
    private bool hover;
    public LensStatCard() {
        DoubleBuffered = true; BackColor = LensTheme.Panel; Margin = new Padding(0, 0, 10, 0);
    }
    protected override void OnMouseEnter(EventArgs e){hover = true;Invalidate();base.OnMouseEnter(e);}
    protected override void OnMouseLeave(EventArgs e){hover = false;Invalidate();base.OnMouseLeave(e);}
    protected override void OnPaint(PaintEventArgs e) {
        // Clearing with BackColor rather than a theme constant lets a caller recolour the resting
        // state; hover always uses the theme hover colour and a teal border.
        e.Graphics.Clear(hover ? LensTheme.Hover : BackColor);
        using(Pen a = new Pen(hover ? LensTheme.Teal : LensTheme.Border))
            e.Graphics.DrawRectangle(a, 0, 0, Width - 1, Height - 1);
        LensTheme.Icon(e.Graphics, IconKind, new Rectangle(13, 13, 19, 19), LensTheme.Teal);
        TextRenderer.DrawText(e.Graphics, Caption, LensTheme.Small, new Rectangle(40, 12, Width - 47, 23),
            LensTheme.Secondary, TextFormatFlags.EndEllipsis);
        TextRenderer.DrawText(e.Graphics, Value, LensTheme.Large, new Rectangle(12, 37, Width - 24, 39),
            LensTheme.Text, TextFormatFlags.EndEllipsis);
        TextRenderer.DrawText(e.Graphics, Detail, LensTheme.Small, new Rectangle(13, 81, Width - 24, 21),
            LensTheme.Secondary, TextFormatFlags.EndEllipsis);
    }
}
internal class LensPlayerCard : Control {
    /// <summary>
    /// Invoked on mouse click and on Enter or Space; when it is null the card still raises its
    /// ordinary Click event.
    /// </summary>
    public Action Open;
    public string Gender = "Unknown",
        Player = "Waiting for players",
        Meta = "Load your save to discover candidates",
        Score = "—";
    private bool hover;
    public LensPlayerCard() {
        DoubleBuffered = true;
        BackColor = LensTheme.Panel;
        Margin = new Padding(0, 0, 10, 0);
        Cursor = Cursors.Hand;
        AccessibleRole = AccessibleRole.PushButton;
        TabStop = true;
    }
    protected override void OnMouseEnter(EventArgs e){hover = true;Invalidate();base.OnMouseEnter(e);}
    protected override void OnMouseLeave(EventArgs e){hover = false;Invalidate();base.OnMouseLeave(e);}
    /// <summary>
    /// base.OnClick is still called after Open, so Click handlers run as well.
    /// </summary>
    protected override void OnClick(EventArgs e){ if (Open!=null) Open(); base.OnClick(e); }
    protected override void OnKeyDown(KeyEventArgs e){
        // Routing keys through OnClick gives keyboard users the same path as a mouse click,
        // including the Click event; Handled stops the key from being processed further.
        if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space){ OnClick(EventArgs.Empty); e.Handled = true; }
        base.OnKeyDown(e);
    }
    protected override void OnPaint(PaintEventArgs e) {
        e.Graphics.Clear(hover ? LensTheme.Hover : BackColor);
        using(Pen a = new Pen(hover ? LensTheme.Teal : LensTheme.Border))
            e.Graphics.DrawRectangle(a, 0, 0, Width - 1, Height - 1);
        // Scale all metrics from the GDI device DPI. Font sizes in points do not
        // change with DPI-aware Control.Scale/AutoScaleMode; without this the
        // fixed pixel geometry clipped the second text line on large screens.
        float scale = e.Graphics.DpiX / 96f;
        // At 96 DPI this gives pad 12, icon 24 and tx 12 + 24 + 9 = 45; at 144 DPI the scale is
        // 1.5, so pad 18, icon 36 and tx 18 + 36 + 14 = 68. pad never falls below 8.
        int pad = Math.Max(8, (int)Math.Round(12 * scale));
        int icon = (int)Math.Round(24 * scale);
        int tx = pad + icon + (int)Math.Round(9 * scale);
        // Both heights are measured with the same flags used when drawing, so each band fits its
        // text exactly at the current DPI.
        int nameH = TextRenderer.MeasureText(e.Graphics, Player, LensTheme.Bold,
            Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Height;
        int roleH = TextRenderer.MeasureText(e.Graphics, "Role fit " + Score, LensTheme.Bold,
            Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Height;
        // The role line sits on the bottom padding, but never higher than 4 pixels under the name,
        // which keeps it from covering the name on a short card.
        int roleTop = Math.Max(pad + nameH + 4, Height - pad - roleH);
        int metaTop = pad + nameH + (int)Math.Round(4 * scale);
        LensTheme.Icon(e.Graphics, 2, new Rectangle(pad, pad + 2, icon, icon), LensTheme.Secondary);
        // The name colour comes from GenderInfo.NameColour, with the theme text colour passed in
        // as its second argument.
        TextRenderer.DrawText(e.Graphics, Player, LensTheme.Bold,
            new Rectangle(tx, pad, Math.Max(1, Width - tx - pad), nameH),
            GenderInfo.NameColour(Gender, LensTheme.Text),
            TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        // Meta wraps onto extra lines but is clipped to the band between the name and the role
        // line; every width and height is kept at least 1 so a tiny card does not give negative
        // rectangles.
        TextRenderer.DrawText(e.Graphics, Meta, LensTheme.Small,
            new Rectangle(tx, metaTop, Math.Max(1, Width - tx - pad), Math.Max(1, roleTop - metaTop - 4)),
            LensTheme.Secondary,
            TextFormatFlags.EndEllipsis | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
        // The role line spans the full inner width and is right-aligned, so it lines up with the
        // right padding whatever the length of Score.
        TextRenderer.DrawText(e.Graphics, "Role fit " + Score, LensTheme.Bold,
            new Rectangle(pad, roleTop, Math.Max(1, Width - 2 * pad), roleH), LensTheme.Teal,
            TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
    }
}
internal static class RoleCatalog {
    /// <summary>
    /// The order here is the order Analyse scores presets in before sorting, and the list
    /// RoleService checks names against.
    /// </summary>
    public static readonly string[] Names = { "Heavy metal winger", "Channel forward", "Advanced playmaker", "Holding midfielder", "Centre-back", "Wing-back" };
    /// <summary>
    /// Returns a new dictionary on each call, so callers may change it freely. Any name that
    /// matches none of the branches, including the first entry in Names and null, falls to the last
    /// branch. Weights run from 1 to 3.
    /// </summary>
    public static Dictionary<string,int> Preset(string chosen){
        Dictionary<string,int> w = new Dictionary<string,int>();
        if(chosen=="Channel forward"){string[] a={"Finishing","Off the Ball","Acceleration","Pace","Composure","First Touch","Anticipation"};int[] b={3,3,2,2,2,1,2};for(int i=0;i<a.Length;i++)w[a[i]]=b[i];}
        else if(chosen=="Advanced playmaker"){string[] a={"Passing","Vision","Decisions","Technique","First Touch","Composure","Dribbling"};int[] b={3,3,2,2,2,1,1};for(int i=0;i<a.Length;i++)w[a[i]]=b[i];}
        else if(chosen=="Holding midfielder"){string[] a={"Positioning","Anticipation","Tackling","Decisions","Teamwork","Passing","Strength"};int[] b={3,2,2,2,2,1,1};for(int i=0;i<a.Length;i++)w[a[i]]=b[i];}
        else if(chosen=="Centre-back"){string[] a={"Marking","Tackling","Positioning","Heading","Jumping Reach","Strength","Anticipation","Pace"};int[] b={2,2,3,2,2,2,2,1};for(int i=0;i<a.Length;i++)w[a[i]]=b[i];}
        else if(chosen=="Wing-back"){string[] a={"Acceleration","Pace","Stamina","Work Rate","Crossing","Dribbling","Positioning","Tackling"};int[] b={2,2,3,3,2,1,1,1};for(int i=0;i<a.Length;i++)w[a[i]]=b[i];}
        else{string[] a={"Acceleration","Pace","Dribbling","Finishing","Off the Ball","Anticipation","Decisions","Work Rate","Stamina","Teamwork","Passing"};int[] b={3,2,3,3,3,2,2,3,2,2,1};for(int i=0;i<a.Length;i++)w[a[i]]=b[i];}
        return w;
    }
}
/// <summary>
/// Looks up a built-in role by its catalogue name; unlike Preset, an unknown name gives null.
/// </summary>
internal static class RoleService {
    /// <summary>
    /// Array.IndexOf compares with Equals, so the match is exact and case-sensitive: "centre-back"
    /// gives null, "Centre-back" gives its preset.
    /// </summary>
    public static Dictionary<string,int> Find(string name){ return Array.IndexOf(RoleCatalog.Names,name)>=0?RoleCatalog.Preset(name):null; }
}
/// <summary>
/// Stable ids for the onboarding choices. BackupCover serves both the primary-mode and the
/// usefulness lists, so the ids are plain names rather than list positions.
/// </summary>
internal static class LensChoice {
    /// <summary>
    /// These ids are const so Recommend can use them directly as switch case labels.
    /// </summary>
    public const string JumpToTeam = "jump-to-team", RecruitNew = "recruit-new", ReinforceArea = "reinforce-area", Replacement = "replacement", BackupCover = "backup-cover", FuturePlanning = "future-planning";
    public const string Conservative = "conservative", Balanced = "balanced", Speculative = "speculative", Development = "development", NeedsFirstScan = "needs-first-scan";
    public const string ReadyNow = "ready-now", NeedsCoaching = "needs-coaching", WatchlistOnly = "watchlist-only", Reject = "reject";
    /// <summary>
    /// The ids for the combo's items, indexed like them; a list that does not match the items throws.
    /// </summary>
    public static string[] Values(ComboBox box, string[] values){ if(values.Length!=box.Items.Count) throw new InvalidOperationException("Choice ids do not match the list items."); return values; }
}
/// <summary>
/// The onboarding recommendation: Field is a shortlist sort, Format a shortlist presentation and
/// Destination the page NavigatePremium opens.
/// </summary>
internal static class ExecutiveOnboarding {
    /// <summary>
    /// A plain data holder; every field is set by Recommend, and none has a default.
    /// </summary>
    public sealed class Recommendation { public string Title, Reason, Field, Format, Destination; }
    /// <summary>
    /// mode is "scout:" or "team:" plus a LensChoice primary-mode id; any other target gives the dashboard.
    /// </summary>
    public static Recommendation Recommend(string mode){
        // Only a "team:" prefix selects "your club"; "scout:" and any other prefix give "your
        // shadow team". A null mode throws here.
        string use=mode.StartsWith("team:")?"your club":"your shadow team";
        // The id is the text after the first colon. Without a colon IndexOf gives -1, so
        // Substring(0) keeps the whole string and a bare id also works. For example
        // "team:replacement" gives the Staff Search recommendation.
        switch(mode.Substring(mode.IndexOf(':')+1)){
            case LensChoice.JumpToTeam: return new Recommendation{Title="Shadow team shortlist",Reason="Your targets for "+use+", grouped by position, in one place.",Field="User priority, then role fit",Format="Position groups",Destination="Shortlist"};
            case LensChoice.RecruitNew: return new Recommendation{Title="Recruitment search",Reason="Search the loaded database and rank players by their fit for "+use+".",Field="Role fit",Format="Table",Destination="Players"};
            case LensChoice.ReinforceArea: return new Recommendation{Title="Squad needs",Reason="Squad Intelligence shows the thin position groups of "+use+" before you search.",Field="Role fit",Format="Position groups",Destination="Squad"};
            case LensChoice.Replacement: return new Recommendation{Title="Staff search",Reason="Find staff to replace those leaving "+use+".",Field="Current ability",Format="Table",Destination="Staff Search"};
            case LensChoice.BackupCover: return new Recommendation{Title="Backup cover",Reason="Compare cover candidates for "+use+" side by side before deciding.",Field="Current ability",Format="Status board",Destination="Compare"};
            case LensChoice.FuturePlanning: return new Recommendation{Title="Future planning",Reason="Discover young players with room to grow into "+use+".",Field="Headroom",Format="Status board",Destination="Discover"};
            default: return new Recommendation{Title="Recruitment Centre",Reason="Start from the dashboard and choose a page when ready.",Field="Role fit",Format="Table",Destination="Dashboard"};
        }
    }
    /// <summary>
    /// Each choice falls back when no id matches: an unknown evidence id reads as the balanced
    /// text, and an unknown usefulness id reads as "reject", the same as LensChoice.Reject.
    /// </summary>
    public static string Notes(string evidence, string usefulness, bool createShortlist){
        string style=evidence==LensChoice.Conservative?"proven current ability":evidence==LensChoice.Speculative?"potential over current ability":evidence==LensChoice.Development?"young players to watch develop":evidence==LensChoice.NeedsFirstScan?"a first scan before any judgement":"a balance of ability and potential";
        string use=usefulness==LensChoice.ReadyNow?"ready now":usefulness==LensChoice.BackupCover?"backup cover":usefulness==LensChoice.NeedsCoaching?"needs coaching":usefulness==LensChoice.WatchlistOnly?"watchlist only":"reject";
        return "Evidence: "+style+" · Usefulness: "+use+" · Shortlist record: "+(createShortlist?"create or refresh":"unchanged");
    }
}
/// <summary>
/// One row of the role comparison: the role's display name, the weights it was scored with and
/// RecruitmentLogic's result for them.
/// </summary>
internal sealed class RoleAssessment {
    public string Name;
    public Dictionary<string,int> Weights;
    public RecruitmentLogic.Result Result;
}
internal sealed class PlayerAnalysis {
    /// <summary>
    /// All text fields start null and are filled by Analyse; ActiveRole is the caller's role name,
    /// as given.
    /// </summary>
    public string ActiveRole, Grade, Recommendation, Verdict, BestRole, RequirementSummary;
    public double Score, Coverage;
    public bool HasScore;
    /// <summary>
    /// These lists are created with the object, so Analyse and readers can add to them without null
    /// checks.
    /// </summary>
    public List<string> Strengths=new List<string>(), Concerns=new List<string>(), Technical=new List<string>(), Mental=new List<string>(), Physical=new List<string>(), Requirements=new List<string>();
    public List<RoleAssessment> Roles=new List<RoleAssessment>();
    public List<KeyValuePair<string,int>> Strongest=new List<KeyValuePair<string,int>>(), Weakest=new List<KeyValuePair<string,int>>();
    /// <summary>
    /// The profile's view of one role, filled by LiveScout.AnalysisForRole: most members name the
    /// values above (Confidence is Coverage, Tactical is Score, Risk is Concerns, Values is
    /// Strongest); the reader maps no player status, so Status stays empty.
    /// </summary>
    public string Stage, Position, SelectedPrimaryRole, Explanation;
    /// <summary>
    /// Only Status is created here; ModelStrengths, AttributeStrengths, Risk and Values stay null
    /// until they are assigned.
    /// </summary>
    public List<string> Status=new List<string>(), ModelStrengths, AttributeStrengths, Risk;
    public double Readiness, Upside, RiskPenalty, Confidence, Tactical, Stamina;
    public List<KeyValuePair<string,int>> Values;
}
internal static class PlayerAnalysisService{
    /// <summary>
    /// Coverage is compared with 99.999 rather than 100 to allow for floating-point rounding. Any
    /// incomplete coverage hides the score band: 95 at 98% coverage gives INCOMPLETE DATA, while 85
    /// at full coverage gives STRONG TARGET.
    /// </summary>
    public static string Grade(double score,double coverage){
        if(coverage<99.999) return "INCOMPLETE DATA";
        if(score>=90) return "ELITE TARGET";
        if(score>=80) return "STRONG TARGET";
        if(score>=70) return "GOOD OPTION";
        if(score>=60) return "MONITOR";
        return "LOW PRIORITY";
    }
    /// <summary>
    /// Runs once per player and active role. values may hold nulls for unknown attributes; weights
    /// is the active role, custom holds named extra roles, and each requirement is a two-element
    /// array whose bounds feed RecruitmentLogic.Meets.
    /// </summary>
    public static PlayerAnalysis Analyse(Dictionary<string,int?> values,string active,Dictionary<string,int> weights,Dictionary<string,Dictionary<string,int>> custom,
        Dictionary<string,int[]> requirements,int? age,int ca,int pa){
        PlayerAnalysis result=new PlayerAnalysis(); result.ActiveRole=active;
        // The active role is scored apart from the loop below, so a custom active role still gets
        // a score, and a preset active role is scored twice.
        RecruitmentLogic.Result activeResult=RecruitmentLogic.Role(values,weights);
        // HasScore is true whenever any weighted input was present, even when the grade still
        // reports incomplete data.
        result.Score=activeResult.Score; result.Coverage=activeResult.Coverage; result.HasScore=activeResult.Coverage>0; result.Grade=Grade(result.Score,result.Coverage);
        foreach(string name in RoleCatalog.Names){ Dictionary<string,int> preset=RoleCatalog.Preset(name); result.Roles.Add(new RoleAssessment{Name=name,Weights=preset,Result=RecruitmentLogic.Role(values,preset)}); }
        // Custom roles are shown with a "Custom: " prefix; their weights are copied into a new
        // dictionary before being stored.
        foreach(KeyValuePair<string,Dictionary<string,int>> item in custom) result.Roles.Add(new RoleAssessment{Name="Custom: "+item.Key,Weights=new Dictionary<string,int>(item.Value),Result=RecruitmentLogic.Role(values,item.Value)});
        // Roles with full coverage come first, then higher scores, then names in ordinal order, so
        // the order is the same from run to run.
        result.Roles.Sort(delegate(RoleAssessment first,RoleAssessment second){
            bool c1=first.Result.Coverage>=99.999; bool c2=second.Result.Coverage>=99.999; if(c1!=c2) return c1?-1:1;
            int c=second.Result.Score.CompareTo(first.Result.Score); return c==0?string.CompareOrdinal(first.Name,second.Name):c;
        });
        result.BestRole="Not enough complete role data";
        // The first complete role in sorted order is the best one, shown with its score rounded to
        // one place, such as "Centre-back · 78.4/100". With none complete, the placeholder stays.
        foreach(RoleAssessment assessment in result.Roles) if(assessment.Result.Coverage>=99.999){ result.BestRole=assessment.Name+" · "+Math.Round(assessment.Result.Score,1)+"/100"; break; }
        // Attributes with no value are skipped. Both lists get the same entries and differ only in
        // how they are sorted below.
        foreach(KeyValuePair<string,int?> value in values) if(value.Value.HasValue){ result.Strongest.Add(new KeyValuePair<string,int>(value.Key,value.Value.Value)); result.Weakest.Add(new KeyValuePair<string,int>(value.Key,value.Value.Value)); }
        // Highest value first; equal values are ordered by name so the top entries are stable.
        result.Strongest.Sort(delegate(KeyValuePair<string,int> a,KeyValuePair<string,int> b){ int c=b.Value.CompareTo(a.Value); return c==0?string.CompareOrdinal(a.Key,b.Key):c; });
        // Lowest value first, with the same name tie-break.
        result.Weakest.Sort(delegate(KeyValuePair<string,int> a,KeyValuePair<string,int> b){ int c=a.Value.CompareTo(b.Value); return c==0?string.CompareOrdinal(a.Key,b.Key):c; });
        // These groups only feed the three group lists; attributes outside them still appear in
        // Strongest and Weakest.
        string[] technical={"Crossing","Dribbling","Finishing","First Touch","Heading","Long Shots","Marking","Passing","Tackling","Technique"};
        string[] mental={"Anticipation","Composure","Concentration","Decisions","Off the Ball","Positioning","Teamwork","Vision","Work Rate"};
        string[] physical={"Acceleration","Agility","Balance","Jumping Reach","Natural Fitness","Pace","Stamina","Strength"};
        Group(values,technical,result.Technical); Group(values,mental,result.Mental); Group(values,physical,result.Physical);
        // Because Strongest is sorted high to low, this takes up to four values of 15 or more,
        // best first; once the values fall below 15, nothing more is added.
        foreach(KeyValuePair<string,int> item in result.Strongest) if(item.Value>=15 && result.Strengths.Count<4) result.Strengths.Add(item.Key+" "+item.Value+"/20");
        // A concern needs a value of 10 or less and a positive weight in the active role, so weak
        // attributes the role ignores are never listed. The limit is four.
        foreach(KeyValuePair<string,int> item in result.Weakest) if(item.Value<=10 && weights.ContainsKey(item.Key) && weights[item.Key]>0 && result.Concerns.Count<4) result.Concerns.Add(item.Key+" "+item.Value+"/20 · weighted in "+active);
        // The coverage warning is put at the front after the limit check, so Concerns can hold
        // five entries.
        if(result.Coverage<99.999) result.Concerns.Insert(0,"Missing role inputs · "+Math.Round(result.Coverage,1)+"% weighted coverage");
        int met=0;
        foreach(KeyValuePair<string,int[]> requirement in requirements){
            // TryGetValue leaves actual null when the attribute is absent, and the line below
            // shows "missing" in that case. Each requirement array must have at least two
            // elements.
            int? actual; values.TryGetValue(requirement.Key,out actual); bool ok=RecruitmentLogic.Meets(actual,requirement.Value[0],requirement.Value[1]); if(ok) met++;
            result.Requirements.Add(requirement.Key+": "+(actual.HasValue?actual.Value.ToString():"missing")+" · needs "+requirement.Value[0]+"–"+requirement.Value[1]+" · "+(ok?"MEETS":"DOES NOT MEET"));
        }
        result.RequirementSummary=requirements.Count==0?"No attribute requirements set":(met+" / "+requirements.Count+" attribute requirements met");
        // With no requirements both counts are zero, so they count as met.
        bool reqMet=met==requirements.Count;
        // Checks run in order: data, requirements, strong score, development case, monitor. For
        // example, full coverage, all requirements met, score 72, age 19, CA 120, PA 150 gives
        // DEVELOP, since 150 - 120 = 30 is at least 20 and 72 is below 80. Without an age the
        // DEVELOP case is skipped.
        result.Recommendation=result.Coverage<99.999?"REVIEW DATA":!reqMet?"REVIEW REQUIREMENTS":result.Score>=80?"STRONGLY CONSIDER":
            (age.HasValue && age.Value<=21 && pa-ca>=20)?"DEVELOP":result.Score>=60?"MONITOR":"LOW PRIORITY FOR THIS ROLE";
        string standouts=result.Strengths.Count==0?"No mapped attributes reach 15/20.":"Standout attributes: "+String.Join(", ",result.Strengths.ToArray())+".";
        // The verdict uses a CR-LF pair as its line break and shows a dash instead of a score when
        // HasScore is false.
        result.Verdict=active+" scores "+(result.HasScore?Math.Round(result.Score,1)+"/100":"—")+" with "+Math.Round(result.Coverage,1)+"% coverage. "+standouts+" "+result.RequirementSummary+".\r\nBest complete model tested: "+result.BestRole+". Recommendation applies to role attributes only; transfer cost, squad need and match performance are not assessed.";
        return result;
    }
    private static void Group(Dictionary<string,int?> values,string[] keys,List<string> output){
        // Keys are listed in the array's order, not by value, and only those with a value of at
        // least 15.
        foreach(string key in keys){ int? value; if(values.TryGetValue(key,out value) && value.HasValue && value.Value>=15) output.Add(key+" "+value.Value+"/20"); }
    }
}
internal class LensAvatar : Control {
    /// <summary>
    /// Zero means no player: UpdatePortrait does nothing and the initials are drawn instead.
    /// </summary>
    public uint PlayerId;
    public string Initials = "?";
    public string Stage = "";
    Image portrait;
    /// <summary>
    /// Starting at -1 makes the first check load a portrait whatever FaceLibrary.Revision is.
    /// </summary>
    int lastRevision = -1;
    /// <summary>
    /// Polls FaceLibrary every 1.2 seconds so a portrait can appear once the library changes,
    /// without the owner having to notify the control.
    /// </summary>
    Timer portraitTimer = new Timer();
    public LensAvatar() {
        DoubleBuffered = true; BackColor = LensTheme.Background;
        portraitTimer.Interval = 1200;
        portraitTimer.Tick += delegate { UpdatePortrait(); };
    }
    /// <summary>
    /// The first load and the polling wait for the window handle, so a control that is never shown
    /// never loads a portrait.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e) {
        base.OnHandleCreated(e);
        UpdatePortrait();
        portraitTimer.Start();
    }
    void UpdatePortrait() {
        if (IsDisposed || PlayerId == 0) return;
        FaceLibrary.Initialize();
        int revision = FaceLibrary.Revision;
        // An unchanged revision skips the load, so a timer tick costs only the Initialize call and
        // one comparison.
        if (revision == lastRevision) return;
        lastRevision = revision;
        Image loaded = FaceLibrary.Load(PlayerId);
        // The old image is disposed only after the new one is loaded; a null result from Load
        // clears the portrait and brings the initials back.
        if (portrait != null) portrait.Dispose();
        portrait = loaded;
        Invalidate();
    }
    protected override void OnPaint(PaintEventArgs e) {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // The circle is the shorter side minus 12, centred: a 96x96 control gives d 84 with x and
        // y both 6. It never shrinks below 1 pixel.
        int d = Math.Max(1, Math.Min(Width, Height) - 12),
            x = (Width - d) / 2, y = (Height - d) / 2;
        Rectangle bounds = new Rectangle(x, y, d, d);
        using(SolidBrush back = new SolidBrush(LensTheme.Elevated))
            e.Graphics.FillEllipse(back, bounds);
        if (portrait != null) {
            GraphicsState state = e.Graphics.Save();
            using(GraphicsPath path = new GraphicsPath()) {
                path.AddEllipse(bounds);
                e.Graphics.SetClip(path);
                // Using the smaller ratio fits the whole image inside the circle's square,
                // centred; the elliptical clip then trims the corners.
                float scale = Math.Min((float)d / portrait.Width, (float)d / portrait.Height);
                float w = portrait.Width * scale, h = portrait.Height * scale;
                e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                e.Graphics.DrawImage(portrait, x + (d - w) / 2f, y + (d - h) / 2f, w, h);
            }
            e.Graphics.Restore(state);
        } else {
            // Initials are 0.28 of the diameter, kept between 7 and 23 points: d 84 gives 23.52,
            // which is capped at 23.
            using(Font f = new Font("Segoe UI", Math.Max(7f, Math.Min(23f, d * 0.28f)), FontStyle.Bold))
                TextRenderer.DrawText(e.Graphics, Initials, f, bounds, LensTheme.Text,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
        // The ring is drawn last so it covers the clipped edge of the portrait.
        using(Pen ring = new Pen(LensTheme.Teal, 2f)) e.Graphics.DrawEllipse(ring, bounds);
    }
    protected override void Dispose(bool disposing) {
        if (disposing) {
            // The timer is stopped before disposal so no tick calls UpdatePortrait on a control
            // that is being torn down.
            portraitTimer.Stop();
            portraitTimer.Dispose();
            if (portrait != null) portrait.Dispose();
        }
        base.Dispose(disposing);
    }
}
/// <summary>
/// Dock Fill makes the tile take the whole of its parent area, such as a layout cell, with a
/// 10-pixel right margin.
/// </summary>
internal class LensMetricTile : Panel {
    public string Caption = "", Value = "—";
    private static readonly Font ValueFont = new Font("Segoe UI", 15F, FontStyle.Bold);
    public LensMetricTile() {
        DoubleBuffered = true; BackColor = LensTheme.Panel;
        Margin = new Padding(0, 0, 10, 0); Dock = DockStyle.Fill;
    }
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        using(Pen border = new Pen(LensTheme.Border))
            e.Graphics.DrawRectangle(border, 0, 0, Math.Max(0, Width - 1), Math.Max(0, Height - 1));
        // Keep each line in its own band. Top-aligned Value + top-aligned Caption
        // let both Segoe UI lines share the same pixels, which rendered as stacked
        // text and clipped one character. MeasureText gives the device-DPI height.
        int captionHeight = TextRenderer.MeasureText(e.Graphics, Caption, LensTheme.Small).Height;
        int valueHeight = TextRenderer.MeasureText(e.Graphics, Value, ValueFont).Height;
        int gap = 3;
        // Caption, gap and value are centred together: a tile 60 high with a 13-pixel caption and
        // a 28-pixel value gives (60 - 13 - 28 - 3) / 2 = 8. The top is never less than 3.
        int top = Math.Max(3, (Height - captionHeight - valueHeight - gap) / 2);
        TextRenderer.DrawText(e.Graphics, Caption, LensTheme.Small,
            new Rectangle(10, top, Math.Max(1, Width - 20), captionHeight), LensTheme.Secondary,
            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        // The value band runs from just under the caption to 3 pixels above the bottom edge, kept
        // at least 1 pixel high.
        TextRenderer.DrawText(e.Graphics, Value, ValueFont,
            new Rectangle(10, top + captionHeight + gap, Math.Max(1, Width - 20), Math.Max(1, Height - top - captionHeight - gap - 3)), LensTheme.Text,
            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
    }
}
/// <summary>
/// Shows Analysis in fixed pixel rows: label, score, grade, and a footer anchored 25 pixels above
/// the bottom edge.
/// </summary>
internal class LensScoreBadge : Control {
    public PlayerAnalysis Analysis;
    public LensScoreBadge() { DoubleBuffered = true; BackColor = LensTheme.Panel; }
    protected override void OnPaint(PaintEventArgs e) {
        e.Graphics.Clear(BackColor);
        using(Pen border = new Pen(LensTheme.Border))
            e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        TextRenderer.DrawText(e.Graphics, "OBTAVO SCORE", LensTheme.Small,
            new Rectangle(8, 8, Width - 16, 20), LensTheme.Secondary, TextFormatFlags.HorizontalCenter);
        // A null Analysis or one without a score shows a dash. "0.#" drops a trailing zero, so
        // 78.0 prints as "78" and 78.44 as "78.4".
        string score = Analysis == null || !Analysis.HasScore ? "—" :
            Math.Round(Analysis.Score, 1).ToString("0.#");
        TextRenderer.DrawText(e.Graphics, score, LensTheme.Large, new Rectangle(8, 29, Width - 16, 43),
            LensTheme.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        TextRenderer.DrawText(e.Graphics, Analysis == null ? "" : Analysis.Grade, LensTheme.Small,
            new Rectangle(6, 76, Width - 12, 22), LensTheme.Teal,
            TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter);
        TextRenderer.DrawText(e.Graphics, "ROLE-BASED · /100", LensTheme.Small,
            new Rectangle(6, Height - 25, Width - 12, 20), LensTheme.Secondary, TextFormatFlags.HorizontalCenter);
    }
}
