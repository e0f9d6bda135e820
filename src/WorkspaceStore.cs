using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Xml;

internal static class ScoutWorkspace
{
    /// <summary>
    /// The id and the name of the list every new workspace starts with.
    /// </summary>
    public const string DefaultListName = "Shortlist";
}

/// <summary>
/// One save workspace: a DataSet written with its schema to one .xml file directly in Root. Lists,
/// Targets and History always exist with their keys; other tables are added by their callers and
/// are kept as they are.
/// </summary>
internal sealed class WorkspaceStore
{
    /// <summary>
    /// History stores attribute i in column "A" + i, so this order is frozen: it is Schema.AttrNames
    /// as it stood when the first snapshots were written.
    /// </summary>
    public static readonly string[] Attributes = {
        "Crossing","Dribbling","Finishing","Heading","Long Shots","Marking",
        "Passing","Tackling","Technique","First Touch","Anticipation","Composure",
        "Concentration","Decisions","Off the Ball","Positioning","Teamwork",
        "Vision","Work Rate","Acceleration","Agility","Balance","Jumping Reach",
        "Natural Fitness","Pace","Stamina","Strength"
    };

    public static string Root { get { return AppPaths.In("workspaces"); } }
    public string Name { get; private set; }
    public string PathName { get; private set; }
    public DataSet Data { get; private set; }
    public override string ToString() { return Name; }

    /// <summary>
    /// Reads the whole file at once. Anything unreadable throws and the file is left as it is; it
    /// is never moved aside, so the chooser can skip it and a later version may still read it.
    /// </summary>
    public static WorkspaceStore Open(string path)
    {
        var data = new DataSet();
        // The cap matches the largest file the metadata backup accepts.
        using (XmlReader reader = XmlReader.Create(path, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 100000000 }))
            data.ReadXml(reader, XmlReadMode.ReadSchema);
        Check(data);
        string name = Convert.ToString(data.ExtendedProperties["Name"]);
        if (name.Length == 0) throw new InvalidDataException("The workspace file has no name.");
        data.AcceptChanges();
        return new WorkspaceStore { Name = name, PathName = Path.GetFullPath(path), Data = data };
    }

    /// <summary>
    /// Each workspace gets a new GUID file name, so an existing file (even an unreadable one with
    /// the same display name) is never overwritten. The file is written at once with the default list.
    /// </summary>
    public static WorkspaceStore Create(string name)
    {
        var store = new WorkspaceStore { Name = name, PathName = Path.Combine(Root, Guid.NewGuid().ToString("N") + ".xml") };
        DataSet data = Blank();
        data.Tables["Lists"].Rows.Add(ScoutWorkspace.DefaultListName, ScoutWorkspace.DefaultListName);
        store.Commit(data);
        return store;
    }

    /// <summary>
    /// The file is replaced first and Data only after that, so a check or write that throws leaves
    /// both the file and Data as they were. Callers pass an edited copy of Data.
    /// </summary>
    public void Commit(DataSet next)
    {
        Check(next);
        next.ExtendedProperties["Name"] = Name;
        using (var buffer = new MemoryStream())
        {
            next.WriteXml(buffer, XmlWriteMode.WriteSchema);
            AppPaths.Atomic(PathName, buffer.ToArray());
        }
        next.AcceptChanges();
        Data = next;
    }

    /// <summary>
    /// The change from before to after, signed ("+3", "0", "-2"); a missing value on either side
    /// gives a dash.
    /// </summary>
    public static string Delta(int? before, int? after)
    {
        if (before == null || after == null) return "—";
        return (after.Value - before.Value).ToString("+0;-0;0", CultureInfo.InvariantCulture);
    }

    private static DataSet Blank()
    {
        var data = new DataSet("ObtaVoWorkspace");
        DataTable lists = data.Tables.Add("Lists");
        lists.Columns.Add("ListId"); lists.Columns.Add("Name");
        lists.PrimaryKey = new[] { lists.Columns["ListId"] };
        DataTable targets = data.Tables.Add("Targets");
        targets.Columns.Add("ListId"); targets.Columns.Add("UID", typeof(uint)); targets.Columns.Add("PlayerName"); targets.Columns.Add("Note");
        targets.PrimaryKey = new[] { targets.Columns["ListId"], targets.Columns["UID"] };
        DataTable history = data.Tables.Add("History");
        history.Columns.Add("UID", typeof(uint));
        // Game dates carry no time zone, so the key reads back the same wherever the file is opened.
        history.Columns.Add("GameDate", typeof(DateTime)).DateTimeMode = DataSetDateTime.Unspecified;
        history.Columns.Add("CapturedUtc", typeof(DateTime)).DateTimeMode = DataSetDateTime.Utc;
        history.Columns.Add("Name"); history.Columns.Add("CA", typeof(int)); history.Columns.Add("PA", typeof(int));
        for (int a = 0; a < Attributes.Length; a++) history.Columns.Add("A" + a, typeof(int));
        history.PrimaryKey = new[] { history.Columns["UID"], history.Columns["GameDate"] };
        return data;
    }

    /// <summary>
    /// Each required table must hold the blank table's columns at the same positions with the same
    /// types, and the same key; extra columns and tables are allowed.
    /// </summary>
    private static void Check(DataSet data)
    {
        foreach (DataTable required in Blank().Tables)
        {
            DataTable table = data.Tables[required.TableName];
            bool valid = table != null && table.PrimaryKey.Length == required.PrimaryKey.Length;
            foreach (DataColumn column in required.Columns)
                valid = valid && table.Columns.Contains(column.ColumnName) && table.Columns[column.ColumnName].Ordinal == column.Ordinal && table.Columns[column.ColumnName].DataType == column.DataType;
            for (int k = 0; valid && k < required.PrimaryKey.Length; k++) valid = table.PrimaryKey[k].ColumnName == required.PrimaryKey[k].ColumnName;
            if (!valid) throw new InvalidDataException("The workspace has no valid " + required.TableName + " table.");
        }
    }
}

internal static class MatchTacticsStore
{
    /// <summary>
    /// Observed match tactics, one row per player slot and phase. Nothing records rows yet, so the
    /// table is created empty on first use and kept with the workspace.
    /// </summary>
    public static DataTable Ensure(DataSet data)
    {
        if (!data.Tables.Contains("MatchTactics"))
        {
            DataTable t = data.Tables.Add("MatchTactics");
            t.Columns.Add("ManagerUID", typeof(uint));
            DataColumn date = t.Columns.Add("GameDate", typeof(DateTime)); date.AllowDBNull = false; date.DateTimeMode = DataSetDateTime.Unspecified;
            t.Columns.Add("MatchMinute", typeof(int));
            foreach (string name in new[] { "Phase", "Slot", "Fixture", "ManagerName", "Side", "Team", "PlayerName", "Role", "Status", "ReaderVersion" }) t.Columns.Add(name);
        }
        return data.Tables["MatchTactics"];
    }
}
