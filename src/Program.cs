/*
 * Builds the main window over a new ProductAdapter and default settings, and runs it.
 */
using System.Windows.Forms;
namespace BrowserForgeUltimate;
public static class Program
{
 public static MainWindow CreateWindow()=>new(new ProductAdapter(),new ForgeSettings());
 [STAThread] public static void Main(){Application.EnableVisualStyles();Application.Run(CreateWindow());}
}
