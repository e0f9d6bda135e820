/*
 * Starts the main form in the ways the program does and checks its connection state, detection,
 * debug logging and read outcomes. Run is driven through its own message loop by a timer that
 * closes forms. The other tests create the form with TestSupport.Form, launch the game process
 * from TestSupport.Game when detection is needed, and wait on the form's BackgroundWorker through
 * WaitFor. Grid and status tests push read results through the worker's completion path with
 * TestSupport.Load and Fail. The constructor gives each test a fresh data root.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class StartTests
{
    public StartTests() { TestSupport.DataRoot(); }

    [Fact]
    public void RunStartsTheFormDisconnectedWithNoGame()
    {
        string pill = null, checks = null; bool onboarding = false;
        // A Windows Forms timer ticks only while Run's message loop pumps, so it inspects and
        // closes the forms that Run shows.
        Timer close = new Timer { Interval = 1000 };
        close.Tick += delegate
        {
            foreach (Form open in Application.OpenForms)
                if (open is LiveScout main) { if (pill == null) { pill = TestSupport.Get<Label>(main, "connectionPill").Text; checks = (string)TestSupport.Call(main, "ConnectionChecks"); } }
                else onboarding |= open.Text.Contains("Welcome");
            // One form a tick, the newest first, so a modal dialog's loop ends before the main form closes.
            if (Application.OpenForms.Count > 0) Application.OpenForms[Application.OpenForms.Count - 1].Close();
        };
        close.Start();
        // A first start: the preferences are loaded once per process, so earlier tests may have completed onboarding.
        ProductServices.Preferences.OnboardingComplete = false;
        // Run blocks until the timer has closed every open form.
        LiveScout.Run(new string[0]);
        close.Dispose();
        Assert.Equal("DISCONNECTED", pill);
        Assert.Contains("FM process found: WARNING · start FM", checks);
        Assert.True(onboarding);
        // Run must write an app.start event to the current log under the data root's log folder.
        Assert.Contains("app.start", File.ReadAllText(Path.Combine(ProductLog.Folder, "current.jsonl")));
    }

    [Fact]
    public void DetectReadsTheOneGameAndStopsAtTheFingerprintCheck()
    {
        using (Process game = TestSupport.Game())
        using (LiveScout form = TestSupport.Form())
        {
            try
            {
                BackgroundWorker worker = TestSupport.Get<BackgroundWorker>(form, "worker");
                TestSupport.Call(form, "Detect");
                // Detect counts the one launched game and starts a read, which disables Refresh
                // while the worker is busy.
                Assert.Equal(1, TestSupport.Get<int>(form, "detectedProcesses"));
                Assert.False(TestSupport.Get<Button>(form, "refresh").Enabled);
                WaitFor(worker);
                Assert.True(TestSupport.Get<Button>(form, "refresh").Enabled);
                Assert.Equal("FOOTBALL MANAGER UPDATE NOT SUPPORTED", TestSupport.Get<ConnectionProblem>(form, "connectionProblem").Title);
                // The read stops at the fingerprint check, yet records the observed module hash as
                // 64 lowercase hex characters.
                Assert.Matches("^[0-9a-f]{64}$", TestSupport.Get<string>(form, "observedModuleHash"));
                Assert.Contains("FOOTBALL MANAGER UPDATE NOT SUPPORTED", TestSupport.Get<Label>(form, "status").Text);
                // An unsupported build is not retried automatically; Reload repeats the read.
                TestSupport.Call(form, "Detect");
                // The second Detect starts no read after an unsupported build; only StartRead
                // makes the worker busy again.
                Assert.False(worker.IsBusy);
                TestSupport.Call(form, "StartRead");
                Assert.True(worker.IsBusy);
                WaitFor(worker);
                // The repeated read fails the same check, so no table is bound.
                Assert.Null(TestSupport.Get<DataTable>(form, "table"));
            }
            finally { game.Kill(); game.WaitForExit(); }
        }
    }

    [Fact]
    public void VerboseDiagnosticsLogTheDetectionAndTheReadOnlyWhenTicked()
    {
        string log = Path.Combine(ProductLog.Folder, "current.jsonl");
        // Collects the DEBUG-level lines of the current log, or an empty string before the log
        // exists.
        Func<string> debug = () => File.Exists(log) ? string.Join("\n", File.ReadAllLines(log).Where(line => line.Contains("\"level\":\"DEBUG\""))) : "";
        using (Process game = TestSupport.Game())
        using (LiveScout form = TestSupport.Form())
        {
            try
            {
                BackgroundWorker worker = TestSupport.Get<BackgroundWorker>(form, "worker");
                string before = debug();
                TestSupport.Call(form, "Detect"); WaitFor(worker);
                // With verbose diagnostics off, detection adds no DEBUG lines.
                Assert.Equal(before, debug());
                // Settings › Diagnostics › Verbose diagnostic events sets this.
                ProductLog.DebugEnabled = true;
                TestSupport.Call(form, "StartRead"); WaitFor(worker); TestSupport.Call(form, "Detect");
                // The earlier DEBUG lines are a prefix of the later ones because the log is only
                // appended, so Substring yields exactly the new ones.
                string added = debug().Substring(before.Length);
                foreach (string code in new[] { "reader.start", "reader.progress", "reader.detect" }) Assert.Contains("\"event\":\"" + code + "\"", added);
            }
            finally { ProductLog.DebugEnabled = false; game.Kill(); game.WaitForExit(); }
        }
    }

    [Fact]
    public void FailedReadClearsTheTableShowsTheProblemAndTheEmptyGridStillPaints()
    {
        using (LiveScout form = TestSupport.Form())
        {
            TestSupport.Load(form, TestSupport.Players());
            DataGridView grid = TestSupport.Get<DataGridView>(form, "grid");
            // Selecting a name scrolls Mono's grid sideways, past columns that the failed read then removes.
            grid.CurrentCell = grid.Rows[2].Cells["Name"];
            TestSupport.Fail(form, new Exception("FM game_plugin.dll not loaded yet. Wait for the main game and retry."));
            Assert.Null(TestSupport.Get<DataTable>(form, "table"));
            Assert.Null(TestSupport.Get<DataGridView>(form, "grid").DataSource);
            Assert.False(TestSupport.Get<Button>(form, "export").Enabled);
            ConnectionProblem problem = TestSupport.Get<ConnectionProblem>(form, "connectionProblem");
            Assert.True(problem.Retry);
            Assert.StartsWith("SAVE NOT READY", TestSupport.Get<Label>(form, "status").Text);
            // The recoverable error schedules an automatic retry for a time still in the future.
            Assert.True(TestSupport.Get<DateTime>(form, "nextAutoRead") > DateTime.UtcNow);
            // Painting the empty grid into a bitmap must not throw after its columns are gone.
            using (Bitmap image = new Bitmap(200, 100)) using (Graphics g = Graphics.FromImage(image))
                TestSupport.Call(grid, "OnPaint", new PaintEventArgs(g, new Rectangle(0, 0, 200, 100)));
        }
    }

    [Fact]
    public void SnapshotHandedInBindsTheGrid()
    {
        using (LiveScout form = TestSupport.Form())
        {
            TestSupport.Load(form, TestSupport.Players());
            DataGridView grid = TestSupport.Get<DataGridView>(form, "grid");
            Assert.Equal(8, grid.Rows.Count);
            Assert.Contains("8 real player records loaded", TestSupport.Get<Label>(form, "status").Text);
            // The game date in the snapshot summary, 01 Jul 2027, becomes loadedGameDate as 1 July
            // 2027.
            Assert.Equal(new DateTime(2027, 7, 1), TestSupport.Get<DateTime?>(form, "loadedGameDate"));
        }
    }

    /// <summary>
    /// Waits at most 300 × 50 ms, 15 seconds; the last pump runs a completion callback that may
    /// still be queued after IsBusy turns false.
    /// </summary>
    static void WaitFor(BackgroundWorker worker)
    {
        for (int i = 0; i < 300 && worker.IsBusy; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(50); }
        Application.DoEvents();
        Assert.False(worker.IsBusy);
    }
}
