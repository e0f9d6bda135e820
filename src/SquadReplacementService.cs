/*
 * Ranks candidate players as replacements for one analysed position group under an Upgrade, Depth
 * or Future mode. Each candidate must be familiar with the group, not excluded and of known
 * ownership, and a role-based group also needs a complete role fit. Candidates that pass get a
 * mode score and an explanation, and the list is sorted by score.
 */
using System;
using System.Collections.Generic;
using System.IO;

internal sealed class SquadTarget {public uint Id;public double Score;public double? Fit;public int Gain;public string Why;}

internal static class SquadReplacementService {
 public static List<SquadTarget> Recommend(List<SquadPlayer> candidates,SquadPositionAnalysis need,string mode,HashSet<uint> exclude,HashSet<uint> ownershipKnown){
  List<SquadTarget> targets=new List<SquadTarget>();double baseline=need.Baseline;int currentCa=need.Starter==null?0:need.Starter.Player.CA;double? currentFit=SquadAnalysisService.Fit(need.Starter,need.Role);
  // With a role set, players without a complete fit are skipped; in CA-only mode fitPart falls
  // back to CA/2.
  foreach(SquadPlayer scoutPlayer in candidates){DiscoverPlayer p=scoutPlayer.Player;if(exclude.Contains(p.Id)||!ownershipKnown.Contains(p.Id)||scoutPlayer.FamiliarityFor(need.Position)<15)continue;double? fit=SquadAnalysisService.Fit(scoutPlayer,need.Role);bool caOnly=need.Role.Length==0;if(!caOnly&&fit==null)continue;double fitPart=fit==null?p.CA/2.0:fit.Value;int gain=p.CA-currentCa;double score=0;string rule;
   // Upgrade example: with baseline 140 and starter CA 138, the target needs CA 141 or more. A CA
   // 146 target has gain 8 and CA index 50+16 = 66, and with fit 75 it scores .6×66 + .4×75 =
   // 69.6. Its CurrentQuality must also beat the starter's by more than 1.
   if(mode=="Upgrade"){if(p.CA<System.Math.Max(baseline,currentCa+3)||(!caOnly&&fit.Value<System.Math.Max(60,(currentFit??65)-5)))continue;if(need.Starter!=null&&SquadAnalysisService.CurrentQuality(scoutPlayer,need.Role)<=SquadAnalysisService.CurrentQuality(need.Starter,need.Role)+1)continue;score=.6*SquadAnalysisService.Clamp(50+gain*2)+.4*fitPart;rule="CA ≥ max(squad baseline, current starter +3); quality index improves by >1; complete role fit ≥ max(60, current fit −5). Score: 60% capped CA gain index (50 +2 × gain) +40% role fit.";}
   else if(mode=="Depth"){if(p.CA<baseline-15||p.CA>baseline+8||(!caOnly&&fit.Value<65))continue;double baselinePart=SquadAnalysisService.Clamp(100-System.Math.Abs(p.CA-(baseline-8))*3);score=.55*fitPart+.35*baselinePart+.10*System.Math.Min(100,scoutPlayer.Groups*35);rule="Rotation CA band: baseline −15 to baseline +8; complete role fit ≥65. Score: 55% fit +35% proximity to baseline −8 +10% listed versatility. No affordability or wage claim; financial data is unavailable.";}
   else if(mode=="Future"){if(p.Age==null||p.Age.Value<15||p.Age.Value>22||p.PA<baseline+8||p.CA<40||p.Gap<15||(!caOnly&&fit.Value<55))continue;score=.75*DiscoverService.GrowthScore(p)+.25*fitPart;rule="Age 15–22; PA ≥ baseline +8; CA ≥40; headroom ≥15; complete role fit ≥55. Score: 75% existing Discover Growth Score +25% role fit. This is potential headroom, not a growth forecast.";}
   else throw new InvalidDataException("Unknown squad recommendation mode.");
   string why=mode+" target · "+p.Name+"\r\nPosition: "+need.Position.Title+" · familiarity "+scoutPlayer.FamiliarityFor(need.Position)+"/20\r\nCA "+p.CA+" / PA "+p.PA+" · Age "+(p.Age==null?"unknown":p.Age.Value.ToString())+"\r\n"+(need.Starter==null?"No current starter was identified.":"Current: "+need.Starter.Player.Name+", CA "+currentCa+"; target change "+(gain>=0?"+":"")+gain+" CA.")+"\r\nRole: "+(caOnly?"CA only; no attribute role model selected":need.Role)+" · "+(fit==null?"fit unavailable":fit.Value.ToString("0.0",System.Globalization.CultureInfo.InvariantCulture)+"/100 complete fit")+"\r\n\r\n"+rule+"\r\n\r\nFor CA-only models the fit component uses CA/2; no attribute fit is inferred. Current club-group players and known owned players are excluded. Unknown ownership is excluded. Availability, registration, cost and contract feasibility are not assessed.";
   // Scores are rounded to two places before sorting.
   targets.Add(new SquadTarget{Id=p.Id,Score=System.Math.Round(score,2),Fit=fit,Gain=gain,Why=why});}
  // Equal scores are ordered by ascending id.
  targets.Sort(delegate(SquadTarget a,SquadTarget b){int comparison=b.Score.CompareTo(a.Score);return comparison==0?a.Id.CompareTo(b.Id):comparison;});return targets;}
}
