/*
 * Holds the data types for squad analysis and two small helpers around a scan. SquadScanLease
 * binds a scan to the player snapshot table it started from and to a deadline, so a scan can be
 * stopped if a newer snapshot replaced it or time ran out. SquadCoverage decides whether analysis
 * may run and writes the coverage line. SquadPlayer, SquadPosition and the analysis classes are
 * containers, with SquadPlayer deriving per-position familiarity from its token scores.
 */
using System; using System.Collections.Generic; using System.Data; using System.Diagnostics; using System.Globalization; using System.IO; using System.Linq;
using System.Runtime.Serialization; using System.Security.Cryptography; using System.Text; using System.Threading; using System.Windows.Forms;

/// <summary>
/// Cancelled is volatile so a flag set on another thread is seen by the scanning thread at its next
/// Check.
/// </summary>
internal sealed class SquadScanLease { public readonly DataTable Source; private readonly DateTime deadline; public volatile bool Cancelled;
    public SquadScanLease(DataTable source,DateTime started,TimeSpan limit){ Source=source; deadline=started+limit; }
    /// <summary>
    /// Reference comparison: an equal-looking but newly loaded table still counts as a different
    /// snapshot.
    /// </summary>
    public bool CanAccept(DataTable current){ return !Cancelled && object.ReferenceEquals(Source,current); }
    /// <summary>
    /// Cancellation is checked before the deadline, so a superseded scan reports cancellation even
    /// if it is also late.
    /// </summary>
    public void Check(DateTime now){ if(Cancelled) throw new OperationCanceledException("Squad check superseded by a new player snapshot."); if(now>=deadline) throw new TimeoutException("Squad check exceeded two minutes. The player database is still ready. Pause FM and retry squad detection."); } }

internal static class SquadCoverage
{
    public static bool CanAnalyse(bool validated,bool hasManager,int loadedSenior)
    { return validated && hasManager && loadedSenior>0; }
    public static bool IsPartial(int missingSenior,int missingInternal)
    { return missingSenior>0 || missingInternal>0; }
    /// <summary>
    /// Example: loaded 18, missingSenior 2, missingInternal 0 gives "18 of 20 senior players loaded
    /// · 2 senior / 0 internal records missing · PROVISIONAL ANALYSIS"; negative missing counts are
    /// shown as zero and do not make the result partial.
    /// </summary>
    public static string Describe(int loaded,int missingSenior,int missingInternal)
    { return loaded+" of "+(loaded+Math.Max(0,missingSenior))+" senior players loaded"+(IsPartial(missingSenior,missingInternal)?" · "+Math.Max(0,missingSenior)+" senior / "+Math.Max(0,missingInternal)+" internal records missing · PROVISIONAL ANALYSIS":" · complete loaded coverage"); }
}

internal sealed class SquadPlayer
{
    public DiscoverPlayer Player;
    public Dictionary<string,int?> Attributes=new Dictionary<string,int?>();
    public Dictionary<string,int> Familiarity=new Dictionary<string,int>();
    public Dictionary<string,RecruitmentLogic.Result> Roles=new Dictionary<string,RecruitmentLogic.Result>();
    /// <summary>
    /// Best score across all tokens of the position; a position whose tokens are all absent gives
    /// 0.
    /// </summary>
    public int FamiliarityFor(SquadPosition position)
    { int best=0,score; foreach(string token in position.Tokens) if(Familiarity.TryGetValue(token,out score)) best=Math.Max(best,score); return best; }
    /// <summary>
    /// Counts positions where the player scores at least 15, but never reports fewer than one.
    /// </summary>
    public int Groups { get { int groups=0; foreach(SquadPosition position in SquadAnalysisService.Positions) if(FamiliarityFor(position)>=15) groups++; return Math.Max(1,groups); } }
}

internal sealed class SquadPreference { public string Priority="System"; public string Role=""; }
internal sealed class SquadPosition { public string Id; public string Title; public string DefaultRole; public string[] Tokens; public int Slots;
    public SquadPosition(string id,string title,string role,int slots,params string[] tokens){Id=id;Title=title;DefaultRole=role;Slots=slots;Tokens=tokens;}}
internal sealed class SquadPositionAnalysis {
    public SquadPosition Position; public SquadPlayer Starter,Backup,Successor; public List<SquadPlayer> Options=new List<SquadPlayer>();
    public double Baseline,Need,EffectiveNeed,StarterQuality,DepthQuality,Coverage; public string Status,UserPriority,Role,Recommendation,Why; public bool AgeRisk;
    public string RoleUnavailable="";
}
internal sealed class SquadAnalysis {
    public List<SquadPlayer> Senior,Internal; public double Baseline,Strength,AverageCA,AveragePA; public double? AverageAge;
    public int Young,Prime,Older,UnknownAge;
    public List<SquadPositionAnalysis> Positions=new List<SquadPositionAnalysis>(),Priorities=new List<SquadPositionAnalysis>();
    public List<SquadPlayer> Develop=new List<SquadPlayer>(),Loan=new List<SquadPlayer>(),Review=new List<SquadPlayer>();
    public List<string> Plan=new List<string>();
}
