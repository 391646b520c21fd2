using System;using System.Windows.Forms;
namespace Gallavia {
public static class Launcher {
 [STAThread] public static void Main(){Application.EnableVisualStyles();Application.Run(new Form());}
}}
