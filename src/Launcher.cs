/*
 * A Windows Forms launcher loads its preferences from a JSON file under the user's application
 * data folder, lets the user pick a client folder, language and window mode, and drives an
 * UpdateEngine to check, install and launch the client. The single main button does whatever the
 * current state calls for. Long work runs on a background thread through Run, which keeps its
 * CancellationTokenSource in cts. Progress and completion are posted back to the UI thread through
 * Ui. Relabel then rebuilds the button text, release notes and status from engine, plan and cts.
 */
using System;using System.Configuration;using System.Drawing;using System.IO;using System.Threading;using System.Windows.Forms;
namespace Gallavia {
public static class Launcher {
 [STAThread] public static void Main(){Application.EnableVisualStyles();Application.Run(new LauncherWindow());}
 public static string PreferencesFile{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"Gallavia","preferences.json");}}
}
public class LauncherWindow:Form {
 public readonly Preferences Prefs;public readonly GoldChoice Language=new GoldChoice(Words.Names){Bounds=new Rectangle(20,20,160,26)},Mode=new GoldChoice(new string[2]){Bounds=new Rectangle(190,20,160,26)};
 public readonly GoldButton MainAction=new GoldButton{Primary=true,Bounds=new Rectangle(552,248,219,32)},FolderButton=new GoldButton{Bounds=new Rectangle(620,18,160,30)};
 public readonly Label Status=Line(20,190,760,20),Notes=Line(20,60,760,120),Place=Line(20,255,520,20);readonly ProgressBar bar=new ProgressBar{Bounds=new Rectangle(20,215,760,14),Maximum=1000};
 UpdateEngine engine;Plan plan;CancellationTokenSource cts;
 string W(string key){return Words.Get(Prefs.language,key);}
 static Label Line(int x,int y,int w,int h){return new Label{Bounds=new Rectangle(x,y,w,h),BackColor=Color.Transparent,ForeColor=Color.FromArgb(242,221,174)};}
 public LauncherWindow(){
  string file=Launcher.PreferencesFile;Prefs=File.Exists(file)?Data.Parse<Preferences>(File.ReadAllBytes(file)):new Preferences();
  Text="Gallavia";ClientSize=new Size(800,300);FormBorderStyle=FormBorderStyle.FixedSingle;MaximizeBox=false;DoubleBuffered=true;BackgroundImage=Assets.Image("reference.jpg");BackgroundImageLayout=ImageLayout.Stretch;
  // An unknown language code gives index -1, which is clamped to 0. Mode index 0 means maximized.
  Language.SelectedIndex=Math.Max(0,Array.IndexOf(Words.Codes,Prefs.language));Mode.SelectedIndex=Prefs.maximized?0:1;
  // SetFolder writes Prefs.language before changing SelectedIndex, so this returns early and
  // languageChosen stays false for a locale read from the client.
  Language.SelectedIndexChanged+=delegate{string c=Words.Codes[Language.SelectedIndex];if(c==Prefs.language)return;Prefs.language=c;Prefs.languageChosen=true;Save();Relabel();Client(e=>e.SaveLocale(c));};
  Mode.SelectedIndexChanged+=delegate{Prefs.maximized=Mode.SelectedIndex==0;Save();Client(e=>e.SetWindowMode(Prefs.maximized));};
  FolderButton.Click+=delegate{ChooseFolder();};MainAction.Click+=delegate{Act();};
  Controls.AddRange(new Control[]{Language,Mode,FolderButton,Notes,Status,bar,Place,MainAction});Relabel();
 }
 protected override void OnLoad(EventArgs e){base.OnLoad(e);if(Prefs.clientDirectory!=null)SetFolder(Prefs.clientDirectory);}
 void Save(){Safety.AtomicWrite(Launcher.PreferencesFile,Data.Bytes(Prefs));}
 /// <summary>
 /// Settings are written into the client only once a folder holds the client executable, and
 /// failures show in the status line.
 /// </summary>
 void Client(Action<UpdateEngine> write){if(engine!=null&&File.Exists(Path.Combine(engine.Root,"Metin2Distribute.exe")))try{write(engine);}catch(Exception e){Status.Text=e.Message;}}
 void ChooseFolder(){using(var d=new FolderBrowserDialog()){if(Prefs.clientDirectory!=null)d.SelectedPath=Prefs.clientDirectory;if(d.ShowDialog(this)==DialogResult.OK)SetFolder(d.SelectedPath);}}
 public void SetFolder(string path){
  // The feed address comes from the "feed" app setting. Progress arrives on the worker thread, so
  // it is marshalled through Ui. On any failure the previous engine is kept.
  try{engine=new UpdateEngine(path,new Uri(ConfigurationManager.OpenExeConfiguration(typeof(Launcher).Assembly.Location).AppSettings.Settings["feed"].Value),Assets.Text("publickey.xml"),p=>Ui(()=>Progress(p)));}catch(Exception e){Status.Text=e.Message;return;}
  // Clearing plan drops a check that belongs to the previous folder.
  Prefs.clientDirectory=engine.Root;plan=null;string l=Prefs.languageChosen?null:UpdateEngine.ReadClientLocale(engine.Root);
  if(l!=null){Prefs.language=l;Language.SelectedIndex=Array.IndexOf(Words.Codes,l);}Save();Run(t=>plan=engine.Check(t));}
 void Act(){
  // Order matters. A running job is cancelled, then a missing folder is chosen, then a missing
  // plan is re-checked. Pending changes are installed and re-checked, and otherwise the client
  // starts.
  if(cts!=null)cts.Cancel();else if(engine==null)ChooseFolder();else if(plan==null)Run(t=>plan=engine.Check(t));
  else if(plan.changed.Count+plan.removed.Count>0)Run(t=>{engine.Install(plan,Prefs.language,t);plan=engine.Check(t);});
  else Run(t=>{RuntimeSupport.Ensure(plan,engine.Root);engine.SetWindowMode(Prefs.maximized);engine.Launch(plan,Prefs.language);},"started");}
 void Run(Action<CancellationToken> work,string done=null){
  // cts is set before the thread starts so Relabel shows "cancel". The thread uses its own
  // captured token.
  var c=cts=new CancellationTokenSource();FolderButton.Enabled=false;Relabel();
  // Clearing plan on failure makes the next click retry the check.
  new Thread(()=>{string error=null;try{work(c.Token);}catch(Exception e){plan=null;error=c.IsCancellationRequested?W("cancelled"):e.Message;}
   Ui(()=>{cts=null;FolderButton.Enabled=true;Relabel();if(error!=null||done!=null)Status.Text=error??W(done);});}){IsBackground=true}.Start();}
 /// <summary>
 /// BeginInvoke throws once the window handle is gone. Ignoring that keeps a late worker from
 /// crashing.
 /// </summary>
 void Ui(Action a){try{BeginInvoke(a);}catch(InvalidOperationException){}}
 /// <summary>
 /// Progress is scaled to the 0–1000 bar range, for example 512 of 1024 gives 500, and Min caps any
 /// overshoot.
 /// </summary>
 void Progress(UpdateProgress p){bar.Value=p.total>0?(int)Math.Min(1000,p.done*1000/p.total):0;
  Status.Text=p.phase=="downloading"?String.Format("{0}  {1:0.0}/{2:0.0} MB  {3:0.0} MB/s",W(p.phase),p.done/1048576.0,p.total/1048576.0,p.bytesPerSecond/1048576.0):W(p.phase)+"  "+p.path+"  "+p.done+"/"+p.total;}
 void Relabel(){
  bool pending=plan!=null&&plan.changed.Count+plan.removed.Count>0;string notes=null;
  FolderButton.Text=W("folder");Mode.SetNames(new[]{W("maximized"),W("windowed")});Place.Text=engine==null?"":engine.Root;
  MainAction.Text=W(cts!=null?"cancel":engine==null?"choose":plan==null?"retry":plan.fresh?"install":pending?"update":"play");
  // Notes fall back to English. If neither exists, notes stays null and adds nothing.
  if(plan!=null&&!plan.release.notes.TryGetValue(Prefs.language,out notes))plan.release.notes.TryGetValue("en",out notes);
  Notes.Text=plan==null?"":W("version")+" "+plan.release.version+"\r\n"+notes;
  // The status is left alone while a job runs so progress text is not overwritten.
  if(cts==null)Status.Text=engine==null?W("askfolder"):plan==null?"":pending?String.Format(W("download"),plan.downloadBytes/1048576.0):W("uptodate");MainAction.Invalidate();FolderButton.Invalidate();}
}
}
