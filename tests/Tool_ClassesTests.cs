/*
 * Checks three helpers against the real environment: CRegistry against the current user's
 * registry, LogWriter against a log file beside the test assembly, and TaskKill against two copies
 * of a sleep program started under random names.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace WelreLix.Tests
{
    public class Tool_ClassesTests
    {
        [Fact]
        public void CRegistry_deletes_the_old_values_and_writes_a_bool_as_text()
        {
            // The empty subkey name refers to the base key, as the check below reads it through
            // Software\PELRAVEL_LED_Updater.
            CRegistry.SetKeyValue("", "Old_Value", "1", RegistryValueKind.String);
            Assert.True(CRegistry.IsKeyExist(""));

            CRegistry.DeleteAllKey("");
            Assert.False(CRegistry.IsKeyExist(""));
            CRegistry.SetKeyValue("", "UpdateFW", true, RegistryValueKind.String);

            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\PELRAVEL_LED_Updater"))
            {
                // Only UpdateFW remains, which shows DeleteAllKey removed Old_Value, and the bool
                // was stored as the string True.
                Assert.Equal(new[] { "UpdateFW" }, key.GetValueNames());
                Assert.Equal("True", key.GetValue("UpdateFW"));
            }
        }

        [Fact]
        public void LogWriter_appends_a_line_a_call_in_the_executable_folder()
        {
            var path = Path.Combine(Path.GetDirectoryName(typeof(LogWriter).Assembly.Location), "LogWriter_Test.log");
            // The file is seeded with one line first, so the count of three shows LogWriter
            // appends instead of overwriting, one line per call.
            File.WriteAllText(path, "old line" + Environment.NewLine);
            var log = new LogWriter("LogWriter_Test.log");

            log.Log_Write("// first");
            log.Log_Write("// second");

            var lines = File.ReadAllLines(path);
            Assert.Equal(3, lines.Length);
            Assert.Equal("old line", lines[0]);
            Assert.EndsWith(" // first", lines[1]);
            Assert.EndsWith(" // second", lines[2]);
        }

        [Fact]
        public void Taskkill_ends_the_named_process_only()
        {
            // Random eight-character names keep the kill from reaching any other process; only the
            // first name is passed, with .exe appended.
            var names = new[] { "tk" + Guid.NewGuid().ToString("N").Substring(0, 8), "tk" + Guid.NewGuid().ToString("N").Substring(0, 8) };
            var processes = new Process[2];
            for (var i = 0; i < 2; i++)
            {
                var copy = Path.Combine(Path.GetTempPath(), names[i]);
                File.Copy("/bin/sleep", copy, true);
                processes[i] = Process.Start(copy, "60");
            }
            try
            {
                TaskKill.Taskkill(names[0] + ".exe");

                Assert.True(processes[0].WaitForExit(5000));
                Assert.False(processes[1].HasExited);
            }
            finally
            {
                // The second copy must still be running, so it is killed here whatever the
                // assertions did.
                processes[1].Kill();
            }
        }
    }
}
