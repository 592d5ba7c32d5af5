/*
 * PTPSettings is checked in two ways: AdjustJobSubmissionCounter rewriting JOB_GATEWAY in the
 * service settings, and the defaults kept when the admin settings file is missing.
 */
using System.IO;
using System.Xml;
using Xunit;

namespace NortaRio.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Without reset the count goes up by one and stops at 5, so 3 gives 4 and 5 stays 5; a
        /// reset sets 5 from any value, here 1.
        /// </summary>
        [Theory]
        [InlineData("3", false, "4")]
        [InlineData("5", false, "5")]
        [InlineData("1", true, "5")]
        public void JobGatewayCountsJobsUpToFive(string before, bool reset, string after)
        {
            var share = new Share();
            File.WriteAllText(share.ServiceSettings, "<PTP_SERVICE><JOB_GATEWAY>" + before + "</JOB_GATEWAY></PTP_SERVICE>");

            share.Settings.AdjustJobSubmissionCounter(reset);

            var settings = new XmlDocument();
            settings.Load(share.ServiceSettings);
            Assert.Equal(after, settings.SelectSingleNode("/PTP_SERVICE/JOB_GATEWAY").InnerText);
        }

        [Fact]
        public void MissingAdminSettingsLeaveTheDefaults()
        {
            var share = new Share();
            File.Delete(share.AdminSettings);

            PTPSettings settings = share.Settings;

            // The missing file is traced with a backslash-joined path, and the disc and cart
            // warning levels keep 2 and 10.
            Assert.Contains("PTPSettingsRefresh: Exception loading " + share.Dir + @"\PTAdminSettings.xml", share.Traced.ToString());
            Assert.Equal(2, settings.nDiscWarnLevel);
            Assert.Equal(10, settings.nCartWarnLevel);
        }
    }
}
