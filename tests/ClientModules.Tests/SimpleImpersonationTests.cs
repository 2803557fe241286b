using System;
using SimpleImpersonation;
using Xunit;

namespace ClientModules.Tests
{
    public class SimpleImpersonationTests
    {
        [Fact]
        public void User_names_with_a_domain_are_split()
        {
            Assert.Equal(@"CORP\bob", new UserCredentials(@"CORP\bob", "pw").ToString());
            Assert.Equal(@"corp.example\bob", new UserCredentials("bob@corp.example", "pw").ToString());
            Assert.Equal("bob", new UserCredentials("bob", "pw").ToString());
            Assert.Throws<ArgumentException>(() => new UserCredentials("", "pw"));
        }

        [Fact]
        public void Without_LogonUser_the_action_never_runs()
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) return;
            bool ran = false;
            Assert.Throws<ImpersonationException>(() => Impersonation.RunAsUser(new UserCredentials("bob", "pw"), LogonType.Interactive, () => ran = true));
            Assert.False(ran);
        }
    }
}
