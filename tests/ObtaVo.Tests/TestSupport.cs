using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

/// <summary>
/// Shared test plumbing: a fresh data root, the form created as the program creates it, and a snapshot handed
/// to the form through its worker's completion path (how a good read behind the fingerprint check arrives).
/// </summary>
internal static class TestSupport
{
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    public static string DataRoot()
    {
        string root = Path.Combine(Path.GetTempPath(), "obtavo-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        Environment.SetEnvironmentVariable("OBTAVO_DATA_ROOT", root);
        return root;
    }

    /// <summary>The main form through its own (private) constructor; the caller disposes it.</summary>
    public static LiveScout Form()
    {
        return (LiveScout)Activator.CreateInstance(typeof(LiveScout), true);
    }

    /// <summary>The form created and shown, with its Shown handlers run.</summary>
    public static LiveScout ShownForm()
    {
        LiveScout form = Form();
        form.Show();
        Application.DoEvents();
        return form;
    }

    public static T Get<T>(object target, string field)
    {
        return (T)Member(target.GetType(), field).GetValue(target);
    }

    public static void Set(object target, string field, object value)
    {
        Member(target.GetType(), field).SetValue(target, value);
    }

    public static object Call(object target, string method, params object[] args)
    {
        foreach (MethodInfo m in target.GetType().GetMethods(Any))
            if (m.Name == method && m.GetParameters().Length == args.Length)
                try { return m.Invoke(m.IsStatic ? null : target, args); }
                catch (TargetInvocationException e) { throw e.InnerException; }
        throw new MissingMethodException(target.GetType().Name, method);
    }

    static FieldInfo Member(Type type, string name)
    {
        for (; type != null; type = type.BaseType)
        {
            FieldInfo f = type.GetField(name, Any);
            if (f != null) return f;
        }
        throw new MissingFieldException(name);
    }

    /// <summary>
    /// Runs an action that opens a modal dialog or message box; handle (or Close) deals with it. Returns what the
    /// first dialog said: a message box's message, else its title.
    /// </summary>
    public static string Modal(Action action, Action<Form> handle = null)
    {
        using (Dialogs dialogs = new Dialogs(handle ?? (form => form.Close())))
        {
            action();
            return dialogs.Seen.Count > 0 ? dialogs.Seen[0] : null;
        }
    }

    /// <summary>The checkout's stubs folder, found upwards from the test binaries.</summary>
    public static string Stubs()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "stubs", "fm.c"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
        return Path.Combine(dir, "stubs");
    }

    /// <summary>The Football Manager stand-in (stubs/fm.c), built on first use, running in the data root.</summary>
    public static Process Game()
    {
        string fm = Path.Combine(Stubs(), "fm"), work = Path.Combine(AppPaths.Root, "fm");
        if (!File.Exists(fm)) Process.Start("gcc", "-O2 -o \"" + fm + "\" \"" + fm + ".c\"").WaitForExit();
        Directory.CreateDirectory(work);
        Process game = Process.Start(new ProcessStartInfo(fm) { WorkingDirectory = work, UseShellExecute = false, RedirectStandardOutput = true });
        game.StandardOutput.ReadLine();
        return game;
    }

    /// <summary>An empty table in Reader's own layout.</summary>
    public static DataTable ReaderTable()
    {
        return (DataTable)typeof(Reader).GetMethod("NewTable", Any).Invoke(null, null);
    }

    /// <summary>
    /// Eight players of different clubs, positions, feet, ages, genders and abilities. Attribute values follow a
    /// per-player base so that players differ in every group; the first player's Pace is unmapped.
    /// </summary>
    public static Snapshot Players(string gameDate = "01 Jul 2027")
    {
        DataTable t = ReaderTable();
        object[][] people =
        {
            new object[] { 1001u, "Ana Lima", "Porto", "Portugal", 19, "AML", "Left", "Female", 120, 170, 14 },
            new object[] { 1002u, "Ben Carter", "Leeds", "England", 27, "ST", "Right", "Male", 150, 155, 15 },
            new object[] { 1003u, "Carl Vos", "Ajax", "Netherlands", 17, "DC", "Right", "Male", 90, 160, 10 },
            new object[] { 1004u, "Dan Moreau", "Lyon", "France", 31, "GK", "Right", "Male", 140, 142, 12 },
            new object[] { 1005u, "Eva Novak", "Slavia", "Czech Republic", 22, "MC", "Either", "Female", 130, 150, 13 },
            new object[] { 1006u, "Femi Ade", "Leeds", "Nigeria", 24, "DR, WBR", "Right", "Male", 125, 135, 12 },
            new object[] { 1007u, "Gil Rocha", "Porto", "Brazil", 20, "AMC", "Left", "Male", 110, 165, 11 },
            new object[] { 1008u, "Hugo Berg", "Malmo", "Sweden", 29, "DM", "Left", "Unknown", 135, 138, 13 },
        };
        for (int p = 0; p < people.Length; p++)
        {
            object[] x = people[p];
            DataRow row = t.NewRow();
            row["UID"] = x[0]; row["Name"] = x[1]; row["Club"] = x[2]; row["Nationality"] = x[3]; row["Age"] = x[4];
            row["Position"] = x[5]; row["Foot"] = x[6]; row["Gender"] = x[7];
            row["Gender source"] = (string)x[7] == "Unknown" ? "Unavailable" : "FM27 club category";
            row["CA"] = x[8]; row["PA"] = x[9];
            for (int a = 0; a < Schema.AttrNames.Length; a++)
                row[Schema.AttrNames[a]] = Math.Max(1, Math.Min(20, (int)x[10] + ((a * 7 + p * 3) % 9) - 4));
            t.Rows.Add(row);
        }
        t.Rows[0]["Pace"] = DBNull.Value;
        return new Snapshot { Table = t, Pid = 4242, Summary = t.Rows.Count + " real player records loaded | 0 skipped | Game date " + gameDate + " | Experimental: compare at least two players against FM." };
    }

    /// <summary>Hands a snapshot to the form through its worker's RunWorkerCompleted path.</summary>
    public static void Load(LiveScout form, Snapshot snapshot)
    {
        Complete(form, new RunWorkerCompletedEventArgs(snapshot, null, false));
    }

    /// <summary>Ends a read with an error through the same completion path.</summary>
    public static void Fail(LiveScout form, Exception error)
    {
        Complete(form, new RunWorkerCompletedEventArgs(null, error, false));
    }

    static void Complete(LiveScout form, RunWorkerCompletedEventArgs args)
    {
        BackgroundWorker worker = Get<BackgroundWorker>(form, "worker");
        try { typeof(BackgroundWorker).GetMethod("OnRunWorkerCompleted", Any).Invoke(worker, new object[] { args }); }
        catch (TargetInvocationException e) { throw e.InnerException; }
        Application.DoEvents();
    }
}

/// <summary>
/// Drives the modal windows (dialogs, message boxes, file dialogs) a call opens, so a test never blocks: whenever
/// another window comes on top, including a dialog coming back after its message box closed, the next step gets
/// it; with no step left, or after a step failed, the window is closed. Seen lists each window's title, or a
/// message box's text; Dispose rethrows a failed step.
/// </summary>
internal sealed class Dialogs : IDisposable
{
    readonly Queue<Action<Form>> steps;
    readonly Timer timer = new Timer { Interval = 50 };
    Form top;
    Exception failure;
    public readonly List<string> Seen = new List<string>();

    public Dialogs(params Action<Form>[] actions)
    {
        steps = new Queue<Action<Form>>(actions);
        timer.Tick += delegate
        {
            Form current = null;
            foreach (Form form in Application.OpenForms) if (form.Modal && form.Visible) current = form;
            if (current == null || current == top) return;
            top = current;
            Seen.Add(Text(current));
            try { if (failure == null && steps.Count > 0) steps.Dequeue()(current); else current.Close(); }
            catch (Exception e) { failure = e; current.Close(); }
        };
        timer.Start();
    }

    /// <summary>A message box's text (Mono draws it; it is no control), else the window title.</summary>
    public static string Text(Form form)
    {
        FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
        return text != null ? (string)text.GetValue(form) : form.Text;
    }

    /// <summary>The first control of type T under root that matches.</summary>
    public static T Find<T>(Control root, Func<T, bool> match) where T : Control
    {
        foreach (Control child in root.Controls)
        {
            T found = child as T;
            if (found != null && match(found)) return found;
            found = Find(child, match);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>Clicks the button with this caption once the current step has returned.</summary>
    public static void Click(Form form, string caption)
    {
        Button button = Find<Button>(form, b => b.Text == caption);
        if (button == null) throw new InvalidOperationException("No button " + caption + " in " + form.Text);
        form.BeginInvoke((Action)button.PerformClick);
    }

    /// <summary>Saves a file dialog under this full path.</summary>
    public static void SaveAs(Form form, string path)
    {
        Find<ComboBox>(form, c => c.DropDownStyle == ComboBoxStyle.DropDown && c.Text.EndsWith(".csv")).Text = path;
        Click(form, "Save");
    }

    public void Dispose()
    {
        timer.Stop(); timer.Dispose();
        if (failure != null) throw new InvalidOperationException("A dialog step failed: " + failure.Message, failure);
    }
}
