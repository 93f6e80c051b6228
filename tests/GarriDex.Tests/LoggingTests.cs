/*
 * Logging is switched on and off through the "Log" value under the current user's GarriDex
 * registry key. The test checks that DiskLogger writes to JalroBex.log in the roaming application
 * data folder only while that value reads "YES".
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace GarriDex.Tests
{
    public class LoggingTests
    {
        [Fact]
        public void LogIsWrittenOnlyWhenTheRegistrySaysSo()
        {
            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalroBex.log");
            // Random GUIDs make each message unique, so lines left in the log by earlier runs
            // cannot match.
            string quiet = Guid.NewGuid().ToString();
            string logged = Guid.NewGuid().ToString();
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\ValdeTo\\GarriDex"))
            {
                // Removing the value first (false: no error if it is absent) puts logging in its
                // off state before the first call.
                key.DeleteValue("Log", false);
                DiskLogger.Log(quiet);
                key.SetValue("Log", "YES");
                DiskLogger.Log(logged);
                // Both the outer exception and its inner one are expected in the log, each with an
                // "EXC" prefix and its full type name.
                DiskLogger.LogException(new InvalidOperationException("outer", new ArgumentException("inner")));
                key.DeleteValue("Log");
            }

            string text = File.ReadAllText(log);
            Assert.DoesNotContain(quiet, text);
            Assert.Contains("INF " + logged, text);
            Assert.Contains("EXC System.InvalidOperationException", text);
            Assert.Contains("EXC System.ArgumentException", text);
        }
    }
}
