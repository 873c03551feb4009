/*
 * Finds an .ico file in an assets folder beside the program and loads it once, reusing the same
 * Icon afterwards. ApplyTo sets that icon on a form, and if the search or the load fails, the form
 * keeps its current icon.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace FenroRen
{
    internal static class AppIconHelper
    {
        /// <summary>
        /// Set only after a successful load. A failed search leaves it null, so the next call
        /// searches the disk again.
        /// </summary>
        private static Icon? _cachedIcon;

        public static Icon? LoadIcon()
        {
            if (_cachedIcon != null) return _cachedIcon;

            try
            {
                var baseDir = AppContext.BaseDirectory;
                // The base directory and the startup path can differ, so both are searched, with
                // CymeZoReader.ico preferred over icon.ico.
                var candidates = new[]
                {
                    Path.Combine(baseDir, "assets", "CymeZoReader.ico"),
                    Path.Combine(baseDir, "assets", "icon.ico"),
                    Path.Combine(Application.StartupPath, "assets", "CymeZoReader.ico"),
                    Path.Combine(Application.StartupPath, "assets", "icon.ico")
                };

                // The first path that exists wins. If that file exists but cannot be loaded, the
                // exception lands in the empty catch, so the later candidates are not tried.
                foreach (var candidate in candidates)
                {
                    if (File.Exists(candidate))
                    {
                        _cachedIcon = new Icon(candidate);
                        return _cachedIcon;
                    }
                }
            }
            catch { }
            return null;
        }

        public static void ApplyTo(Form form)
        {
            try
            {
                var icon = LoadIcon();
                if (icon != null) form.Icon = icon;
            }
            catch { }
        }
    }
}
