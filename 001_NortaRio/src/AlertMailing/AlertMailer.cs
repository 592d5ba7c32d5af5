using System;
using System.Diagnostics;
using System.Net.Mail;
namespace AlertMailing
{
    /// <summary>
    /// Sends alert e-mails, with a cap on the number of messages per calendar day.
    /// </summary>
    internal class AlertMailer
    {
        public Licensing.LicenseManager Settings;
        public TraceSource Log;
        private uint messageCount;
        private uint messagesPerRate;
        /// <summary>
        /// This starts at DateTime.MinValue, so the first SendMail call always passes the new-day
        /// check and logs a reset.
        /// </summary>
        private DateTime lastResetDay;

        public AlertMailer(Licensing.LicenseManager settings, TraceSource log)
        {
            Settings = settings;
            Log = log;
            messagesPerRate = 10;
            messageCount = 0;
        }
        
        public void SendMail(string msg_to, string msg_subj, string msg_body, int rate_min)
        {
            DateTime cur_time = DateTime.Today;
            if (cur_time > lastResetDay)
            {
                Log.TraceEvent(TraceEventType.Information, 1, "New day. Reset daily messages = " + messageCount.ToString());
                messageCount = 0;
                lastResetDay = cur_time;
            }

            // The cap is rate_min * 10, and a message is suppressed only once the count exceeds
            // it. With rate_min = 1, eleven messages go out per day. With rate_min = 0, one
            // message goes out. A negative rate_min suppresses every message.
            if (messageCount > (rate_min * messagesPerRate))
            {
                Log.TraceEvent(TraceEventType.Information, 1, "Suppress sending mail, message count hit = " + (rate_min * messagesPerRate));
                return;
            }
            // The count is raised before the send is attempted, so failed sends still count
            // against the daily cap.
            messageCount++;
            Log.TraceEvent(TraceEventType.Information, 1, "Message " + messageCount.ToString() + " Sending mail: to: " + msg_to + " subj: " + msg_subj + " body: " + msg_body.Replace('\n', ' '));
            MailMessage message = new MailMessage();
            message.From = new MailAddress("fenrolin@publisher.example", Environment.MachineName);
            message.To.Add(new MailAddress(msg_to));
            message.Subject = msg_subj;
            message.Body = msg_body;

            // Settings are reloaded on every send, so a change to the SMTP host takes effect
            // without restarting the service.
            Settings.LoadSettings();
            // ProductKey is used here as the SMTP host name.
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
