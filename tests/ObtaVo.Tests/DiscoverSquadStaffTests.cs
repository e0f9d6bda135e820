/*
 * Builds small sparse memory images and checks that the squad and staff readers find a managed
 * club, its players and the staff list in them. It also checks that they refuse another game day,
 * a changed ability and a thin staff list. The form tests load the test players into a LiveScout
 * that is never shown and hand it squad evidence read against the form's own table. They then
 * drive its pages through TestSupport helpers that get, set and call members by name, and through
 * dialogs caught by Dialogs. Pump runs the message loop until background work lands, with a
 * thirty-second limit. Shown records each dialog's texts at the moment it closes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Discover, Squad Intelligence and Staff Search through the form; the squad and staff readers behind the
// fingerprint check over small memory images.
public class DiscoverSquadStaffTests
{
    /// <summary>
    /// Calls TestSupport.DataRoot before each test, since xUnit builds a new instance of the class
    /// for every test.
    /// </summary>
    public DiscoverSquadStaffTests() { TestSupport.DataRoot(); }

    // Sparse memory in 4 KB pages; touching a page nothing wrote fails like ReadProcessMemory.
    sealed class Image
    {
        /// <summary>
        /// Maps a page number (address &gt;&gt; 12) to its 4096 bytes; a page exists only after Put
        /// first writes into it.
        /// </summary>
        readonly Dictionary<long, byte[]> pages = new Dictionary<long, byte[]>();
        /// <summary>
        /// Bump pointer for Alloc; allocations grow upward from here.
        /// </summary>
        long next = 0x20000000;
        /// <summary>
        /// Reads byte by byte, so 0x20000FFF with n = 2 takes offset 4095 of page 0x20000 and
        /// offset 0 of page 0x20001; a missing page makes the dictionary throw
        /// KeyNotFoundException.
        /// </summary>
        public byte[] Read(long at, int n) { return Enumerable.Range(0, n).Select(i => pages[(at + i) >> 12][(at + i) & 4095]).ToArray(); }
        /// <summary>
        /// Creates a zeroed page on first touch, so a write that straddles a page boundary creates
        /// both pages.
        /// </summary>
        public void Put(long at, params byte[] v)
        { for (int i = 0; i < v.Length; i++) { if (!pages.ContainsKey((at + i) >> 12)) pages[(at + i) >> 12] = new byte[4096]; pages[(at + i) >> 12][(at + i) & 4095] = v[i]; } }
        public void Long(long at, long v) { Put(at, BitConverter.GetBytes(v)); }
        public void Int(long at, uint v) { Put(at, BitConverter.GetBytes(v)); }
        /// <summary>
        /// Truncates to 16 bits, so -9 is stored as 0xFFF7 and a signed read gives -9 back.
        /// </summary>
        public void Short(long at, int v) { Put(at, BitConverter.GetBytes((short)v)); }
        /// <summary>
        /// Zero-fills the block so it is readable, then moves next on rounded up to 16: Alloc(9)
        /// advances 16, Alloc(208) advances 208.
        /// </summary>
        public long Alloc(int n) { long at = next; Put(at, new byte[n]); next += (n + 15) & ~15; return at; }
        /// <summary>
        /// Writes a 4-byte byte count followed by the UTF-8 bytes, with no terminator; "Porto"
        /// takes 9 bytes, so the allocator moves on 16.
        /// </summary>
        public long Text(string s) { byte[] raw = Encoding.UTF8.GetBytes(s); long at = Alloc(4 + raw.Length); Int(at, (uint)raw.Length); Put(at + 4, raw); return at; }
        /// <summary>
        /// Puts the target address in a fresh 8-byte cell and returns the cell, giving one level of
        /// indirection.
        /// </summary>
        public long Pointer(long target) { long at = Alloc(8); Long(at, target); return at; }
        /// <summary>
        /// Stores the day of the year and the year as two 16-bit values; day 182 of 2027 is 1 July.
        /// </summary>
        public void Date(long at, int day, int year) { Short(at, day); Short(at + 2, year); }
        public void Vector(long at, IList<long> items) // begin, end and capacity end
        {
            // One extra slot is allocated so that an empty list still gets its own readable block;
            // with two items, end = begin + 16.
            long begin = Alloc(8 * items.Count + 8), end = begin + 8 * items.Count;
            for (int i = 0; i < items.Count; i++) Long(begin + 8 * i, items[i]);
            // The capacity end equals end, so the vector has no spare room.
            Long(at, begin); Long(at + 8, end); Long(at + 16, end);
        }
    }

    /// <summary>
    /// Base of the pretend module; the build's global offsets are added to it.
    /// </summary>
    const long Module = 0x10000000;
    static readonly GameBuild Build = GameBuild.Previous;
    /// <summary>
    /// Senior UIDs, whose player records point at the managed club's team.
    /// </summary>
    static readonly uint[] Senior = { 1002, 1003, 1004, 1006, 1007 };

    // One human manager of Leeds Rovers, whose senior team holds Senior; the other loaded players play elsewhere.
    // Familiarity is 20 on each listed position, plus Eva (1005) 16 and Ana (1001) 15 at AMC. Records to skip: a staff
    // record that is no human manager, an unreadable player pointer, and a senior player the snapshot did not load.
    static Image SquadImage(DataTable players)
    {
        var m = new Image();
        // The game date the detector compares with the snapshot summary; a summary for 02 Jul 2027
        // is refused against it further down.
        m.Date(Module + Build.GameDate, 182, 2027);
        // Two clubs and one team record each; each team links back to its club at +48.
        long club = m.Alloc(208), other = m.Alloc(208), team = m.Alloc(64), away = m.Alloc(64);
        // club+12 holds 77 and club+192 the name, and both show up in squad.ToString() as "Leeds
        // Rovers · Max Power · UID 77"; club+24 reaches the team through a pointer.
        m.Int(club + 12, 77); m.Long(club + 192, m.Text("Leeds Rovers")); m.Long(club + 24, m.Pointer(team));
        m.Int(other + 12, 78); m.Long(other + 192, m.Text("Porto"));
        m.Long(team + 48, club); m.Long(away + 48, other);
        m.Vector(Module + Build.Clubs, new[] { club, other });
        // coach stays all zero, which makes it the staff record that is no human manager; manager
        // and job are linked below.
        long manager = m.Alloc(1304), coach = m.Alloc(1304), job = m.Alloc(40);
        // Puts at the record start the same module-relative value that LiveReadTests shows the
        // Previous Human check accepting.
        m.Long(manager, Module + 0x4CC086C); m.Int(manager + 1100, 5); m.Date(manager + 1224, 100, 1975);
        m.Long(manager + 1256, job); m.Long(manager + 1152, m.Text("Max Power"));
        // The job points back into the manager record at +1088 and on to the managed team.
        m.Long(job + 8, manager + 1088); m.Long(job + 16, team); m.Put(job + 38, 16);
        // coach comes first, so the detector has to pass over a non-manager before it reaches the
        // manager.
        m.Vector(Module + Build.Staff, new[] { coach, manager });
        // The first player entry points at an address nothing writes, so reading it fails; the
        // test expects it counted as one unreadable entry.
        var records = new List<long> { 0x30000000 };
        // Makes a zeroed 992-byte player record with UID, CA and PA, and with its team pointer set
        // to the managed team when senior and to Porto's team otherwise. Every record is appended
        // to the player array.
        Func<uint, int, int, bool, long> player = (uid, ca, pa, senior) =>
        {
            long r = m.Alloc(992); m.Int(r + 660, uid); m.Short(r + 612, ca); m.Short(r + 614, pa); m.Long(r + 304, senior ? team : away);
            records.Add(r); return r;
        };
        foreach (DataRow row in players.Rows)
        {
            // Unboxing casts, so the table's UID column must hold uint and its CA and PA columns
            // int, or they throw.
            uint uid = (uint)row["UID"];
            long r = player(uid, (int)row["CA"], (int)row["PA"], Senior.Contains(uid));
            // Each familiarity byte sits at r+336 plus the position's index in
            // Schema.PositionNames; "DM, MC" gets 20 at both indices.
            foreach (string p in Convert.ToString(row["Position"]).Split(new[] { ", " }, StringSplitOptions.None)) m.Put(r + 336 + Array.IndexOf(Schema.PositionNames, p), 20);
            // Runs after the loop, so for 1005 and 1001 it overrides any 20 written at AMC.
            if (uid == 1005 || uid == 1001) m.Put(r + 336 + Array.IndexOf(Schema.PositionNames, "AMC"), (byte)(uid == 1005 ? 16 : 15));
        }
        // A senior player in the array but missing from the snapshot table, which the test expects
        // as MissingSenior == 1.
        player(9999, 100, 120, true);
        m.Vector(Module + Build.Players, records);
        return m;
    }

    /// <summary>
    /// Builds a fresh image from the same table it passes to Detect, so UIDs, CA and PA in memory
    /// match the table; the empty delegate discards progress.
    /// </summary>
    static SquadEvidence Evidence(DataTable players, string summary) { return SquadReader.Detect(SquadImage(players).Read, Module, players, summary, delegate { }); }

    static void Pump(Func<bool> done)
    {
        // Past this deadline the wait throws TimeoutException instead of hanging the run.
        DateTime until = DateTime.UtcNow.AddSeconds(30);
        // DoEvents processes queued window messages on this thread, so work marshalled to the form
        // can finish while the test waits.
        while (!done()) { if (DateTime.UtcNow > until) throw new TimeoutException(); Application.DoEvents(); Thread.Sleep(10); }
    }

    /// <summary>
    /// Depth-first: each control is yielded before its descendants.
    /// </summary>
    static IEnumerable<Control> All(Control root) { foreach (Control c in root.Controls) { yield return c; foreach (Control d in All(c)) yield return d; } }
    /// <summary>
    /// A form's own text from Dialogs.Text, then every descendant's Text one per line, so tests can
    /// use Contains over the whole tree.
    /// </summary>
    static string Texts(Control root) { return (root is Form ? Dialogs.Text((Form)root) : "") + "\n" + string.Join("\n", All(root).Select(c => c.Text)); }
    static Button Button(Control root, string text) { return Dialogs.Find<Button>(root, b => b.Text == text); }
    // The form is never shown (its Shown handlers would start reading), so its buttons are clicked through OnClick.
    static void Click(Button button) { TestSupport.Call(button, "OnClick", EventArgs.Empty); }

    // The texts of the dialog open() shows, as they stand when it closes; act (if any) answers it, else it is closed.
    static string Shown(Action open, Action<Form> act = null)
    {
        // Stays null when open() shows no dialog.
        string seen = null;
        // The closing handler is attached before act runs, so the texts are caught even when act
        // closes the dialog through a button. Disposing Dialogs ends the interception once open()
        // returns.
        using (new Dialogs(d => { d.FormClosing += delegate { seen = Texts(d); }; if (act != null) act(d); else d.Close(); })) open();
        return seen;
    }

    // A form with the test players loaded and a squad evidence handed in behind the check, as a good scan does.
    static LiveScout SquadForm(WorkspaceStore workspace = null)
    {
        LiveScout form = TestSupport.Form(); Snapshot snapshot = TestSupport.Players();
        TestSupport.Load(form, snapshot);
        // squadScan is cleared, and workspace is null unless the caller passes one.
        TestSupport.Set(form, "workspace", workspace); TestSupport.Set(form, "squadScan", null);
        // The evidence is read against the form's own table and summary; the first test shows
        // Detect refusing a table whose CA differs from memory.
        TestSupport.Call(form, "AcceptSquadEvidence", Evidence(TestSupport.Get<DataTable>(form, "table"), snapshot.Summary));
        return form;
    }

    // Mono binds a grid only if it was parented when its data source was set.
    static void Rebind(DataGridView grid) { object data = grid.DataSource; grid.DataSource = null; grid.DataSource = data; }

    /// <summary>
    /// Single throws unless exactly one position in the current squad report has this id.
    /// </summary>
    static SquadPositionAnalysis Position(LiveScout form, string id) { return TestSupport.Get<SquadAnalysis>(form, "squadReport").Positions.Single(p => p.Position.Id == id); }
    /// <summary>
    /// Each grid row's Name, with the extra column's value after a space, e.g. "Eva Novak 80".
    /// </summary>
    static string[] Names(LiveScout form, string extra = null)
    { return TestSupport.Get<DataGridView>(form, "grid").Rows.Cast<DataGridViewRow>().Select(r => r.Cells["Name"].Value + (extra == null ? "" : " " + r.Cells[extra].Value)).ToArray(); }
    /// <summary>
    /// The search is done once squadReadyKey has caught up with the key for the current squad
    /// search settings.
    /// </summary>
    static void Ready(LiveScout form) { Pump(() => TestSupport.Get<string>(form, "squadReadyKey") == (string)TestSupport.Call(form, "SquadSearchKey")); }

    [Fact]
    public void SquadDetectFindsTheManagedClubAndItsPlayersSkippingWhatIsNotThem()
    {
        Snapshot snapshot = TestSupport.Players();
        SquadEvidence evidence = Evidence(snapshot.Table, snapshot.Summary);
        ManagedSquad squad = Assert.Single(evidence.Clubs);
        // MissingSenior 1 is UID 9999, present in memory but not in the table.
        Assert.True(evidence.Valid && evidence.Players.Count == 8 && squad.MissingSenior == 1 && evidence.Players[1001].OwnershipKnown);
        Assert.Equal("Leeds Rovers · Max Power · UID 77", squad.ToString());
        // Sorted before comparing, because the read order is not asserted.
        Assert.Equal(Senior, squad.Senior.OrderBy(u => u));
        Assert.Equal(16, evidence.Players[1005].Familiarity["AMC"]);
        // The unreadable entry at 0x30000000.
        Assert.Contains("1 unreadable/unrecognised player-array entries", evidence.Diagnostic);

        // another game day, or a player whose ability changed since the player read, is refused
        Assert.Throws<InvalidDataException>(() => Evidence(snapshot.Table, TestSupport.Players("02 Jul 2027").Summary));
        // The table now says 121, while the image is built from a fresh table that keeps the old
        // CA.
        snapshot.Table.Rows[0]["CA"] = 121;
        Assert.Throws<InvalidDataException>(() => SquadReader.Detect(SquadImage(TestSupport.Players().Table).Read, Module, snapshot.Table, snapshot.Summary, delegate { }));
    }

    // Twenty coaches, a human manager whose identity sits 832 bytes on (ratings stay in the first block), and a
    // repeated UID that must be skipped.
    static Image StaffImage(List<long> records)
    {
        var m = new Image();
        m.Date(Module + Build.GameDate, 182, 2027);
        // participant+48 points at the club, whose name becomes the manager row's Club.
        long club = m.Alloc(208), participant = m.Alloc(64);
        m.Long(club + 192, m.Text("Leeds Rovers")); m.Long(participant + 48, club);
        Func<uint, string, long> staff = (uid, name) =>
        {
            // A 432-byte coach record: UID at +268, a date at +392, and the name two pointers away
            // at +352.
            long r = m.Alloc(432); m.Int(r + 268, uid); m.Date(r + 392, 100, 1970); m.Long(r + 352, m.Pointer(m.Text(name)));
            // CA is 60 + uid % 20, so coach 1 has CA 61 as asserted below; the other values are
            // the same for every coach.
            m.Short(r + 218, 60 + (int)uid % 20); m.Short(r + 220, 120); m.Short(r + 214, 500); m.Put(r + 44, 73);
            records.Add(r); return r;
        };
        // UIDs 1 to 20, named "Coach 1" to "Coach 20".
        for (uint i = 1; i <= 20; i++) staff(i, "Coach " + i);
        long manager = m.Alloc(1264), job = m.Alloc(40);
        // CA 150 and PA -9 stay in the first block at the coach offsets.
        m.Long(manager, Module + 0x4CC086C); m.Short(manager + 218, 150); m.Short(manager + 220, -9); m.Put(manager + 223, 29); m.Put(manager + 227, 99); m.Put(manager + 28, 17);
        // The identity fields use the coach offsets moved 832 bytes on: UID 500, the date, and the
        // job pointer at +424.
        m.Int(manager + 832 + 268, 500); m.Date(manager + 832 + 392, 50, 1975); m.Long(manager + 832 + 424, job);
        // First and last names are stored apart, each two pointers away; the row shows them joined
        // as "Max Power".
        m.Long(manager + 832 + 336, m.Pointer(m.Text("Max"))); m.Long(manager + 832 + 344, m.Pointer(m.Text("Power")));
        // The job links back into the moved block and on to the participant, which gives the row
        // its club.
        m.Long(job + 8, manager + 832 + 256); m.Put(job + 38, 17); m.Long(job + 16, participant);
        records.Add(manager);
        // A second UID 7 after the manager; the read keeps the first, so UID 7 stays "Coach 7".
        staff(7, "Coach again");
        m.Vector(Module + Build.Staff, records);
        return m;
    }

    [Fact]
    public void StaffReadGivesOneRowPerValidStaffRecord()
    {
        var records = new List<long>();
        Image m = StaffImage(records);
        DataTable staff = StaffSearchReader.Read(m.Read, Module, Build);
        // Twenty coaches plus the manager; the repeated UID 7 adds no row.
        Assert.Equal(21, staff.Rows.Count);
        Assert.Equal("Coach 7", staff.Select("UID = 7").Single()["Name"]);
        DataRow manager = staff.Select("UID = 500").Single();
        Assert.Equal(new object[] { "Max Power", "Manager", "Leeds Rovers", "Contracted", 150, -9, 17, "4-2-3-1 DM AM Wide", "Formation #99" },
            new[] { "Name", "Job", "Club", "Availability", "CA", "PA", "Working with Youngsters", "Preferred in possession", "Preferred out of possession" }.Select(c => manager[c]));
        DataRow coach = staff.Select("UID = 1").Single();
        // Coach 1 has no job link, so it reads as Unattached with job Unknown, and Authority is
        // null.
        Assert.Equal(new object[] { "Unattached", "Unknown", 15, 61, DBNull.Value }, new[] { "Availability", "Job", "Judging Player Ability", "CA", "Authority" }.Select(c => coach[c]));

        // below twenty rows (or half the list) the scan is refused, and without a staff list there is nothing to read
        m.Int(records[0] + 268, 0); m.Date(records[1] + 392, 0, 2027);
        var error = Assert.Throws<InvalidDataException>(() => StaffSearchReader.Read(m.Read, Module, Build));
        Assert.Equal("Too few staff records passed validation on this save.", error.Message);
        // Zeroing the vector's begin pointer leaves no staff list to walk.
        m.Long(Module + Build.Staff, 0);
        Assert.Throws<InvalidDataException>(() => StaffSearchReader.Read(m.Read, Module, Build));
    }

    [Fact]
    public void StaffSearchScansTheOneFmProcessAndStopsAtItsUnsupportedBuild()
    {
        using (LiveScout form = TestSupport.Form())
        {
            // the scan starts when the dialog shows and ends in one of these notes
            Action<Form> scanned = d => { Pump(() => Texts(d).Contains("Open one FM27") || Texts(d).Contains("Actual SHA-256")); d.Close(); };
            string none = Shown(() => TestSupport.Call(form, "NavigatePremium", "Staff Search"), scanned);
            Assert.Contains("Open one FM27 instance with a save loaded, then scan staff.", none);
            Assert.Contains("Select a manager", none);
            // TestSupport.Game starts a process the scan can find; it is killed in finally so it
            // never outlives the test.
            using (Process fm = TestSupport.Game())
                try
                {
                    string note = Shown(() => TestSupport.Call(form, "NavigatePremium", "Staff Search"), scanned);
                    // With a process present, the fingerprint check refuses its module before any
                    // record is read.
                    Assert.Contains("Unsupported game_plugin.dll fingerprint. Reader stopped before reading player records.", note);
                }
                finally { fm.Kill(); }
        }
    }

    [Fact]
    public void SquadScanStopsAtTheFingerprintAndHandedInEvidenceFillsTheSquadPage()
    {
        using (Process fm = TestSupport.Game())
        using (LiveScout form = TestSupport.Form())
            try
            {
                // Reading Handle creates the window handle while the form stays unshown.
                IntPtr handle = form.Handle;
                // Points the snapshot at the started process, so the squad scan that Load starts
                // reads it.
                Snapshot snapshot = TestSupport.Players(); snapshot.Pid = fm.Id;
                TestSupport.Load(form, snapshot);
                // Waits until the scan has finished and cleared squadScan.
                Pump(() => TestSupport.Get<object>(form, "squadScan") == null);
                TestSupport.Call(form, "NavigatePremium", "Squad");
                TabControl tabs = TestSupport.Get<TabControl>(form, "squadTabs");
                Assert.Contains("Unsupported game_plugin.dll fingerprint", TestSupport.Get<SquadEvidence>(form, "squadEvidence").Diagnostic);
                Assert.Contains("SQUAD ANALYSIS UNAVAILABLE", Texts(tabs));
                // a good scan hands its evidence on

                TestSupport.Call(form, "AcceptSquadEvidence", Evidence(TestSupport.Get<DataTable>(form, "table"), snapshot.Summary));
                Assert.Equal(new[] { "Overview", "Depth & succession", "Development & review", "Squad players" }, tabs.TabPages.Cast<TabPage>().Select(t => t.Text));
                Assert.Equal(new[] { "5", "23.8", "123.0 / 151.4", "125.0", "25.0 / 100" }, All(TestSupport.Get<TableLayoutPanel>(form, "squadStats")).OfType<LensMetricTile>().Select(t => t.Value));
                // Six senior players: the five Senior UIDs plus 9999, which the snapshot does not
                // hold.
                Assert.Equal("5 of 6 senior players loaded · 1 senior / 1 internal records missing · PROVISIONAL ANALYSIS", TestSupport.Get<Label>(form, "squadCoverageLabel").Text);
                Assert.Equal("CM · CRITICAL", All(tabs.TabPages[0]).OfType<LensSquadCard>().Select(c => c.Analysis.Position.Id + " · " + c.Analysis.Status).First(t => t.StartsWith("CM")));
            }
            finally { fm.Kill(); }
    }

    [Fact]
    public void APositionsPriorityIsSavedInTheWorkspaceAndSurvivesARestart()
    {
        // A new workspace that the first form writes into.
        WorkspaceStore workspace = WorkspaceStore.Create("Career");
        using (LiveScout form = SquadForm(workspace))
        {
            // Opens the ST dialog, picks Lower and saves; shown holds the dialog's texts as it
            // closes.
            string shown = Shown(() => TestSupport.Call(form, "OpenSquadPosition", Position(form, "ST")), d =>
            {
                Dialogs.Find<ComboBox>(d, c => c.Items.Contains("Lower")).SelectedItem = "Lower";
                Dialogs.Click(d, "Save priority / role");
            });
            Assert.Contains("Striker · ", shown);
            Assert.Equal("Lower", Position(form, "ST").UserPriority);
        }
        // The second form starts without a workspace, so the priority can only come from the
        // reopened file.
        using (LiveScout form = SquadForm())
        {
            TestSupport.Set(form, "workspace", WorkspaceStore.Open(workspace.PathName));
            TestSupport.Call(form, "NavigatePremium", "Squad");
            Assert.Equal("Lower", Position(form, "ST").UserPriority);
            Assert.Equal("Channel forward", Position(form, "ST").Role);
        }
    }

    [Fact]
    public void DiscoverCardsFollowTheLoadedPlayersAndACategoryOpensItsRefinedResults()
    {
        using (LiveScout form = TestSupport.Form())
        {
            // No filters are active before any players load.
            Assert.Equal(0, (int)TestSupport.Call(form, "ActiveFilterCount"));
            TestSupport.Load(form, TestSupport.Players());
            TestSupport.Call(form, "NavigatePremium", "Discover");
            // The Discover analysis finishes in the background; wait until discovery is set.
            Pump(() => TestSupport.Get<DiscoverSnapshot>(form, "discovery") != null);
            var cards = TestSupport.Get<List<LensDiscoverCard>>(form, "discoverCards").ToDictionary(c => c.Category.Id);
            Assert.Equal(new[] { "3 players", "Leading target: Carl Vos" }, new[] { cards["high-growth"].Count, cards["high-growth"].Preview });
            Assert.Equal(new[] { "0 players", "No players meet these rules in this save." }, new[] { cards["wonderkids"].Count, cards["wonderkids"].Preview });
            Assert.Equal("Data unavailable", cards["smart-buys"].Count);
            Assert.Contains("Ben Carter", Texts(TestSupport.Get<FlowLayoutPanel>(form, "discoverTop")));

            // Clicking a card lists its category's players in the search grid.
            Click(cards["high-growth"]);
            Pump(() => Names(form).Length > 0);
            Assert.Equal(new[] { "Carl Vos", "Ana Lima", "Gil Rocha" }, Names(form));
            TestSupport.Get<ComboBox>(form, "discoverAge").SelectedItem = "U21";
            TestSupport.Get<ComboBox>(form, "discoverPosition").SelectedItem = "ATT";
            // Age and position filters narrow the category down to one player.
            Assert.Equal(new[] { "Ana Lima" }, Names(form));
            Assert.Contains("+50 headroom · Age 19", Shown(() => Click(TestSupport.Get<Button>(form, "discoverWhy"))));
        }
    }

    [Fact]
    public void EachTargetModeListsOutsidePlayersRankedWithTheirRationale()
    {
        using (LiveScout form = SquadForm())
        {
            // In the AM dialog, score by CA only and ask for upgrade targets.
            Shown(() => TestSupport.Call(form, "OpenSquadPosition", Position(form, "AM")), d =>
            {
                Dialogs.Find<ComboBox>(d, c => c.Items.Contains("CA only")).SelectedItem = "CA only";
                Dialogs.Click(d, "Upgrade targets");
            });
            Ready(form);
            Assert.Equal(new[] { "Eva Novak 80" }, Names(form, "Squad match score"));
            // the squad bar keeps its row once the Discover analysis the search started has finished
            Pump(() => TestSupport.Get<DiscoverSnapshot>(form, "discovery") != null);
            // Row 3 of the results layout is the squad bar; it keeps a non-zero height after
            // discovery finishes.
            Assert.True(TestSupport.Get<TableLayoutPanel>(form, "searchResultsLayout").RowStyles[3].Height > 0);
            Assert.Contains("Upgrade target · Eva Novak", Shown(() => TestSupport.Call(form, "ExplainSquadTarget")));
            TestSupport.Call(form, "CompareSquadTarget");
            // The pair holds 1007, a Senior UID, and the target 1005.
            Assert.Equal(new uint[] { 1007, 1005 }, TestSupport.Get<CompareSelection>(form, "decisionSelection").Ids);
            Assert.Equal("Compare", TestSupport.Get<string>(form, "premiumPage"));
            ComboBox mode = TestSupport.Get<ComboBox>(form, "squadModeChoice");
            // Changing the mode reruns the search; Ready waits for it to finish.
            mode.SelectedItem = "Depth"; Ready(form);
            Assert.Equal(new[] { "Ana Lima 71.85", "Eva Novak 64.1" }, Names(form, "Squad match score"));
            mode.SelectedItem = "Future"; Ready(form);
            Assert.Equal(new[] { "Ana Lima 44.62", "Eva Novak 33.69" }, Names(form, "Squad match score"));
        }
    }

    [Fact]
    public void TheSquadPlayersTableOpensTheRosterAndComparesItsPlayers()
    {
        using (LiveScout form = SquadForm())
        {
            IntPtr handle = form.Handle;
            TestSupport.Call(form, "NavigatePremium", "Squad");
            // Index 3 is "Squad players" in the tab order asserted in the scan test.
            TabPage page = TestSupport.Get<TabControl>(form, "squadTabs").TabPages[3];
            DataGridView players = All(page).OfType<DataGridView>().Single();
            Rebind(players);
            // Five rows, one per Senior player in the table; 9999 has none.
            Assert.Equal(5, players.Rows.Count);
            players.Rows[0].Selected = players.Rows[1].Selected = true;
            Click(Button(page, "Compare selected"));
            Assert.Equal(2, TestSupport.Get<CompareSelection>(form, "decisionSelection").Ids.Count);
            // Opens the same five players in the search grid.
            Click(Button(page, "Open squad in Recruitment Search"));
            Ready(form);
            Assert.Equal(new[] { "Ben Carter", "Dan Moreau", "Femi Ade", "Gil Rocha", "Carl Vos" }, Names(form));
        }
    }

    [Fact]
    public void TheUpgradeFinderListsBetterPlayersForTheChosenStarter()
    {
        using (LiveScout form = SquadForm())
        {
            DataGridView grid = TestSupport.Get<DataGridView>(form, "grid");
            grid.CurrentCell = grid.Rows[0].Cells["Name"];
            // Row 0 lacks a weighted attribute, so FindUpgrades refuses with a modal message.
            Assert.Equal("The starter needs every weighted attribute available for a fair comparison.", TestSupport.Modal(() => TestSupport.Call(form, "FindUpgrades")));
            grid.CurrentCell = grid.Rows[2].Cells["Name"];
            // Stays -1 until the dialog handler reads the count.
            int rows = -1;
            string shown = Shown(() => TestSupport.Call(form, "FindUpgrades"), d =>
            {
                // Unchecks the dialog's first checkbox, then counts the rows its table view shows.
                Dialogs.Find<CheckBox>(d, c => true).Checked = false;
                rows = ((DataTable)Dialogs.Find<DataGridView>(d, g => true).DataSource).DefaultView.Count;
                d.Close();
            });
            Assert.Contains("Replace Carl Vos", shown);
            Assert.Equal(6, rows); // all but the starter and Ana, whose Pace the winger model weighs
        }
    }
}
