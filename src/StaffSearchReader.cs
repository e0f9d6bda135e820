/*
 * Reads staff records from a running game process into a DataTable, one row per valid person. Load
 * hashes the game module's file to resolve the build's addresses and passes a memory reader to
 * Read. Read walks the pointer list at the build's staff root, decodes identity, ability,
 * formation, attribute and contract fields, and skips records that fail a check or throw. It then
 * rejects the scan if the game changed meanwhile or too few records passed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

// Staff reader for supported FM27 builds. Every row is validated
// independently; malformed records are skipped.
internal static class StaffSearchReader
{
    /// <summary>
    /// Attributes and Offsets are parallel: Attributes[i] is read from the byte at Offsets[i] in
    /// the staff block, so both arrays must keep the same length and order.
    /// </summary>
    internal static readonly string[] Attributes = new[] {
        "Judging Player Ability","Judging Player Potential","Judging Staff Ability","Tactical Knowledge","People Management","Motivating",
        "Working with Youngsters","Authority","Attacking","Defending","Fitness","Goalkeeping","Possession","Tactical",
        "Technical","Set Pieces","Data Analysis","Physiotherapy","Sports Science","Determination","Negotiating" };
    private static readonly int[] Offsets = new[] {44,45,66,49,46,47,28,20,50,51,52,43,53,55,54,67,60,48,63,29,65};
    // Observed FM27 role-job identifiers.
    private static readonly Dictionary<int,string> Jobs = new Dictionary<int,string>(){
        {2,"Coach"},{4,"Chairperson"},{6,"Director"},{12,"Physio"},{14,"Scout"},{16,"Manager"},
        {20,"Assistant Coach"},{22,"Set Piece Coach"},{26,"Fitness Coach"},{34,"Goalkeeping Coach"},
        {40,"Head of Sports Science"},{44,"Chief Scout"},{48,"Sports Scientist"},{50,"Head Physio"},
        {58,"Recruitment Analyst"},{60,"Performance Analyst"},{64,"Head of Youth Development"},
        {70,"President"},{86,"Loan Manager"},{88,"Technical Director"}};
    private static readonly Dictionary<int,string> Formations = new Dictionary<int,string>(){
        {3,"4-4-2"},{4,"4-3-3 DM Wide"},{7,"4-4-2 Diamond Narrow"},{22,"4-4-2 2DM"},
        {27,"4-3-2-1 DM AM Narrow"},{28,"4-2-4 DM Wide"},{29,"4-2-3-1 DM AM Wide"},
        {30,"5-3-2 DM WB"},{32,"4-1-4-1 DM"},{33,"4-4-1-1 2DM"},{35,"5-2-3 DM Wide"},
        {62,"4-2-2-2 DM AM Narrow"},{63,"5-2-2-1 DM AM"},{64,"5-2-1-2 DM AM"}};

    private static string Formation(int id){ string name; return id==0?"":Formations.TryGetValue(id,out name)?name:"Formation #"+id; }
    private static long Pointer(byte[] bytes, int offset){ return BitConverter.ToInt64(bytes, offset); }

    private static bool Same(byte[] left, byte[] right)
    {
        return left.SequenceEqual(right);
    }

    /// <summary>
    /// Dereferences pointer to a text pointer and decodes it; an invalid address or any read
    /// failure yields an empty string.
    /// </summary>
    private static string Part(Func<long,int,byte[]> read, long pointer)
    {
        if (!Memory.Valid(pointer)) return "";
        try { return GameBuild.Text(read, Pointer(read(pointer, 8), 0)); }
        catch { return ""; }
    }

    public static DataTable Load(int pid)
    {
        string hash;
        using (Process process = Process.GetProcessById(pid))
        {
            foreach (ProcessModule candidate in process.Modules)
            {
                // Only the first module with this name is used; the method returns from inside the
                // loop, so reaching the throw below means no such module was loaded.
                if (!candidate.ModuleName.Equals("game_plugin.dll", StringComparison.OrdinalIgnoreCase)) continue;
                using (SHA256 sha = SHA256.Create())
                using (FileStream stream = File.OpenRead(candidate.FileName))
                    hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                GameBuild build = GameBuild.Resolve(hash);
                using (Memory memory = new Memory(pid))
                {
                    return Read(memory.Read, candidate.BaseAddress.ToInt64(), build);
                }
            }
        }
        throw new InvalidDataException("FM27's game module is unavailable. Open a save and try again.");
    }

    internal static DataTable Read(Func<long,int,byte[]> read, long module, GameBuild build)
    {
        byte[] root = read(module+build.Staff, 16), dateBytes = read(module+build.GameDate, 4);
        DateTime? currentDate = Reader.Date(dateBytes,0);
        if (currentDate == null) throw new InvalidDataException("Load a save before scanning staff.");
        long first = Pointer(root,0), last = Pointer(root,8);
        // The list is a range of 8-byte pointers: the end must follow the start, the span must be
        // whole pointers, and at most 8,000,000 bytes (1,000,000 entries) are read.
        if (!Memory.Valid(first) || !Memory.Valid(last) || last <= first || (last-first)%8 != 0 || last-first > 8000000)
            throw new InvalidDataException("No valid staff list. Load a save, pause FM and try again.");

        byte[] pointers = read(first, (int)(last-first));
        DataTable table = new DataTable(); table.Columns.Add("UID",typeof(uint));
        foreach (string column in new[]{"Name","Job","Club","Availability"}) table.Columns.Add(column);
        foreach (string column in new[]{"CA","PA","Reputation"}) table.Columns.Add(column,typeof(int));
        table.Columns.Add("Preferred in possession");
        table.Columns.Add("Preferred out of possession");
        foreach (string column in Attributes) table.Columns.Add(column,typeof(int));
        HashSet<uint> seen = new HashSet<uint>(); Dictionary<long,string> clubs = new Dictionary<long,string>();
        for (int offset=0; offset<pointers.Length; offset+=8)
        {
            long pointer=Pointer(pointers,offset);
            if (!Memory.Valid(pointer)) continue;
            try
            {
                byte[] staff=read(pointer,432);
                // When the build reports this record as a human, the person fields sit 832 bytes
                // further on and are reread from there, while CA, PA, formations, reputation and
                // attributes still come from the original block.
                int shift=build.Human(read,pointer,module,Pointer(staff,0))?832:0;
                byte[] person=shift==0?staff:read(pointer+shift,432);
                uint uid=BitConverter.ToUInt32(person,268);
                // A record without a UID, already seen, or without a readable date at this
                // position is skipped before any row is built.
                if (uid==0 || seen.Contains(uid) || !Reader.Date(person,392).HasValue) continue;
                // Name falls back from the single name field to joined first and last parts, then
                // to a direct text read; a record with no name at all is skipped.
                string name=Part(read,Pointer(person,352));
                if (name.Length==0) name=(Part(read,Pointer(person,336))+" "+Part(read,Pointer(person,344))).Trim();
                if (name.Length==0) name=GameBuild.Text(read,Pointer(person,320));
                if (name.Length==0) continue;

                DataRow row=table.NewRow(); row["UID"]=uid; row["Name"]=name;
                int current=BitConverter.ToUInt16(staff,218), potential=BitConverter.ToInt16(staff,220);
                if (current>=1 && current<=200) row["CA"]=current;
                // PA accepts 1 to 200 and also -10 to -1, stored as the negative value; anything
                // else leaves the cell empty.
                if ((potential>=1 && potential<=200) || (potential>=-10 && potential<=-1)) row["PA"]=potential;
                row["Preferred in possession"]=Formation(staff[223]);
                row["Preferred out of possession"]=Formation(staff[227]);

                int reputation=BitConverter.ToUInt16(staff,214);
                if (reputation<=10000) row["Reputation"]=reputation;
                for (int i=0;i<Attributes.Length;i++)
                {
                    // Two attributes are taken raw; the rest are rescaled from 0 to 100, e.g. raw
                    // 73 gives (73+2)/5 = 15 and raw 100 gives 20, while raw above 100 becomes 0
                    // and stays empty.
                    int raw=staff[Offsets[i]], value=(i==6||i==7)?raw:(raw<=100?(raw+2)/5:0);
                    if (value>=1 && value<=20) row[Attributes[i]]=value;
                }
                row["Job"]="Unknown"; row["Availability"]="Unknown";
                long contract=Pointer(person,424);
                if (contract==0) row["Availability"]="Unattached";
                else if (Memory.Valid(contract))
                {
                    try
                    {
                        byte[] worker=read(contract,40);
                        // The contract is accepted only if it points back to this person's record
                        // at offset 256 from the block the person fields were read from; otherwise
                        // Job and Availability stay Unknown.
                        if (Pointer(worker,8)==pointer+shift+256)
                        {
                            int jobId=worker[38]; string job;
                            // Odd ids above 1 clear their lowest bit, so 17 maps to 16 (Manager);
                            // ids not in the table leave Job Unknown while Availability still
                            // becomes Contracted.
                            if (Jobs.TryGetValue(jobId>1?jobId&~1:jobId,out job)) row["Job"]=job;
                            row["Availability"]="Contracted";
                            long team=Pointer(worker,16);
                            if (Memory.Valid(team))
                            {
                                long club=Pointer(read(team+Schema.TeamClub,8),0);
                                if (Memory.Valid(club))
                                {
                                    // Club names are cached per club pointer for this scan only.
                                    if (!clubs.TryGetValue(club,out string value))
                                    {
                                        value=GameBuild.Text(read,Pointer(read(club+Schema.ClubName,8),0));
                                        clubs[club]=value;
                                    }
                                    row["Club"]=value;
                                }
                            }
                        }
                    }
                    catch {}
                }

                table.Rows.Add(row); seen.Add(uid);
            }
            catch {}
        }
        // Rereading the staff root and game date after the loop detects the game moving on
        // mid-scan; any byte change discards the whole table.
        if (!Same(root,read(module+build.Staff,16)) || !Same(dateBytes,read(module+build.GameDate,4)))
            throw new InvalidDataException("FM advanced or switched saves during the scan. Pause FM and try again.");
        // Passing needs at least the smaller of 20 and the pointer count, and at least half the
        // pointers: 1,000 pointers need 500 rows, 10 pointers need all 10.
        int expected=Math.Min(20,pointers.Length/8);
        if (table.Rows.Count<expected || table.Rows.Count<pointers.Length/16)
            throw new InvalidDataException("Too few staff records passed validation on this save.");
        return table;
    }
}
