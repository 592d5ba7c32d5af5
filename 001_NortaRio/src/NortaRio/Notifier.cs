using System;
using System.Net.Mail;
using System.Diagnostics; 

namespace NortaRio
{
    /// <summary>
    /// Sends alert mail, capped per day at 10 times the user count.
    /// </summary>
    class Notifier
    {
        public PTPSettings mySettings;
        public TraceSource trace;
        private UInt32 nEmailsToday; 
        private UInt32 nEmailsLimitPerUser;
        private DateTime Today;
                  
        public Notifier( PTPSettings settings, TraceSource traceIn )
        {
            mySettings = settings;
            trace = traceIn;
            nEmailsLimitPerUser = 10;
            nEmailsToday = 0; 
        }
        /// <summary>
        /// The counter resets when the calendar date advances, and Today starts as
        /// DateTime.MinValue so the first call resets. The test is &gt;=, so no mail above the cap
        /// goes out. For example, with nUsers = 2 the 20th mail is sent and the 21st is dropped.
        /// nUsers of 0 allows no mail.
        /// </summary>
        public void SendEmail(string sTo, string sSubject, string sBody, int nUsers)
        {
            DateTime Now = DateTime.Today;
            if ( Now > Today )
            {
                trace.TraceEvent(System.Diagnostics.TraceEventType.Information, 1, "Resetting Daily Email Counter Previous Day Total: " + nEmailsToday.ToString() );
                nEmailsToday = 0; 
                Today = Now; 
            }
            if (nEmailsToday >= (nUsers * nEmailsLimitPerUser))
            {
                trace.TraceEvent(System.Diagnostics.TraceEventType.Information, 1, "Exceeded Daily Email Limit: " + (nUsers * nEmailsLimitPerUser) );
                return; 
            }
            nEmailsToday += 1 ;
            trace.TraceEvent(System.Diagnostics.TraceEventType.Information, 1, "Sending Email Notification (" + nEmailsToday.ToString() + ") to " + sTo + "     " + sSubject + "     " + sBody.Replace('\n', ' '));
            MailMessage mail = new MailMessage();
            mail.From = new MailAddress("noreply@publisher.example", System.Environment.MachineName);
            mail.To.Add(new MailAddress(sTo));
            mail.Subject = sSubject;
            mail.Body = sBody;
            // Settings are reloaded so an SMTP server change applies without a restart. An empty
            // sSmtpServer makes the SmtpClient fall back to its configured default.
            mySettings.Refresh();
            SmtpClient smtpServer = new SmtpClient(mySettings.sSmtpServer);
            smtpServer.DeliveryMethod = SmtpDeliveryMethod.Network;
            try
            {
                smtpServer.Send(mail);
            }
            catch (System.Exception err)
            {
                // Send failures are only logged, but they still count against the daily cap.
                trace.TraceEvent(System.Diagnostics.TraceEventType.Error, 1,"Exception Sending Email Error: " + err.Message); 
            }
            mail.Dispose();
            smtpServer.Dispose();
            
        }

    }
}
