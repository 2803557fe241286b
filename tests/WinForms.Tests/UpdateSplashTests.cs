using System;
using System.IO;
using System.Reflection;
using QuaneVex.SmartUpdates.UpdateSplash;
using Xunit;

namespace WinForms.Tests
{
    public class UpdateSplashTests
    {
        private static bool EvaluateSignalFile(string content, out bool stillThere)
        {
            MethodInfo evaluate = typeof(UpdateRunner).Assembly.GetType("QuaneVex.SmartUpdates.UpdateSplash.Program")
                .GetMethod("evaluateSignalFile", BindingFlags.NonPublic | BindingFlags.Static);
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".signal");
            File.WriteAllText(path, content);
            try
            {
                bool accepted = (bool)evaluate.Invoke(null, new object[] { path });
                stillThere = File.Exists(path);
                return accepted;
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void SplashRequiredSignalCountsOnlyNearItsTimestamp()
        {
            // ForceRestartManager.restartSystem writes now + 5 minutes in this format.
            string format = "yyyy-MM-ddTHH:mm:ss";
            Assert.True(EvaluateSignalFile(DateTime.Now.AddMinutes(4).ToString(format), out _));
            Assert.True(EvaluateSignalFile(DateTime.Now.AddMinutes(-2).ToString(format), out _));
            Assert.False(EvaluateSignalFile(DateTime.Now.AddMinutes(6).ToString(format), out bool future));
            Assert.True(future);
            // Too old: rejected and removed.
            Assert.False(EvaluateSignalFile(DateTime.Now.AddMinutes(-10).ToString(format), out bool stale));
            Assert.False(stale);
            // RebootNotifyJob writes it empty: a client (no InstallationType "Server") rejects it.
            Assert.False(EvaluateSignalFile(string.Empty, out _));
        }
    }
}
