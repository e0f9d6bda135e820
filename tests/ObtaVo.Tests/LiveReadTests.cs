/*
 * Checks the build layer between raw memory and the readers: mapping hashes to builds, reading
 * length-prefixed text and scoring names, moving a shifted person block back to its plain offsets,
 * detecting human managers, decoding day-of-year dates, classifying read failures and scheduling
 * reconnects. A flat 32 KB byte array at a fixed base acts as the process memory and is handed to
 * each reader as its Read delegate. Records are placed by hand in the lower half, and strings and
 * pointers are appended above Base + 0x4000.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

// The live read behind the build-fingerprint check, over a memory image the test builds.
public class LiveReadTests
{
    public LiveReadTests()
    {
        // Each test instance gets its own new data folder under the temp path.
        Environment.SetEnvironmentVariable("OBTAVO_DATA_ROOT", Path.Combine(Path.GetTempPath(), "obtavo-test-" + Guid.NewGuid().ToString("N")));
    }

    // A flat image at Base; reads outside it throw like a failed ReadProcessMemory.
    sealed class Image
    {
        public const long Base = 0x100000;
        /// <summary>
        /// Valid addresses run from 0x100000 to 0x107FFF.
        /// </summary>
        readonly byte[] bytes = new byte[0x8000];
        /// <summary>
        /// Strings and pointers start 16 KB in, above the record slots placed by hand.
        /// </summary>
        long next = Base + 0x4000;
        /// <summary>
        /// Array.Copy throws for a negative source index or a range past the end, so 0x100 fails.
        /// </summary>
        public byte[] Read(long at, int n) { var b = new byte[n]; Array.Copy(bytes, at - Base, b, 0, n); return b; }
        public void Put(long at, byte[] value) { value.CopyTo(bytes, at - Base); }
        public long Raw(int length, byte[] raw)
        {
            // The 4-byte length may disagree with raw, e.g. 257 with no bytes; the cursor moves 8
            // + raw.Length.
            long at = next; Put(at, BitConverter.GetBytes(length)); Put(at + 4, raw); next += 8 + raw.Length; return at;
        }
        public long Text(string s) { var raw = Encoding.UTF8.GetBytes(s); return Raw(raw.Length, raw); }
        public long Pointer(long target) { long at = next; Put(at, BitConverter.GetBytes(target)); next += 8; return at; }
        // A person block: uid, a full name, and first/last names one pointer deeper.
        public void Person(long record, int uid, int full, int first, int last, int shift, uint id, bool withLast = true)
        {
            // Each field lands at its offset plus shift, so two shifts put the same block in two
            // places.
            Put(record + uid + shift, BitConverter.GetBytes(id));
            // The full name is a direct pointer to text; first and last are one pointer deeper.
            Put(record + full + shift, BitConverter.GetBytes(Text("Ana Costa")));
            Put(record + first + shift, BitConverter.GetBytes(Pointer(Text("Ana"))));
            // withLast false writes a null pointer in place of the last name.
            Put(record + last + shift, BitConverter.GetBytes(withLast ? Pointer(Text("Costa")) : 0L));
        }
    }

    [Fact]
    public void ResolveAcceptsOnlyKnownModuleHashes()
    {
        // Matching ignores case: the upper-cased November hash gives the same instance.
        Assert.Same(GameBuild.November, GameBuild.Resolve(GameBuild.November.Hash.ToUpperInvariant()));
        Assert.Same(GameBuild.Previous, GameBuild.Resolve(Schema.ModuleSha));
        // Sixty-four zeros match no build; the message starts with the refusal and ends with the
        // hash.
        var error = Assert.Throws<InvalidDataException>(() => GameBuild.Resolve(new string('0', 64)));
        Assert.StartsWith("Unsupported game_plugin.dll fingerprint", error.Message);
        Assert.EndsWith(new string('0', 64), error.Message);
    }

    [Fact]
    public void TextAndNameScoreRefuseWhatIsNotAName()
    {
        var image = new Image();
        Assert.Equal("Zoë", GameBuild.Text(image.Read, image.Text("Zoë")));
        // 0x100 lies outside the image, so the read fails and Text gives "" instead of throwing.
        Assert.Equal("", GameBuild.Text(image.Read, 0x100));
        // The following cases are refused: zero length, length 257, invalid UTF-8 (0xC3 then
        // 0x28), a control character, and digits only.
        Assert.Equal("", GameBuild.Text(image.Read, image.Raw(0, new byte[0])));
        Assert.Equal("", GameBuild.Text(image.Read, image.Raw(257, new byte[0])));
        Assert.Equal("", GameBuild.Text(image.Read, image.Raw(2, new byte[] { 0xC3, 0x28 })));
        Assert.Equal("", GameBuild.Text(image.Read, image.Text("Ab\u0001")));
        Assert.Equal("", GameBuild.Text(image.Read, image.Text("1234")));

        long record = Image.Base;
        image.Person(record, Schema.Uid, Schema.Name, Schema.First, Schema.Last, 0, 7);
        // Full, first and last names all read, giving 3.
        Assert.Equal(3, GameBuild.NameScore(image.Read, record, Schema.Uid, Schema.Name, Schema.First, Schema.Last, 0));
        // Nothing is at the shifted offsets, giving 0.
        Assert.Equal(0, GameBuild.NameScore(image.Read, record, Schema.Uid, Schema.Name, Schema.First, Schema.Last, Schema.CoachShift));
        image.Person(record + 0x800, Schema.Uid, Schema.Name, Schema.First, Schema.Last, 0, 8, withLast: false);
        // Without a last name the score drops to 2.
        Assert.Equal(2, GameBuild.NameScore(image.Read, record + 0x800, Schema.Uid, Schema.Name, Schema.First, Schema.Last, 0));
    }

    [Fact]
    public void PlayerMovesTheShiftedPersonBlockBackToPerson()
    {
        var image = new Image();
        // Four record slots 0x800 apart, so the blocks do not overlap.
        long shifted = Image.Base, plain = Image.Base + 0x800, blank = Image.Base + 0x1000, legacy = Image.Base + 0x1800;
        image.Person(shifted, Schema.Uid, Schema.Name, Schema.First, Schema.Last, Schema.CoachShift, 41);
        // CA is written unshifted; it stays in the first block while the identity fields move.
        image.Put(shifted + Schema.CA, BitConverter.GetBytes((ushort)150));
        // Day 60 and year 0x07D0 = 2000, which Reader.Date gives as 29 February 2000.
        image.Put(shifted + Schema.Dob + Schema.CoachShift, new byte[] { 60, 0, 0xD0, 0x07 });
        int shift;
        // Returns the record bytes with the shifted block copied back to its plain offsets, and
        // reports the shift used.
        byte[] d = GameBuild.November.Player(image.Read, shifted, 0, out shift);
        Assert.Equal(Schema.CoachShift, shift);
        Assert.Equal(41u, BitConverter.ToUInt32(d, Schema.Uid));
        Assert.Equal(150, BitConverter.ToUInt16(d, Schema.CA));
        Assert.Equal(new DateTime(2000, 2, 29), Reader.Date(d, Schema.Dob));

        image.Person(plain, Schema.Uid, Schema.Name, Schema.First, Schema.Last, 0, 42);
        Assert.Equal(42u, BitConverter.ToUInt32(GameBuild.November.Player(image.Read, plain, 0, out shift), Schema.Uid));
        Assert.Equal(0, shift);
        // A record with no names at either offset is refused.
        Assert.Throws<InvalidDataException>(() => GameBuild.November.Player(image.Read, blank, 0, out shift));

        // The legacy build tells the shifted block by the coach vtable at the record start.
        const long module = 0x7000000;
        image.Put(legacy, BitConverter.GetBytes(module + Schema.CoachVtable));
        // Only the UID is written; the Previous build takes the shift from the start value alone.
        image.Put(legacy + Schema.Uid + Schema.CoachShift, BitConverter.GetBytes(43u));
        Assert.Equal(43u, BitConverter.ToUInt32(GameBuild.Previous.Player(image.Read, legacy, module, out shift), Schema.Uid));
        Assert.Equal(Schema.CoachShift, shift);
        // With module + 8, the start value no longer matches, so the shift is 0.
        GameBuild.Previous.Player(image.Read, legacy, module + 8, out shift);
        Assert.Equal(0, shift);
    }

    [Fact]
    public void HumanNeedsMoreNamesInTheShiftedLayout()
    {
        var image = new Image();
        long human = Image.Base, both = Image.Base + 0x800, blank = Image.Base + 0x1000;
        // human has names only at the 0x340 shift; both has them at 0 and at 0x340.
        image.Person(human, 0x010C, 0x0140, 0x0150, 0x0158, 0x340, 5);
        image.Person(both, 0x010C, 0x0140, 0x0150, 0x0158, 0x340, 6);
        image.Person(both, 0x010C, 0x0140, 0x0150, 0x0158, 0, 6);
        // November18 counts a human only when the names sit in the shifted layout alone.
        Assert.True(GameBuild.November18.Human(image.Read, human, 0, 0));
        Assert.False(GameBuild.November18.Human(image.Read, both, 0, 0));
        Assert.False(GameBuild.November18.Human(image.Read, blank, 0, 0));
        // For Previous, the result follows the last argument: a blank record passes with module +
        // 0x4CC086C, and the named record fails with the bare module.
        Assert.True(GameBuild.Previous.Human(image.Read, blank, 0x7000000, 0x7000000 + 0x4CC086C));
        Assert.False(GameBuild.Previous.Human(image.Read, human, 0x7000000, 0x7000000));
    }

    [Fact]
    public void DateTakesDayOfYearFromLowNineBits()
    {
        Func<int, int, DateTime?> date = (day, year) =>
        {
            // The day goes at offset 2 and the year at offset 4, both 16-bit.
            var b = new byte[6]; BitConverter.GetBytes((ushort)day).CopyTo(b, 2); BitConverter.GetBytes((ushort)year).CopyTo(b, 4);
            return Reader.Date(b, 2);
        };
        Assert.Equal(new DateTime(2024, 2, 29), date(60, 2024));
        // Bit 0x200 lies above the low nine bits and is dropped, leaving day 60, which in 2023 is
        // 1 March.
        Assert.Equal(new DateTime(2023, 3, 1), date(60 | 0x200, 2023));
        Assert.Equal(new DateTime(2024, 12, 31), date(366, 2024));
        // Day 366 exists only in a leap year.
        Assert.Null(date(366, 2023));
        Assert.Null(date(0, 2024));
        // Years 1899 and 2201 are refused.
        Assert.Null(date(10, 1899));
        Assert.Null(date(10, 2201));
        // Three bytes cannot hold both a day and a year at offset 0.
        Assert.Null(Reader.Date(new byte[3], 0));
    }

    [Fact]
    public void ConnectionProblemClassifiesReadFailures()
    {
        Func<Exception, ConnectionProblem> classify = ConnectionProblem.From;
        var unsupported = Assert.Throws<InvalidDataException>(() => GameBuild.Resolve("ab"));
        Assert.Equal("FOOTBALL MANAGER UPDATE NOT SUPPORTED", classify(unsupported).Title);
        // Unsupported builds are not retried.
        Assert.False(classify(unsupported).Retry);
        Assert.Equal("permission", classify(new UnauthorizedAccessException("x")).Code);
        // A plain Exception is classified by its message text alone.
        Assert.Equal("permission", classify(new Exception("Windows denied read access. Run FM and Scout normally as the same user. Error 5")).Code);
        Assert.Equal("record_validation", classify(new Exception("Too many invalid records: accepted 1 of 9. Reader stopped; layout needs investigation.")).Code);
        var notReady = classify(new Exception("FM game_plugin.dll not loaded yet. Wait for the main game and retry."));
        Assert.Equal("save_not_ready", notReady.Code);
        Assert.True(notReady.Retry);
        // A null exception counts as the save not being ready.
        Assert.Equal("save_not_ready", classify(null).Code);
    }

    [Fact]
    public void ReconnectBackoffDoublesToSixtySeconds()
    {
        var schedule = new ReconnectSchedule();
        var now = new DateTime(2025, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        // Each failure doubles the delay from 10 seconds until it caps at 60.
        foreach (int seconds in new[] { 10, 20, 40, 60, 60 })
        {
            schedule.Failed(now);
            Assert.Equal(now.AddSeconds(seconds), schedule.Due);
        }
        Assert.Equal(4, schedule.Failures);
        // Reset clears Due to MinValue and sets Delay to 5.
        schedule.Reset();
        Assert.Equal(DateTime.MinValue, schedule.Due);
        Assert.Equal(5, schedule.Delay);
    }
}
