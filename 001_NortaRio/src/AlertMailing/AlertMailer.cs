/*
 * Sends alert emails under a daily cap that scales with the number of users, and logs each
 * decision to the supplied TraceSource. SendMail first resets the counter when the calendar day
 * has moved past lastResetDay, then checks the cap, then builds the message and sends it over the
 * network. The SMTP host comes from Settings, which is reloaded on every send. Send failures are
 * logged and swallowed, so callers never see an exception from delivery.
 */
using System;
using System.Diagnostics;
using System.Net.Mail;
namespace AlertMailing
{
    internal class AlertMailer
    {
        public Licensing.LicenseManager Settings;
        public TraceSource Log;
        /// <summary>
        /// Messages counted since the last daily reset; it is compared against userCount times
        /// messagesPerUser.
        /// </summary>
        private uint messageCount;
        private uint messagesPerUser;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first SendMail call always takes the reset branch
        /// and records today.
        /// </summary>
        private DateTime lastResetDay;

        public AlertMailer(Licensing.LicenseManager settings, TraceSource log)
        {
            Settings = settings;
            Log = log;
            messagesPerUser = 10;
            messageCount = 0;
        }
        
        public void SendMail(string msg_to, string msg_subj, string msg_body, int userCount)
        {
            // DateTime.Today has no time part, so the comparison below changes only once per
            // calendar day, not on every call.
            DateTime cur_time = DateTime.Today;
            if (cur_time > lastResetDay)
            {
                Log.TraceEvent(TraceEventType.Information, 1, "New day. Reset daily messages = " + messageCount.ToString());
                messageCount = 0;
                lastResetDay = cur_time;
            }

            // The cap is userCount * 10, and a message is suppressed only once the count exceeds
            // it. With userCount = 1, eleven messages go out per day. With userCount = 0, one
            // message goes out. A negative userCount suppresses every message.
            if (messageCount > (userCount * messagesPerUser))
            {
                Log.TraceEvent(TraceEventType.Information, 1, "Suppress sending mail, message count hit = " + (userCount * messagesPerUser));
                return;
            }
            // The counter rises before the send is attempted, so a message that fails to deliver
            // still counts toward the cap.
            messageCount++;
            // Newlines in the body are replaced with spaces so each log entry stays on one line.
            Log.TraceEvent(TraceEventType.Information, 1, "Message " + messageCount.ToString() + " Sending mail: to: " + msg_to + " subj: " + msg_subj + " body: " + msg_body.Replace('\n', ' '));
            MailMessage message = new MailMessage();
            message.From = new MailAddress("fenrolin@publisher.example", Environment.MachineName);
            message.To.Add(new MailAddress(msg_to));
            message.Subject = msg_subj;
            message.Body = msg_body;

            // LoadSettings runs before ProductKey is read, and ProductKey is then passed to
            // SmtpClient as the host name.
            Settings.LoadSettings();
            SmtpClient sc = new SmtpClient(Settings.ProductKey);  // get smpt addr from config

            sc.DeliveryMethod = SmtpDeliveryMethod.Network;    //network method 
            try
            {
                sc.Send(message);
            }
            catch (Exception ex)
            {
                Log.TraceEvent(TraceEventType.Error, 1, "Error sending EMail: " + ex.Message);
            }
        }
    }
}
