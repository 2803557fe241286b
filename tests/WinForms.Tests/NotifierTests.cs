using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using QuaneVex.Notifier.UserControls;
using Xunit;

namespace WinForms.Tests
{
    public class NotifierTests
    {
        private static int RunMain(params string[] args)
        {
            MethodInfo main = typeof(ForceRestartUC).Assembly.GetType("QuaneVex.Notifier.Program")
                .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            try
            {
                return (int)main.Invoke(null, new object[] { args });
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        [Fact]
        public void BadCommandLinesEndWithCodeOneBeforeAnyWindow()
        {
            Assert.Equal(1, RunMain());
            Assert.Equal(1, RunMain("reboot", "ACME"));
            // forceReboot needs restart time, allowDelay, allowClose and delay options as well.
            Assert.Equal(1, RunMain("forceReboot", "ACME", "+49 30 1", "12/13/2026 18:00:00", "True", "True"));
            // allowDelay and allowClose go through bool.Parse.
            Assert.Throws<FormatException>(() => RunMain("forceReboot", "ACME", "+49 30 1", "x", "yes", "True", ""));
        }

        [Fact]
        public void DelayOptionsAreReadAsForceRestartManagerWritesThem()
        {
            // ForceRestartManager.convertDelayOptionsToString: each TimeSpan followed by ';'.
            Assert.Equal(new[] { TimeSpan.FromMinutes(10), TimeSpan.FromHours(1) }, ForceRestartUC.ParseDelayOptions("00:10:00;01:00:00;"));
            Assert.Equal(new[] { TimeSpan.FromHours(2) }, ForceRestartUC.ParseDelayOptions("junk;00:00:00;02:00:00"));
            Assert.Empty(ForceRestartUC.ParseDelayOptions(""));
        }

        [Fact]
        public void PostponeWritesTheTimeThatPatchManagementReadsBack()
        {
            string path = ForceRestartUC.ResultFilePath;
            string kept = File.Exists(path) ? File.ReadAllText(path) : null;
            CultureInfo culture = CultureInfo.CurrentCulture;
            try
            {
                var now = new DateTime(2026, 12, 13, 18, 0, 0);
                DateTime planned = ForceRestartUC.Postpone(now.AddMinutes(10), TimeSpan.FromHours(1), now);
                Assert.Equal(now.AddMinutes(70), planned);

                // 329 ForceRestartManager.Timer_Elapsed: File.ReadAllText, then DateTime.TryParse in
                // the service's culture, which need not be the user's.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                Assert.True(DateTime.TryParse(File.ReadAllText(path), out DateTime read));
                Assert.Equal(planned, read);

                // A planned time already past counts from now.
                Assert.Equal(now.AddMinutes(10), ForceRestartUC.Postpone(now.AddMinutes(-5), TimeSpan.FromMinutes(10), now));
                Assert.Equal(TimeSpan.Zero, ForceRestartUC.Remaining(DateTime.MinValue, now));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
                if (kept == null) File.Delete(path); else File.WriteAllText(path, kept);
            }
        }
    }
}
