/*
 * Tests preferences, service configuration, device identity, the log, atomic writes, backups, and
 * the licence and update token rules, using local files only. The constructor points
 * OBTAVO_DATA_ROOT at a new temporary folder for each test instance, so every AppPaths location
 * and the log folder are fresh per test. Tokens are assembled locally as a base64url header,
 * claims and an RS256 signature made by Signer. Its public key, Key, is what the code under test
 * is told to trust, and Stranger's signatures cannot verify against it. MemoryStore and
 * FixedProvider take the place of the licence cache and the server, so LicenceManager runs without
 * a network.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

// Preferences, service configuration, device identity, logs, backups, and the licence and update
// rules. Licence tokens here are signed with a key made for the test and each breaks a rule: none passes.
public class ProductServicesTests
{
    /// <summary>
    /// This key is made once for the class. Key exports only its public half, in the XML form a
    /// configuration file holds.
    /// </summary>
    static readonly RSACryptoServiceProvider Signer = new RSACryptoServiceProvider(2048);
    static readonly RSACryptoServiceProvider Stranger = new RSACryptoServiceProvider(2048);
    static string Key { get { return Signer.ToXmlString(false); } }

    public ProductServicesTests()
    {
        // xUnit makes a new instance for each test, so each test gets its own GUID-named root and
        // no files carry over.
        Environment.SetEnvironmentVariable("OBTAVO_DATA_ROOT", Path.Combine(Path.GetTempPath(), "obtavo-test-" + Guid.NewGuid().ToString("N")));
        Directory.CreateDirectory(AppPaths.Root);
        // ProductLog.Folder is static, and setting it here keeps log files inside the current
        // test's root.
        ProductLog.Folder = AppPaths.Logs;
    }

    /// <summary>
    /// Base64url drops the padding and turns + into - and / into _. For bytes FB FF, standard
    /// Base64 gives "+/8=", which becomes "-_8".
    /// </summary>
    static string B64(byte[] b) { return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
    /// <summary>
    /// The signature covers the ASCII text "header.claims" and is appended as a third base64url
    /// part. SignData with SHA-256 on RSACryptoServiceProvider gives a PKCS#1 v1.5 signature, which
    /// matches the RS256 header. Signer is used unless another key is passed.
    /// </summary>
    static string Sign(Dictionary<string, object> claims, RSACryptoServiceProvider key = null)
    {
        var json = new JavaScriptSerializer();
        string head = B64(Encoding.UTF8.GetBytes(json.Serialize(new Dictionary<string, object> { { "alg", "RS256" } }))) + "." + B64(Encoding.UTF8.GetBytes(json.Serialize(claims)));
        using (var sha = SHA256.Create()) return head + "." + B64((key ?? Signer).SignData(Encoding.ASCII.GetBytes(head), sha));
    }
    static long Unix(DateTime t) { return (long)(t - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; }
    /// <summary>
    /// Claims for one licence. The tests change one field per token (signing key, audience, device
    /// or dates), so each refusal has a single cause.
    /// </summary>
    static Dictionary<string, object> Licence(string device, DateTime issued, DateTime validateAfter, DateTime expiry, string audience = "ObtaVo")
    {
        return new Dictionary<string, object> { { "iss", "ObtaVo" }, { "aud", audience }, { "lic", "L-1" }, { "edition", "Pro" }, { "device", device },
            { "iat", Unix(issued) }, { "validate_after", Unix(validateAfter) }, { "exp", Unix(expiry) }, { "devices_used", 1 }, { "device_limit", 2 }, { "features", new[] { "search" } } };
    }
    /// <summary>
    /// Defaults for one offer, and each case overrides a single field. The default hash has 64
    /// characters, the length of a SHA-256 hex digest.
    /// </summary>
    static Dictionary<string, object> Offer(string version = "0.14.0-beta.1", string channel = "beta", string url = "https://updates.invalid/ObtaVoSetup.exe", string sha = null, long size = 4096)
    {
        return new Dictionary<string, object> { { "iss", "ObtaVo" }, { "aud", "ObtaVo" }, { "version", version }, { "channel", channel }, { "url", url },
            { "sha256", sha ?? new string('a', 64) }, { "notes", "" }, { "size", size } };
    }

    /// <summary>
    /// Write records into Written without touching Token. Read keeps returning the seeded token,
    /// and a test can see whether the manager tried to save anything.
    /// </summary>
    sealed class MemoryStore : ILicenceStore
    {
        public string Token = "", Written;
        public string Read() { return Token; }
        public void Write(string token) { Written = token; }
        public void Delete() { Token = ""; }
    }
    /// <summary>
    /// Every call returns the same Reply object, so a test changes what the server answers by
    /// setting Reply.Token.
    /// </summary>
    sealed class FixedProvider : ILicenceProvider
    {
        public LicenceReply Reply = new LicenceReply { Code = "activated" };
        public LicenceReply Activate(string email, string key, string device) { return Reply; }
        public LicenceReply Validate(string token, string device) { return Reply; }
        public LicenceReply Deactivate(string token, string device) { return Reply; }
        public LicenceReply Status(string token, string device) { return Reply; }
    }

    [Fact]
    public void ServiceConfigurationWarnsAndClearsEverythingOnAnInvalidFile()
    {
        string path = AppPaths.In("ObtaVo.services.xml");
        var missing = ServiceConfiguration.Load(path);
        Assert.Equal("", missing.Warning + missing.LicenceUrl + missing.UpdateUrl);
        Assert.False(missing.EnforceLicensing);
        Func<string, ServiceConfiguration> load = xml => { File.WriteAllText(path, xml); return ServiceConfiguration.Load(path); };
        // The public key is XML itself, so it is escaped before it is nested in the element.
        string key = "<LicencePublicKey>" + SecurityElement.Escape(Key) + "</LicencePublicKey>";
        var good = load("<ObtaVoServices licenceApi=\"https://licence.invalid\">" + key + "</ObtaVoServices>");
        Assert.Equal("", good.Warning);
        Assert.Equal("https://licence.invalid", good.LicenceUrl);
        // Each case breaks one rule: text that is not XML, a wrong root element, enforcement
        // alone, an update feed alone, a plain-HTTP URL, a URL with a query, and a key export that
        // includes the private parameters.
        foreach (string bad in new[] {
            "not xml", "<Other />", "<ObtaVoServices enforceLicensing=\"true\" />", "<ObtaVoServices updateFeed=\"https://updates.invalid\" />",
            "<ObtaVoServices licenceApi=\"http://licence.invalid\">" + key + "</ObtaVoServices>",
            "<ObtaVoServices licenceApi=\"https://licence.invalid/?q=1\">" + key + "</ObtaVoServices>",
            "<ObtaVoServices licenceApi=\"https://licence.invalid\"><LicencePublicKey>" + SecurityElement.Escape(Signer.ToXmlString(true)) + "</LicencePublicKey></ObtaVoServices>" })
        {
            var c = load(bad);
            Assert.StartsWith("Online service configuration is invalid", c.Warning);
            // One bad value clears every URL and key, so no part of an invalid file is used.
            Assert.Equal("", c.LicenceUrl + c.UpdateUrl + c.LicencePublicKey + c.UpdatePublicKey);
        }
    }

    [Fact]
    public void PreferencesRoundTripAndQuarantineAnUnreadableFile()
    {
        string path = AppPaths.In("preferences.xml");
        var defaults = UserPreferences.Load(path);
        Assert.True(defaults.AutoUpdates && !defaults.OnboardingComplete && defaults.UpdateChannel == "beta" && defaults.Warning == "");
        new UserPreferences { OnboardingComplete = true, AutoUpdates = false, UpdateChannel = "stable", Diagnostics = true }.Save(path);
        var loaded = UserPreferences.Load(path);
        Assert.True(loaded.OnboardingComplete && !loaded.AutoUpdates && loaded.Diagnostics && loaded.UpdateChannel == "stable" && loaded.Warning == "");
        // An unknown channel under schema 1 falls back to beta.
        File.WriteAllText(path, "<ObtaVoPreferences schema=\"1\" channel=\"nightly\" />");
        Assert.Equal("beta", UserPreferences.Load(path).UpdateChannel);

        // An unknown schema resets every setting. The file is moved aside under an unreadable-*
        // name with its content intact, and defaults are used.
        File.WriteAllText(path, "<ObtaVoPreferences schema=\"2\" onboarding=\"true\" />");
        var reset = UserPreferences.Load(path);
        Assert.False(reset.OnboardingComplete);
        Assert.StartsWith("Some ObtaVo settings were reset", reset.Warning);
        Assert.False(File.Exists(path));
        Assert.Contains("schema=\"2\"", File.ReadAllText(Assert.Single(Directory.GetFiles(AppPaths.Root, "preferences.xml.unreadable-*"))));
    }

    [Fact]
    public void DeviceIdentityIsAStableHashAndReplacesAMalformedFile()
    {
        string path = AppPaths.In("device-id.txt");
        string first = DeviceIdentity.Get();
        string raw = File.ReadAllText(path);
        // The stored file holds a 32-digit hex GUID. Callers get a 64-digit hex value that does
        // not contain it.
        Assert.Matches("^[0-9a-f]{64}$", first);
        Assert.Matches("^[0-9a-f]{32}$", raw);
        Assert.DoesNotContain(raw, first);
        Assert.Equal(first, DeviceIdentity.Get());
        // A malformed file is replaced by a new GUID, so the returned identity changes.
        File.WriteAllText(path, "not-a-guid");
        Assert.NotEqual(first, DeviceIdentity.Get());
        Assert.Matches("^[0-9a-f]{32}$", File.ReadAllText(path));
    }

    [Fact]
    public void LogRotatesToFourFilesAndKeepsNoMessages()
    {
        int limit = ProductLog.Limit;
        // Limit is static. A limit of 1 makes each write rotate, and finally restores the old
        // limit even if a write throws.
        ProductLog.Limit = 1;
        try { for (int i = 1; i <= 5; i++) ProductLog.Write("INFO", "event " + i); }
        finally { ProductLog.Limit = limit; }
        // Five writes leave four files. Event 5 is current, events 4 to 2 sit in previous-1 to
        // previous-3, and event 1 has been dropped.
        Assert.Equal(new[] { "current.jsonl", "previous-1.jsonl", "previous-2.jsonl", "previous-3.jsonl" },
            Directory.GetFiles(AppPaths.Logs).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        // The message is expected as event_5, with its space turned into an underscore.
        Assert.Contains("\"event_5\"", File.ReadAllText(Path.Combine(AppPaths.Logs, "current.jsonl")));
        Assert.Contains("\"event_2\"", File.ReadAllText(Path.Combine(AppPaths.Logs, "previous-3.jsonl")));

        // The exception's type is logged but not its message, and DEBUG entries are not written.
        ProductLog.Write("WARN", "failed", new InvalidOperationException("secret detail"));
        ProductLog.Write("DEBUG", "hidden");
        string current = File.ReadAllText(Path.Combine(AppPaths.Logs, "current.jsonl"));
        Assert.Contains("System.InvalidOperationException", current);
        Assert.DoesNotContain("secret detail", current);
        Assert.DoesNotContain("hidden", current);
    }

    [Fact]
    public void AtomicReplacesAndKeepsThePriorContentAsBak()
    {
        string path = Path.Combine(AppPaths.Root, "nested", "file.txt");
        AppPaths.Atomic(path, Encoding.UTF8.GetBytes("one"));
        AppPaths.Atomic(path, Encoding.UTF8.GetBytes("two"));
        Assert.Equal("two", File.ReadAllText(path));
        Assert.Equal("one", File.ReadAllText(path + ".bak"));
        // The folder holds exactly the file and its .bak, so no temporary file remains.
        Assert.Equal(2, Directory.GetFiles(Path.GetDirectoryName(path)).Length);
    }

    [Fact]
    public void BackupHoldsOnlyUserMetadataOncePerVersionAndKeepsThree()
    {
        // licence-cache.bin and device-id.txt are written too, so the zip check below proves they
        // are left out.
        foreach (string name in new[] { "preferences.xml", "saved-searches.xml", "custom-roles.tsv", "licence-cache.bin", "device-id.txt" })
            File.WriteAllText(AppPaths.In(name), name);
        Directory.CreateDirectory(AppPaths.In("workspaces"));
        File.WriteAllText(AppPaths.In("workspaces/career.xml"), "<w />");
        string backups = AppPaths.In("backups");
        Directory.CreateDirectory(backups);
        // Three older backups are dated 10, 9 and 8 days back. With the new one that makes four,
        // and keeping three drops before-0.0.0.zip, the oldest.
        for (int i = 0; i < 3; i++)
        {
            string old = Path.Combine(backups, "before-0.0." + i + ".zip");
            File.WriteAllText(old, "");
            File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(i - 10));
        }
        DataSafety.BackupBeforeVersionChange();
        var names = Directory.GetFiles(backups).Select(Path.GetFileName).ToList();
        Assert.Equal(3, names.Count);
        Assert.DoesNotContain("before-0.0.0.zip", names);
        string made = Path.Combine(backups, Assert.Single(names, n => n.StartsWith("before-" + AppIdentity.Version + "-")));
        using (var zip = new ZipArchive(File.OpenRead(made)))
            Assert.Equal(new[] { "backup-info.txt", "custom-roles.tsv", "preferences.xml", "saved-searches.xml", "workspaces/career.xml" },
                zip.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal));
        Assert.Equal(AppIdentity.Version, File.ReadAllText(AppPaths.In("last-version.txt")));
        File.Delete(made);
        // The version is already recorded, so a second call makes no new backup and only the two
        // older files remain.
        DataSafety.BackupBeforeVersionChange();
        Assert.Equal(2, Directory.GetFiles(backups).Length);
    }

    [Fact]
    public void LicenceRefusesBadSignatureAudienceDeviceAndExpiredWindow()
    {
        DateTime now = DateTime.UtcNow;
        var store = new MemoryStore();
        var provider = new FixedProvider();
        var config = new ServiceConfiguration { LicenceUrl = "https://licence.invalid", LicencePublicKey = Key, EnforceLicensing = true };
        var manager = new LicenceManager(config, store, provider, "device-a");
        // Each token breaks one rule, and Parse must report a distinct message for it. The tokens
        // differ, so they can serve as dictionary keys.
        var refused = new Dictionary<string, string> {
            { Sign(Licence("device-a", now, now.AddDays(7), now.AddDays(30)), Stranger), "Signature verification failed." },
            { Sign(Licence("device-a", now, now.AddDays(7), now.AddDays(30), "Other")), "Signed data is for another application." },
            { Sign(Licence("device-b", now, now.AddDays(7), now.AddDays(30))), "Activation identity or dates could not be verified." } };
        foreach (var item in refused)
            Assert.Equal(item.Value, Assert.Throws<InvalidDataException>(() => LicenceGrant.Parse(item.Key, Key, "device-a", now)).Message);
        // The same three tokens, plus one whose window lies wholly in the past (issued 30 days
        // ago, valid after 20, expired 10), must each be refused when the server returns them.
        foreach (string token in refused.Keys.Concat(new[] { Sign(Licence("device-a", now.AddDays(-30), now.AddDays(-20), now.AddDays(-10))) }))
        {
            provider.Reply.Token = token;
            Assert.Equal("Activation response could not be verified or saved. Existing activation was not replaced.", manager.Activate("a@example.invalid", "KEY", now));
            // With licensing enforced, a refused activation leaves no grant, writes nothing to the
            // store and allows no feature.
            Assert.True(manager.Grant == null && store.Written == null && !manager.Allows("search"));
        }
        // A token that fails its signature check is refused when it comes from the cache as well.
        store.Token = refused.Keys.First();
        manager.LoadCached(now);
        Assert.Null(manager.Grant);
        Assert.Equal("Cached activation could not be verified", manager.CurrentStatus);
    }

    [Fact]
    public void WithNoServiceConfiguredActivationAndUpdatesReportNotConfigured()
    {
        DateTime now = DateTime.UtcNow;
        var config = new ServiceConfiguration();
        var manager = new LicenceManager(config, new ProtectedLicenceStore(AppPaths.In("licence-cache.bin")), new HttpLicenceProvider(config), DeviceIdentity.Get());
        manager.LoadCached(now);
        Assert.Equal("Not activated", manager.CurrentStatus);
        Assert.Equal("Online activation is not configured for this beta. Preview features remain available.", manager.Activate("a@example.invalid", "KEY", now));
        Assert.Null(manager.Grant);
        Assert.Equal("Activate a licence first.", manager.Refresh(now));
        Assert.StartsWith("Public beta preview", manager.Policy);
        // Without enforcement, the preview policy allows search but not an unknown feature name.
        Assert.True(manager.Allows("search"));
        Assert.False(manager.Allows("anything"));
        Assert.Equal("Updates are not configured for this beta", new UpdateService(config, AppPaths.Updates).Check("beta"));

        // Enforcement with no service configured gives a different message and allows nothing.
        var closed = new ServiceConfiguration { EnforceLicensing = true };
        var locked = new LicenceManager(closed, new MemoryStore(), new HttpLicenceProvider(closed), "device-a");
        Assert.Equal("Online activation is not configured. Contact the release publisher.", locked.Activate("a@example.invalid", "KEY", now));
        Assert.False(locked.Allows("search"));
    }

    [Fact]
    public void UpdateOfferRefusesWhatIsNotANewerSignedInstaller()
    {
        // Each offer breaks one rule: a version equal to the running build, a channel other than
        // the one asked for, a plain-HTTP URL, a URL not ending in .exe, a hash of the wrong
        // length, and two sizes the parser must refuse.
        foreach (var offer in new[] {
            Offer(version: BuildInfo.Version), Offer(channel: "stable"), Offer(url: "http://updates.invalid/ObtaVoSetup.exe"),
            Offer(url: "https://updates.invalid/ObtaVoSetup.zip"), Offer(sha: "abc"), Offer(size: 1023), Offer(size: 209715201) })
            Assert.Throws<InvalidDataException>(() => UpdateOffer.Parse(Sign(offer), Key, "beta", BuildInfo.Version));
        Assert.Throws<InvalidDataException>(() => UpdateOffer.Parse(Sign(Offer(), Stranger), Key, "beta", BuildInfo.Version));
        // The nightly offer must be refused even though its channel matches the request.
        Assert.Throws<InvalidDataException>(() => UpdateOffer.Parse(Sign(Offer(channel: "nightly")), Key, "nightly", BuildInfo.Version));
        // The default version carries a beta suffix. Offered on the stable channel, it must be
        // refused even though 0.13.7 is older.
        Assert.Throws<InvalidDataException>(() => UpdateOffer.Parse(Sign(Offer(channel: "stable")), Key, "stable", "0.13.7"));
    }
}
