using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using NAudio.Vorbis;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
namespace BELNONEX{public class Toggle:CheckBox{bool hover;public Toggle(){SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);Cursor=Cursors.Hand;Font=new Font("Segoe UI",10f);Height=32;}protected override void OnCheckedChanged(EventArgs e){base.OnCheckedChanged(e);Invalidate();}protected override void OnMouseEnter(EventArgs e){hover=true;Invalidate();base.OnMouseEnter(e);}protected override void OnMouseLeave(EventArgs e){hover=false;Invalidate();base.OnMouseLeave(e);}protected override void OnPaint(PaintEventArgs e){var g=e.Graphics;g.Clear(Parent==null?Look.Background:Parent.BackColor);g.SmoothingMode=SmoothingMode.AntiAlias;bool button=Appearance==Appearance.Button;if(button)Look.Box(g,new RectangleF(1,1,Width-3,Height-3),9,Checked?Look.Dark:hover?Look.Line:Look.Surface,Checked?Color.FromArgb(135,173,151):Look.Line);int left=button?12:2;var box=new RectangleF(left,Height/2-8,16,16);Look.Box(g,box,4,Checked?Look.Accent:Look.Surface,Checked?Look.Accent:Color.FromArgb(157,172,174));if(Checked)Look.Icon(g,"\uE73E",new Rectangle(left,Height/2-8,16,16),Color.White,9);Look.Text(g,Text,Font,new Rectangle(left+24,0,Width-left-27,Height),button&&Checked?Color.White:Look.Ink,TextFormatFlags.EndEllipsis|TextFormatFlags.VerticalCenter);}}

/// <summary>
/// Clears with the parent's colour so the rounded corners blend into it. The box is inset by one
/// pixel so the antialiased edge stays inside the control. Fill is a plain field, so a new value
/// shows only after the next repaint.
/// </summary>
public class SurfacePanel:Panel{public Color Fill=Look.Surface;public SurfacePanel(){DoubleBuffered=true;Padding=new Padding(12);}protected override void OnPaintBackground(PaintEventArgs e){e.Graphics.Clear(Parent==null?Look.Background:Parent.BackColor);e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;Look.Box(e.Graphics,new RectangleF(1,1,Width-3,Height-3),14,Fill,Color.Empty);}}

/// <summary>
/// Tab strip that scrolls by whole tabs. The number of visible tabs is max(1, (Width-65)/112),
/// keeping 65 px for the arrows. For example, Width 600 shows 4 tabs, and with 10 names each tab is
/// min(148, (600-66)/4) = 133.5 px wide. Setting SelectedIndex ignores out-of-range or unchanged
/// values, scrolls so the selection stays visible, and raises SelectedIndexChanged only on a real
/// change. SetTabs resets the selection to -1 first, so the event fires even when the index matches
/// the old one, and an invalid index leaves no selection. SetPlaying repaints only when the set or
/// phase changes, and playing tabs turn red only while the phase is true. Clicks in the right 65 px
/// scroll back or forward, but only when tabs overflow. Clicks past the last tab are ignored. A
/// right click selects the tab before raising RenameRequested. Left and Right are claimed as input
/// keys so they change tabs instead of moving focus.
/// </summary>
public class DeckTabs:Control{HashSet<int> playing=new HashSet<int>();List<string> names=new List<string>();int selected=-1,first;bool blink;public DeckTabs(){DoubleBuffered=true;Cursor=Cursors.Hand;TabStop=true;AccessibleName="Звуковые панели";AccessibleRole=AccessibleRole.PageTabList;}public int SelectedIndex{get{return selected;}set{if(value<0||value>=names.Count||selected==value)return;selected=value;int cap=Math.Max(1,(Width-65)/112);if(selected<first)first=selected;if(selected>=first+cap)first=selected-cap+1;Invalidate();if(SelectedIndexChanged!=null)SelectedIndexChanged(this,EventArgs.Empty);}}public event EventHandler SelectedIndexChanged,RenameRequested;public void SetTabs(IEnumerable<string>value,int index){names=value.ToList();selected=-1;first=0;SelectedIndex=index;Invalidate();}public void SetPlaying(IEnumerable<int>indices,bool phase){var set=new HashSet<int>(indices);if(blink==phase&&playing.SetEquals(set))return;playing=set;blink=phase;Invalidate();}protected override void OnPaint(PaintEventArgs e){var g=e.Graphics;g.Clear(Look.Background);g.SmoothingMode=SmoothingMode.AntiAlias;int cap=Math.Max(1,(Width-65)/112);float w=Math.Min(148,(Width-(names.Count>cap?66:0))/(float)Math.Max(1,Math.Min(names.Count,cap)));for(int i=0;i<cap&&i+first<names.Count;i++){int index=i+first;var r=new Rectangle((int)(i*w)+1,7,(int)w-6,Height-15);bool active=index==selected;Look.Box(g,r,10,blink&&playing.Contains(index)?Color.FromArgb(193,48,57):active?Look.Dark:Look.Surface,active?Color.Empty:Look.Line);using(var f=new Font("Segoe UI",10.5f,active?FontStyle.Bold:FontStyle.Regular))Look.Text(g,names[index],f,new Rectangle(r.X+10,r.Y,r.Width-20,r.Height),active||(blink&&playing.Contains(index))?Color.White:Look.Muted,TextFormatFlags.EndEllipsis|TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);}if(names.Count>cap){Look.Icon(g,"\uE76B",new Rectangle(Width-62,8,28,Height-16),Look.Ink,11);Look.Icon(g,"\uE76C",new Rectangle(Width-30,8,28,Height-16),Look.Ink,11);}}protected override void OnMouseDown(MouseEventArgs e){base.OnMouseDown(e);Focus();int cap=Math.Max(1,(Width-65)/112);if(names.Count>cap&&e.X>Width-65){first=Math.Max(0,Math.Min(names.Count-cap,first+(e.X<Width-33?-1:1)));Invalidate();return;}float w=Math.Min(148,(Width-(names.Count>cap?66:0))/(float)Math.Max(1,Math.Min(names.Count,cap)));int target=first+(int)(e.X/w);if(target>=names.Count)return;SelectedIndex=target;if(e.Button==MouseButtons.Right&&RenameRequested!=null)RenameRequested(this,EventArgs.Empty);}protected override void OnMouseWheel(MouseEventArgs e){first=Math.Max(0,Math.Min(Math.Max(0,names.Count-Math.Max(1,(Width-65)/112)),first+(e.Delta<0?1:-1)));Invalidate();base.OnMouseWheel(e);}protected override bool IsInputKey(Keys key){switch(key){case Keys.Left:case Keys.Right:return true;default:return base.IsInputKey(key);}}protected override void OnKeyDown(KeyEventArgs e){if(e.KeyCode==Keys.Left)SelectedIndex=Math.Max(0,selected-1);if(e.KeyCode==Keys.Right)SelectedIndex=Math.Min(names.Count-1,selected+1);base.OnKeyDown(e);}}

/// <summary>
/// The three text rows end at y 92, inside the default height of 95, with 8 px side margins.
/// </summary>
public class IdleCard:Control{public IdleCard(){Size=new Size(420,95);BackColor=Look.Dark;DoubleBuffered=true;}protected override void OnPaint(PaintEventArgs e){var g=e.Graphics;g.Clear(Look.Dark);using(var font=new Font("Segoe UI",9f,FontStyle.Bold))Look.Text(g,"ГОТОВ К ВОСПРОИЗВЕДЕНИЮ",font,new Rectangle(8,5,Width-16,20),Color.FromArgb(169,193,193),TextFormatFlags.Default);using(var font=new Font("Segoe UI",19f,FontStyle.Bold))Look.Text(g,"Выберите звук",font,new Rectangle(8,29,Width-16,33),Color.FromArgb(242,245,240),TextFormatFlags.Default);using(var font=new Font("Segoe UI",10f))Look.Text(g,"На панели ниже или клавишами F1–F12",font,new Rectangle(8,70,Width-16,22),Color.FromArgb(169,193,193),TextFormatFlags.Default);}}

/// <summary>
/// The control owns the knight image and disposes it with itself. A failure to open the site is
/// shown in a message box instead of propagating.
/// </summary>
public class DeveloperBadge:Control{bool hover;readonly Image knight=Look.Knight();public DeveloperBadge(){Size=new Size(254,48);DoubleBuffered=true;Cursor=Cursors.Hand;AccessibleName="Разработчик Sample Developer, developer.example";AccessibleRole=AccessibleRole.Link;TabStop=true;}protected override void OnPaint(PaintEventArgs e){var g=e.Graphics;g.Clear(Parent==null?Look.Background:Parent.BackColor);g.InterpolationMode=InterpolationMode.HighQualityBicubic;g.DrawImage(knight,new Rectangle(0,0,44,44));using(var name=new Font("Segoe UI",10f,FontStyle.Bold))Look.Text(g,"Sample Developer",name,new Rectangle(51,3,Width-51,21),Look.Ink,TextFormatFlags.Default);using(var site=new Font("Segoe UI",9f,hover?FontStyle.Underline:FontStyle.Regular))Look.Text(g,"developer.example",site,new Rectangle(51,25,Width-51,20),Look.Accent,TextFormatFlags.Default);}protected override void OnMouseEnter(EventArgs e){hover=true;Invalidate();base.OnMouseEnter(e);}protected override void OnMouseLeave(EventArgs e){hover=false;Invalidate();base.OnMouseLeave(e);}protected override void OnClick(EventArgs e){base.OnClick(e);try{Process.Start(new ProcessStartInfo("https://developer.example"){UseShellExecute=true});}catch(Exception ex){MessageBox.Show(ex.Message);}}protected override void Dispose(bool disposing){if(disposing)knight.Dispose();base.Dispose(disposing);}}

/// <summary>
/// UseSystemColors is off so these overrides take effect. Selected, pressed and checked items all
/// share the line colour.
/// </summary>
public sealed class ThemeMenuColors:ProfessionalColorTable{public ThemeMenuColors(){UseSystemColors=false;}public override Color ToolStripDropDownBackground=>Look.Surface;public override Color ImageMarginGradientBegin=>Look.Surface;public override Color ImageMarginGradientMiddle=>Look.Surface;public override Color ImageMarginGradientEnd=>Look.Surface;public override Color MenuItemSelected=>Look.Line;public override Color MenuItemSelectedGradientBegin=>Look.Line;public override Color MenuItemSelectedGradientEnd=>Look.Line;public override Color MenuItemPressedGradientBegin=>Look.Line;public override Color MenuItemPressedGradientMiddle=>Look.Line;public override Color MenuItemPressedGradientEnd=>Look.Line;public override Color MenuBorder=>Look.Line;public override Color MenuItemBorder=>Look.Line;public override Color SeparatorDark=>Look.Line;public override Color SeparatorLight=>Look.Surface;public override Color CheckBackground=>Look.Line;public override Color CheckSelectedBackground=>Look.Line;}
}
