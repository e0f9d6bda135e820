/*
 * Reads and writes squad group preferences for each manager and club, stored in a SquadPreferences
 * table of a DataSet. Read returns them keyed by position id, and Update returns a modified copy.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;

internal static class SquadPreferences {
 /// <summary>
 /// Only rows for the given manager and club are kept. An unknown position, or a priority other
 /// than System, Lower or Ignore, throws, and a later row for the same position overwrites an
 /// earlier one. A missing table gives an empty map.
 /// </summary>
 public static Dictionary<string,SquadPreference> Read(DataSet data,uint manager,uint club){Dictionary<string,SquadPreference> values=new Dictionary<string,SquadPreference>();if(!data.Tables.Contains("SquadPreferences"))return values;foreach(DataRow row in data.Tables["SquadPreferences"].Rows)if(Convert.ToUInt32(row["Manager"])==manager&&Convert.ToUInt32(row["Club"])==club){string position=Convert.ToString(row["Position"]),priority=Convert.ToString(row["Priority"]);if(SquadAnalysisService.Position(position)==null||Array.IndexOf(new string[]{"System","Lower","Ignore"},priority)<0)throw new InvalidDataException("Invalid saved squad preference.");values[position]=new SquadPreference{Priority=priority,Role=Convert.ToString(row["Role"])};}return values;}
 /// <summary>
 /// Works on a copy, so the original set is unchanged. The table is created on first use, keyed by
 /// manager, club and position, so each position gets one row that is inserted or updated in place.
 /// </summary>
 public static DataSet Update(DataSet original,uint manager,uint club,string position,string priority,string role){if(SquadAnalysisService.Position(position)==null||Array.IndexOf(new string[]{"System","Lower","Ignore"},priority)<0||role.Length>100)throw new InvalidDataException("Invalid squad preference.");DataSet updated=original.Copy();DataTable table;if(!updated.Tables.Contains("SquadPreferences")){table=updated.Tables.Add("SquadPreferences");table.Columns.Add("Manager",typeof(uint));table.Columns.Add("Club",typeof(uint));table.Columns.Add("Position");table.Columns.Add("Priority");table.Columns.Add("Role");table.PrimaryKey=new DataColumn[]{table.Columns["Manager"],table.Columns["Club"],table.Columns["Position"]};}table=updated.Tables["SquadPreferences"];DataRow row=table.Rows.Find(new object[]{manager,club,position});if(row==null)table.Rows.Add(manager,club,position,priority,role);else{row["Priority"]=priority;row["Role"]=role;}return updated;}
}
