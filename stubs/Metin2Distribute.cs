// Stand-in for the Metin2 game client (Metin2Distribute.exe): records in started.txt, in its own folder, that it
// ran, with the locale.cfg line and the window lines of metin2.cfg that it found.
using System;using System.IO;using System.Linq;
class Game {
 static void Main(){
  string dir=AppDomain.CurrentDomain.BaseDirectory,locale=Path.Combine(dir,"locale.cfg"),cfg=Path.Combine(dir,"metin2.cfg");
  var window=File.Exists(cfg)?File.ReadAllLines(cfg).Where(l=>new[]{"WINDOWED","BORDERLESS","MAXIMIZED","WIDTH","HEIGHT"}.Contains(l.Split(' ')[0])):new string[0];
  File.AppendAllText(Path.Combine(dir,"started.txt"),DateTime.Now.ToString("s")+" started; locale.cfg: "+(File.Exists(locale)?File.ReadAllText(locale).Trim():"none")+"; metin2.cfg: "+String.Join(", ",window)+Environment.NewLine);}
}
