/*
 * Checks the sending side of Service1. sendEmail delivers queued Conversation_Master mails over
 * SMTP, and sendSMS calls the queue's HTTP SMS API. Small loopback servers receive what the
 * service sends: a minimal SMTP responder records one message, and an HttpListener captures one
 * request. The tests then parse what arrived and read the status and try count written back to
 * Conversation_Master.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using MimeKit;
using Xunit;

namespace QUANERIX.Tests
{
    public class OutgoingTests : ServiceTest
    {
        /// <summary>
        /// Binding to port 0 lets the system pick an unused port. The listener is then stopped, so
        /// nothing answers there until something else binds it. The retry test relies on
        /// connections to it failing, and the SMS test reuses the number for its HTTP listener.
        /// </summary>
        static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // an SMTP server on loopback that takes one mail
        static Task<string> ReceiveOneMail(TcpListener listener)
        {
            // Runs on a worker thread, so the accept can wait while sendEmail runs on the test
            // thread.
            return Task.Run(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                using (StreamReader reader = new StreamReader(client.GetStream()))
                using (StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
                {
                    StringBuilder data = new StringBuilder();
                    // Answers every command with 250. After DATA it replies 354 and gathers lines
                    // up to the lone "." that ends the message, and the 250 that follows
                    // acknowledges that message. The loop stops at QUIT or when the client closes
                    // the stream, and the returned text is the raw message with headers, which
                    // MimeKit can parse.
                    writer.WriteLine("220 localhost");
                    for (string line = reader.ReadLine(); line != null && !line.StartsWith("QUIT"); line = reader.ReadLine())
                    {
                        if (line.StartsWith("DATA"))
                        {
                            writer.WriteLine("354 go on");
                            for (string text = reader.ReadLine(); text != "."; text = reader.ReadLine())
                            {
                                data.AppendLine(text);
                            }
                        }
                        writer.WriteLine("250 ok");
                    }
                    writer.WriteLine("221 bye");
                    return data.ToString();
                }
            });
        }

        // a reply to ticket TKT000001, queued as the auto-reply is, after the customer's mail <q1@customer.test>
        void QueueReply(int smtpPort)
        {
            // The port given here becomes the send account's outgoing port, so sendEmail connects
            // to it.
            SeedQueue("IMAP", "support@example.test", 143, smtpPort);
            AddTicket("TKT000001", DateTime.Now);
            // Conversation 1 is the customer's mail, whose Message-ID the reply should reference.
            // With a fresh database, the reply saved next becomes conversation 2.
            db.ExecuteCommand("INSERT INTO Conversation_Master(ticket_unique_id,Ticket_Id,queue_id,Account_Id,email_message_id,email_status) VALUES (1,'TKT000001',1,1,'<q1@customer.test>','none')");
            // The subject still holds the ##ticketid## placeholder, which must be filled in by the
            // time the mail goes out.
            db.saveReplyEmail("1", "TKT000001", "Reply", "1", "support@example.test", "ann@customer.test", "Re: ##ticketid## Printer down", "<p>Fixed</p>", "NEW", "1", "0", "1", "1", "", "", "", "");
        }

        [Fact]
        public void QueuedMailGoesOutWithReferencesAndAttachement()
        {
            // The listener starts before the reply is queued, so its port can go into the send
            // account and the first connection is not refused.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task<string> received = ReceiveOneMail(listener);
            QueueReply(((IPEndPoint)listener.LocalEndpoint).Port);
            // The stored path starts with ~ and uses backslashes. The file is written where the
            // test expects that path to resolve, under the Attachement folder.
            db.ExecuteCommand("INSERT INTO Conversation_Attachements(Conversation_Id,Attachement_Name,Content_Type,Attachement_FilePath) VALUES (2,'report.txt','text/plain','~\\attachement\\2\\report.txt')");
            Directory.CreateDirectory("Attachement/attachement/2");
            File.WriteAllText("Attachement/attachement/2/report.txt", "done");

            service.sendEmail();

            // Waits up to ten seconds for the mail, so a missing send fails instead of hanging.
            Assert.True(received.Wait(10000));
            listener.Stop();
            MimeMessage mail = MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(received.Result)));
            Assert.Equal("Re: TKT000001 Printer down", mail.Subject);
            Assert.Contains("<p>Fixed</p>", mail.HtmlBody);
            Assert.Contains("q1@customer.test", mail.References);
            Assert.Equal("report.txt", mail.Attachments.Single().ContentDisposition.FileName);
            Assert.Equal("SEND", Row("SELECT Email_Status FROM Conversation_Master WHERE Conversation_Id=2")[0]);
        }

        [Fact]
        public void MailThatCannotBeSentIsTriedAgain()
        {
            // Nothing listens on this port, so every send attempt fails.
            QueueReply(FreePort());

            service.sendEmail();
            service.sendEmail();

            // Each failed run counts a try and leaves the mail in ERROR. The second run picks it
            // up again, which gives two tries.
            AssertStatusAndTries("ERROR", 2, Row("SELECT Email_Status,No_Of_Try FROM Conversation_Master WHERE Conversation_Id=2"));
        }

        /// <summary>
        /// Column 0 is the status and column 1 the try count.
        /// </summary>
        static void AssertStatusAndTries(string status, int tries, System.Data.DataRow row)
        {
            Assert.Equal(status, row[0]);
            Assert.Equal(tries, Convert.ToInt32(row[1]));
        }

        [Fact]
        public void QueuedSmsGoesToTheQueueSmsApi()
        {
            int port = FreePort();
            HttpListener http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            http.Start();
            // Takes exactly one request and closes the response, so the service's HTTP call
            // completes.
            Task<HttpListenerRequest> request = Task.Run(() =>
            {
                HttpListenerContext context = http.GetContext();
                context.Response.Close();
                return context.Request;
            });
            SeedQueue("IMAP", "support@example.test", 143, 25);
            // The API URL is a template in which ##mobile## and ##message## are replaced for each
            // row.
            db.ExecuteCommand("UPDATE queue_master SET sms_api='http://127.0.0.1:" + port + "/send?to=##mobile##&text=##message##'");
            // The ampersand checks that the message is encoded into the query string; left raw, it
            // would cut the text parameter short.
            db.ExecuteCommand("INSERT INTO Conversation_Master(queue_id,Phone_No,sms_conversation,SMS_Status) VALUES (1,'+15550100','TKT000001 waits & waits','NEW')");
            // This row has an empty phone number and is expected to end as Invalid Phone No while
            // still counting a try.
            db.ExecuteCommand("INSERT INTO Conversation_Master(queue_id,Phone_No,sms_conversation,SMS_Status) VALUES (1,'','TKT000002 waits','NEW')");

            service.sendSMS();

            Assert.True(request.Wait(10000));
            http.Stop();
            Assert.Equal("+15550100", request.Result.QueryString["to"]);
            // HttpListener decodes the query string, so the full text must arrive unchanged.
            Assert.Equal("TKT000001 waits & waits", request.Result.QueryString["text"]);
            AssertStatusAndTries("SEND", 1, Row("SELECT SMS_Status,No_Of_Try FROM Conversation_Master WHERE Conversation_Id=1"));
            AssertStatusAndTries("Invalid Phone No", 1, Row("SELECT SMS_Status,No_Of_Try FROM Conversation_Master WHERE Conversation_Id=2"));
        }
    }
}
