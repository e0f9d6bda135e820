/*
 * Supplies the data helpers behind player comparison and target lists. These cover gender and
 * nationality values read from game memory or table rows, word labels for hidden 1–20 values, a
 * capped comparison selection, ability summaries, a radar chart, and the target-list workflow
 * stored in a DataSet. The memory readers take a read delegate and fall back to Unknown on any
 * invalid address or failed read. ComparisonService turns DecisionPlayer values into category
 * means and verdict text, and CompareRadar uses the same category means to plot each player.
 * TargetWorkflow keeps a TargetWorkflow metadata table alongside an existing Targets table, both
 * keyed by list id and player UID.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
/// <summary>Gender metadata, memory decoding and filtering.</summary>
static class GenderInfo
{
    /// <summary>
    /// Expression accepts only these values, so they are the only text that can reach its filter
    /// string.
    /// </summary>
    public static readonly string[] Filters = new string[] { "All genders", "Male", "Female", "Unknown" };
    public static readonly Color FemaleName = Color.FromArgb(181, 232, 163);
    public const int ClubFlagOffset = 0xB9;
    public const string Unknown = "Unknown";
    public const string All = "All genders";

    public static string DecodeClubFlag(byte? flag)
    {
        // A null flag, or any byte other than 0 or 1, reads as Unknown.
        return flag == 0 ? "Male" : (flag == 1 ? "Female" : Unknown);
    }

    public static string ReadClub(Func<long, int, byte[]> read, long club)
    {
        if (!Memory.Valid(club)) { return Unknown; }
        try
        {
            // The checked addition turns an overflowing address into an exception, which the catch
            // maps to Unknown.
            byte[] value = read(checked(club + ClubFlagOffset), 1);
            return value == null || value.Length != 1
                ? Unknown : DecodeClubFlag(value[0]);
        }
        catch
        {
            // A failed club read must not discard a valid player read.
            return Unknown;
        }
    }

    public static string Read(DataRow row)
    {
        // A null row, a missing column or a DBNull value reads as Unknown, and so does any text
        // other than Male or Female.
        if (row == null || !row.Table.Columns.Contains("Gender") || row.IsNull("Gender"))
            return Unknown;
        string value = Convert.ToString(row["Gender"]);
        return value == "Male" || value == "Female" ? value : Unknown;
    }

    public static Color NameColour(string gender, Color normal)
    {
        return gender == "Female" ? FemaleName : normal;
    }

    public static string Expression(string selection, DataTable table)
    {
        if (Array.IndexOf(Filters, selection) < 0)
            throw new ArgumentException("Unknown gender filter.");
        if (selection == All) { return ""; }
        // Without a Gender column every row counts as Unknown, so Unknown matches all rows (empty
        // filter) and Male or Female match none.
        if (table == null || !table.Columns.Contains("Gender"))
            return selection == Unknown ? "" : "1 = 0";
        // Unknown also catches null and unexpected values, mirroring Read; for example, Female
        // yields Gender = 'Female'.
        return selection == Unknown
            ? "(Gender IS NULL OR Gender NOT IN ('Male', 'Female'))"
            : "Gender = '" + selection + "'";
    }
}

/// <summary>Nationality metadata and identifier-only memory decoding.</summary>
static class NationalityInfo
{
    public const string Unknown = "Unknown";

    public static string Read(DataRow row)
    {
        return row == null || !row.Table.Columns.Contains("Nationality") || row.IsNull("Nationality")
               || string.IsNullOrWhiteSpace(Convert.ToString(row["Nationality"])) ? Unknown
            : Convert.ToString(row["Nationality"]);
    }

    public static string ReadNation(Func<long, int, byte[]> read, long nation)
    {
        try
        {
            if (!Memory.Valid(nation)) { return Unknown; }
            // Follows a pointer stored 24 bytes past the nation address to a string laid out as a
            // 4-byte length followed by that many UTF-8 bytes.
            byte[] pointer = read(nation + 24, 8);
            long text = BitConverter.ToInt64(pointer, 0);
            if (!Memory.Valid(text)) { return Unknown; }
            int length = BitConverter.ToInt32(read(text, 4), 0);
            // A length outside 1–256 is treated as a bad read rather than allocated.
            if (length < 1 || length > 256) { return Unknown; }
            // The strict decoder throws on invalid UTF-8, and the catch turns that into Unknown.
            string value = new UTF8Encoding(false, true).GetString(read(text + 4, length));
            foreach (char c in value)
                if (char.IsControl(c)) { return Unknown; }   // Never render unvalidated control text.
            return string.IsNullOrWhiteSpace(value) ? Unknown : value;
        }
        catch { return Unknown; }
    }
}

/// <summary>Words for FM's hidden 1–20 values, in the bands of the attribute colours.</summary>
static class GameText
{
    /// <summary>
    /// A value the reader does not map (null or DBNull) reads as "not mapped". Otherwise 15 and
    /// above is High, 11–14 Medium and 10 or below Low, followed by the value: "High · 16/20".
    /// </summary>
    public static string Label(object value)
    {
        if (value == null || value is DBNull) { return "not mapped"; }
        // Values are taken as given; for example, 11 gives "Medium · 11/20" and 10 gives "Low ·
        // 10/20".
        int n = Convert.ToInt32(value);
        return (n >= 15 ? "High" : n >= 11 ? "Medium" : "Low") + " · " + n + "/20";
    }
}

sealed class CompareSelection
{
    public const int Maximum = 3;
    public readonly List<uint> Ids = new List<uint>();
    public readonly Dictionary<uint, string> Names = new Dictionary<uint, string>();

    public bool Add(uint id, string name)
    {
        // A player who is already selected counts as success without replacing the stored name; a
        // fourth distinct player is refused with false.
        if (Ids.Contains(id)) { return true; }
        if (Ids.Count >= Maximum) { return false; }
        Ids.Add(id);
        Names[id] = name;
        return true;
    }

    public void Remove(uint id)
    {
        Ids.Remove(id);
        Names.Remove(id);
    }

    public void Clear()
    {
        Ids.Clear();
        Names.Clear();
    }
}

sealed class DecisionPlayer
{
    public uint Id;
    public string Name, Position, Gender = "Unknown", Club, BestRole = "—";
    public int? Age;
    public int CA, PA;
    /// <summary>
    /// Negative when CA exceeds PA; Development and the headroom verdict use it as is.
    /// </summary>
    public int Gap { get { return PA - CA; } }
    public double? Fit;
    public double Coverage;
    public PlayerAnalysis Analysis;
    public Dictionary<string, int?> Attributes;
}

sealed class DecisionCategory
{
    public string Name;
    public string[] Fields;
    public DecisionCategory(string name, params string[] fields) { Name = name; Fields = fields; }
}

sealed class CompareMetric
{
    public string Name;
    /// <summary>Higher marks the largest number as best; otherwise the smallest (Age). Attribute colours the 1–20 values.</summary>
    public bool Higher, Attribute;
    /// <summary>One number per player, null where unknown; text-only rows leave it empty.</summary>
    public List<double?> Numbers = new List<double?>();
    public List<string> Text = new List<string>();
}

static class ComparisonService
{
    /// <summary>
    /// The three attribute groups of the analysis and the profile, covering all 27 attributes.
    /// </summary>
    public static readonly DecisionCategory[] Categories = {
        new DecisionCategory("Technical", "Crossing", "Dribbling", "Finishing", "First Touch", "Heading", "Long Shots", "Marking", "Passing", "Tackling", "Technique"),
        new DecisionCategory("Mental", "Anticipation", "Composure", "Concentration", "Decisions", "Off the Ball", "Positioning", "Teamwork", "Vision", "Work Rate"),
        new DecisionCategory("Physical", "Acceleration", "Agility", "Balance", "Jumping Reach", "Natural Fitness", "Pace", "Stamina", "Strength")
    };

    /// <summary>
    /// The mean /20 of the category's known values; covered counts them, and with none the mean is null.
    /// </summary>
    public static double? Category(DecisionPlayer p, DecisionCategory c, out int covered)
    {
        covered = 0; double sum = 0;
        // A field missing from Attributes or holding null is skipped rather than counted as zero;
        // for example, eight known Technical values summing to 96 give covered 8 and mean 12.
        foreach (string field in c.Fields) { int? value; if (p.Attributes.TryGetValue(field, out value) && value.HasValue) { covered++; sum += value.Value; } }
        return covered == 0 ? (double?)null : sum / covered;
    }

    /// <summary>True when any value differs from the first; a missing value differs from a number.</summary>
    public static bool Different(List<int?> values)
    {
        // An empty list returns false because the loop never reads values[0]; a single value also
        // returns false.
        foreach (int? value in values) if (value != values[0]) { return true; }
        return false;
    }

    /// <summary>
    /// Uses the analysis DEVELOP gate (age 21 or under, headroom 20+) and the squad successor gate
    /// (under 23, headroom 15+). Headroom is PA − CA.
    /// </summary>
    public static string Development(DecisionPlayer p)
    {
        if (!p.Age.HasValue) { return "Unclassified · age unknown"; }
        // The checks run in order, so the first matching gate wins. Age 21 with +17 headroom
        // misses the first gate but returns Still developing, and age 22 with +10 falls through to
        // Established.
        if (p.Age.Value <= 21 && p.Gap >= 20) { return "Development prospect · +" + p.Gap + " headroom"; }
        if (p.Age.Value < 23 && p.Gap >= 15) { return "Still developing · +" + p.Gap + " headroom"; }
        // Only reached by players outside both development gates; for example, age 30 with CA 150
        // and PA 153 gives "At or near potential · CA 150".
        if (p.Gap <= 5) { return "At or near potential · CA " + p.CA; }
        return "Established · +" + p.Gap + " headroom";
    }

    /// <summary>
    /// Names the leader of each measure; ties name every tied player. The role fit counts only
    /// complete assessments (coverage of at least 99.999%).
    /// </summary>
    public static string Verdict(List<DecisionPlayer> players)
    {
        if (players.Count < 2) { return "Add at least two players to compare. Choose up to three from any player list, profile, Discover or squad recommendations."; }
        // Fit is passed as null below full coverage, so a partial assessment cannot lead. The
        // headroom format "+0;-0" writes 12 as +12, -3 as -3 and 0 as +0.
        return "Role fit (complete data): " + Leader(players, p => p.Coverage >= 99.999 ? p.Fit : null, true, "0.0") + " · Current ability: " + Leader(players, p => p.CA, true, "0") + " · Potential: " + Leader(players, p => p.PA, true, "0")
            + "\r\nHeadroom: " + Leader(players, p => p.Gap, true, "+0;-0") + " · Youngest: " + Leader(players, p => p.Age, false, "0")
            + "\r\nAttribute and ability data only: fees, wages and availability are not mapped, so check them in FM before deciding.";
    }

    private static string Leader(List<DecisionPlayer> players, Func<DecisionPlayer, double?> value, bool higher, string format)
    {
        double? best = null;
        // The first pass finds the best value, skipping nulls; higher picks the maximum, otherwise
        // the minimum.
        foreach (DecisionPlayer p in players) { double? v = value(p); if (v.HasValue && (best == null || (higher ? v > best : v < best))) { best = v; } }
        if (best == null) { return "—"; }
        List<string> names = new List<string>();
        // The second pass collects every player equal to the best, in list order; for example, CA
        // values of 140, 150 and 150 yield the last two names joined by " / " followed by "
        // (150)".
        foreach (DecisionPlayer p in players) if (value(p) == best) { names.Add(p.Name); }
        return string.Join(" / ", names.ToArray()) + " (" + best.Value.ToString(format) + ")";
    }
}

/// <summary>
/// Radar of each compared player's category means /20. An axis is plotted only for a player whose
/// every field in that category is known.
/// </summary>
sealed class CompareRadar : Control
{
    public static readonly Color[] Colours = { LensTheme.Teal, Color.FromArgb(255, 173, 61), Color.FromArgb(190, 120, 255) };
    private List<DecisionPlayer> players;
    public List<DecisionPlayer> Players { get { return players; } set { players = value; Invalidate(); } }

    public CompareRadar()
    {
        BackColor = LensTheme.Panel;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics; g.Clear(BackColor); g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        DecisionCategory[] axes = ComparisonService.Categories;
        // The chart is inset by 34 pixels to leave room for the axis labels; with a radius below
        // 10, or with no players, nothing but the background is drawn.
        float radius = Math.Min(Width, Height) / 2f - 34, cx = Width / 2f, cy = Height / 2f;
        if (radius < 10 || players == null || players.Count == 0) { return; }
        // Angle of axis a, starting at the top and turning clockwise; value is the distance out of 20.
        Func<int, double, PointF> at = (a, value) => { double angle = -Math.PI / 2 + a * 2 * Math.PI / axes.Length; return new PointF(cx + (float)(Math.Cos(angle) * radius * value / 20), cy + (float)(Math.Sin(angle) * radius * value / 20)); };
        // Grid rings are drawn at 5, 10, 15 and 20, and the spokes from the centre are drawn only
        // with the outer ring.
        using (Pen grid = new Pen(LensTheme.Border))
            for (int ring = 5; ring <= 20; ring += 5)
            {
                PointF[] outline = new PointF[axes.Length];
                for (int a = 0; a < axes.Length; a++) { outline[a] = at(a, ring); if (ring == 20) { g.DrawLine(grid, new PointF(cx, cy), outline[a]); } }
                g.DrawPolygon(grid, outline);
            }
        for (int a = 0; a < axes.Length; a++)
        {
            // Labels sit at 23.5 on the /20 scale, just outside the outer ring, and are centred on
            // their measured text size.
            PointF label = at(a, 23.5); Size size = TextRenderer.MeasureText(axes[a].Name, LensTheme.Small);
            TextRenderer.DrawText(g, axes[a].Name, LensTheme.Small, new Point((int)(label.X - size.Width / 2f), (int)(label.Y - size.Height / 2f)), LensTheme.Secondary);
        }
        // Only as many players as there are colours are drawn, so entries beyond the third are
        // ignored.
        for (int p = 0; p < players.Count && p < Colours.Length; p++)
        {
            // Each complete group gets a point; the outline joins them only when every group is complete.
            List<PointF> shape = new List<PointF>();
            using (SolidBrush dot = new SolidBrush(Colours[p]))
                for (int a = 0; a < axes.Length; a++) { int covered; double? mean = ComparisonService.Category(players[p], axes[a], out covered); if (covered < axes[a].Fields.Length) { continue; } PointF point = at(a, mean.Value); shape.Add(point); g.FillEllipse(dot, point.X - 3, point.Y - 3, 6, 6); }
            if (shape.Count < axes.Length) { continue; }
            // An alpha of 40 keeps overlapping players' shapes visible beneath each other.
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(40, Colours[p]))) g.FillPolygon(fill, shape.ToArray());
            using (Pen pen = new Pen(Colours[p], 2)) g.DrawPolygon(pen, shape.ToArray());
        }
    }
}

static class TargetWorkflow
{
    public static readonly string[] Statuses = { "Watching", "Scouting", "Target", "Priority target", "Negotiating", "Backup", "On hold", "Signed", "Rejected" };
    public static readonly string[] Priorities = { "Unassigned", "1 · Must sign", "2 · High", "3 · Medium", "4 · Low" };
    public static bool Archived(string status) { return status == "Signed" || status == "Rejected"; }

    public static void Ensure(DataSet data)
    {
        // Creates the metadata table only when it is absent, with defaults for the optional
        // columns and a composite primary key on ListId and UID that Rows.Find relies on.
        if (!data.Tables.Contains("TargetWorkflow")) { DataTable t = data.Tables.Add("TargetWorkflow"); t.Columns.Add("ListId"); t.Columns.Add("UID", typeof(uint)); t.Columns.Add("Priority", typeof(int)).DefaultValue = 0; t.Columns.Add("Status").DefaultValue = "Watching"; t.Columns.Add("Tags").DefaultValue = ""; t.Columns.Add("AddedUtc", typeof(DateTime)); t.Columns.Add("Source").DefaultValue = ""; t.Columns.Add("Need").DefaultValue = ""; t.Columns.Add("Position").DefaultValue = ""; t.Columns.Add("IdentityName").DefaultValue = ""; t.PrimaryKey = new[] { t.Columns["ListId"], t.Columns["UID"] }; }
    }
    public static DataRow Metadata(DataSet data, string list, uint uid) { Ensure(data); return data.Tables["TargetWorkflow"].Rows.Find(new object[] { list, uid }); }
    public static DataRow Add(DataSet data, string list, uint uid, string name, string source, string need, string position, DateTime now)
    {
        Ensure(data);
        // Rows.Find requires the Targets table to exist with a primary key of list id and UID.
        DataRow row = data.Tables["Targets"].Rows.Find(new object[] { list, uid });
        if (row == null) { row = data.Tables["Targets"].NewRow(); row["ListId"] = list; row["UID"] = uid; row["PlayerName"] = name; row["Note"] = ""; data.Tables["Targets"].Rows.Add(row); }
        DataRow meta = Metadata(data, list, uid);
        // Adding is idempotent: an existing target or metadata row is returned untouched, so a
        // second Add does not refresh the name, source, need or position.
        if (meta == null) { meta = data.Tables["TargetWorkflow"].NewRow(); meta["ListId"] = list; meta["UID"] = uid; meta["IdentityName"] = name; meta["Source"] = source; meta["Need"] = need; meta["Position"] = position; meta["AddedUtc"] = now; data.Tables["TargetWorkflow"].Rows.Add(meta); }
        return meta;
    }
    public static void Remove(DataSet data, string list, uint uid)
    {
        // Either row may be absent; each is removed only if found.
        DataRow row = data.Tables["Targets"].Rows.Find(new object[] { list, uid }); if (row != null) { data.Tables["Targets"].Rows.Remove(row); }
        DataRow meta = Metadata(data, list, uid); if (meta != null) { data.Tables["TargetWorkflow"].Rows.Remove(meta); }
    }
    public static void Edit(DataSet data, string list, IEnumerable<uint> ids, int? priority, string status, string note, string tags)
    {
        // All arguments are checked before any row changes; priority 0–4 lines up with the five
        // Priorities entries, with 0 meaning Unassigned.
        if ((priority != null) && ((priority < 0) || (priority > 4))) { throw new ArgumentOutOfRangeException("priority"); }
        if ((status != null) && (Array.IndexOf(Statuses, status) < 0)) { throw new ArgumentException("Unknown target status."); }
        Ensure(data);
        foreach (uint id in ids)
        {
            DataRow row = data.Tables["Targets"].Rows.Find(new object[] { list, id });
            // Ids processed before a missing target keep their edits, since the loop throws part
            // way through.
            if (row == null) { throw new InvalidOperationException("The target no longer belongs to this list."); }
            DataRow meta = Metadata(data, list, id);
            // A target without metadata gets a metadata row on its first edit, named from the
            // target's PlayerName and otherwise using the column defaults.
            if (meta == null) { meta = data.Tables["TargetWorkflow"].NewRow(); meta["ListId"] = list; meta["UID"] = id; meta["IdentityName"] = Convert.ToString(row["PlayerName"]); data.Tables["TargetWorkflow"].Rows.Add(meta); }
            // Each null argument leaves its field unchanged; the note lives on the Targets row,
            // and the other fields on the metadata row.
            if (priority != null) { meta["Priority"] = priority.Value; }
            if (status != null) { meta["Status"] = status; }
            if (note != null) { row["Note"] = note; }
            if (tags != null) { meta["Tags"] = tags.Trim(); }
        }
    }
    /// <summary>
    /// A missing row or a DBNull value gives the fallback.
    /// </summary>
    public static string Get(DataRow row, string key, string fallback) { return row == null || row.IsNull(key) ? fallback : Convert.ToString(row[key]); }
    /// <summary>
    /// No metadata, or no priority, counts as 0 (Unassigned).
    /// </summary>
    public static int Priority(DataRow meta) { return meta != null && !meta.IsNull("Priority") ? Convert.ToInt32(meta["Priority"]) : 0; }
    public static bool Matches(DataRow target, DataRow meta, DataRow player)
    {
        if (player == null) { return false; }
        // The stored identity name is preferred over the target's PlayerName, and the comparison
        // ignores case.
        string identity = Get(meta, "IdentityName", Convert.ToString(target["PlayerName"]));
        return string.Equals(identity, Convert.ToString(player["Name"]), StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Takes the first comma-separated entry, trimmed: "ST, AM" gives ST, and an empty string gives
    /// Unspecified.
    /// </summary>
    public static string Primary(string positions) { string[] p = positions.Split(','); return p.Length > 0 && p[0].Trim().Length > 0 ? p[0].Trim() : "Unspecified"; }
}
