// Stand-in for Gallavia's update server, part 1: the publisher. Turns a client folder into a feed folder with the
// launcher's own Release, ClientFile, Bundle and Data.Sign: release.json, files/<sha256> for every file and, when
// asked, for a base bundle (a zip of the folder with its file list). Served by server.py.
// Usage: mono publish.exe <client folder> <feed folder> <sequence> <private key xml> [bundle]
using System;using System.IO;using System.IO.Compression;using System.Linq;using Gallavia;
class Publisher {
 static void Main(string[] a){
  string src=Path.GetFullPath(a[0]).TrimEnd('/'),feed=a[1];long seq=long.Parse(a[2]);Directory.CreateDirectory(Path.Combine(feed,"files"));
  var r=new Release{sequence=seq,version="1.0."+seq,publishedUtc=DateTime.UtcNow.ToString("s")+"Z"};
  r.notes["en"]="Release "+r.version+" of the stand-in client.";r.notes["de"]="Version "+r.version+" des Stand-in-Clients.";r.notes["fr"]="Version "+r.version+" du client de substitution.";
  foreach(string f in Directory.GetFiles(src,"*",SearchOption.AllDirectories).OrderBy(f=>f,StringComparer.Ordinal)){byte[] b=File.ReadAllBytes(f);string h=Data.Sha(b);File.WriteAllBytes(Path.Combine(feed,"files",h),b);r.files.Add(new ClientFile{path=f.Substring(src.Length+1),sha256=h,size=b.Length});}
  if(a.Length>4&&a[4]=="bundle"){string zip=Path.Combine(feed,"bundle.zip");File.Delete(zip);using(ZipArchive z=ZipFile.Open(zip,ZipArchiveMode.Create))foreach(ClientFile f in r.files)z.CreateEntryFromFile(Path.Combine(src,f.path),f.path);
   r.bundle=new Bundle{sha256=Data.HashFile(zip),size=new FileInfo(zip).Length,files=r.files};File.Copy(zip,Path.Combine(feed,"files",r.bundle.sha256),true);File.Delete(zip);}
  File.WriteAllBytes(Path.Combine(feed,"release.json"),Data.Sign(r,File.ReadAllText(a[3])));
  Console.WriteLine("Published release "+seq+" ("+r.version+"): "+r.files.Count+" files"+(r.bundle!=null?" and a base bundle":"")+".");}
}
