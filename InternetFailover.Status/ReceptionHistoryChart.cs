/*
 * Charts the last 300 reception samples, oldest on the left, with four series drawn over a shared
 * plot area. AddSample appends to a queue, drops the oldest beyond 300 and repaints. OnPaint
 * scales each series to its own range, and two drop-downs choose which metrics label the left and
 * right axes. Null values leave gaps in a line.
 */
using System.Windows.Forms;
namespace InternetFailover.Status;
/// <summary>Live-status chart of four reception metrics with two selectable value axes.</summary>
internal sealed class ReceptionHistoryChart : Control {
 /// <summary>
 /// The order here is the metric index used by the metrics and colors arrays, the legend, and the
 /// checks that treat indices 2 and 3 as percentages.
 /// </summary>
 static readonly string[] Names = ["Messages / second","Aircraft seen","Signal strength %","Reception opportunity %"];
 readonly Queue<(double Rate,int Aircraft,double? Signal,double? Opportunity)> _samples=[]; readonly ComboBox _left=new(){DropDownStyle=ComboBoxStyle.DropDownList,Width=150}, _right=new(){DropDownStyle=ComboBoxStyle.DropDownList,Width=150};
 /// <summary>
 /// On resize the right drop-down keeps an x of at least 170, which keeps it clear of the left one
 /// (8 + 150 = 158). Changing either selection only repaints the chart.
 /// </summary>
 public ReceptionHistoryChart(){DoubleBuffered=true;SetStyle(ControlStyles.OptimizedDoubleBuffer|ControlStyles.AllPaintingInWmPaint|ControlStyles.ResizeRedraw,true);_left.Items.AddRange(Names);_right.Items.AddRange(Names);_left.SelectedIndex=0;_right.SelectedIndex=3;_left.Location=new(8,5);_right.Anchor=AnchorStyles.Top|AnchorStyles.Right;Controls.Add(_left);Controls.Add(_right);Resize+=(_,_)=>_right.Location=new(Math.Max(170,Width-_right.Width-8),5);_left.SelectedIndexChanged+=(_,_)=>Invalidate();_right.SelectedIndexChanged+=(_,_)=>Invalidate();}
 /// <summary>Adds one history point; metrics without a device signal must pass null.</summary>
 public void AddSample(double rate,int aircraft,double? signal,double? opportunity){_samples.Enqueue((rate,aircraft,signal,opportunity));while(_samples.Count>300)_samples.Dequeue();Invalidate();}
 /// <summary>
 /// The 62-pixel top margin leaves room for the drop-downs and the legend at y 41–48. With fewer
 /// than two samples, only the grid, the legend and a placeholder are drawn.
 /// </summary>
 protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);e.Graphics.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;e.Graphics.Clear(System.Drawing.Color.White);var samples=_samples.ToArray();float left=48,right=Width-48,top=62,bottom=Height-20;float w=Math.Max(1,right-left),h=Math.Max(1,bottom-top);using var grid=new System.Drawing.Pen(System.Drawing.Color.FromArgb(232,235,238));for(int i=0;i<5;i++)e.Graphics.DrawLine(grid,left,top+h*i/4,right,top+h*i/4);DrawLegend(e.Graphics);if(samples.Length<2){e.Graphics.DrawString("Reception history will appear here",Font,System.Drawing.Brushes.DimGray,left,top+8);return;}
 var metrics=new[]{samples.Select(x=>(double?)x.Rate).ToArray(),samples.Select(x=>(double?)x.Aircraft).ToArray(),samples.Select(x=>x.Signal).ToArray(),samples.Select(x=>x.Opportunity).ToArray()};
 var colors=new[]{System.Drawing.Color.RoyalBlue,System.Drawing.Color.SeaGreen,System.Drawing.Color.DarkOrange,System.Drawing.Color.MediumVioletRed};
 // Each series gets its own scale, so lines that share a height can have different values; only
 // the two selected metrics get labelled axes.
 for(int s=0;s<metrics.Length;s++){var r=Range(metrics[s],s);Draw(e.Graphics,metrics[s],colors[s],left,top,h,w,r.Min,r.Max);}
 DrawAxis(e.Graphics,metrics[_left.SelectedIndex],_left.SelectedIndex,left-45,top,h,false);DrawAxis(e.Graphics,metrics[_right.SelectedIndex],_right.SelectedIndex,right+3,top,h,true);e.Graphics.DrawString("5 minutes ago",Font,System.Drawing.Brushes.DimGray,left,Height-18);e.Graphics.DrawString("now",Font,System.Drawing.Brushes.DimGray,right-24,Height-18);}
 private void DrawLegend(System.Drawing.Graphics g){var legend=new[]{("messages/sec",System.Drawing.Color.RoyalBlue),("aircraft",System.Drawing.Color.SeaGreen),("signal %",System.Drawing.Color.DarkOrange),("opportunity %",System.Drawing.Color.MediumVioletRed)};float spacing=Math.Max(80,Math.Min(110,(Width-32)/4f));float x=16;foreach(var item in legend){using var p=new System.Drawing.Pen(item.Item2,3);g.DrawLine(p,x,48,x+14,48);g.DrawString(item.Item1,Font,System.Drawing.Brushes.DimGray,x+18,41);x+=spacing;}}
 /// <summary>
 /// The percentage metrics always use 0–100. Other metrics use 0 to 8% above the largest value,
 /// which is at least 1, so a maximum of 250 gives 270. Empty input gives 0–1.
 /// </summary>
 private static (double Min,double Max) Range(double?[] values,int index){var present=values.Where(x=>x.HasValue).Select(x=>x!.Value).ToArray();if(index is 2 or 3)return(0,100);if(present.Length==0)return(0,1);double max=Math.Max(1,present.Max());return(0,max*1.08);}
 /// <summary>
 /// Points are right-aligned in 300 slots, so with 10 samples the first sits at slot 290 and the
 /// newest at the right edge. A null ends the current run; a run with only one point is not drawn.
 /// </summary>
 private static void Draw(System.Drawing.Graphics g,double?[] values,System.Drawing.Color c,float left,float top,float h,float w,double min,double max){var points=new List<System.Drawing.PointF>();using var pen=new System.Drawing.Pen(c,2);for(int i=0;i<values.Length;i++){if(values[i] is not double value){if(points.Count>1)g.DrawLines(pen,points.ToArray());points.Clear();continue;}float x=left+w*(i+(300-values.Length))/299;float y=top+h*(1-(float)Math.Clamp((value-min)/Math.Max(.0001,max-min),0,1));points.Add(new(x,y));}if(points.Count>1)g.DrawLines(pen,points.ToArray());}
 /// <summary>
 /// The five labels step from the maximum down to the minimum to match the gridlines. Left-axis
 /// labels are right-aligned to end at x + 42.
 /// </summary>
 private static void DrawAxis(System.Drawing.Graphics g,double?[] values,int index,float x,float top,float h,bool right){var r=Range(values,index);using var font=new System.Drawing.Font("Segoe UI",8.25f);for(int i=0;i<5;i++){double value=r.Max-(r.Max-r.Min)*i/4;string label=index==1?$"{value:0}":$"{value:0.#}";if(index is 2 or 3)label+="%";var size=g.MeasureString(label,font);g.DrawString(label,font,System.Drawing.Brushes.DimGray,right?x:x+42-size.Width,top+h*i/4-size.Height/2);}}
}
