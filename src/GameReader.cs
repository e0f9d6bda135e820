using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Resources;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// A supported module build, identified by its SHA-256, with offsets relative to the module base.
/// StructuralIdentity selects how a shifted person block is detected.
/// </summary>
internal sealed class GameBuild {
    public readonly string Hash, Name;
    public readonly long Players, GameDate, Staff, Clubs;
    public readonly bool StructuralIdentity;
    private GameBuild(string hash, string name, long players, long date,
                      long staff, long clubs, bool structural) {
        Hash = hash; Name = name; Players = players; GameDate = date;
        Staff = staff; Clubs = clubs; StructuralIdentity = structural;
    }
    public static readonly GameBuild Previous = new GameBuild(
        "bc940e472418fc5c214208d7cf30fecf600f689b6f9d71c11ba19a2df0fe057f",
        "FM27 Steam 26227640",
        Schema.Players, Schema.GameDate, SquadReader.Staff,
        SquadReader.Clubs, false);
    public static readonly GameBuild November = new GameBuild(
        "252ff8fb5b7a4a5a5464db6ba632e309eef9b6e65ffa992ae20575a189e66c6a",
        "FM27 Steam 26340721",
        0x57057D0, 0x56AF378, 0x5705818, 0x5705988, true);
    public static readonly GameBuild November12 = new GameBuild(
        "8c6971ce0b1c8afe6529ea3f46205a5175aea988a97d7421a980da42e23fe340",
        "FM27 Steam 26577676",
        0x5820810, 0x57CA3B8, 0x5820858, 0x58209C8, true);
    public static readonly GameBuild November18 = new GameBuild(
        "d12202dd01c3911d4c4e55e778f37b2251ffb10f9cf8cecc3b9ec08ece622c6b",
        "FM27 Steam 26620374",
        0x587B8B8, 0x58268E0, 0x587B900, 0x587BA70, true);

    /// <summary>
    /// Matching ignores case. An unknown hash throws before any record is read, so each new build
    /// needs its own entry.
    /// </summary>
    public static GameBuild Resolve(string hash) {
        var all = new[] { Previous, November, November12, November18 };
        foreach (var item in all)
            if (string.Equals(hash, item.Hash, StringComparison.OrdinalIgnoreCase))
                return item;
        throw new InvalidDataException(
            "Unsupported game_plugin.dll fingerprint. Reader stopped before reading player records. " +
            "Actual SHA-256: " + hash);
    }

    /// <summary>
    /// Returns "" instead of throwing for an invalid pointer, a length outside 1..256, invalid
    /// UTF-8 (the strict decoder throws), a control character, or text with no letter.
    /// </summary>
    internal static string Text(Func<long, int, byte[]> read, long pointer) {
        try {
            if (!Memory.Valid(pointer)) return "";
            int n = BitConverter.ToInt32(read(pointer, 4), 0);
            if (n < 1 || n > 256) return "";
            string s = new UTF8Encoding(false, true).GetString(read(pointer + 4, n));
            bool letter = false;
            foreach (char ch in s) {
                if (char.IsControl(ch)) return "";
                if (char.IsLetter(ch)) letter = true;
            }
            return letter ? s : "";
        } catch { return ""; }
    }

    /// <summary>
    /// Scores one layout from 0 to 3 by how many of the full, first and last names read as text. A
    /// zero uid at that layout scores 0. First and last names sit one pointer deeper than the full
    /// name.
    /// </summary>
    internal static int NameScore(Func<long, int, byte[]> read, long address,
                                  int uid, int full, int first, int last, int shift) {
        try {
            if (BitConverter.ToUInt32(read(address + uid + shift, 4), 0) == 0)
                return 0;
            int score = 0;
            foreach (var offset in new[] { full, first, last }) {
                long pointer = BitConverter.ToInt64(read(address + offset + shift, 8), 0);
                if (offset != full) {
                    if (!Memory.Valid(pointer)) continue;
                    pointer = BitConverter.ToInt64(read(pointer, 8), 0);
                }
                if (Text(read, pointer).Length > 0) score++;
            }
            return score;
        } catch { return 0; }
    }

    internal byte[] Player(Func<long, int, byte[]> read, long address,
                           long module, out int shift) {
        byte[] outer = read(address, Schema.Size);
        shift = 0;
        if (StructuralIdentity) {
            int a = NameScore(read, address, Schema.Uid,
                              Schema.Name, Schema.First, Schema.Last, 0);
            int b = NameScore(read, address, Schema.Uid,
                              Schema.Name, Schema.First, Schema.Last,
                              Schema.CoachShift);
            // Equal scores, including both zero, leave no layout to choose. In Load this throw
            // lands in the per-record catch and counts as skipped.
            if (a == b) throw new InvalidDataException(
                "Player person-block identity is ambiguous or unavailable.");
            if (b > a) shift = Schema.CoachShift;
        } else {
            // Legacy build: vtable at the record start -> fields at +248.
            if (BitConverter.ToInt64(outer, 0) ==
                module + Schema.CoachVtable) shift = Schema.CoachShift;
        }
        // Moves the 344-byte person block back to Person, so later reads use one set of offsets.
        // Fields outside the block keep their unshifted offsets.
        if (shift != 0) {
            byte[] shifted = read(address, Schema.Size + shift);
            Array.Copy(shifted, Schema.Person + shift, outer, Schema.Person, 344);
        }
        return outer;
    }

    internal bool Human(Func<long, int, byte[]> read, long address,
                        long module, long vtable) {
        if (!StructuralIdentity) return vtable == module + SquadReader.HumanClass;
        int a = NameScore(read, address, 0x010C, 0x0140, 0x0150, 0x0158, 0);
        int b = NameScore(read, address, 0x010C, 0x0140, 0x0150, 0x0158,
                          0x340);
        // The 0x340 layout must find at least one name and more names than the unshifted layout.
        return b > 0 && b > a;
    }
}

internal sealed class Memory : IDisposable {
    private IntPtr handle;
    [DllImport("kernel32.dll", SetLastError=true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll", SetLastError=true)]
    private static extern bool ReadProcessMemory(IntPtr process, IntPtr address,
        [Out] byte[] buffer, UIntPtr size, out UIntPtr read);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
    public Memory(int pid) {
        handle = OpenProcess(0x410, false, pid);
        if (handle == IntPtr.Zero)
            throw new Exception("Windows denied read access. Run FM and Scout normally as the same user. Error " + Marshal.GetLastWin32Error());
    }
    /// <summary>
    /// An address counts as valid only inside 0x10000..0x7FFFFFFFFFFF, exclusive at both ends.
    /// </summary>
    public static bool Valid(long p) { return p > 0x10000 && p < 0x7FFFFFFFFFFFL; }
    public byte[] Read(long p, int n) {
        // Both ends of the range must be valid. A short read counts as a failure.
        if (!Valid(p) || n < 1 || n > 16000000 || !Valid(p + n - 1)) throw new Exception("Invalid memory range.");
        byte[] b = new byte[n]; UIntPtr r;
        if (!ReadProcessMemory(handle, new IntPtr(p), b, new UIntPtr((uint)n), out r) || (long)r.ToUInt64()!=n)
            throw new Exception("Memory read failed; the save may be loading or changing.");
        return b;
    }
    public long Ptr(long p) {
        long x = BitConverter.ToInt64(Read(p, 8), 0);
        if (!Valid(x)) throw new Exception("Invalid pointer; load a save or check build compatibility.");
        return x;
    }
    /// <summary>
    /// This applies the same checks as GameBuild.Text, except that no letter is required.
    /// </summary>
    public string StringAt(long p) {
        if (!Valid(p)) return "";
        try {
            uint n = BitConverter.ToUInt32(Read(p, 4), 0);
            if (n < 1 || n > 256) return "";
            string s = new UTF8Encoding(false, true).GetString(Read(p + 4, (int)n));
            foreach (char ch in s) if (char.IsControl(ch)) return "";
            return s;
        } catch { return ""; }
    }
    public string SubName(long p) { try { return StringAt(Ptr(p)); } catch { return ""; } }
    public void Dispose() {
        if (handle != IntPtr.Zero) { CloseHandle(handle); handle = IntPtr.Zero; }
    }
}

internal class Snapshot {
    public DataTable Table;
    public string Summary;
    public int Pid;
    public GameBuild Build;
}

internal static class Reader {
    private static long At(byte[] b, int i) { return BitConverter.ToInt64(b, i); }
    // Packed ratings: (raw + 2) % 256 / 5.
    private static int Decode(byte b) { return (((b + 2) & 255) / 5); }
    /// <summary>
    /// For example, day 60 of 2024 gives 29 Feb, because 2024 is a leap year.
    /// </summary>
    internal static DateTime? Date(byte[] b, int offset) {
        // Day of year in the low 9 bits, followed by a 1900..2200 year.
        try {
            int day = BitConverter.ToUInt16(b, offset) & 0x1ff;
            int year = BitConverter.ToUInt16(b, offset + 2);
            if (year < 1900 || year > 2200 || day < 1 ||
                day > (DateTime.IsLeapYear(year) ? 366 : 365)) return null;
            return new DateTime(year, 1, 1).AddDays(day - 1);
        } catch { return null; }
    }

    public static Snapshot Load(int pid, Action<string> progress) {
        ProcessModule module = null;
        using (var process = Process.GetProcessById(pid)) {
            foreach (ProcessModule item in process.Modules)
                if (item.ModuleName.Equals("game_plugin.dll", StringComparison.OrdinalIgnoreCase)) { module=item; break; }
            if (module==null) throw new Exception("FM game_plugin.dll not loaded yet. Wait for the main game and retry.");
            progress("Checking FM27 game module against the supported build...");
            string digest;
            using (var sha = SHA256.Create())
            using (var file = File.OpenRead(module.FileName))
                digest = BitConverter.ToString(sha.ComputeHash(file)).Replace("-","").ToLowerInvariant();
            GameBuild build = GameBuild.Resolve(digest);
            progress("Reading " + build.Name + "...");
            long mod = module.BaseAddress.ToInt64();
            using(var m=new Memory(pid)) {
                // Player list: begin, end and capacity end.
                var list=m.Read(mod + build.Players, 24);
                long begin=At(list,0), end=At(list,8), finish=At(list,16);
                // Allows at most 1,000,000 pointers, so the read below stays at 8,000,000 bytes,
                // within Read's 16,000,000 limit.
                if(!Memory.Valid(begin)||!Memory.Valid(end)||!Memory.Valid(finish)||end<begin||finish<end||(end-begin)%8!=0||(end-begin)/8>1000000) throw new Exception("No valid player list found. Load a save, pause FM and retry.");
                int count=(int)((end-begin)/8); if(count==0) throw new Exception("Player list is empty. Load a save and retry.");
                byte[] ptrs=m.Read(begin,count*8);
                // FM's own clock.
                var gameDate = Date(m.Read(mod + build.GameDate, 4), 0);
                if (!gameDate.HasValue)
                    throw new Exception("Current game date could not be validated. No player snapshot was accepted.");
                var t=NewTable(); int skipped=0;
                var seen=new HashSet<uint>(); var clubs=new Dictionary<long,string>();
                var clubGender=new Dictionary<long,string>();
                var nations=new Dictionary<long,string>();
                for(int i=0;i<count;i++){
                    if(i%1000==0) progress("Reading real players: "+i.ToString("N0")+" / "+count.ToString("N0"));
                    long address=At(ptrs,i*8); if(!Memory.Valid(address)) { skipped++; continue; }
                    try {
                        int shift; var d=build.Player(m.Read, address, mod, out shift);
                        uint uid=BitConverter.ToUInt32(d,Schema.Uid);
                        int ca=BitConverter.ToUInt16(d,Schema.CA), pa=BitConverter.ToUInt16(d,Schema.PA);
                        // Only the first record with a given UID is kept.
                        if(uid==0 || seen.Contains(uid) || ca<1 || ca>200 || pa<1 || pa>200 ) { skipped++; continue; }
                        string name=m.SubName(At(d,Schema.Common));
                        // Names fall back in order: common name, then first plus last, then full
                        // name.
                        if(name=="") { string a=m.SubName(At(d,Schema.First)), b=m.SubName(At(d,Schema.Last)); name=(a+" "+b).Trim(); }
                        if(name=="") name=m.StringAt(At(d,Schema.Name));
                        if(name=="") { skipped++; continue; }
                        var attrs=new int[Schema.AttrOffsets.Length]; int valid=0;
                        for(int a=0;a<attrs.Length;a++){ attrs[a]=Decode(d[Schema.AttrOffsets[a]]); if(attrs[a]>=1 && attrs[a]<=20) valid++; }
                        // Needs 24 of the 27 attributes in 1..20. The out-of-range ones still
                        // become null cells in the row.
                        if(valid<24) { skipped++; continue; }
                        // Player block, team offset, club block, club name and category.
                        string club=""; string gender="Unknown";
                        // Club name and category are cached per club block. A failure blanks only
                        // this player's club and gender.
                        try { long teamPtr=At(d,Schema.Team); if(Memory.Valid(teamPtr)) { long teamBlock=m.Ptr(teamPtr+Schema.TeamClub);
                            if(!clubs.TryGetValue(teamBlock,out club)) { club=m.StringAt(m.Ptr(teamBlock+Schema.ClubName)); clubs[teamBlock]=club; }
                            if(!clubGender.TryGetValue(teamBlock,out gender)) { gender=GenderInfo.ReadClub(m.Read,teamBlock); clubGender[teamBlock]=gender; }
                        } } catch { club=""; gender="Unknown"; }
                        var dob=Date(d,Schema.Dob); object age=DBNull.Value;
                        // Age is taken at the game date. For example, a player born 10 Jun 2000 is
                        // 23 on 1 Jun 2024. Births after the game date leave Age null.
                        if(dob.HasValue && dob.Value<=gameDate.Value){ int years=gameDate.Value.Year-dob.Value.Year; if(dob.Value.AddYears(years)>gameDate.Value) years--; if(years>=0 && years<=100) age=years; }
                        // A position is listed when its byte is 15..20.
                        var pos=new List<string>(); for(int a=0;a<15;a++) if(d[Schema.Positions+a]>=15 && d[Schema.Positions+a]<=20) pos.Add(Schema.PositionNames[a]);
                        int left=Decode(d[Schema.Left]), right=Decode(d[Schema.Right]);
                        string foot=left<1||left>20||right<1||right>20 ? "Unknown" : left==right ? "Either" : left>right ? "Left" : "Right";
                        // Nationality is cached by this raw pointer value, whatever it holds.
                        long hist=At(d,0x2f0);
                        string nation;
                        if(!nations.TryGetValue(hist,out nation)) {
                            nation=NationalityInfo.ReadNation(m.Read,hist);
                            nations[hist]=nation;
                        }
                        var row=t.NewRow();
                        row["Nationality"]=nation;
                        row["UID"]=uid;
                        row["Name"]=name; row["Club"]=club; row["Age"]=age;
                        row["Position"]=string.Join(", ",pos.ToArray()); row["Foot"]=foot;
                        row["Gender"]=gender;
                        row["Gender source"]=(gender=="Unknown"?"Unavailable":"FM27 club category");
                        row["CA"]=ca; row["PA"]=pa;
                        for(int a=0;a<attrs.Length;a++) row[Schema.AttrNames[a]]=(attrs[a]>=1&&attrs[a]<=20)?(object)attrs[a]:DBNull.Value;
                        t.Rows.Add(row); seen.Add(uid);
                    } catch { skipped++; }
                }
                var after = m.Read(mod + build.Players, 24);
                var afterDate = Date(m.Read(mod + build.GameDate, 4), 0);
                // Compares begin, end and the date, but not the capacity end.
                if (At(after, 0) != begin || At(after, 8) != end || afterDate != gameDate)
                    throw new Exception("FM advanced or loaded a different save during reading. Pause FM and retry. No new snapshot was accepted.");
                // For example, 10,000 list entries need at least 7,500 accepted rows.
                if (t.Rows.Count < Math.Min(20, count) ||
                    t.Rows.Count < count * 0.75)
                    throw new Exception("Too many invalid records: accepted "
                      + t.Rows.Count + " of " + count + ". Reader stopped; layout needs investigation.");
                var snapshot = new Snapshot();
                snapshot.Table = t; snapshot.Pid = pid; snapshot.Build = build;
                snapshot.Summary = t.Rows.Count.ToString("N0") + " real player records loaded | "
                    + skipped + " skipped | Game date " + gameDate.Value.ToString("dd MMM yyyy")
                    + " | Experimental: compare at least two players against FM.";
                return snapshot;
            }
        }
    }
    /// <summary>
    /// Column names must match the row keys used in Load. The defaults fill Nationality and Gender
    /// when no value is set.
    /// </summary>
    private static DataTable NewTable() {
        var t=new DataTable();
        t.Columns.Add("UID",typeof(uint)); t.Columns.Add("Name"); t.Columns.Add("Club");
        t.Columns.Add("Nationality").DefaultValue="Unknown";
        t.Columns.Add("Age",typeof(int)); t.Columns.Add("Position"); t.Columns.Add("Foot");
        t.Columns.Add("Gender").DefaultValue="Unknown";
        t.Columns.Add("Gender source").DefaultValue="Unavailable";
        t.Columns.Add("CA",typeof(int)); t.Columns.Add("PA",typeof(int));
        foreach(string n in Schema.AttrNames) t.Columns.Add(n,typeof(int));
        return t;
    }
}
