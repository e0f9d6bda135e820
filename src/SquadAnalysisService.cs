/*
 * Scores recruitment need for each of ten position groups from senior and internal players.
 * Analyse takes a baseline from the median CA of the top eleven senior players and refreshes
 * internal players' role results. For each group it then ranks familiar players into starter,
 * backup and successor, and weighs starter, depth, coverage, age and succession weakness into a
 * 0–100 need. Ignored groups are still scored but kept out of priorities and strength. Develop,
 * loan and review lists and a short plan come last.
 */
using System.Collections.Generic;

internal static class SquadAnalysisService {
 /// <summary>
 /// The five weights sum to 1.0, so need stays on the 0–100 scale of its parts.
 /// </summary>
 public const double StarterWeight=.40,DepthWeight=.30,CoverageWeight=.15,AgeWeight=.05,SuccessionWeight=.10;
 public static readonly SquadPosition[] Positions={
 new SquadPosition("GK","Goalkeeper","",1,"GK"),new SquadPosition("RB","Right-back / wing-back","Wing-back",1,"DR","WBR"),
 new SquadPosition("CB","Centre-back","Centre-back",2,"DC","SW"),new SquadPosition("LB","Left-back / wing-back","Wing-back",1,"DL","WBL"),
 new SquadPosition("DM","Defensive midfield","Holding midfielder",1,"DM"),new SquadPosition("CM","Central midfield","Advanced playmaker",2,"MC"),
 new SquadPosition("AM","Attacking midfield","Advanced playmaker",1,"AMC"),new SquadPosition("RW","Right wing","Heavy metal winger",1,"AMR","MR"),
 new SquadPosition("LW","Left wing","Heavy metal winger",1,"AML","ML"),new SquadPosition("ST","Striker","Channel forward",1,"ST")};
 public static double Clamp(double n){return System.Math.Max(0,System.Math.Min(100,n));}
 public static SquadPosition Position(string id){foreach(SquadPosition p in Positions)if(p.Id==id)return p;return null;}
 /// <summary>
 /// Sorts the given list in place; {60,70,80,90} gives 75 and an empty list gives 0.
 /// </summary>
 public static double Median(List<int> values){if(values.Count==0)return 0;values.Sort();int m=values.Count/2;return values.Count%2==1?values[m]:(values[m-1]+values[m])/2.0;}
 /// <summary>
 /// Gives a role score only when the stored result has full coverage; a null player, an empty or
 /// unknown role, or partial coverage gives null.
 /// </summary>
 public static double? Fit(SquadPlayer player,string role){RecruitmentLogic.Result r;if(player==null||role.Length==0||!player.Roles.TryGetValue(role,out r)||r.Coverage<99.999)return null;return r.Score;}
 /// <summary>
 /// With CA 150 and fit 80 this is 0.85×75 + 0.15×80 = 75.75; without a complete fit it is CA/2,
 /// which is 75.
 /// </summary>
 public static double CurrentQuality(SquadPlayer player,string role){double? fit=Fit(player,role);return fit==null?player.Player.CA/2.0:.85*player.Player.CA/2.0+.15*fit.Value;}
 public static string Status(double need){return need>=80?"CRITICAL":need>=60?"PRIORITY":need>=40?"IMPROVE":need>=20?"ADEQUATE":"STRONG";}
 private static string N(double n){return n.ToString("0.0",System.Globalization.CultureInfo.InvariantCulture);}
 public static SquadAnalysis Analyse(List<SquadPlayer> senior,List<SquadPlayer> internalPlayers,Dictionary<string,Dictionary<string,int>> models,Dictionary<string,SquadPreference> preferences){
  var result=new SquadAnalysis{Senior=senior,Internal=internalPlayers};
  if(senior.Count==0)return result;
  // Keeps only the eleven highest CAs; with eleven values the baseline is the sixth.
  var values=new List<int>();foreach(var player in senior)values.Add(player.Player.CA);values.Sort(delegate(int a,int b){return b.CompareTo(a);});if(values.Count>11)values.RemoveRange(11,values.Count-11);
  result.Baseline=Median(values);double totalAge=0,ageQuality=0;var done=new HashSet<uint>();
  // Rebuilds internal players' role results for every model so Fit reads fresh scores; a repeated
  // id is handled once.
  foreach(var p in internalPlayers)if(done.Add(p.Player.Id)){p.Roles.Clear();foreach(var model in models)p.Roles[model.Key]=RecruitmentLogic.Role(p.Attributes,model.Value);}
  // Known ages score 100 at 23–29, 90 under 23 with PA at baseline or above, otherwise 80 with CA
  // at baseline or above, else 55; an unknown age adds 50.
  foreach(var p in senior){result.AverageCA+=p.Player.CA;result.AveragePA+=p.Player.PA;if(p.Player.Age.HasValue){int age=p.Player.Age.Value;totalAge+=age;if(age<23)result.Young++;else if(age<30)result.Prime++;else result.Older++;ageQuality+=age>=23&&age<30?100:age<23&&p.Player.PA>=result.Baseline?90:p.Player.CA>=result.Baseline?80:55;}else{result.UnknownAge++;ageQuality+=50;}}
  result.AverageCA/=senior.Count;result.AveragePA/=senior.Count;if(senior.Count>result.UnknownAge)result.AverageAge=totalAge/(senior.Count-result.UnknownAge);
  double starterQualityTotal=0,depthQualityTotal=0,coverageQualityTotal=0;int filled=0;
  for(int index=0;index<Positions.Length;index++){
   SquadPosition position=Positions[index];SquadPreference preference;preferences.TryGetValue(position.Id,out preference);
   string role=preference!=null&&preference.Role.Length>0?preference.Role:position.DefaultRole;if(role=="CA only")role="";
   // A role without a saved model falls back to CA only and is named in RoleUnavailable.
   string missing=role.Length>0&&!models.ContainsKey(role)?role:"";if(missing.Length>0)role="";
   var span=new SquadPositionAnalysis{Position=position,Baseline=result.Baseline,Role=role,RoleUnavailable=missing,UserPriority=preference==null?"System":preference.Priority};
   foreach(var p in senior)if(p.FamiliarityFor(position)>=15)span.Options.Add(p);
   // Best CurrentQuality comes first and higher CA breaks ties, so Options[0] is the starter.
   span.Options.Sort(delegate(SquadPlayer x,SquadPlayer y){int comparison=CurrentQuality(y,role).CompareTo(CurrentQuality(x,role));return comparison==0?y.Player.CA.CompareTo(x.Player.CA):comparison;});
   // With two slots, options 0 and 1 start and index 2 is the backup.
   if(span.Options.Count>0)span.Starter=span.Options[0];int backupIndex=position.Slots;span.Backup=span.Options.Count>backupIndex?span.Options[backupIndex]:null;
   // Picks the internal player aged 15–22 who is familiar, has PA at baseline or above and
   // headroom of 15 or more, and is not the starter; higher PA wins, then higher CA.
   foreach(var p in internalPlayers)if(p.FamiliarityFor(position)>=15&&p.Player.Age.HasValue&&p.Player.Age.Value>=15&&p.Player.Age.Value<23&&p.Player.PA>=result.Baseline&&p.Player.Gap>=15&&(span.Starter==null||span.Starter.Player.Id!=p.Player.Id)&&(span.Successor==null||p.Player.PA>span.Successor.Player.PA||p.Player.PA==span.Successor.Player.PA&&p.Player.CA>span.Successor.Player.CA))span.Successor=p;
   // Only options within 25 CA of baseline count, each adding 1/Groups, so a player listed in two
   // groups adds 0.5 to each.
   foreach(var p in span.Options)if(p.Player.CA>=result.Baseline-25)span.Coverage+=1.0/p.Groups;
   // The starter CA is the lowest CA among the filled starter slots. It stays 0 when too few
   // options exist, and StarterQuality then reads 0.
   double denominator=position.Slots+1,starterCa=span.Options.Count>=position.Slots?200:0;if(span.Options.Count>=position.Slots)for(int i=0;i<position.Slots;i++)starterCa=System.Math.Min(starterCa,span.Options[i].Player.CA);
   int backupCa=span.Backup==null?0:span.Backup.Player.CA;double? fit=Fit(span.Starter,role);
   // Example with baseline 140: starterCa 126 gives caPart 14×100/35 = 40, fit 60 gives fitPart
   // (70−60)×4 = 40, no backup gives depthPart 100, and coverage 1 of 2 gives coveragePart 50.
   double caPart=Clamp((result.Baseline-starterCa)*100.0/35),fitPart=fit==null?0:Clamp((70-fit.Value)*4),depthPart=span.Backup==null?100:Clamp((result.Baseline-12-backupCa)*100.0/35),coveragePart=Clamp((denominator-span.Coverage)/denominator*100);
   caPart=.85*caPart+.15*fitPart;
   // Goalkeepers are an age risk from 34 and others from 32; an unknown age never is.
   double ageRiskThreshold=position.Id=="GK"?34:32;span.AgeRisk=span.Starter!=null&&span.Starter.Player.Age.HasValue&&span.Starter.Player.Age.Value>=ageRiskThreshold;
   // An aged starter scores 100 when the backup is missing, of unknown age or aged 30 or over, and
   // 50 otherwise.
   double agePart=span.AgeRisk?(span.Backup==null||!span.Backup.Player.Age.HasValue||span.Backup.Player.Age.Value>=30)?100:50:0;double successionPart=span.AgeRisk&&span.Successor==null?100:0;
   // The example gives .40×40 + .30×100 + .15×50 = 53.5.
   span.Need=span.Options.Count==0?100:Clamp(StarterWeight*caPart+DepthWeight*depthPart+CoverageWeight*coveragePart+AgeWeight*agePart+SuccessionWeight*successionPart);
   // Floors apply after weighting, so the example's missing backup lifts 53.5 to 60.
   if(span.Options.Count<position.Slots)span.Need=System.Math.Max(85,span.Need);else if(span.Backup==null)span.Need=System.Math.Max(60,span.Need);else if(backupCa<result.Baseline-30)span.Need=System.Math.Max(65,span.Need);
   // Status keeps the system need; Ignore sets EffectiveNeed to 0 and Lower halves it.
   span.Status=Status(span.Need);span.EffectiveNeed=span.UserPriority=="Ignore"?0:span.UserPriority=="Lower"?span.Need*.5:span.Need;
   // Baseline CA maps to 75 and each CA point moves the score by 1.5; the backup is measured
   // against baseline −12, so backup CA 128 at baseline 140 scores 75.
   span.StarterQuality=starterCa==0?0:Clamp(75+(starterCa-result.Baseline)*1.5);span.DepthQuality=span.Backup==null?0:Clamp(75+(backupCa-result.Baseline+12)*1.5);
   // Developing internally needs a successor, a starter within 8 CA of baseline, need under 65,
   // and either a backup or a successor within 18 CA of baseline.
   bool developInternally=span.Successor!=null&&span.Starter!=null&&span.Starter.Player.CA>=result.Baseline-8&&span.Need<65&&(span.Backup!=null||span.Successor.Player.CA>=result.Baseline-18);
   // Checked in order, so a starter more than 10 CA below baseline outranks thin depth, which
   // outranks a succession gap.
   span.Recommendation=developInternally?"Develop internally":span.Starter==null||starterCa<result.Baseline-10?"Recruit a starter":span.Backup==null||backupCa<result.Baseline-18?"Add rotation depth":span.AgeRisk&&span.Successor==null?"Plan future succession":"Monitor";
   span.Why=position.Title+" · system assessment "+span.Status+(missing.Length>0?"\r\nSaved model unavailable: "+missing+". Using CA-only analysis until a valid preference is selected.":"")+"\r\nRecruitment need "+N(span.Need)+" / 100; user priority "+span.UserPriority+"\r\n\r\nBaseline: median CA of the top "+values.Count+" senior records = "+N(result.Baseline)+".\r\nStarter slots for this group: "+position.Slots+" (planning assumption, not detected tactic).\r\nLowest filled starter-slot CA: "+starterCa+"; gap to baseline "+N(starterCa-result.Baseline)+".\r\nBackup CA: "+(span.Backup==null?"unfilled":backupCa.ToString())+"; rotation target "+N(result.Baseline-12)+".\r\nListed options: "+span.Options.Count+"; overlap-adjusted viable coverage "+N(span.Coverage)+" / "+denominator+". A versatile player contributes 1 / qualifying groups, not one independent player per group.\r\nRole: "+(role.Length==0?"CA only — no role model selected":role)+"; starter complete fit "+(fit==null?"unavailable":N(fit.Value)+"/100")+".\r\nAge concern: "+(span.AgeRisk?"starter meets position age threshold":"no age-only concern")+"; successor: "+(span.Successor==null?"none meets the U23 / PA / headroom gates":span.Successor.Player.Name+" · CA "+span.Successor.Player.CA+" / PA "+span.Successor.Player.PA)+".\r\n\r\nNeed = 40% starter weakness + 30% depth weakness + 15% coverage weakness + 5% age risk + 10% succession gap. Missing options force 100; unfilled multi-starter slots force at least 85; no backup forces at least 60; a backup >30 CA below baseline forces at least 65. Starter weakness = 85% CA gap (35 points → 100) + 15% shortfall from role fit 70.\r\n\r\n"+span.Recommendation+". Potential is headroom, not predicted development. Availability, registration, playing time and finances are unknown. Ignore groups not used in your tactic.";
   // Only non-ignored groups enter Priorities and the strength totals, with starter and backup CA
   // halved.
   result.Positions.Add(span);if(span.UserPriority!="Ignore"){result.Priorities.Add(span);starterQualityTotal+=starterCa/2.0;depthQualityTotal+=backupCa/2.0;coverageQualityTotal+=Clamp(span.Coverage/denominator*100);filled++;}}
  // Equal effective needs fall back to ordinal id order.
  result.Priorities.Sort(delegate(SquadPositionAnalysis a,SquadPositionAnalysis b){int comparison=b.EffectiveNeed.CompareTo(a.EffectiveNeed);return comparison==0?string.CompareOrdinal(a.Position.Id,b.Position.Id):comparison;});
  // The age part averages ageQuality over all senior players, not over the scored groups.
  result.Strength=filled==0?0:.45*starterQualityTotal/filled+.25*depthQualityTotal/filled+.20*coverageQualityTotal/filled+.10*ageQuality/senior.Count;
  // A loan fit needs at least two other familiar senior players with higher CA at every familiar
  // position, and a review fit needs three; a player with no familiar position fits neither.
  foreach(var player in internalPlayers){if(player.Player.Age.HasValue&&player.Player.Age.Value>=15&&player.Player.Age.Value<23&&player.Player.PA>=result.Baseline&&player.Player.Gap>=15)result.Develop.Add(player);var positions=new List<SquadPosition>();foreach(var position in Positions)if(player.FamiliarityFor(position)>=15)positions.Add(position);bool loanFit=positions.Count>0,reviewFit=positions.Count>0;foreach(var position in positions){int better=0;foreach(var other in senior)if(other.Player.Id!=player.Player.Id&&other.FamiliarityFor(position)>=15&&other.Player.CA>player.Player.CA)better++;if(better<2)loanFit=false;if(better<3)reviewFit=false;}
   // Review applies only to players also found in the senior list.
   if(loanFit&&player.Player.Age.HasValue&&player.Player.Age.Value>=18&&player.Player.Age.Value<=21&&player.Player.CA<result.Baseline-12&&player.Player.PA>=result.Baseline&&player.Player.Gap>=20)result.Loan.Add(player);if(reviewFit&&senior.Contains(player)&&player.Player.Age.HasValue&&player.Player.Age.Value>=26&&player.Player.CA<result.Baseline-20&&player.Player.PA<result.Baseline-10&&player.Player.Gap<10)result.Review.Add(player);}
  result.Develop.Sort(delegate(SquadPlayer a,SquadPlayer b){return DiscoverService.GrowthScore(b.Player).CompareTo(DiscoverService.GrowthScore(a.Player));});
  // Takes at most four group lines, skipping groups under 20 effective need that only need
  // monitoring.
  foreach(var priority in result.Priorities){if(result.Plan.Count>=4)break;if(priority.EffectiveNeed<20&&priority.Recommendation=="Monitor")continue;result.Plan.Add(priority.Position.Id+": "+priority.Recommendation+(priority.Successor==null?"":" · internal option "+priority.Successor.Player.Name)+" (system "+priority.Status+(priority.UserPriority=="Lower"?", lowered by user":"")+")");}
  if(result.Plan.Count<5&&result.Develop.Count>0)result.Plan.Add("Development focus: "+result.Develop[0].Player.Name+"; PA "+result.Develop[0].Player.PA+", headroom +"+result.Develop[0].Player.Gap+". Recheck playing-time pathway in FM.");
  return result;
 }
}
