/*
 * Both copy-protection front ends are expected to refuse every call: each call returns a
 * two-element array of a failure text and an error code, and Authorizer2.Authorized returns false.
 */
using CopyProtection;
using Xunit;

namespace NortaRio.Tests
{
    public class LicenceTests
    {
        [Fact]
        public void CopyProtectionRefusesEveryCall()
        {
            Assert.Equal(new[] { "FAIL", "One of the support DLLs in this folder is for a different product. Run setup again" },
                Authorizer.CheckAuthorization());
            Assert.Equal(new[] { "FAIL", "-68" }, Authorizer.ActivateOnline("license", "", 0));
            Assert.Equal(new[] { "FAIL", "-3" }, Authorizer.ActivateLocally("unlock"));
            Assert.Equal(new[] { "FAIL", "-68" }, Authorizer.DeActivate("license", "", 0));
            Assert.Equal(new[] { "FAIL", "Error -21" }, Authorizer.GetInstallID());
        }

        [Fact]
        public void Authorizer2RefusesEveryCall()
        {
            // Authorizer2 puts its error description first and the bare code second, whereas
            // Authorizer puts FAIL first and the code or message second.
            Assert.False(Authorizer2.Authorized());
            Assert.Equal(new[] { "Error OnlineActivate. Error Code=", "-68" }, Authorizer2.ActivateOnline("license", "", 0));
            Assert.Equal(new[] { "Error Local Activate. Error Code=", "-3" }, Authorizer2.ActivateLocally("unlock"));
            Assert.Equal(new[] { "Error OnlineDeActivate. Error Code=", "-68" }, Authorizer2.DeActivate("license", "", 0));
            Assert.Equal(new[] { "Error Retrieving Installation ID. Error Code=", "-21" }, Authorizer2.GetInstallID());
        }
    }
}
