/*
 * Serves resources embedded in the running assembly under the "Gallavia." name prefix, and caches
 * decoded bitmaps and their opaque bounds in static dictionaries that are never cleared. Draw uses
 * both caches to paint either a whole image or only its visible area, and Words resolves
 * translated text from the embedded languages.json.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Diagnostics.CodeAnalysis;
namespace Gallavia {
/// <summary>
/// Defaults to English, a maximized window and no explicit language choice yet.
/// </summary>
public class Preferences { public string clientDirectory, language="en"; public bool maximized=true, languageChosen; }
public static class Assets {
    static Dictionary<string,Bitmap> images=new Dictionary<string,Bitmap>();
    static Dictionary<string,Rectangle> bounds=new Dictionary<string,Rectangle>();
    public static string Text(string name) { using (Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream("Gallavia."+name)) using (StreamReader r=new StreamReader(s,Encoding.UTF8)) return r.ReadToEnd(); }
    /// <summary>
    /// Copying into a new Bitmap lets the resource stream and the temporary Image be disposed,
    /// since a GDI+ image needs its source stream to stay open. The cached instance is shared, so
    /// callers must not dispose it.
    /// </summary>
    public static Bitmap Image(string name) { Bitmap b; if (images.TryGetValue(name,out b)) return b; using (Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream("Gallavia."+name)) using (System.Drawing.Image i=System.Drawing.Image.FromStream(s)) b=new Bitmap(i); images[name]=b; return b; }
    public static Rectangle Opaque(string name) {
        Rectangle cached; if (bounds.TryGetValue(name,out cached)) return cached;
        Bitmap b=Image(name); int left=b.Width,top=b.Height,right=0,bottom=0;
        System.Drawing.Imaging.BitmapData d=b.LockBits(new Rectangle(0,0,b.Width,b.Height),System.Drawing.Imaging.ImageLockMode.ReadOnly,System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        // Reads each row's alpha byte, at offset 3 of every 32bpp pixel, and keeps pixels above
        // 128. For example, opaque pixels only at x 10..20 and y 5..8 give the rectangle
        // (10,5,11,4).
        try { var row=new byte[b.Width*4]; for(int y=0;y<b.Height;y++){Marshal.Copy(IntPtr.Add(d.Scan0,y*d.Stride),row,0,row.Length);for(int x=0;x<b.Width;x++) if(row[x*4+3]>128){left=Math.Min(left,x);right=Math.Max(right,x);top=Math.Min(top,y);bottom=Math.Max(bottom,y);}}} finally { b.UnlockBits(d); }
        cached=new Rectangle(left,top,right-left+1,bottom-top+1); bounds[name]=cached; return cached;
    }
    public static void Draw(Graphics g,string name,Rectangle dest,bool trim=false) { g.DrawImage(Image(name),dest,trim?Opaque(name):new Rectangle(0,0,Image(name).Width,Image(name).Height),GraphicsUnit.Pixel); }
}
public static class Words {
    static Dictionary<string,Dictionary<string,string>> all=Data.Json().Deserialize<Dictionary<string,Dictionary<string,string>>>(Assets.Text("languages.json"));
    public static readonly string[] Codes={"en","de","fr","es","it","pt","pl","tr","ro","hu","cz","dk","gr","nl","ru"};
    public static readonly string[] Names={"English","Deutsch","Français","Español","Italiano","Português","Polski","Türkçe","Română","Magyar","Čeština","Dansk","Ελληνικά","Nederlands","Русский"};
    /// <summary>
    /// Tries the requested language, then English, then returns the key itself, so an unknown key
    /// is shown verbatim.
    /// </summary>
    public static string Get(string lang,string key) { Dictionary<string,string> d; string v; if (all.TryGetValue(lang,out d) && d.TryGetValue(key,out v)) return v; return all["en"].ContainsKey(key)?all["en"][key]:key; }
}
}
