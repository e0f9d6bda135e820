using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// Role scores and similarity over current attributes (1–20, null = missing). Pure and stateless,
/// so it may run on a worker thread.
/// </summary>
internal static class RecruitmentLogic {
    public sealed class Result { public double Score; public double Coverage; }
    /// <summary>
    /// Score is the weighted mean of the present weighted attributes on a /100 scale (20/20 = 100).
    /// Coverage is the share of positive weight whose attribute is present; no positive weight gives 0.
    /// </summary>
    public static Result Role(Dictionary<string,int?> values,Dictionary<string,int> weights){
        double total=0,present=0,sum=0;
        foreach(KeyValuePair<string,int> w in weights){ if(w.Value<=0) continue; total+=w.Value; int? v; if(values.TryGetValue(w.Key,out v)&&v.HasValue){ present+=w.Value; sum+=w.Value*v.Value; } }
        return new Result{Score=present==0?0:sum/present*5,Coverage=total==0?0:100*present/total};
    }
    /// <summary>
    /// Every attribute counts equally. Coverage is the share of the 27 attributes present in both
    /// players; Score is 100 − the mean absolute difference scaled so 19 points apart gives 0.
    /// </summary>
    public static Result Similarity(Dictionary<string,int?> source,Dictionary<string,int?> candidate){
        int shared=0; double difference=0;
        foreach(string name in Schema.AttrNames){ int? a,b; if(source.TryGetValue(name,out a)&&a.HasValue&&candidate.TryGetValue(name,out b)&&b.HasValue){ shared++; difference+=Math.Abs(a.Value-b.Value); } }
        return new Result{Score=shared==0?0:100*(1-difference/shared/19),Coverage=100.0*shared/Schema.AttrNames.Length};
    }
    public static bool Meets(int? value,int min,int max){ return value.HasValue&&value.Value>=min&&value.Value<=max; }
    public static string Explain(Dictionary<string,int?> values,Dictionary<string,int> weights){
        StringBuilder text=new StringBuilder();
        foreach(KeyValuePair<string,int> w in weights){ if(w.Value<=0) continue; int? v; values.TryGetValue(w.Key,out v); text.Append(w.Key+": "+(v.HasValue?v.Value+"/20":"missing")+" × weight "+w.Value+"\r\n"); }
        Result r=Role(values,weights);
        text.Append("\r\nScore "+Math.Round(r.Score,1)+"/100 · coverage "+Math.Round(r.Coverage,1)+"% weighted\r\n");
        text.Append("Score = Σ(value × weight) ÷ Σ(weight of present attributes) × 5. Coverage = present weight ÷ total weight.\r\n");
        text.Append("Weighted current attributes, not FM's role rating or a prediction of future attributes.");
        return text.ToString();
    }
}
