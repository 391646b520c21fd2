/*
 * Draws a clickable button by hand: the background is a fixed region cropped from reference.jpg
 * when Primary is set, or a button.png skin otherwise, with hover, pressed or disabled tints,
 * centered text and a focus outline on top. Mouse handlers only flip the hover and pressed flags
 * and call Invalidate, so OnPaint rebuilds the whole look from those flags on every repaint.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
namespace Gallavia {
 public class GoldButton:Control {
  /// <summary>
  /// Primary chooses both the background source and the font scale in OnPaint.
  /// </summary>
  public bool Primary;bool hover,pressed;
  public GoldButton(){SetStyle(ControlStyles.UserPaint|ControlStyles.SupportsTransparentBackColor|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);BackColor=Color.Transparent;Cursor=Cursors.Hand;TabStop=true;}
  /// <summary>
  /// Leaving also clears pressed, so releasing the mouse outside the button does not leave the dark
  /// tint behind.
  /// </summary>
  protected override void OnMouseEnter(EventArgs e){hover=true;Invalidate();base.OnMouseEnter(e);} protected override void OnMouseLeave(EventArgs e){hover=pressed=false;Invalidate();base.OnMouseLeave(e);}
  protected override void OnMouseDown(MouseEventArgs e){pressed=true;Invalidate();base.OnMouseDown(e);} protected override void OnMouseUp(MouseEventArgs e){pressed=false;Invalidate();base.OnMouseUp(e);}
  protected override void OnKeyDown(KeyEventArgs e){if(e.KeyCode==Keys.Return||e.KeyCode==Keys.Space){OnClick(EventArgs.Empty);e.Handled=true;}base.OnKeyDown(e);}
  /// <summary>
  /// The rectangle is one pixel short of the client size so outlines fit inside the right and
  /// bottom edges.
  /// </summary>
  protected override void OnPaint(PaintEventArgs e){Graphics g=e.Graphics;g.InterpolationMode=InterpolationMode.HighQualityBicubic;Rectangle r=new Rectangle(0,0,Width-1,Height-1);
   if(Primary)g.DrawImage(Assets.Image("reference.jpg"),r,new Rectangle(1105,497,438,64),GraphicsUnit.Pixel); else Assets.Draw(g,"button.png",r,true);
   // A disabled button gets the darker 115-alpha overlay instead of the 55-alpha pressed one.
   if(hover&&Enabled)using(SolidBrush b=new SolidBrush(Color.FromArgb(30,255,205,103)))g.FillRectangle(b,r); if((pressed||!Enabled))using(SolidBrush b=new SolidBrush(Color.FromArgb(Enabled?55:115,0,0,0)))g.FillRectangle(b,r);
   // Font size follows the height with a floor of 10 pixels, for example a 40-pixel normal button
   // gets 40 × 0.36 = 14.4.
   using(Font f=new Font("Georgia",Math.Max(10,Height*(Primary?0.34f:0.36f)),FontStyle.Regular,GraphicsUnit.Pixel))using(SolidBrush b=new SolidBrush(Enabled?Color.FromArgb(245,228,178):Color.FromArgb(150,143,125)))using(StringFormat sf=new StringFormat{Alignment=StringAlignment.Center,LineAlignment=StringAlignment.Center})g.DrawString(Text,f,b,r,sf);
   // The focus outline is inset 5 pixels on every side.
   if(Focused)using(Pen p=new Pen(Color.FromArgb(130,230,192,100)))g.DrawRectangle(p,5,5,Width-11,Height-11);}
}}
