/*
 * Gives a WinForms studio UI its shared look: a fixed dark palette, cached fonts and embedded
 * images, and factory methods for styled labels and buttons. Images come from manifest resources
 * whose names start with "art."; Art caches one copy per name, while Thumbnail builds a new bitmap
 * on every call. Wordmark, NavButton and Artwork are owner-drawn controls that paint with the
 * palette and with the Art, Cover and Shade helpers. Their pixel offsets are multiplied by DpiX/96
 * so layouts keep their proportions on high-DPI screens.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
namespace Eltavan.Studio {
 internal static class StudioDesign {
  internal static readonly Color Bg=Color.FromArgb(13,16,15), Rail=Color.FromArgb(18,21,19), Surface=Color.FromArgb(32,33,34),
   Edge=Color.FromArgb(57,57,55), Ink=Color.FromArgb(243,240,231), Muted=Color.FromArgb(183,182,175),
   Accent=Color.FromArgb(213,239,136);
  /// <summary>
  /// Cached entries live for the whole process and every caller gets the same instance, so callers
  /// must not dispose a font or image they get back.
  /// </summary>
  static readonly Dictionary<string,Image> images=new Dictionary<string,Image>();
  static readonly Dictionary<string,Font> fonts=new Dictionary<string,Font>();
  internal static Font Face(float pt,bool strong=false,string family="Segoe UI"){
   // The key joins family, size and weight, so Face(10,true) gives "Segoe UI10True"; pt is
   // formatted with the current culture.
   var key=family+pt.ToString()+strong.ToString();Font font;
   if(!fonts.TryGetValue(key,out font))fonts[key]=font=new Font(family,pt,strong?FontStyle.Bold:FontStyle.Regular);
   return font;
  }
  internal static Image Art(string name){
   Image image;if(images.TryGetValue(name,out image))return image;
   using(Stream s=typeof(StudioDesign).Assembly.GetManifestResourceStream("art."+name)){
    // A missing resource yields null and is not cached, so the resource lookup runs again on each
    // call.
    if(s==null)return null;
    // Image.FromStream needs its stream for the life of the image, so a copy is cached before the
    // stream is disposed.
    using(var source=Image.FromStream(s))images[name]=new Bitmap(source);
   }
   return images[name];
  }
  internal static Image Thumbnail(string name){
   using(Stream s=typeof(StudioDesign).Assembly.GetManifestResourceStream("art."+name)){
    if(s==null)return null;
    using(var source=Image.FromStream(s)){
     // Keeps the aspect ratio at a width of 212, so an 800x600 source gives 212x159; Math.Max
     // stops a very wide source from giving zero height. The caller owns the new bitmap.
     var icon=new Bitmap(212,Math.Max(1,source.Height*212/source.Width));
     using(var g=Graphics.FromImage(icon)){g.InterpolationMode=InterpolationMode.HighQualityBicubic;g.DrawImage(source,0,0,icon.Width,icon.Height);}return icon;
    }
   }
  }
  /// <summary>
  /// Scales the image until it fills the box, then crops the overflow. Focus places the horizontal
  /// crop (0 left, 1 right), and the vertical crop is always centred. For example, a 1600x900 image
  /// in a 400x300 box gives scale 0.333, a 1200x900 source area, and x=400*0.54=216.
  /// </summary>
  internal static void Cover(Graphics g,Image im,Rectangle box,float focus){
   if(im==null||box.Width<1||box.Height<1)return;
   float scale=Math.Max(box.Width/(float)im.Width,box.Height/(float)im.Height),w=box.Width/scale,h=box.Height/scale;
   g.DrawImage(im,box,(im.Width-w)*focus,(im.Height-h)*.5f,w,h,GraphicsUnit.Pixel);
  }
  internal static void Shade(Graphics g,Rectangle box,Color first,Color last,float angle){
   if(box.Width<1||box.Height<1)return;
   // The angle is in degrees: 0 runs left to right and 90 runs top to bottom.
   using(var b=new LinearGradientBrush(box,first,last,angle))g.FillRectangle(b,box);
  }
  internal static Label Text(string value,float pt=10,bool strong=false){
   return new Label{Text=value,ForeColor=Ink,BackColor=Color.Transparent,Font=Face(pt,strong,"Segoe UI"),AutoSize=false,UseMnemonic=false,AutoEllipsis=true,TextAlign=ContentAlignment.MiddleLeft};
  }
  internal static Button Action(string caption,bool primary=false){
   var b=new Button{Text=caption,ForeColor=primary?Bg:Ink,BackColor=primary?Accent:Surface,Font=Face(10,true,"Segoe UI"),FlatStyle=FlatStyle.Flat,Cursor=Cursors.Hand,UseVisualStyleBackColor=false};
   b.FlatAppearance.BorderColor=Edge;b.FlatAppearance.BorderSize=primary?0:1;b.FlatAppearance.MouseOverBackColor=primary?Color.FromArgb(228,250,168):Color.FromArgb(52,53,52);return b;
  }
 }
 internal sealed class Wordmark:Control{
  protected override void OnPaint(PaintEventArgs e){
   var art=StudioDesign.Art("painel-eltavan");
   if(art!=null){
    // Fits the art inside the control without distortion, left-aligned and vertically centred; the
    // drawn text below is used only when the resource is missing.
    float scale=Math.Min(Width/(float)art.Width,Height/(float)art.Height);int w=(int)(art.Width*scale),h=(int)(art.Height*scale);
    e.Graphics.InterpolationMode=InterpolationMode.HighQualityBicubic;e.Graphics.DrawImage(art,0,(Height-h)/2,w,h);return;
   }
   float d=e.Graphics.DpiX/96f;
   using(var ink=new SolidBrush(StudioDesign.Ink)){
    e.Graphics.DrawString("ELTAVAN",StudioDesign.Face(21,false,"Georgia"),ink,0,0);
    e.Graphics.DrawString("S  T  U  D  I  O",StudioDesign.Face(7,true,"Segoe UI"),ink,4*d,34*d);
   }
  }
 }
 internal sealed class NavButton:Button{
  /// <summary>
  /// Setting Selected does not repaint the button, so the caller must Invalidate it.
  /// </summary>
  readonly string icon;internal bool Selected;
  internal NavButton(string title,string glyph){Text=title;icon=glyph;AccessibleName=title;FlatStyle=FlatStyle.Flat;TabStop=true;Cursor=Cursors.Hand;SetStyle(ControlStyles.UserPaint|ControlStyles.OptimizedDoubleBuffer,true);}
  protected override void OnPaint(PaintEventArgs e){
   // Hover is read from the live cursor position on every paint, so the Invalidate calls in
   // OnMouseEnter and OnMouseLeave are what refresh it.
   var g=e.Graphics;float d=g.DpiX/96f;bool hover=ClientRectangle.Contains(PointToClient(Cursor.Position));g.Clear(StudioDesign.Rail);
   if(Selected||hover){
    // The corner diameter is 14 at 96 DPI (21 at 144 DPI), never less than 2, and capped below the
    // smaller side so the four arcs fit.
    g.SmoothingMode=SmoothingMode.AntiAlias;int r=Math.Min(Math.Min(Height,Width)-1,Math.Max(2,(int)(14*d)));
    if(r>1)using(var p=new GraphicsPath())
    using(var fill=new SolidBrush(Selected?Color.FromArgb(58,70,42):StudioDesign.Surface)){
     p.AddArc(0,0,r,r,180,90);p.AddArc(Width-r-1,0,r,r,270,90);p.AddArc(Width-r-1,Height-r-1,r,r,0,90);p.AddArc(0,Height-r-1,r,r,90,90);p.CloseFigure();g.FillPath(fill,p);
    }
   }
   using(var ink=new SolidBrush(Selected?StudioDesign.Ink:Color.FromArgb(221,225,217))){
    TextRenderer.DrawText(g,icon,StudioDesign.Face(14,false,"Segoe MDL2 Assets"),new Rectangle((int)(13*d),0,(int)(30*d),Height),ink.Color,TextFormatFlags.VerticalCenter|TextFormatFlags.NoPadding);
    TextRenderer.DrawText(g,Text,StudioDesign.Face(10.5f,Selected,"Segoe UI"),new Rectangle((int)(49*d),0,Width-(int)(49*d),Height),ink.Color,TextFormatFlags.VerticalCenter|TextFormatFlags.NoPadding);
   }
   if(Focused&&ShowFocusCues)ControlPaint.DrawFocusRectangle(g,Rectangle.Inflate(ClientRectangle,-2,-2));
  }
  protected override void OnMouseEnter(EventArgs e){base.OnMouseEnter(e);Invalidate();}
  protected override void OnMouseLeave(EventArgs e){base.OnMouseLeave(e);Invalidate();}
 }
 internal sealed class Artwork:Panel{
  readonly string art;internal readonly bool Login,Hero;
  internal Artwork(string image,bool login=false,bool hero=false){
   art=image;Login=login;Hero=hero;BackColor=StudioDesign.Surface;
   SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
  }
  protected override void OnPaintBackground(PaintEventArgs e){
   var g=e.Graphics;var box=ClientRectangle;if(box.Width<1||box.Height<1)return;
   g.Clear(StudioDesign.Surface);g.InterpolationMode=InterpolationMode.HighQualityBicubic;
   // Hero art fills only the right 81% of the panel: at width 1000 it starts at x=190 with width
   // 811, and the +1 covers the rounding gap.
   var art=Hero?new Rectangle((int)(Width*.19),0,(int)(Width*.81)+1,Height):box;
   StudioDesign.Cover(g,StudioDesign.Art(this.art),art,Login?.58f:.54f);
   if(Login){
    // A faint even darkening first, then the lower two-thirds fade from clear to almost opaque at
    // the bottom so overlaid text stays readable.
    StudioDesign.Shade(g,box,Color.FromArgb(36,9,10,10),Color.FromArgb(25,9,10,10),0);
    var lower=new Rectangle(0,Height/3,Width,Height-Height/3);StudioDesign.Shade(g,lower,Color.Transparent,Color.FromArgb(244,9,10,10),90);
   }else if(Hero){
    var Whole=new Rectangle(0,0,(int)(Width*.92),Height);
    using(var b=new LinearGradientBrush(Whole,Color.Black,Color.Transparent,0f))
    {b.InterpolationColors=new ColorBlend{Positions=new[]{0,.32f,.68f,1},Colors=new[]{Color.FromArgb(252,17,18,17),Color.FromArgb(240,17,18,17),Color.FromArgb(104,12,13,12),Color.Transparent}};g.FillRectangle(b,Whole);}
   }else{
    var lower=new Rectangle(0,0,Width,Height);
    // Darkens from clear at the top to alpha 238 at the bottom.
    StudioDesign.Shade(g,lower,Color.FromArgb(0,12,12,13),Color.FromArgb(238,12,12,13),90);
   }
   // Width-1 and Height-1 are used because DrawRectangle also paints the right and bottom edge
   // pixels.
   if(!Login)using(var line=new Pen(StudioDesign.Edge))g.DrawRectangle(line,0,0,Width-1,Height-1);
  }
 }
}
