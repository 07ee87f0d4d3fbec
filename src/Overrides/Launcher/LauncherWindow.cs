/*
 * A borderless launcher window that checks for updates, installs, moves, locates, uninstalls and
 * starts the game, keeping its shape at 16:9. When the window is first shown, CheckLatest runs
 * network detection, an optional self-update and a release check on a worker thread. It then hands
 * off to UpdateGame, or it shows the NotInstalled state. The operation flag lets only one long
 * task run at a time, and FinishOperation closes the window if a close was put off. Worker
 * progress comes back through Progress to SetState on the UI thread, and all layout and painting
 * use 1280×720 design units multiplied by s.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class LauncherWindow : Form
{
 /// <summary>
 /// When false, the play button, the startup check and most menu actions do nothing, but "Open game
 /// folder" still works.
 /// </summary>
 readonly bool live;
 public readonly GoldButton PlayButton=new GoldButton{Primary=true,AccessibleName="Play or install game"},GearButton=new GoldButton{Text="⚙",AccessibleName="Game settings"};
 public readonly NotesPanel Notes=new NotesPanel();
 readonly GoldButton minimize=new GoldButton{Plain=true,Text="−",AccessibleName="Minimize"},close=new GoldButton{Plain=true,Text="×",AccessibleName="Close"};
 readonly Image artwork;
 readonly ContextMenuStrip menu=new ContextMenuStrip();
 readonly CancellationTokenSource cancellation=new CancellationTokenSource();
 /// <summary>
 /// s is the scale factor ClientSize.Width/1280; a width of 960 gives 0.75.
 /// </summary>
 bool identityApplied;float s=1f;
 /// <summary>
 /// operation is true while a long task runs, and closeAfterOperation marks that the window should
 /// close once that task ends.
 /// </summary>
 string readyFolder;int percent;bool operation;bool closeAfterOperation;
 [DllImport("user32.dll")] static extern bool ReleaseCapture();
 [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h,int msg,IntPtr w,IntPtr l);
 /// <summary>
 /// The identity is applied only when self-update is enabled, and the flag records this so
 /// ClearIdentity undoes it once.
 /// </summary>
 protected override void OnHandleCreated(EventArgs e){base.OnHandleCreated(e);if(LauncherUpdate.Enabled){LauncherIdentity.Apply(Handle,LauncherUpdate.EntryPoint);identityApplied=true;}}
 /// <summary>
 /// The flag is reset even if clearing fails, so the later calls from WndProc, FormClosing and
 /// Dispose do nothing.
 /// </summary>
 void ClearIdentity(){if(identityApplied&&IsHandleCreated){try{LauncherIdentity.Clear(Handle);}catch(System.Runtime.InteropServices.COMException){}identityApplied=false;}}
 /// <summary>
 /// 0x0002 is WM_DESTROY, so the identity is cleared while the handle is still valid.
 /// </summary>
 protected override void WndProc(ref Message m){if(m.Msg==0x0002)ClearIdentity();base.WndProc(ref m);}
 public LauncherState State{get;private set;}public string InstallRoot{get;private set;}public string StatusText{get;private set;}
 public LauncherWindow():this(true){}
 public LauncherWindow(bool connect)
 {
  live=connect;
  SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
  Text="Heaven Unmade Launcher";AutoScaleMode=AutoScaleMode.None;FormBorderStyle=FormBorderStyle.None;StartPosition=FormStartPosition.CenterScreen;
  BackColor=Color.FromArgb(15,13,20);ForeColor=Skin.Ivory;Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);
  // The bitmap is copied so that the image does not depend on the resource stream after the stream
  // is disposed.
  using(Stream bg=Assembly.GetExecutingAssembly().GetManifestResourceStream("Launcher.Background")){if(bg!=null)using(Bitmap image=new Bitmap(bg))artwork=new Bitmap(image);} 
  // If the saved location cannot be read for any reason, the default root is used.
  try{InstallRoot=Installation.Load();}catch{InstallRoot=Installation.DefaultRoot;}
  Controls.AddRange(new Control[]{Notes,PlayButton,GearButton,minimize,close});
  minimize.Click+=delegate{WindowState=FormWindowState.Minimized;};
  close.Click+=delegate{Close();};
  PlayButton.Click+=async delegate
  {
   if(!live)return;
   if(State==LauncherState.Ready){try{Playtest.Launch(readyFolder);}catch(Exception ex){Failure(ex);}}
   else if(State==LauncherState.NotInstalled){using(LocationDialog d=new LocationDialog(InstallRoot,false))if(d.ShowDialog(this)==DialogResult.OK)try{Installation.RequireInstallDestination(d.SelectedPath);InstallRoot=d.SelectedPath;Installation.Save(InstallRoot);await UpdateGame();}catch(Exception ex){Failure(ex);}}
   else if(State==LauncherState.Failed)await CheckLatest();
  };
  menu.BackColor=Color.FromArgb(37,34,42);menu.ForeColor=Skin.Ivory;menu.ShowImageMargin=false;menu.Font=new Font("Segoe UI",10F);
  menu.Items.Add("Choose install location / Move game…",null,async delegate{await ChooseLocation();});
  menu.Items.Add("Locate existing game…",null,async delegate{await Locate();});
  menu.Items.Add("Open game folder",null,delegate{try{if(Directory.Exists(InstallRoot))Process.Start("explorer.exe",Playtest.QuoteArgument(InstallRoot));}catch(Exception ex){Failure(ex);}});
  menu.Items.Add(new ToolStripSeparator());menu.Items.Add("Check for updates",null,async delegate{if(live)await CheckLatest();});
  menu.Items.Add(new ToolStripSeparator());menu.Items.Add("Uninstall game…",null,async delegate{await Uninstall();}).ForeColor=Color.FromArgb(238,145,132);
  // The negative Y offset and the right-aligned X place the menu above the gear button, flush with
  // its right edge.
  GearButton.Click+=delegate{menu.Show(GearButton,new Point(GearButton.Width-menu.PreferredSize.Width,-menu.PreferredSize.Height));};
  // The window fits inside the working area less a 32 px margin and is never made larger than
  // 1280×720. A 1024×768 area gives z=min(1, 0.775, 0.978)=0.775, so the client size is 992×558.
  Rectangle r=Screen.FromPoint(Cursor.Position).WorkingArea;float z=Math.Min(1f,Math.Min((r.Width-32)/1280f,(r.Height-32)/720f));ClientSize=new Size((int)(1280*z),(int)(720*z));
  SetState(LauncherState.Checking,"Connecting to the update server…",0);Shown+=async delegate{LauncherUpdate.SignalReady();if(live)await CheckLatest();};
  FormClosing+=delegate(object sender,FormClosingEventArgs e){
   if(operation){
    // Closing during a task is cancelled and put off: the token and download are cancelled, and
    // FinishOperation calls Close again after the task unwinds.
    e.Cancel=true;closeAfterOperation=true;cancellation.Cancel();Playtest.CancelDownload();
    StatusText="Finishing safely…";Invalidate();
   }
   if(!e.Cancel)ClearIdentity();
  };
 }
 protected override void Dispose(bool disposing){if(disposing){ClearIdentity();if(artwork!=null)artwork.Dispose();cancellation.Dispose();menu.Dispose();}base.Dispose(disposing);}
 /// <summary>
 /// 0xA1 is WM_NCLBUTTONDOWN with HTCAPTION (2), so a left press in the top 65 design pixels drags
 /// the borderless window.
 /// </summary>
 protected override void OnMouseDown(MouseEventArgs e){if(e.Button==MouseButtons.Left&&e.Y<65*s){ReleaseCapture();SendMessage(Handle,0xA1,new IntPtr(2),IntPtr.Zero);}base.OnMouseDown(e);}
 /// <summary>
 /// Height is forced to width*9/16, so a width of 960 becomes 960×540 with s=0.75. Each control is
 /// then placed at its design rectangle scaled by s.
 /// </summary>
 protected override void OnResize(EventArgs e){base.OnResize(e);if(WindowState==FormWindowState.Minimized)return;if(ClientSize.Width>0&&ClientSize.Height!=ClientSize.Width*9/16)ClientSize=new Size(ClientSize.Width,ClientSize.Width*9/16);s=ClientSize.Width/1280f;if(Notes==null)return;Place(Notes,658,98,575,474);Place(PlayButton,1000,645,248,59);Place(GearButton,936,648,48,51);Place(minimize,1165,12,40,36);Place(close,1217,12,40,36);Invalidate();}
 void Place(Control c,int x,int y,int w,int h){c.Bounds=new Rectangle((int)(x*s),(int)(y*s),(int)(w*s),(int)(h*s));}
 public void SetState(LauncherState state,string message,int progress)
 {
  // Progress is clamped to 0–100; 130 becomes 100.
  State=state;StatusText=message;percent=Math.Max(0,Math.Min(100,progress));
  PlayButton.Text=state==LauncherState.Ready?"PLAY":state==LauncherState.Failed?"RETRY":state==LauncherState.NotInstalled?"INSTALL":state==LauncherState.Uninstalling?"Uninstalling…":state==LauncherState.Moving?"Moving…":state==LauncherState.Checking?"Checking…":"Updating...";
  // Play can be clicked only when it has something to do: launch, install or retry.
  PlayButton.Enabled=state==LauncherState.Ready||state==LauncherState.NotInstalled||state==LauncherState.Failed;
  // Settings stay locked while any task runs or the state is a busy one.
  GearButton.Enabled=!operation&&state!=LauncherState.None&&state!=LauncherState.Updating&&state!=LauncherState.Moving&&state!=LauncherState.Uninstalling;
  PlayButton.AccessibleName=PlayButton.Text;
  Invalidate();
 }
 /// <summary>
 /// Worker threads call this; it keeps the current state and changes only the text and percent. A
 /// handle torn down during shutdown is ignored.
 /// </summary>
 void Progress(string text,int p){if(!IsDisposed&&IsHandleCreated)try{BeginInvoke(new Action(delegate(){SetState(State,text,p);}));}catch(InvalidOperationException){}}
 void Failure(Exception ex)
 {
  SetState(LauncherState.Failed,"Update unavailable — "+ex.Message,0);
  // No dialog appears while the window is closing after a cancelled task.
  if(Visible&&!closeAfterOperation)MessageBox.Show(this,ex.Message,"Heaven Unmade",MessageBoxButtons.OK,MessageBoxIcon.Exclamation);
 }
 async Task CheckLatest()
 {
  if(operation)return;
  operation=true;SetState(LauncherState.Checking,"Checking the latest game version…",0);
  try
  {
   await Task.Run(delegate(){
    Playtest.DetectNetwork();
    // A successful self-update raises LauncherHandoff so that this launcher closes instead of
    // checking the game.
    if(LauncherUpdate.Enabled&&LauncherUpdate.TryUpdate(Progress,cancellation.Token))throw new LauncherHandoff();
    Playtest.Latest();Playtest.CheckSequence(InstallRoot);
   },cancellation.Token);
   // A close requested while the worker ran ends here, before the UI changes.
   cancellation.Token.ThrowIfCancellationRequested();
   Notes.SetRelease(Playtest.CurrentRelease);
   // operation is cleared before UpdateGame, because UpdateGame returns at once while the flag is
   // set.
   operation=false;
   // An update runs when versions are installed, or when a managed root holds an .update-cache
   // folder; otherwise the user is asked for a folder.
   if(Installation.Versions(InstallRoot).Count>0||(Installation.Managed(InstallRoot)&&Directory.Exists(Path.Combine(InstallRoot,".update-cache"))))await UpdateGame();
   else SetState(LauncherState.NotInstalled,"Choose a folder to install Heaven Unmade",0);
  }
  catch(LauncherHandoff){closeAfterOperation=true;}
  catch(OperationCanceledException){}
  catch(Exception ex){operation=false;Failure(ex);}
  finally{operation=false;FinishOperation();}
 }
 async Task UpdateGame()
 {
  if(operation)return;
  // readyFolder is reset so that a failed or cancelled update leaves no folder to launch.
  operation=true;readyFolder=null;SetState(LauncherState.Updating,"Preparing your game…",0);
  try
  {
   readyFolder=await Task.Run(delegate(){return Playtest.PrepareRelease(Progress,InstallRoot,cancellation.Token);});
   cancellation.Token.ThrowIfCancellationRequested();
   // The root is saved and self-update leftovers are cleaned up only after the release is prepared
   // and not cancelled.
   Installation.Save(InstallRoot);LauncherUpdate.Cleanup();operation=false;SetState(LauncherState.Ready,"Ready to play",100);
  }
  catch(OperationCanceledException){}
  catch(Exception ex){operation=false;Failure(ex);}
  finally{operation=false;FinishOperation();}
 }
 /// <summary>
 /// Re-enables settings when no task remains and carries out a close that was put off.
 /// </summary>
 void FinishOperation(){GearButton.Enabled=!operation;if(closeAfterOperation)Close();}
 async Task ChooseLocation()
 {
  if(!live||operation)return;
  bool install;
  // An existing install means the game is moved, with a Documents subfolder suggested; with no
  // install, only a new target folder is chosen.
  try{install=Installation.Versions(InstallRoot).Count>0;}
  catch(Exception ex){Failure(ex);return;}
  string suggested=install?Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),"Heaven Unmade Game"):InstallRoot;
  using(LocationDialog dialog=new LocationDialog(suggested,install))
  {
   if(dialog.ShowDialog(this)!=DialogResult.OK)return;
   operation=true;SetState(LauncherState.Moving,install?"Moving installed game…":"Selecting install folder…",0);
   try
   {
    string destination=Installation.ValidateRoot(dialog.SelectedPath);
    // The move runs off the UI thread and reports through Progress. InstallRoot changes only after
    // it succeeds.
    if(install)await Task.Run(delegate(){Installation.Move(InstallRoot,destination,Progress);});
    else{Installation.RequireInstallDestination(destination);Installation.Save(destination);}
    InstallRoot=destination;operation=false;
    if(install)await UpdateGame();else SetState(LauncherState.NotInstalled,"Install location selected",0);
   }
   catch(Exception ex){operation=false;Failure(ex);}
   finally{operation=false;FinishOperation();}
  }
 }
 async Task Locate()
 {
  if(!live||operation)return;
  using(FolderBrowserDialog dialog=new FolderBrowserDialog{Description="Locate an existing Heaven Unmade installation",SelectedPath=InstallRoot})
  {
   if(dialog.ShowDialog(this)!=DialogResult.OK)return;
   // Installation.Locate turns the chosen folder into the root that is saved, and then the release
   // check runs again for it.
   try{string selected=Installation.Locate(dialog.SelectedPath);Installation.Save(selected);InstallRoot=selected;await CheckLatest();}
   catch(Exception ex){Failure(ex);}
  }
 }
 async Task Uninstall()
 {
  if(!live||operation)return;
  // The default button is No, so pressing Enter does not uninstall.
  if(MessageBox.Show(this,"Uninstall game files from:\n"+InstallRoot+"\n\nAccounts, saved progress and unrelated files will be kept.","Uninstall Heaven Unmade",MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;
  operation=true;SetState(LauncherState.Uninstalling,"Removing game files…",0);
  try{await Task.Run(delegate(){return Installation.Uninstall(InstallRoot);});readyFolder=null;operation=false;SetState(LauncherState.NotInstalled,"Game uninstalled. Your saved progress is preserved.",0);}
  catch(Exception ex){operation=false;Failure(ex);}finally{operation=false;FinishOperation();}
 }
 public void PaintButtonSurface(Graphics g,Rectangle bounds)
 {
  // Buttons at or below the footer line (637 design units) get the footer colour. Higher buttons
  // instead get the artwork drawn, offset by their position, so their background matches the form
  // behind them.
  using(SolidBrush brush=new SolidBrush(bounds.Top>=637*s?Skin.Footer:BackColor))g.FillRectangle(brush,0,0,bounds.Width,bounds.Height);
  if(bounds.Top>=637*s)return;
  if(artwork!=null)g.DrawImage(artwork,new Rectangle(-bounds.Left,-bounds.Top,ClientSize.Width,ClientSize.Height));
 }
 protected override void OnPaintBackground(PaintEventArgs e){if(artwork!=null)e.Graphics.DrawImage(artwork,ClientRectangle);else base.OnPaintBackground(e);}
 protected override void OnPaint(PaintEventArgs e)
 {
  // After ScaleTransform, every coordinate below is in 1280×720 design units.
  base.OnPaint(e);Graphics g=e.Graphics;GraphicsState original=g.Save();g.SmoothingMode=SmoothingMode.AntiAlias;g.TextRenderingHint=TextRenderingHint.AntiAliasGridFit;g.ScaleTransform(s,s);
  // Black copies drawn 2 units down and right act as a shadow under the ivory title.
  Skin.Text(g,"HEAVEN","Segoe UI Semibold",61,Color.Black,new RectangleF(102,216,452,74),true,FontStyle.Regular);
  Skin.Text(g,"UNMADE","Segoe UI Semibold",61,Color.Black,new RectangleF(102,298,452,74),true,FontStyle.Regular);
  Skin.Text(g,"HEAVEN","Segoe UI Semibold",61,Skin.Ivory,new RectangleF(100,214,452,74),true,FontStyle.Regular);
  Skin.Text(g,"UNMADE","Segoe UI Semibold",61,Skin.Ivory,new RectangleF(100,296,452,74),true,FontStyle.Regular);
  using(Pen line=new Pen(Skin.Gold,1.5f)){g.DrawLine(line,132,293,520,293);g.DrawEllipse(line,318,285,16,16);g.DrawLine(line,326,275,326,312);}
  using(SolidBrush band=new SolidBrush(Skin.Footer))g.FillRectangle(band,0,637,1280,83);
  using(Pen border=new Pen(Color.FromArgb(145,Skin.Gold),1))g.DrawLine(border,6,637,1273,637);
  // The status dot is green when Ready, red when Failed and gold otherwise.
  using(SolidBrush marker=new SolidBrush(State==LauncherState.Ready?Color.FromArgb(122,232,65):State==LauncherState.Failed?Color.IndianRed:Skin.Gold))g.FillEllipse(marker,32,663,10,10);
  Skin.Text(g,StatusText,"Segoe UI",19,Skin.Ivory,new RectangleF(52,645,855,34),false,FontStyle.Regular);
  Skin.Text(g,InstallRoot??"","Segoe UI",10,Color.FromArgb(169,162,153),new RectangleF(52,694,850,16),false,FontStyle.Regular);
  using(SolidBrush track=new SolidBrush(Color.FromArgb(73,61,43)))g.FillRectangle(track,52,682,854,6);
  // The fill width is 854*percent/100, so 50% draws 427 design units.
  using(SolidBrush fill=new SolidBrush(Skin.Gold))g.FillRectangle(fill,52,682,854*percent/100f,6);
  // Each corner gets two short inward strokes; dx and dy flip sign by side, so (1270,710) draws
  // toward the upper left.
  using(Pen pen=new Pen(Skin.Gold,1.2F)){g.DrawRectangle(pen,6,6,1267,707);foreach(int x in new[]{9,1270})foreach(int y in new[]{9,710}){int dx=x<640?1:-1,dy=y<360?1:-1;g.DrawLine(pen,x,y,x+23*dx,y+3*dy);g.DrawLine(pen,x,y,x+3*dx,y+23*dy);}}
  // Restoring the state keeps the scale and smoothing from leaking into later painting.
  g.Restore(original);
 }
}
