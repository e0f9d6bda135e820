/*
 * Appends structured JSON lines to a rotating log and keeps the last few event names in memory for
 * display. Appends, rotation and the recent list all go through one lock, so they stay consistent
 * across threads, and any failure while logging is swallowed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal static class ProductLog
{
    private static readonly object Gate = new object();
    public static string Folder = AppPaths.Logs;
    public static int Limit = 1024 * 1024;
    public static bool DebugEnabled;
    public static readonly Queue<string> Recent = new Queue<string>();

    public static void Write(string level, string code, Exception error = null, int? count = null)
    {
        // DEBUG records are dropped unless diagnostics are enabled.
        if (level == "DEBUG" && !DebugEnabled) return;
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Folder);
                string path = Path.Combine(Folder, "current.jsonl");
                // Once current.jsonl reaches Limit bytes the files shift: previous-3 is deleted, 2
                // becomes 3, 1 becomes 2 and current becomes previous-1, so at most four log files
                // exist.
                if (File.Exists(path) && new FileInfo(path).Length >= Limit)
                {
                    string oldest = Path.Combine(Folder, "previous-3.jsonl");
                    if (File.Exists(oldest)) File.Delete(oldest);
                    for (int number = 2; number >= 1; number--)
                    {
                        string older = Path.Combine(Folder, "previous-" + number + ".jsonl");
                        if (File.Exists(older)) File.Move(older, Path.Combine(Folder, "previous-" + (number + 1) + ".jsonl"));
                    }
                    File.Move(path, Path.Combine(Folder, "previous-1.jsonl"));
                }
                Dictionary<string, object> record = new Dictionary<string, object>();
                record["utc"] = DateTime.UtcNow.ToString("o");
                record["level"] = level;
                // Characters other than letters, digits, underscore, dot and hyphen become
                // underscores, so "licence check!" is stored as "licence_check_".
                record["event"] = Regex.Replace(code ?? "unknown", "[^A-Za-z0-9_.-]", "_");
                record["version"] = AppIdentity.Version;
                record["channel"] = AppIdentity.Channel;
                if (code == "app.start") record["os"] = Environment.OSVersion.VersionString;
                if (count.HasValue) record["count"] = count.Value;
                if (error != null)
                {
                    record["error_type"] = error.GetType().FullName;
                    List<string> frames = new List<string>();
                    // Only type and method names from the first 12 frames are kept; file names and
                    // line numbers are not captured.
                    StackTrace stack = new StackTrace(error, false);
                    foreach (StackFrame frame in stack.GetFrames() ?? new StackFrame[0])
                    {
                        MethodBase method = frame.GetMethod();
                        if (method != null) frames.Add((method.DeclaringType == null ? "" : method.DeclaringType.Name + ".") + method.Name);
                        if (frames.Count >= 12) break;
                    }
                    record["frames"] = frames;
                }
                File.AppendAllText(path, new JavaScriptSerializer().Serialize(record) + Environment.NewLine, new UTF8Encoding(false));
                // The in-memory list keeps only the newest eight entries.
                Recent.Enqueue(DateTime.UtcNow.ToString("HH:mm:ss") + " " + record["event"]);
                while (Recent.Count > 8) Recent.Dequeue();
            }
        }
        catch { }
    }

    public static string RecentEvents()
    {
        lock (Gate) { return string.Join(Environment.NewLine, Recent.ToArray()); }
    }
}
