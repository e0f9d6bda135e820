/*
 * Builds the twelve-column text table that shows observed match tactics for a manager. Table
 * creates the schema, and Empty and ForManager fill it through Add, which places values by column
 * position. ForManager takes the stored role observations for one manager UID from the workspace
 * and adds a placeholder row when there are none. Both builders end with fixed rows stating which
 * team and individual instructions cannot be captured.
 */
using System;
using System.Data;

internal static class MatchTacticsView
{
    private static DataTable Table()
    {
        var table=new DataTable("Observed match tactics");
        // Column order is the contract for every Add call below: each row supplies twelve values
        // in exactly this sequence.
        foreach (string column in new[]{"Fixture","Game date","Manager","Side","Team","Player / slot","Phase of play","Match minute","Setting",
            "Observed value","ObtaVo availability","FM verification"}) table.Columns.Add(column);
        return table;
    }

    internal static DataTable Empty()
    {
        // Placeholder shown before any manager is chosen; every field reads Unavailable except the
        // manager prompt, side, setting kind and explanations.
        DataTable table=Table();
        Add(table,"Unavailable","Unavailable","Select a manager","Unavailable","Unavailable","Unavailable","Unavailable",
            "Unavailable","Player role","Unavailable","Unavailable — live role field is not mapped",
            "Screen-verified; automatic capture disabled");
        Add(table,"Unavailable","Unavailable","Select a manager","AI opponent","Unavailable","Unavailable","Unavailable",
            "Unavailable","Team instruction","Unavailable","Unavailable — FM exposes only the controlled team's instructions",
            "Screen-checked: unavailable");
        Add(table,"Unavailable","Unavailable","Select a manager","AI opponent","Unavailable","Unavailable","Unavailable",
            "Unavailable","Individual player instruction","Unavailable","Unavailable — FM opens player information only",
            "Screen-checked: unavailable");
        return table;
    }

    internal static DataTable ForManager(WorkspaceStore workspace,uint managerUid,string managerName)
    {
        DataTable table=Table();
        int observations=0;
        if (workspace!=null)
        {
            DataTable rows=MatchTacticsStore.Ensure(workspace.Data);
            // Newest game first, then within a game by minute, phase and slot, so a match's
            // observations read in play order.
            foreach (DataRow row in rows.Select("ManagerUID = "+managerUid,"GameDate DESC, MatchMinute ASC, Phase ASC, Slot ASC"))
            {
                Add(table,row["Fixture"],((DateTime)row["GameDate"]).ToString("dd MMM yyyy"),row["ManagerName"],
                    row["Side"],row["Team"],row["PlayerName"]+" · "+row["Slot"],row["Phase"],row["MatchMinute"],
                    "Player role",row["Role"],row["Status"],"Reader "+row["ReaderVersion"]);
                observations++;
            }
        }
        // Added only when the loop produced nothing, which includes a null workspace, so the
        // manager still gets a player role row.
        if (observations==0) Add(table,"Unavailable","Unavailable",managerName,"AI opponent","Unavailable","Unavailable","Unavailable",
            "Unavailable","Player role","Unavailable",
            "No observed match tactics for this manager. In-possession and out-of-possession roles will be recorded when you play this manager in a supported live match.",
            "Automatic capture disabled until the live role field is mapped");
        // These two instruction rows are added unconditionally, after any observed or placeholder
        // role rows.
        Add(table,"Unavailable","Unavailable",managerName,"AI opponent","Unavailable","Unavailable","Unavailable",
            "Unavailable","Team instruction","Unavailable","Unavailable — opponent field is not independently exposed",
            "Screen-checked: unavailable");
        Add(table,"Unavailable","Unavailable",managerName,"AI opponent","Unavailable","Unavailable","Unavailable",
            "Unavailable","Individual player instruction","Unavailable","Unavailable — opponent field is not independently exposed",
            "Screen-checked: unavailable");
        return table;
    }

    private static void Add(DataTable table,params object[] values) { table.Rows.Add(values); }
}
