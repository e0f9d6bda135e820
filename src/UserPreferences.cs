/*
 * Reads and writes the user's preferences as attributes on a single versioned XML element. Load
 * starts from defaults and keeps them when the file is missing or fails validation, moving an
 * unreadable file aside and recording a warning; Save writes every value back atomically.
 */
using System.IO;
using System.Text;
using System.Xml;

internal sealed class UserPreferences
{
    public const int Schema = 1;
    public bool OnboardingComplete;
    public bool AutoUpdates = true;
    public string UpdateChannel = "beta";
    public bool Diagnostics;
    public string Warning = "";

    public static UserPreferences Load(string path)
    {
        UserPreferences value = new UserPreferences();
        if (!File.Exists(path)) return value;
        try
        {
            XmlDocument document = AppPaths.Xml(path, 65536);
            XmlElement root = document.DocumentElement;
            // A schema other than 1 counts as unreadable, so the file is quarantined rather than
            // partly applied.
            if (root == null || root.Name != "ObtaVoPreferences" || root.GetAttribute("schema") != Schema.ToString()) throw new InvalidDataException();
            value.OnboardingComplete = root.GetAttribute("onboarding") == "true";
            // Updates stay on unless explicitly false, and an unknown channel keeps the beta
            // default.
            value.AutoUpdates = root.GetAttribute("updates") != "false";
            value.Diagnostics = root.GetAttribute("diagnostics") == "true";
            string channel = root.GetAttribute("channel");
            if (channel == "stable" || channel == "beta") value.UpdateChannel = channel;
        }
        catch
        {
            try
            {
                AppPaths.Quarantine(path);
                value.Warning = "Some ObtaVo settings were reset because preferences could not be read. The unreadable file was kept; shortlists were not changed.";
            }
            catch
            {
                // If even renaming fails, defaults are used and the original file stays in place.
                value.Warning = "Preferences could not be read or backed up. Safe defaults are in use; the original file has not been replaced.";
            }
        }
        return value;
    }

    public void Save(string path)
    {
        XmlDocument document = new XmlDocument();
        XmlElement root = document.CreateElement("ObtaVoPreferences");
        document.AppendChild(root);
        root.SetAttribute("schema", Schema.ToString());
        root.SetAttribute("onboarding", OnboardingComplete ? "true" : "false");
        root.SetAttribute("updates", AutoUpdates ? "true" : "false");
        root.SetAttribute("diagnostics", Diagnostics ? "true" : "false");
        root.SetAttribute("channel", UpdateChannel);
        AppPaths.Atomic(path, Encoding.UTF8.GetBytes(document.OuterXml));
    }
}
