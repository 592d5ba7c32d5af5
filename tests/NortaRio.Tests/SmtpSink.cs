/*
 * SMTP clients are accepted one at a time on a background thread; every command gets a success
 * reply, and recipients and message bodies are recorded under a lock. Dispose stops the listener,
 * which ends the accept loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace NortaRio.Tests
{
    /// <summary>
    /// An SMTP server on this machine's loopback, at the port of the tests' mailSettings, that
    /// takes every mail and keeps its recipients and text.
    /// </summary>
    class SmtpSink : IDisposable
    {
        public readonly List<string> Recipients = new List<string>();
        public readonly List<string> Mails = new List<string>();
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 2525);

        public SmtpSink()
        {
            // Listening starts before the thread does, so a client connecting right after
            // construction is queued.
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            // Stopping the listener makes the pending accept throw; either exception ends the
            // thread quietly.
            try
            {
                while (true)
                    using (TcpClient client = listener.AcceptTcpClient())
                        Talk(client.GetStream());
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        void Talk(Stream stream)
        {
            var reader = new StreamReader(stream);
            var writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\r\n" };
            writer.WriteLine("220 sink");
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                string verb = line.Split(' ')[0].ToUpperInvariant();
                // From RCPT TO:<name> the text after '<' is kept, with the closing '>' trimmed.
                if (verb == "RCPT")
                    lock (this)
                        Recipients.Add(line.Substring(line.IndexOf('<') + 1).TrimEnd('>'));
                if (verb == "DATA")
                {
                    writer.WriteLine("354 go on");
                    string text = "";
                    // Body lines up to the lone '.' are kept, each ending in a newline, and the
                    // 250 reply below then acknowledges the whole message.
                    while ((line = reader.ReadLine()) != null && line != ".")
                        text += line + "\n";
                    lock (this)
                        Mails.Add(text);
                }
                // EHLO, MAIL and any other verb get 250; QUIT gets 221 and closes the connection.
                writer.WriteLine(verb == "QUIT" ? "221 bye" : "250 ok");
                if (verb == "QUIT")
                    return;
            }
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
