/*
 * Calls Program's private static SetStartup and IsStartup by reflection against the real
 * current-user Run key. The test checks the quoted executable path with --tray, then puts back
 * whatever value existed before, even when an assertion fails.
 */
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace ZenreRel.Tests
{
    public class StartupTests
    {
        const string RUN = @"Software\Microsoft\Windows\CurrentVersion\Run";

        static object Call(string name, params object[] args) =>
            typeof(Program).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

        [Fact]
        public void Toggle_writes_and_removes_the_run_value()
        {
            var before = Registry.CurrentUser.OpenSubKey(RUN)?.GetValue("ZenreRel");
            try {
                Call("SetStartup", true);
                Assert.True((bool)Call("IsStartup"));
                Assert.Equal("\"" + Application.ExecutablePath + "\" --tray",
                    Registry.CurrentUser.OpenSubKey(RUN).GetValue("ZenreRel"));
                Call("SetStartup", false);
                Assert.False((bool)Call("IsStartup"));
            } finally {
                // CreateSubKey opens the key or creates it. DeleteValue with false does not throw
                // when the value is already absent.
                using (var k = Registry.CurrentUser.CreateSubKey(RUN))
                    if (before != null) k.SetValue("ZenreRel", before); else k.DeleteValue("ZenreRel", false);
            }
        }
    }
}
