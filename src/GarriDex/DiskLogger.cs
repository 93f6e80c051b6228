using System;
using System.IO;
using Microsoft.Win32;

namespace GarriDex {
    public static class DiskLogger {
        /// <summary>
        /// Logging is off unless HKCU\Software\ValdeTo\GarriDex has a value "Log" equal to "yes" in
        /// any letter case. The key is read again on every call, so changing it takes effect while
        /// the program runs. Entries are appended to JalroBex.log in the roaming application data
        /// folder. Every failure is swallowed, so logging never throws into the caller.
        /// </summary>
        private static void WriteLog(String importance, String text)
        {
            try
            {
                string path;
                string written;
                using (var regkeyJalroBex = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\ValdeTo\\GarriDex"))
                {
                    if (regkeyJalroBex == null)
                        return;
                    if (regkeyJalroBex.GetValue("Log", string.Empty).ToString().ToLowerInvariant() != "yes")
                        return;
                }
                path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalroBex.log");
                written = DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString() + " " +
                          importance +
                          " " + text;
                File.AppendAllText(path, written + Environment.NewLine);
            }
            catch
            {

            }
        }
        public static void Log(String message)
        {
            WriteLog("INF", message);
        }
        public static void LogError(String message)
        {
            WriteLog("ERR", message);
        }
        /// <summary>
        /// The exception and each inner exception are written as separate entries, outermost first,
        /// then an end marker. A null argument writes nothing.
        /// </summary>
        public static void LogException(Exception ex)
        {
            if (ex == null)
            {
                return;
            }

            WriteLog("EXC", ex.GetType().FullName + "\r\n" + ex.Message + "\r\n" + ex.StackTrace + "\r\n");
            while (ex.InnerException != null)
            {
                ex = ex.InnerException;
                WriteLog("EXC", "Inner exception follows:");
                WriteLog("EXC", ex.GetType().FullName + "\r\n" + ex.Message + "\r\n" + ex.StackTrace + "\r\n");
            }

            Log("Exception END");



        }

    }
}
