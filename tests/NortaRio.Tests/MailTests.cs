/*
 * Notifications go through an AdminHandler to a local SmtpSink, and the tests check who gets mail.
 * Only admins with email notification on and the matching alert flag should receive it, and no
 * more than ten a day per listed admin.
 */
using Xunit;

namespace NortaRio.Tests
{
    public class MailTests
    {
        static string Admin(string email, string notify)
        {
            return "<USER><EMAIL>" + email + "</EMAIL>" + notify + "</USER>";
        }

        /// <summary>
        /// Writes admin settings naming the local SMTP server and the given notification users,
        /// then loads those users into a new handler.
        /// </summary>
        static AdminHandler Admins(Share share, params string[] admins)
        {
            System.IO.File.WriteAllText(share.AdminSettings, Share.Admin("<EMAIL><SMTP_SERVER>127.0.0.1</SMTP_SERVER></EMAIL>",
                "<NOTIFICATIONUSER_PAGE><NOTIFICATIONUSERS>" + string.Join("", admins) + "</NOTIFICATIONUSERS></NOTIFICATIONUSER_PAGE>"));
            var handler = new AdminHandler(share.Dir, new Notifier(share.Settings, share.Trace), share.Trace);
            handler.GetAdmins();
            return handler;
        }

        [Theory]
        [InlineData(StatusEvents.EVENT_BINLOW, "discs@example.org")]
        [InlineData(StatusEvents.EVENT_COLORCARTLOW, "carts@example.org")]
        [InlineData(StatusEvents.EVENT_SYSTEMERROR, "errors@example.org")]
        public void AlertIsMailedToEachAdminWhoAsksForIt(StatusEvents alert, string recipient)
        {
            var share = new Share();
            // The last admin asks for every alert but has email notification off, so it is never a
            // recipient.
            AdminHandler admins = Admins(share,
                Admin("discs@example.org", "<NOTIFY_TYPE_EMAIL>true</NOTIFY_TYPE_EMAIL><NOTIFY_ONDISCS>true</NOTIFY_ONDISCS>"),
                Admin("carts@example.org", "<NOTIFY_TYPE_EMAIL>true</NOTIFY_TYPE_EMAIL><NOTIFY_ONCARTS>true</NOTIFY_ONCARTS>"),
                Admin("errors@example.org", "<NOTIFY_TYPE_EMAIL>true</NOTIFY_TYPE_EMAIL><NOTIFY_ONERRORS>true</NOTIFY_ONERRORS>"),
                Admin("quiet@example.org", "<NOTIFY_TYPE_EMAIL>false</NOTIFY_TYPE_EMAIL><NOTIFY_ONDISCS>true</NOTIFY_ONDISCS>"
                    + "<NOTIFY_ONCARTS>true</NOTIFY_ONCARTS><NOTIFY_ONERRORS>true</NOTIFY_ONERRORS>"));

            using (var smtp = new SmtpSink())
            {
                admins.SendNotification(alert, "Alert", "Text");
                // Each alert type reaches only the admin with its flag: low bins go to the discs
                // admin, a low colour cartridge to the carts admin, and system errors to the
                // errors admin.
                Assert.Equal(new[] { recipient }, smtp.Recipients);
            }
        }

        [Fact]
        public void MailsStopAtTenADayForEachAdminListed()
        {
            var share = new Share();
            string wantsCarts = "<NOTIFY_TYPE_EMAIL>true</NOTIFY_TYPE_EMAIL><NOTIFY_ONCARTS>true</NOTIFY_ONCARTS>";
            AdminHandler admins = Admins(share, Admin("a@example.org", wantsCarts), Admin("b@example.org", wantsCarts));

            using (var smtp = new SmtpSink())
            {
                // Eleven alerts to two admins would make 22 recipients; the cap of ten per admin,
                // 20 in total here, drops the eleventh alert.
                for (int i = 0; i < 11; i++)
                    admins.SendNotification(StatusEvents.EVENT_BLACKCARTLOW, "Low Black Ink Level", "Ink Level below warning level of 10");
                Assert.Equal(20, smtp.Recipients.Count);
            }
            // The trace reports the total limit of 20, not the per-admin ten.
            Assert.Contains("Exceeded Daily Email Limit: 20", share.Traced.ToString());
        }
    }
}
