/*
 * Resolves where per-user data lives and provides the shared file helpers: atomic replacement
 * writes, restricted XML loading, and renaming unreadable files aside.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml;

internal static class AppPaths
{
    public static string Root
    {
        get
        {
            // A non-blank OBTAVO_DATA_ROOT overrides the default and is made absolute; otherwise
            // data lives in an ObtaVo folder under local application data.
            string configured = Environment.GetEnvironmentVariable("OBTAVO_DATA_ROOT");
            if (!string.IsNullOrWhiteSpace(configured)) return Path.GetFullPath(configured);
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObtaVo");
        }
    }

    public static string In(string file)
    {
        return Path.Combine(Root, file);
    }

    public static string Logs { get { return In("logs"); } }
    public static string Updates { get { return In("updates"); } }

    public static void Atomic(string path, byte[] content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, content);
            // An existing target is replaced and its previous content is kept as path.bak; the
            // finally block removes the temporary file if writing or replacing failed.
            if (File.Exists(path)) File.Replace(temporary, path, path + ".bak");
            else File.Move(temporary, path);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    public static XmlDocument Xml(string path, long maximum)
    {
        XmlDocument document = new XmlDocument();
        document.XmlResolver = null;
        // DTDs are rejected, no external resources are resolved, and a document longer than
        // maximum characters makes Load throw.
        using (XmlReader reader = XmlReader.Create(path, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = maximum
        })) document.Load(reader);
        return document;
    }

    public static string Quarantine(string path)
    {
        // Returns the new name even when path does not exist, in which case nothing is moved.
        string name = path + ".unreadable-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");
        if (File.Exists(path)) File.Move(path, name);
        return name;
    }
}
