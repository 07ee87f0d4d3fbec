/*
 * Draws the launcher's own controls and builds its install or move folder prompt. Skin holds the
 * shared colours and a one-line text helper that ends clipped text with an ellipsis. GoldButton
 * paints itself with that helper, first letting its LauncherWindow paint the surface behind it.
 * NotesPanel shows a release's version, title and body, and LocationDialog hands back the trimmed
 * folder text.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

// The launcher window's parts: its colours and text, its gold buttons, the release notes and the install location dialog.
static class Skin
{
 public static readonly Color Ivory=Color.FromArgb(238,229,211),Gold=Color.FromArgb(205,164,92),Footer=Color.FromArgb(24,21,29);
 /// <summary>
 /// Font size is in pixels; text is centred vertically, kept to one line and ends with an ellipsis
 /// when clipped, and null draws as empty.
 /// </summary>
 public static void Text(Graphics g,string text,string family,float size,Color colour,RectangleF bounds,bool centred,FontStyle style)
 {
  using(Font font=new Font(family,size,style,GraphicsUnit.Pixel))using(SolidBrush brush=new SolidBrush(colour))using(StringFormat format=new StringFormat{Alignment=centred?StringAlignment.Center:StringAlignment.Near,LineAlignment=StringAlignment.Center,Trimming=StringTrimming.EllipsisCharacter,FormatFlags=StringFormatFlags.NoWrap})g.DrawString(text??"",font,brush,bounds,format);
 }
}

sealed class GoldButton : Button
{
 /// <summary>
 /// Primary fills with gold under dark text; Plain drops the outline and uses ivory text while
 /// enabled; with neither set the button is outlined in gold with gold text.
 /// </summary>
 public bool Primary,Plain;
 public GoldButton(){SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);FlatStyle=FlatStyle.Flat;FlatAppearance.BorderSize=0;Cursor=Cursors.Hand;}
 /// <summary>
 /// Enabled and Text changes alter the drawing, so both force a repaint.
 /// </summary>
 protected override void OnEnabledChanged(EventArgs e){base.OnEnabledChanged(e);Invalidate();}
 protected override void OnTextChanged(EventArgs e){base.OnTextChanged(e);Invalidate();}
 protected override void OnPaint(PaintEventArgs e)
 {
  Graphics g=e.Graphics;LauncherWindow window=FindForm() as LauncherWindow;
  // Inside a LauncherWindow the form paints the surface for these bounds; anywhere else the button
  // clears to BackColor.
  if(window!=null)window.PaintButtonSurface(g,Bounds);else g.Clear(BackColor);
  g.SmoothingMode=SmoothingMode.AntiAlias;Color gold=Enabled?Skin.Gold:Color.FromArgb(112,104,92);Rectangle r=new Rectangle(1,1,Width-3,Height-3);
  if(Primary)using(SolidBrush fill=new SolidBrush(gold))g.FillRectangle(fill,r);
  else if(!Plain)using(Pen pen=new Pen(gold,1.5f))g.DrawRectangle(pen,r);
  // Text height follows the button: a 40-pixel Primary button gets 15.2-pixel text, other styles
  // 20.
  Skin.Text(g,Text,"Segoe UI Semibold",Height*(Primary?0.38f:0.5f),Primary?Color.FromArgb(24,18,10):Plain&&Enabled?Skin.Ivory:gold,ClientRectangle,true,FontStyle.Regular);
 }
}

sealed class NotesPanel : Panel
{
 readonly Label heading=new Label{Dock=DockStyle.Top,Height=64,ForeColor=Skin.Gold,Font=new Font("Segoe UI Semibold",14F),Text="Release notes"};
 readonly TextBox body=new TextBox{Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,BorderStyle=BorderStyle.None,BackColor=Skin.Footer,ForeColor=Skin.Ivory,Font=new Font("Segoe UI",11F)};
 /// <summary>
 /// Heading is added after body, so it docks first and keeps the top 64 pixels while body fills the
 /// rest.
 /// </summary>
 public NotesPanel(){BackColor=Skin.Footer;Padding=new Padding(22,14,8,14);Controls.AddRange(new Control[]{body,heading});}
 public void SetRelease(Release release)
 {
  heading.Text="Heaven Unmade "+release.version+(release.notes==null?"":"\n"+release.notes.title);
  // Line breaks are first collapsed to \n, so existing \r\n pairs do not become \r\r\n, then all
  // are widened to \r\n for the multiline TextBox.
  body.Text=release.notes==null?"":release.notes.body.Replace("\r\n","\n").Replace("\n","\r\n");
 }
}

sealed class LocationDialog : Form
{
 readonly TextBox folder=new TextBox{Bounds=new Rectangle(16,42,400,26)};
 /// <summary>
 /// Trimmed but not validated here.
 /// </summary>
 public string SelectedPath{get{return folder.Text.Trim();}}
 public LocationDialog(string path,bool moving)
 {
  Text=moving?"Move Heaven Unmade":"Install Heaven Unmade";FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;MinimizeBox=false;ShowInTaskbar=false;StartPosition=FormStartPosition.CenterParent;
  ClientSize=new Size(528,128);BackColor=Skin.Footer;ForeColor=Skin.Ivory;Font=new Font("Segoe UI",9.75F);folder.Text=path;
  Label prompt=new Label{Text=moving?"Move the installed game to this folder:":"Install the game into this folder:",Bounds=new Rectangle(16,14,496,22)};
  Button browse=new Button{Text="Browse…",Bounds=new Rectangle(424,41,88,28),FlatStyle=FlatStyle.Flat},ok=new Button{Text=moving?"Move":"Install",DialogResult=DialogResult.OK,Bounds=new Rectangle(328,84,88,30),FlatStyle=FlatStyle.Flat},cancel=new Button{Text="Cancel",DialogResult=DialogResult.Cancel,Bounds=new Rectangle(424,84,88,30),FlatStyle=FlatStyle.Flat};
  // The picker opens at the current text and replaces it only when confirmed.
  browse.Click+=delegate{using(FolderBrowserDialog d=new FolderBrowserDialog{Description=prompt.Text,SelectedPath=SelectedPath})if(d.ShowDialog(this)==DialogResult.OK)folder.Text=d.SelectedPath;};
  // Enter and Escape press OK and Cancel, whose DialogResult values close the dialog.
  AcceptButton=ok;CancelButton=cancel;Controls.AddRange(new Control[]{prompt,folder,browse,ok,cancel});
 }
}
