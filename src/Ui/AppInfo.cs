/*
 * Supplies the program name, the executable path, a three-part version, and window titles built
 * from them.
 */
using System;
using System.Diagnostics;
using System.Reflection;

namespace SupportConsole.Ui
{
    public static class AppInfo
    {
        public const string Name = "원격지원 관리";

        private static string _version;

        public static string ExePath
        {
            get
            {
                // Tries the process main module first, then the assembly location, and returns ""
                // if both throw.
                try { return Process.GetCurrentProcess().MainModule.FileName; }
                catch (Exception) { }
                try { return Assembly.GetExecutingAssembly().Location; }
                catch (Exception) { return ""; }
            }
        }

        public static string Version
        {
            get
            {
                if (_version != null) return _version;
                var v = Assembly.GetExecutingAssembly().GetName().Version;
                _version = v == null
                    ? "0.0.0"
                    : string.Format("{0}.{1}.{2}", v.Major, v.Minor, v.Build);
                return _version;
            }
        }

        public static string WindowTitle(string screen)
        {
            var 기본제목 = Name + " v" + Version;
            return string.IsNullOrEmpty(screen) ? 기본제목 : 기본제목 + " - " + screen;
        }
    }
}
