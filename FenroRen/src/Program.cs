/*
 * Starts a Windows Forms app: it installs the RuntimeSafety handlers, hooks assembly resolution,
 * sets up visual styles, then runs MainForm until it closes. When the runtime cannot find one of
 * eight listed library assemblies, the resolver loads the same-named DLL from the application's
 * base directory.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Text.Json;

namespace FenroRen
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            RuntimeSafety.InstallGlobalHandlers();
            // Hooked before any form is created, so later loads of these libraries can reach the
            // resolver.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveLocalWin7Dependency;
            Application.EnableVisualStyles();
            // Windows Forms requires this before any control exists.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }

        private static System.Reflection.Assembly ResolveLocalWin7Dependency(object sender, ResolveEventArgs args)
        {
            try
            {
                // The name ignores version, so any requested version maps to the one local file.
                var name = new System.Reflection.AssemblyName(args.Name).Name;
                if (string.IsNullOrWhiteSpace(name)) return null;
                string file;
                switch (name)
                {
                    case "System.Runtime.CompilerServices.Unsafe": file = "System.Runtime.CompilerServices.Unsafe.dll"; break;
                    case "System.Memory": file = "System.Memory.dll"; break;
                    case "System.Buffers": file = "System.Buffers.dll"; break;
                    case "System.Numerics.Vectors": file = "System.Numerics.Vectors.dll"; break;
                    case "System.Threading.Tasks.Extensions": file = "System.Threading.Tasks.Extensions.dll"; break;
                    case "Microsoft.Bcl.AsyncInterfaces": file = "Microsoft.Bcl.AsyncInterfaces.dll"; break;
                    case "System.Text.Encodings.Web": file = "System.Text.Encodings.Web.dll"; break;
                    case "System.Text.Json": file = "System.Text.Json.dll"; break;
                    // Returning null lets the runtime report its normal load failure.
                    default: return null;
                }
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);
                return File.Exists(path) ? System.Reflection.Assembly.LoadFrom(path) : null;
            }
            catch { return null; }
        }
    }
}
