/*
 * Starts the application on an STA thread and turns any exception that escapes startup into a
 * saved text report and an error dialog. Main hands off to Launch, and ShowFailure is the single
 * catch path, so a failed startup ends with a message instead of an unhandled crash.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

static class Bootstrap
{
    [STAThread]
    static void Main(string[] args)
    {
        try
        {
            Launch(args);
        }
        catch (Exception error)
        {
            ShowFailure(error);
        }
    }

    // Type loading is deferred so that the handler in Main also catches load failures.
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Launch(string[] args)
    {
        LiveScout.Run(args);
    }

    internal static void ShowFailure(Exception error)
    {
        string report = "";
        string message = "ObtaVo could not start.\r\n\r\n" + error.GetType().FullName + ": " + error.Message;
        try
        {
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObtaVo");
            Directory.CreateDirectory(directory);
            report = Path.Combine(directory, "startup-error.txt");
            // The report holds the build version, the UTC time in round-trip ISO 8601 form, and
            // the full exception text with its stack trace.
            File.WriteAllText(report, "ObtaVo " + BuildInfo.Version + "\r\n" + DateTime.UtcNow.ToString("o") + "\r\n" + error.ToString());
            message += "\r\n\r\nStartup report saved to:\r\n" + report + "\r\n\r\nYou can share that file with support.";
        }
        catch
        {
            // The dialog still explains the failure if the report cannot be written.
            message += "\r\n\r\nThe startup report could not be saved.";
        }
        // A failure to show the dialog is swallowed, so ShowFailure itself never throws.
        try { MessageBox.Show(message, "ObtaVo startup error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        catch { }
    }
}
