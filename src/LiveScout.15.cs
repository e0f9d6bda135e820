using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Text;
/// <summary>Gender metadata, memory decoding and filtering.</summary>
static class GenderInfo
{
    /// <summary>
    /// The order matters because Expression validates its selection against this array, and the
    /// "Unknown" and "All genders" entries must match the constants below.
    /// </summary>
    public static readonly string[] Filters = new string[] { "All genders", "Male", "Female", "Unknown" };
    public static readonly Color FemaleName = Color.FromArgb(181, 232, 163);
    public const int ClubFlagOffset = 0xB9;
    public const string Unknown = "Unknown";
    public const string All = "All genders";

    /// <summary>
    /// A null flag and every byte other than 0 or 1 decode to Unknown, so stray memory never shows
    /// up as a gender.
    /// </summary>
    public static string DecodeClubFlag(byte? flag)
    {
        return flag == 0 ? "Male" : (flag == 1 ? "Female" : Unknown);
    }

    public static string ReadClub(Func<long, int, byte[]> read, long club)
    {
        if (!Memory.Valid(club)) { return Unknown; }
        try
        {
            // The checked addition turns an overflowing address into an exception, and the catch
            // below reports that as Unknown.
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
        // A missing column, a DBNull value or a null row all read as Unknown.
        if (row == null || !row.Table.Columns.Contains("Gender") || row.IsNull("Gender"))
            return Unknown;
        string value = Convert.ToString(row["Gender"]);
        // The comparison is exact and case-sensitive, so "male" reads as Unknown.
        return value == "Male" || value == "Female" ? value : Unknown;
    }

    public static Color NameColour(string gender, Color normal)
    {
        return gender == "Female" ? FemaleName : normal;
    }

    /// <summary>
    /// Selection must be one of Filters, and anything else throws. After the All and Unknown
    /// branches, only "Male" or "Female" can reach the string concatenation below.
    /// </summary>
    public static string Expression(string selection, DataTable table)
    {
        if (Array.IndexOf(Filters, selection) < 0)
            throw new ArgumentException("Unknown gender filter.");
        if (selection == All) { return ""; }
        // Without a Gender column every row counts as Unknown. Unknown therefore matches
        // everything, and Male or Female match nothing through the always-false "1 = 0".
        if (table == null || !table.Columns.Contains("Gender"))
            return selection == Unknown ? "" : "1 = 0";
        // This matches Read, so the filter and the displayed value agree on which rows are
        // Unknown.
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
        // A null row, a missing column, DBNull, or blank or whitespace text all read as Unknown.
        return row == null || !row.Table.Columns.Contains("Nationality") || row.IsNull("Nationality")
               || string.IsNullOrWhiteSpace(Convert.ToString(row["Nationality"])) ? Unknown
            : Convert.ToString(row["Nationality"]);
    }

    public static string ReadNation(Func<long, int, byte[]> read, long nation)
    {
        // The validity check sits inside the try, so any failure ends in Unknown: a short or null
        // buffer, a bad pointer, or invalid UTF-8.
        try
        {
            if (!Memory.Valid(nation)) { return Unknown; }
            byte[] pointer = read(nation + 24, 8);
            long text = BitConverter.ToInt64(pointer, 0);
            if (!Memory.Valid(text)) { return Unknown; }
            // The text is stored as a four-byte length followed by that many bytes. Only lengths
            // from 1 to 256 are read.
            int length = BitConverter.ToInt32(read(text, 4), 0);
            if (length < 1 || length > 256) { return Unknown; }
            // With throwOnInvalid set to true, malformed bytes throw instead of becoming
            // replacement characters.
            string value = new UTF8Encoding(false, true).GetString(read(text + 4, length));
            foreach (char c in value)
                if (char.IsControl(c)) { return Unknown; }   // Never render unvalidated control text.
            return string.IsNullOrWhiteSpace(value) ? Unknown : value;
        }
        catch { return Unknown; }
    }
}

sealed class CompareSelection
{
    /// <summary>
    /// At most three players can be compared at once.
    /// </summary>
    public const int Maximum = 3;
    public readonly List<uint> Ids = new List<uint>();
    public readonly Dictionary<uint, string> Names = new Dictionary<uint, string>();

    /// <summary>
    /// A duplicate id returns true and keeps its first name. A full selection returns false and
    /// changes nothing.
    /// </summary>
    public bool Add(uint id, string name)
    {
        if (Ids.Contains(id)) { return true; }
        if (Ids.Count >= Maximum) { return false; }
        Ids.Add(id);
        Names[id] = name;
        return true;
    }

    public void Remove(uint id)
    {
        // Removing an id that is not present is a no-op.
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
    /// This can be negative. For example, PA 150 and CA 120 give a gap of 30.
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

static class TargetWorkflow
{
    public static readonly string[] Statuses = { "Watching", "Scouting", "Target", "Priority target", "Negotiating", "Backup", "On hold", "Signed", "Rejected" };
    public static readonly string[] Priorities = { "Unassigned", "1 · Must sign", "2 · High", "3 · Medium", "4 · Low" };
    /// <summary>
    /// Only these two statuses count as archived.
    /// </summary>
    public static bool Archived(string status) { return status == "Signed" || status == "Rejected"; }

    public static void Ensure(DataSet data)
    {
        // The table is created only once. The key (ListId, UID) is what lets Rows.Find take the {
        // list, uid } pair, and a duplicate pair throws on Add.
        if (!data.Tables.Contains("TargetWorkflow")) { DataTable t = data.Tables.Add("TargetWorkflow"); t.Columns.Add("ListId"); t.Columns.Add("UID", typeof(uint)); t.Columns.Add("Priority", typeof(int)).DefaultValue = 0; t.Columns.Add("Status").DefaultValue = "Watching"; t.Columns.Add("Tags").DefaultValue = ""; t.Columns.Add("AddedUtc", typeof(DateTime)); t.Columns.Add("Source").DefaultValue = ""; t.Columns.Add("Need").DefaultValue = ""; t.Columns.Add("Position").DefaultValue = ""; t.Columns.Add("IdentityName").DefaultValue = ""; t.PrimaryKey = new[] { t.Columns["ListId"], t.Columns["UID"] }; }
    }
    public static DataRow Metadata(DataSet data, string list, uint uid) { Ensure(data); return data.Tables["TargetWorkflow"].Rows.Find(new object[] { list, uid }); }
    /// <summary>
    /// This requires a Targets table keyed on (ListId, UID). An existing target or metadata row is
    /// returned unchanged, so name, source, need and position are only set on the first add.
    /// </summary>
    public static DataRow Add(DataSet data, string list, uint uid, string name, string source, string need, string position, DateTime now)
    {
        Ensure(data);
        DataRow row = data.Tables["Targets"].Rows.Find(new object[] { list, uid });
        if (row == null) { row = data.Tables["Targets"].NewRow(); row["ListId"] = list; row["UID"] = uid; row["PlayerName"] = name; row["Note"] = ""; data.Tables["Targets"].Rows.Add(row); }
        DataRow meta = Metadata(data, list, uid);
        if (meta == null) { meta = data.Tables["TargetWorkflow"].NewRow(); meta["ListId"] = list; meta["UID"] = uid; meta["IdentityName"] = name; meta["Source"] = source; meta["Need"] = need; meta["Position"] = position; meta["AddedUtc"] = now; data.Tables["TargetWorkflow"].Rows.Add(meta); }
        return meta;
    }
    /// <summary>
    /// Each row is removed independently, and a missing row on either side is skipped.
    /// </summary>
    public static void Remove(DataSet data, string list, uint uid)
    {
        DataRow row = data.Tables["Targets"].Rows.Find(new object[] { list, uid }); if (row != null) { data.Tables["Targets"].Rows.Remove(row); }
        DataRow meta = Metadata(data, list, uid); if (meta != null) { data.Tables["TargetWorkflow"].Rows.Remove(meta); }
    }
    /// <summary>
    /// A null argument leaves that field unchanged. Priority 0 to 4 indexes Priorities, where 0
    /// means Unassigned.
    /// </summary>
    public static void Edit(DataSet data, string list, IEnumerable<uint> ids, int? priority, string status, string note, string tags)
    {
        // Both checks run before any row is touched, so invalid arguments change nothing.
        if ((priority != null) && ((priority < 0) || (priority > 4))) { throw new ArgumentOutOfRangeException("priority"); }
        if ((status != null) && (Array.IndexOf(Statuses, status) < 0)) { throw new ArgumentException("Unknown target status."); }
        Ensure(data);
        foreach (uint id in ids)
        {
            DataRow row = data.Tables["Targets"].Rows.Find(new object[] { list, id });
            if (row == null) { throw new InvalidOperationException("The target no longer belongs to this list."); }
            DataRow meta = Metadata(data, list, id);
            // A target without metadata gets a row whose identity name is taken from the target's
            // PlayerName.
            if (meta == null) { meta = data.Tables["TargetWorkflow"].NewRow(); meta["ListId"] = list; meta["UID"] = id; meta["IdentityName"] = Convert.ToString(row["PlayerName"]); data.Tables["TargetWorkflow"].Rows.Add(meta); }
            if (priority != null) { meta["Priority"] = priority.Value; }
            if (status != null) { meta["Status"] = status; }
            // The note is stored on the Targets row, not on the metadata row.
            if (note != null) { row["Note"] = note; }
            if (tags != null) { meta["Tags"] = tags.Trim(); }
        }
    }
    public static string Get(DataRow row, string key, string fallback) { return row == null || row.IsNull(key) ? fallback : Convert.ToString(row[key]); }
    /// <summary>
    /// A missing row or value counts as 0 (Unassigned).
    /// </summary>
    public static int Priority(DataRow meta) { return meta != null && !meta.IsNull("Priority") ? Convert.ToInt32(meta["Priority"]) : 0; }
    public static bool Matches(DataRow target, DataRow meta, DataRow player)
    {
        if (player == null) { return false; }
        // The comparison ignores case. When no identity name is stored, the target's PlayerName is
        // used instead.
        string identity = Get(meta, "IdentityName", Convert.ToString(target["PlayerName"]));
        return string.Equals(identity, Convert.ToString(player["Name"]), StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Only the first comma-separated entry counts. For example, "DM, MC" gives "DM", while ", MC"
    /// gives "Unspecified".
    /// </summary>
    public static string Primary(string positions) { string[] p = positions.Split(','); return p.Length > 0 && p[0].Trim().Length > 0 ? p[0].Trim() : "Unspecified"; }
}
