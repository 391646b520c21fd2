/*
 * Looks for an x86 vc90 side-by-side folder holding msvcr90.dll and, when none exists, runs the
 * installer listed in the release plan, quietly and elevated, after checking its SHA-256 against
 * the plan entry.
 */
using System;using System.Diagnostics;using System.IO;using System.Linq;
namespace Gallavia {
public static class RuntimeSupport {
 /// <summary>
 /// Any exception while listing folders counts as not installed.
 /// </summary>
 public static bool Installed(){try{return Directory.EnumerateDirectories(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"WinSxS"),"x86_microsoft.vc90.crt_*").Any(d=>File.Exists(Path.Combine(d,"msvcr90.dll")));}catch{return false;}}
 public static void Ensure(Plan plan,string root){if(Installed())return;const string rel="prerequisites/vcredist2008_x86.exe";var file=plan.release.files.FirstOrDefault(f=>f.path==rel);string path=Safety.Child(root,rel,true);
 if(file==null||!File.Exists(path)||Data.HashFile(path)!=file.sha256)throw new IOException("The required Microsoft runtime installer is missing. Repair the client first.");
 var psi=new ProcessStartInfo(path,"/q /norestart");psi.UseShellExecute=true;psi.Verb="runas";psi.WorkingDirectory=root;
 // Exit codes 3010 and 1638 are accepted as well as 0.
 using(Process p=Process.Start(psi)){p.WaitForExit();if(p.ExitCode!=0&&p.ExitCode!=3010&&p.ExitCode!=1638)throw new IOException("Microsoft runtime installation did not complete.");}
 // A final check catches an install that reported success but is not yet visible.
 if(!Installed())throw new IOException("Restart Windows to finish installing the Microsoft runtime.");}}}
