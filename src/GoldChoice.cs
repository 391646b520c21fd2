/*
 * Shows the current name beside a down arrow and, on click, Return or Space, opens a freshly built
 * menu under the control with one item per name. Every selection change, from a menu item or from
 * the arrow keys, goes through SelectedIndex, which checks the range, repaints and raises
 * SelectedIndexChanged. Only one menu is held at a time; it is disposed on the next open and when
 * the control is disposed.
 */
using System;using System.Drawing;using System.Windows.Forms;
namespace Gallavia {
 public class GoldChoice:Control {
  /// <summary>
  /// Out-of-range values are ignored without notice, while setting the current index again still
  /// raises the event.
  /// </summary>
  ContextMenuStrip menu;string[] names;int selected;public int SelectedIndex{get{return selected;}set{if(value<0||value>=names.Length)return;selected=value;Invalidate();if(SelectedIndexChanged!=null)SelectedIndexChanged(this,EventArgs.Empty);}}
  public void SetNames(string[] values){names=values;Invalidate();}
  public event EventHandler SelectedIndexChanged;
  public GoldChoice(string[] values){names=values;SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);Cursor=Cursors.Hand;TabStop=true;}
  protected override void OnPaint(PaintEventArgs e){using(SolidBrush b=new SolidBrush(Color.FromArgb(28,22,15)))e.Graphics.FillRectangle(b,ClientRectangle);using(Pen p=new Pen(Color.FromArgb(168,132,68)))e.Graphics.DrawRectangle(p,0,0,Width-1,Height-1);
   // The text box stops 45 pixels before the right edge to leave room for the arrow.
   TextRenderer.DrawText(e.Graphics,names[selected],Font,new Rectangle(12,0,Width-45,Height),Color.FromArgb(242,221,174),TextFormatFlags.VerticalCenter);
   // The arrow is a 12-pixel-wide, 7-pixel-tall triangle centered 19 pixels from the right edge.
   using(SolidBrush b=new SolidBrush(Color.FromArgb(225,185,107)))e.Graphics.FillPolygon(b,new Point[]{new Point(Width-25,Height/2-3),new Point(Width-13,Height/2-3),new Point(Width-19,Height/2+4)});}
  protected override void OnClick(EventArgs e){base.OnClick(e);Open();}
  /// <summary>
  /// Arrow keys wrap around, for example with 3 names and index 0, Up gives (0 + 3 - 1) % 3 = 2.
  /// </summary>
  protected override void OnKeyDown(KeyEventArgs e){if(e.KeyCode==Keys.Return||e.KeyCode==Keys.Space){Open();e.Handled=true;}else if(e.KeyCode==Keys.Down){SelectedIndex=(selected+1)%names.Length;e.Handled=true;}else if(e.KeyCode==Keys.Up){SelectedIndex=(selected+names.Length-1)%names.Length;e.Handled=true;}base.OnKeyDown(e);}
  protected override void Dispose(bool disposing){if(disposing&&menu!=null)menu.Dispose();base.Dispose(disposing);}
  void Open(){if(menu!=null){menu.Dispose();menu=null;}
   menu=new ContextMenuStrip{ShowImageMargin=false,BackColor=Color.FromArgb(28,22,15),ForeColor=Color.FromArgb(242,221,174),Font=Font,Renderer=new GoldMenuRenderer()};
   // Copying i into index gives each click handler its own value instead of the shared loop
   // variable; items are Width - 2 wide to sit inside the border.
   for(int i=0;i<names.Length;i++){int index=i;var item=new ToolStripMenuItem(names[i]){AutoSize=false,Size=new Size(Width-2,25),ForeColor=menu.ForeColor};item.Click+=delegate{SelectedIndex=index;menu.Close();};menu.Items.Add(item);}
   menu.Show(this,new Point(0,Height));}
  /// <summary>
  /// Replaces the default menu look with the same dark fill, gold border and light text as the
  /// closed control, highlighting only the selected item.
  /// </summary>
  class GoldMenuRenderer:ToolStripProfessionalRenderer{protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e){using(SolidBrush b=new SolidBrush(Color.FromArgb(28,22,15)))e.Graphics.FillRectangle(b,e.AffectedBounds);}protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e){if(e.Item.Selected)using(SolidBrush b=new SolidBrush(Color.FromArgb(87,56,25)))e.Graphics.FillRectangle(b,new Rectangle(Point.Empty,e.Item.Size));}protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e){using(Pen p=new Pen(Color.FromArgb(168,132,68)))e.Graphics.DrawRectangle(p,0,0,e.ToolStrip.Width-1,e.ToolStrip.Height-1);}protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e){e.TextColor=Color.FromArgb(242,221,174);base.OnRenderItemText(e);}}
 }
}
