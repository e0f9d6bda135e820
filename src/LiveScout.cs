/*
 * Starts the desktop application and holds the main form's state. Run first waits for any process
 * named by a --wait-for= argument, then claims a named mutex. A start that finds the mutex already
 * taken restores and focuses the running instance's window and exits. The owner installs crash
 * handlers, initializes product services and runs the LiveScout form until it closes, then
 * releases the mutex. The many fields below hold the controls, filter defaults, caches and
 * connection state that the form's other partial members work on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows.Forms;
internal partial class LiveScout : Form
{
    /// <summary>
    /// Both user32 imports are called only from BringRunningInstanceForward, which calls ShowWindow
    /// before SetForegroundWindow on the same handle.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll", EntryPoint = "ShowWindow")]
    private static extern bool ShowWindow(IntPtr hWnd, int command);
    /// <summary>
    /// Waits for a restarted instance's predecessor (--wait-for=PID), keeps one instance per user through
    /// AppIdentity.Mutex (a second start brings the first window forward), and routes crashes to the recovery view.
    /// </summary>
    internal static void Run(string[] args) {
        // Substring(11) skips the 11-character prefix, so "--wait-for=4120" yields 4120.
        // GetProcessById throws ArgumentException when no such process is running, and that is
        // caught so an already-exited predecessor does not stop startup. WaitForExit gives up
        // after 30000 ms and startup goes on anyway. This runs before the mutex is requested: a
        // predecessor still holding it would make this start see created == false and exit.
        foreach (string arg in args) { int pid; if (arg.StartsWith("--wait-for=") && int.TryParse(arg.Substring(11), out pid)) try { using (Process previous = Process.GetProcessById(pid)) previous.WaitForExit(30000); } catch (ArgumentException) { } }
        bool created;
        // Initial ownership is requested. When a mutex with this name already exists, created
        // comes back false and this thread does not own it.
        using (Mutex single = new Mutex(true, AppIdentity.Mutex, out created)) {
            // Returning here without ReleaseMutex is required, because releasing a mutex the
            // thread does not own throws. The using block still closes the handle.
            if (!created) { BringRunningInstanceForward(); return; }
            try {
                // These settings must be applied before any window is created. CatchException
                // sends exceptions on the UI thread to the ThreadException handler below instead
                // of to the default dialog.
                Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                // Logs the crash, shows the problem view with the exception type name, then calls
                // Application.Exit. That ends the message loop, so Application.Run returns and the
                // finally block releases the mutex.
                Application.ThreadException += delegate(object sender, ThreadExceptionEventArgs e) { ProductLog.Write("ERROR", "app.crash", e.Exception); ProductProblemView.Show(null, "OBTAVO STOPPED UNEXPECTEDLY", "Restart ObtaVo to continue. Committed workspace records are kept. If it repeats, copy diagnostics for support.", AppIdentity.Display + " · " + e.Exception.GetType().Name, true); Application.Exit(); };
                // Exceptions on other threads are only logged here. The as cast passes null when
                // the thrown object is not an Exception.
                AppDomain.CurrentDomain.UnhandledException += delegate(object sender, UnhandledExceptionEventArgs e) { ProductLog.Write("ERROR", "app.unhandled", e.ExceptionObject as Exception); };
                ProductServices.Initialize();
                // Blocks until the main form closes, so the mutex stays owned for the whole
                // session.
                Application.Run(new LiveScout());
            } finally { single.ReleaseMutex(); }
        }
    }
    /// <summary>
    /// Windows only: the user32 imports restore and focus the other instance's main window.
    /// </summary>
    static void BringRunningInstanceForward() {
        // Outside Win32NT the user32 calls are skipped, and the second start simply exits.
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
        // Every other process with this process's name that has a main window is restored and
        // focused, including when there are several. Processes without a window (handle zero) and
        // this process itself are skipped, and each Process object is disposed.
        using (Process self = Process.GetCurrentProcess()) foreach (Process other in Process.GetProcessesByName(self.ProcessName)) using (other) if (other.Id != self.Id && other.MainWindowHandle != IntPtr.Zero) { ShowWindow(other.MainWindowHandle, 9); SetForegroundWindow(other.MainWindowHandle); }
    }
    /// <summary>
    /// SearchCue is a managed name for SendMessageW. CharSet.Unicode marshals the string argument
    /// as UTF-16 to match the W entry point.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SendMessageW", CharSet = CharSet.Unicode)]
    private static extern IntPtr SearchCue(IntPtr handle, uint message, IntPtr parameter, string text);
    private Label status;
    private Label countLabel;
    private Label playerName;
    private Label bio;
    private Label ratingLabel;
    private TextBox search;
    private TextBox club;
    private ComboBox position;
    private ComboBox foot;
    private ComboBox role;
    private ComboBox view;
    private NumericUpDown ageMin;
    private NumericUpDown ageMax;
    private NumericUpDown caMin;
    private NumericUpDown caMax;
    private NumericUpDown paMin;
    private NumericUpDown paMax;
    private NumericUpDown gapMin;
    private NumericUpDown ratingMin;
    private Button refresh;
    private Button export;
    private Button star;
    private TabControl tabs;
    private TabPage playersPage;
    private TabPage shortPage;
    private DataGridView grid;
    private FlowLayoutPanel attributes;
    private SplitContainer split;
    /// <summary>
    /// Readonly, so only an initializer or constructor can assign it.
    /// </summary>
    private readonly CompareSelection decisionSelection;
    private Panel comparePage;
    private Panel shortlistPage;
    private FlowLayoutPanel compareTray;
    /// <summary>
    /// Keyed by uint. Readonly fixes the dictionary instance, but its contents can still change.
    /// </summary>
    private readonly Dictionary<uint, DecisionPlayer> decisionCache;
    private DataTable decisionCacheTable;
    private string decisionModelKey;
    private bool refreshingDecisions;
    private bool compareDifferences;
    private int compareTab;
    private readonly Dictionary<string, int> targetBoardPages;
    private DataGridView targetGrid;
    private Panel targetBody;
    private DataTable targetData;
    /// <summary>
    /// The target board's query and filter fields start at their empty or "All"/"Any" texts.
    /// </summary>
    private string targetQuery = "";
    private string targetStatus = "All statuses";
    private string targetPriority = "All priorities";
    private string targetPosition = "Any position";
    private string targetTag = "";
    private string targetModel = "Any best role";
    private string targetPresentation = "Table";
    private string targetSort = "User priority, then role fit";
    private bool targetArchive;
    private decimal targetAge = 23M;
    private decimal targetMinFit = 70M;
    private Label targetSummary;
    private bool buildingTargets;
    /// <summary>
    /// Fully qualified because System.Threading, also imported, defines its own Timer, so a bare
    /// Timer would be ambiguous. The same applies to dashboardTimer, searchDelay, discoverDelay and
    /// productNoticeTimer.
    /// </summary>
    private System.Windows.Forms.Timer timer;
    private BackgroundWorker worker;
    private DataTable table;
    private HashSet<uint> shortlist;
    private bool attempted;
    private bool initializing = true;
    private int attachedPid;
    private string lastSummary;
    private Dictionary<string, int> model;
    private ComboBox gender;
    private DataTable genderSnapshot;
    private int genderSnapshotCount;
    /// <summary>
    /// Created with the form, unlike genderSnapshot, which starts null.
    /// </summary>
    private readonly Dictionary<uint, string> genderIndex = new Dictionary<uint, string>();
    private Dictionary<string, int[]> attributeRules;
    private Dictionary<string, Dictionary<string, int>> customRoles;
    private DataRow similaritySource;
    private bool similarPosition;
    private Button rulesButton;
    private Button similarButton;
    private Button clearSimilarButton;
    private Label similarityLabel;
    private WorkspaceStore workspace;
    /// <summary>
    /// The active list starts as ScoutWorkspace.DefaultListName.
    /// </summary>
    private string activeList = ScoutWorkspace.DefaultListName;
    private bool changingLists;
    /// <summary>
    /// Stays null until a date is assigned.
    /// </summary>
    private DateTime? loadedGameDate;
    private Button workspaceButton;
    private ComboBox savedLists;
    private TableLayoutPanel premiumRoot;
    private TableLayoutPanel premiumContent;
    private TableLayoutPanel dashboard;
    private Control legacyFilters;
    private Control legacyFeatures;
    private Control legacyCareer;
    private Label connectionText;
    private Label connectionPill;
    private Label premiumHeading;
    private Label dashboardCaption;
    private LensStatCard[] kpis;
    private LensPlayerCard[] featured;
    private List<LensNavButton> navigation;
    private FlowLayoutPanel premiumNav;
    private TableLayoutPanel featuredArea;
    private Button filterAccess;
    private ToolTip premiumTips;
    private System.Windows.Forms.Timer dashboardTimer;
    private string premiumPage = "dashboard";
    private bool arrangingPreview;
    private ComboBox searchScope;
    private ComboBox searchSort;
    private Label selectionSummary;
    private FlowLayoutPanel searchChips;
    private TableLayoutPanel searchResultsLayout;
    private Panel searchEmpty;
    private System.Windows.Forms.Timer searchDelay;
    private bool syncingSearch;
    private DataTable searchLayoutTable;
    private string searchLayoutMode = "";
    private string pendingSearchSort;
    private ContextMenuStrip searchMenu;
    /// <summary>
    /// Starts at -1, an index that no grid row has.
    /// </summary>
    private int searchHoverRow = -1;
    private Panel discoverLanding;
    private FlowLayoutPanel discoverGrid;
    private FlowLayoutPanel discoverTop;
    private FlowLayoutPanel discoverResultBar;
    private Label discoverInsights;
    private Label discoverTopTitle;
    private Label discoverTitle;
    private List<LensDiscoverCard> discoverCards;
    private ComboBox discoverRole;
    private ComboBox discoverAge;
    private ComboBox discoverPosition;
    private System.Windows.Forms.Timer discoverDelay;
    private DiscoverSnapshot discovery;
    private DataTable discoveryTable;
    private bool syncingDiscover;
    private int discoveryGeneration;
    private string activeDiscovery;
    private string discoveryGroup = "ALL";
    private string discoveryAge = "Any age";
    private Button discoverWhy;
    private SquadScanLease squadScan;
    private Snapshot squadSnapshot;
    private string squadScanMessage;
    private SquadEvidence squadEvidence;
    private ManagedSquad managedSquad;
    private SquadAnalysis squadReport;
    private Dictionary<uint, SquadPlayer> internalSquadPlayers;
    /// <summary>
    /// Created eagerly but not readonly, so other members may replace the whole dictionary.
    /// </summary>
    private Dictionary<string, SquadPreference> squadPreferences = new Dictionary<string, SquadPreference>();
    private string squadPreferenceContext = "";
    private int squadGeneration;
    /// <summary>
    /// The squad search scope starts at SquadSearchScope.Outside.
    /// </summary>
    private SquadSearchScope squadSearch = SquadSearchScope.Outside;
    private string squadReadyKey = "";
    private string squadPendingKey = "";
    private Dictionary<string, List<SquadTarget>> squadRecommendationCache;
    private Queue<string> squadCacheOrder;
    private Dictionary<uint, SquadTarget> squadShownTargets;
    private FlowLayoutPanel squadSearchBar;
    private Label squadSearchLabel;
    private ComboBox squadModeChoice;
    private bool syncingSquadMode;
    private Label squadCoverageLabel;
    private Panel squadPage;
    private TableLayoutPanel squadLayout;
    private TableLayoutPanel squadStats;
    private ComboBox managedClubChooser;
    private TabControl squadTabs;
    private FlowLayoutPanel dashboardNeeds;
    private List<Button> dashboardNeedButtons;
    private bool syncingSquadView;
    private Label productNotice;
    private System.Windows.Forms.Timer productNoticeTimer;
    private readonly List<string> foundationWarnings = new List<string>();
    /// <summary>
    /// The connection starts as Disconnected with no recorded problem. The ReconnectSchedule
    /// instance is fixed for the form's lifetime.
    /// </summary>
    private ConnectionStage connectionStage = ConnectionStage.Disconnected;
    private ConnectionProblem connectionProblem = ConnectionProblem.None;
    private readonly ReconnectSchedule reconnectSchedule = new ReconnectSchedule();
    private int detectedProcesses;
    private string validatedBuild = "";
    private string observedModuleHash = "";
    private int connectionProcessId;
    /// <summary>
    /// Null until a read succeeds, while nextAutoRead starts at DateTime's default value.
    /// </summary>
    private DateTime? lastSuccessfulRead;
    private DateTime nextAutoRead;
    private bool serviceBusy;
    private string toastValue = "";
    private string resultMessage;
}
