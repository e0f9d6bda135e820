/*
 * Provides fixed product identity values, a combined display string and the application icon.
 */
using System.Drawing;
using System.Reflection;

internal static class AppIdentity {
 public const string Product="ObtaVo";
 public const string Mutex="Local\\ObtaVo.App";
 public static string Channel{get{return "beta";}}
 public static string Version{get{return BuildInfo.Version;}}
 public static string Display{get{return Product+" "+Version+" · "+Channel;}}
 /// <summary>
 /// Returns a clone so the icon outlives the disposed stream; a missing resource or a failed load
 /// yields the system application icon.
 /// </summary>
 public static Icon Icon{get{try{using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("ObtaVo.Icon"))if(stream!=null)using(var icon=new Icon(stream))return (Icon)icon.Clone();}catch{}return SystemIcons.Application;}}
}
