// Stand-in for the VC++ 2008 runtime installer (prerequisites/vcredist2008_x86.exe in the published client): marks
// the runtime installed where RuntimeSupport.Installed() looks, WinSxS/x86_microsoft.vc90.crt_*/msvcr90.dll under
// the Windows folder. Under Mono that is the launcher's working directory, which stubs/run hands on in
// STUB_WINDOWS_DIR. Each run adds a line to the marker; exit code 0.
using System;using System.IO;
class VcRedist {
 static int Main(){
  string dir=Path.Combine(Environment.GetEnvironmentVariable("STUB_WINDOWS_DIR")??Environment.CurrentDirectory,"WinSxS","x86_microsoft.vc90.crt_stand-in");
  Directory.CreateDirectory(dir);File.AppendAllText(Path.Combine(dir,"msvcr90.dll"),"VC++ 2008 runtime stand-in installed "+DateTime.Now.ToString("s")+Environment.NewLine);return 0;}
}
