/*
 * Supplies a squad search scope whose Identity string joins its fields, and a flat, hover-aware
 * button that paints one position group's analysis as a card.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Two scopes with the same field values give the same Identity.
/// </summary>
internal sealed class SquadSearchScope {public uint Manager;public uint Club;public string Position="";public string Mode="Roster";public string Role="";public string Identity{get{return Manager+":"+Club+":"+Position+":"+Mode+":"+Role;}}
 /// <summary>Null is "no squad scope" everywhere the form reads it.</summary>
 public static readonly SquadSearchScope Outside=null;}
internal sealed class LensSquadCard : Button {
 public SquadPositionAnalysis Analysis;bool hover;
 public LensSquadCard(){DoubleBuffered=true;FlatStyle=FlatStyle.Flat;FlatAppearance.BorderSize=0;BackColor=LensTheme.Panel;Cursor=Cursors.Hand;Font=LensTheme.Body;Margin=new Padding(0,0,10,10);}
 /// <summary>
 /// Hover state only changes colours, so each change repaints the card.
 /// </summary>
 protected override void OnMouseEnter(EventArgs e){hover=true;Invalidate();base.OnMouseEnter(e);} protected override void OnMouseLeave(EventArgs e){hover=false;Invalidate();base.OnMouseLeave(e);}
 /// <summary>
 /// Nothing is drawn until Analysis is set. Padding is 12 pixels at 96 DPI and scales with it,
 /// giving 18 at 144 DPI. The status colour draws the left bar and the heading, and the border on
 /// hover. The last summary line shows the recommendation only while the priority is System.
 /// </summary>
 protected override void OnPaint(PaintEventArgs e){if(Analysis==null)return;int s=(int)(12f*e.Graphics.DpiX/96),th=TextRenderer.MeasureText(e.Graphics,"Ag",LensTheme.Bold).Height;var status=LiveScout.SquadColour(Analysis.Status);e.Graphics.Clear(hover?LensTheme.Hover:LensTheme.Panel);using(var pen=new Pen(hover?status:LensTheme.Border))e.Graphics.DrawRectangle(pen,0,0,Width-1,Height-1);using(var bar=new Pen(status,2))e.Graphics.DrawLine(bar,1,1,1,Height-2);TextRenderer.DrawText(e.Graphics,Analysis.Position.Id+"  ·  "+Analysis.Status,LensTheme.Bold,new Rectangle(s,s,Width-2*s,th+4),status,TextFormatFlags.EndEllipsis|TextFormatFlags.SingleLine);string summary="Starter "+Analysis.StarterQuality.ToString("0")+"  ·  Depth "+Analysis.DepthQuality.ToString("0")+" /100\n"+Analysis.Options.Count+" listed options · Need "+Analysis.Need.ToString("0")+"\n"+(Analysis.UserPriority=="System"?Analysis.Recommendation:"User: "+Analysis.UserPriority+" · system retained");TextRenderer.DrawText(e.Graphics,summary,LensTheme.Small,new Rectangle(s,s+th+8,Width-2*s,Height-s*2-th-8),LensTheme.Text,TextFormatFlags.EndEllipsis|TextFormatFlags.WordBreak);if(Focused)ControlPaint.DrawFocusRectangle(e.Graphics,new Rectangle(4,4,Width-8,Height-8));}
}
