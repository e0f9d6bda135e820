/*
 * Loads the service configuration and user preferences, builds the shared licence and update
 * services, and runs startup. Startup enables debug logging, backs up user metadata when the
 * version changes, and then loads the cached licence. On any error ServiceConfiguration falls back
 * to a configuration with online services off. DeviceIdentity derives a hashed device identifier
 * for the licence manager, and DataSafety writes zipped metadata backups through temporary files.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml;

internal sealed class ServiceConfiguration
{
    public string LicenceUrl = "";
    public string LicencePublicKey = "";
    public string UpdateUrl = "";
    public string UpdatePublicKey = "";
    public bool EnforceLicensing;
    public string Warning = "";

    public static ServiceConfiguration Load(string path)
    {
        ServiceConfiguration value = new ServiceConfiguration();
        // A missing file leaves both online services off and licensing not enforced.
        if (!File.Exists(path)) return value;
        try
        {
            XmlDocument document = AppPaths.Xml(path, 65536);
            XmlElement root = document.DocumentElement;
            if (root == null || root.Name != "ObtaVoServices") throw new InvalidDataException();
            value.LicenceUrl = root.GetAttribute("licenceApi");
            value.UpdateUrl = root.GetAttribute("updateFeed");
            value.EnforceLicensing = root.GetAttribute("enforceLicensing") == "true";
            XmlNode licenceKey = root.SelectSingleNode("LicencePublicKey");
            XmlNode updateKey = root.SelectSingleNode("UpdatePublicKey");
            value.LicencePublicKey = licenceKey == null ? "" : licenceKey.InnerText;
            value.UpdatePublicKey = updateKey == null ? "" : updateKey.InnerText;
            ValidateUrl(value.LicenceUrl);
            ValidateUrl(value.UpdateUrl);
            if (value.LicenceUrl.Length > 0) SignedEnvelope.CheckPublicKey(value.LicencePublicKey);
            if (value.UpdateUrl.Length > 0) SignedEnvelope.CheckPublicKey(value.UpdatePublicKey);
            // Enforcement requires a licence URL; without one the whole file is treated as
            // invalid.
            if (value.EnforceLicensing && value.LicenceUrl.Length == 0) throw new InvalidDataException();
        }
        catch
        {
            // Any failure disables both online services, and on the stable channel licensing is
            // then enforced instead of being left off.
            value.LicenceUrl = value.UpdateUrl = "";
            value.LicencePublicKey = value.UpdatePublicKey = "";
            value.Warning = "Online service configuration is invalid. Online activation and updates are unavailable.";
            if (AppIdentity.Channel == "stable") value.EnforceLicensing = true;
        }
        return value;
    }

    public static void ValidateUrl(string url)
    {
        if (url.Length == 0) return;
        Uri uri;
        // Empty means the service is off; otherwise only absolute HTTPS URLs with no credentials,
        // query or fragment are accepted.
        if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != "https" ||
            uri.UserInfo.Length > 0 || uri.Fragment.Length > 0 || uri.Query.Length > 0)
            throw new InvalidDataException("A service requires a clean HTTPS URL.");
    }
}

internal static class ProductServices
{
    /// <summary>
    /// Static fields initialize in textual order, so Configuration exists before the licence
    /// manager and update service that take it.
    /// </summary>
    public static readonly UserPreferences Preferences = UserPreferences.Load(AppPaths.In("preferences.xml"));
    public static readonly ServiceConfiguration Configuration = ServiceConfiguration.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ObtaVo.services.xml"));
    public static readonly LicenceManager Licences = new LicenceManager(Configuration, new ProtectedLicenceStore(AppPaths.In("licence-cache.bin")), new HttpLicenceProvider(Configuration), DeviceIdentity.Get());
    public static readonly UpdateService Updates = new UpdateService(Configuration, null);
    public static string StartupWarning = "";

    public static void Initialize()
    {
        // Debug logging is set before the first record is written, so startup records follow the
        // preference.
        ProductLog.DebugEnabled = Preferences.Diagnostics;
        ProductLog.Write("INFO", "app.start");
        // A failed backup is logged and shown as a warning but does not stop startup or licence
        // loading.
        try { DataSafety.BackupBeforeVersionChange(); }
        catch (Exception error)
        {
            ProductLog.Write("WARN", "backup.preupgrade_failed", error);
            StartupWarning = "Automatic metadata backup could not be created. Existing files were kept. Use Settings > Export ObtaVo data when the folder is writable.";
        }
        Licences.LoadCached(DateTime.UtcNow);
    }
}

internal static class DeviceIdentity
{
    public static string Get()
    {
        string path = AppPaths.In("device-id.txt");
        string identifier = "";
        try
        {
            if (File.Exists(path))
            {
                if (new FileInfo(path).Length > 128) throw new InvalidDataException();
                identifier = File.ReadAllText(path).Trim();
            }
            Guid parsed;
            // A stored identifier that is missing or not a 32-digit hex GUID is replaced with a
            // new one and saved.
            if (!Guid.TryParseExact(identifier, "N", out parsed))
            {
                identifier = Guid.NewGuid().ToString("N");
                AppPaths.Atomic(path, Encoding.ASCII.GetBytes(identifier));
            }
        }
        catch
        {
            // If the file cannot be read or written, a fresh identifier is used for this run only,
            // so the value differs on the next start.
            identifier = Guid.NewGuid().ToString("N");
            ProductLog.Write("WARN", "device.persistence_unavailable");
        }
        // Only a lowercase 64-character hex SHA-256 of the prefixed identifier leaves this method,
        // never the stored GUID itself.
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("ObtaVo-device-v1:" + identifier))).Replace("-", "").ToLowerInvariant();
    }
}

internal static class DataSafety
{
    public static void BackupBeforeVersionChange()
    {
        string marker = AppPaths.In("last-version.txt");
        // Runs once per version: the marker is written only after any backup succeeds, so a failed
        // export is retried at the next start.
        if (File.Exists(marker) && File.ReadAllText(marker).Trim() == AppIdentity.Version) return;
        bool hasData = File.Exists(AppPaths.In("saved-searches.xml")) ||
            Directory.Exists(AppPaths.In("workspaces")) ||
            File.Exists(AppPaths.In("custom-roles.tsv"));
        if (hasData)
        {
            string backupFolder = AppPaths.In("backups");
            Directory.CreateDirectory(backupFolder);
            Export(Path.Combine(backupFolder, "before-" + AppIdentity.Version + "-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + ".zip"));
            string[] backups = Directory.GetFiles(backupFolder, "before-*.zip");
            Array.Sort(backups, delegate(string left, string right) { return File.GetLastWriteTimeUtc(left).CompareTo(File.GetLastWriteTimeUtc(right)); });
            // Backups are sorted oldest first by write time and all but the newest three are
            // deleted; with five backups, indexes 0 and 1 go.
            for (int index = 0; index < backups.Length - 3; index++) File.Delete(backups[index]);
        }
        AppPaths.Atomic(marker, Encoding.UTF8.GetBytes(AppIdentity.Version));
    }

    public static void Export(string file, string sourceRoot = null)
    {
        string root = sourceRoot ?? AppPaths.Root;
        string temporary = file + ".tmp";
        try
        {
            // CreateNew throws if a temporary file of that name already exists.
            using (FileStream stream = new FileStream(temporary, FileMode.CreateNew))
            using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                string[] names = new string[] { "preferences.xml", "saved-searches.xml", "custom-roles.tsv", "portrait-folder.txt" };
                for (int index = 0; index < names.Length; index++)
                    Add(zip, Path.Combine(root, names[index]), names[index]);
                string workspaces = Path.Combine(root, "workspaces");
                // Reparse points such as symbolic links and junctions are skipped, and only
                // top-level workspace XML files are included.
                if (Directory.Exists(workspaces) && (File.GetAttributes(workspaces) & FileAttributes.ReparsePoint) == 0)
                    foreach (string workspace in Directory.GetFiles(workspaces, "*.xml"))
                        Add(zip, workspace, "workspaces/" + Path.GetFileName(workspace));
                ZipArchiveEntry informationEntry = zip.CreateEntry("backup-info.txt");
                using (StreamWriter writer = new StreamWriter(informationEntry.Open()))
                    writer.Write("ObtaVo metadata backup · " + AppIdentity.Version +
                        "\nNo FM player database, licence token, device identity or logs are included. Restore/import is not automated in this release.");
            }
            // The archive has been disposed by this point, so its contents are fully written
            // before the temporary file replaces the target.
            if (File.Exists(file)) File.Replace(temporary, file, file + ".bak");
            else File.Move(temporary, file);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    private static void Add(ZipArchive zip, string path, string name)
    {
        if (!File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) return;
        // One oversized file aborts the whole export, and the finally block in Export then removes
        // the partial archive.
        if (new FileInfo(path).Length > 100000000) throw new InvalidDataException("A metadata file exceeds the backup limit.");
        ZipArchiveEntry entry = zip.CreateEntry(name, CompressionLevel.Optimal);
        using (Stream output = entry.Open()) using (FileStream input = File.OpenRead(path)) input.CopyTo(output);
    }
}
