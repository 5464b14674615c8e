/*
 * Custom-painted WinForms control that draws a polar range plot. Each range value becomes one
 * polygon vertex, scaled so the largest value reaches the outer ring of a four-ring grid with N
 * and E labels. SetRanges replaces the array and requests a repaint. When no range is positive, a
 * status message chosen from the two flags is centred instead.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace InternetFailover.Status{internal sealed class PolarPlot:Control{private double[] _ranges=new double[36];public PolarPlot(){SetStyle(ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer|ControlStyles.UserPaint,true);}
public bool LocationConfigured{get;set;}
public bool ReceiverConnected{get;set;}
/// <summary>
/// The passed array's length sets the polygon's vertex count.
/// </summary>
public void SetRanges(double[] ranges){_ranges=ranges;Invalidate();}
/// <summary>
/// Fifty pixels are reserved for the labels, and nothing at all is drawn once the remaining side
/// drops under 50.
/// </summary>
protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;int side=Math.Min(ClientSize.Width,ClientSize.Height)-50;
if(side<50)return;var c=new PointF(ClientSize.Width/2f,ClientSize.Height/2f);float r=side/2f;
// Ring k has radius r*k/4, so its bounding box is r*k/2 wide; k=4 gives the full circle of
// diameter 2r.
using var grid=new Pen(Color.Gainsboro);for(int k=1;k<=4;k++)e.Graphics.DrawEllipse(grid,c.X-r*k/4,c.Y-r*k/4,r*k/2,r*k/2);
e.Graphics.DrawLine(grid,c.X,c.Y-r,c.X,c.Y+r);e.Graphics.DrawLine(grid,c.X-r,c.Y,c.X+r,c.Y);
e.Graphics.DrawString("N",Font,Brushes.DimGray,c.X-5,c.Y-r-18);e.Graphics.DrawString("E",Font,Brushes.DimGray,c.X+r+4,c.Y-7);
// An empty array yields 0 here, which leads to the message branch.
var max=_ranges.DefaultIfEmpty(0).Max();
if(max<=0){
// The receiver connection is checked before the location, so a missing receiver hides the location
// prompt.
var message=!ReceiverConnected ? "Waiting for the local ADS-B receiver" :
            !LocationConfigured ? "Set receiver location to calculate range and direction" :
            "Dongle and decoder found; waiting for aircraft messages";
var size=e.Graphics.MeasureString(message,Font);
e.Graphics.DrawString(message,Font,Brushes.DimGray,c.X-size.Width/2,c.Y-size.Height/2);
return;
}
// 0° north, 10° sectors clockwise
var points=_ranges.Select((v,i)=>{double a=(i*10-90)*Math.PI/180;double rr=r*v/max;return new PointF(c.X+(float)(Math.Cos(a)*rr),c.Y+(float)(Math.Sin(a)*rr));}).ToArray();
using var fill=new SolidBrush(Color.FromArgb(65,31,111,235));using var outline=new Pen(Color.RoyalBlue,2);e.Graphics.FillPolygon(fill,points);e.Graphics.DrawPolygon(outline,points);}}}
