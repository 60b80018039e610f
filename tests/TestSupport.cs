/*
 * ServiceTest gives each test a fresh Service1, a FunctionClass for seeding and querying, and
 * helpers that insert a queue and tickets and read rows, counts and trace files. MailServer runs a
 * Dovecot instance that the incoming-mail tests deliver to and inspect over IMAP. Tests run one at
 * a time because they share the current directory, the database file, the working folders, the
 * static UnlockedByTest switch and fixed mail ports.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MailKit.Net.Imap;
using MimeKit;
using QUANERIX;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QUANERIX.Tests
{
    // Each test starts from a new database and empty folders, with the Chilkat stand-in unlocked.
    public abstract class ServiceTest
    {
        protected readonly Service1 service;
        protected readonly FunctionClass db = new FunctionClass();

        protected ServiceTest()
        {
            // Sets the working directory so the relative paths the tests use, such as the database
            // file, Tracing and Email, point into the test output folder.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            File.Delete("QUANERIX.Tests.db");
            foreach (string folder in new[] { "Tracing", "Email", "Attachement" })
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
            // Reset here because one test turns it off.
            Chilkat.LicensedComponent.UnlockedByTest = true;
            service = new Service1();
        }

        // queue 1 with mailbox (and send account) 1
        protected void SeedQueue(string serverType, string user, int incomingPort, int outgoingPort)
        {
            // All ids come out as 1 in the fresh database, and the tests hard-code them. The user
            // name selects the Dovecot mailbox, the password matches the server's static password,
            // and both mail servers point to loopback.
            db.ExecuteCommand("INSERT INTO EmailAccount_master(Display_Name,Email_Id,ServerType,IncomingMailServer,Incoming_Port,User_Name,Password,OutgoingMailServer,Outgoing_Port)"
                + " VALUES ('Support','support@example.test','" + serverType + "','127.0.0.1'," + incomingPort + ",'" + user + "','secret','127.0.0.1'," + outgoingPort + ")");
            // DontGenerateTicket lists the sender that the incoming tests expect to be skipped.
            db.ExecuteCommand("INSERT INTO queue_master(name,AutoReplyStop,DontGenerateTicket) VALUES ('Support',1,'blocked@customer.test')");
            db.ExecuteCommand("INSERT INTO queue_account_master(queue_id,default_account_id,send_account_id) VALUES (1,1,1)");
        }

        // an open ticket of queue 1
        protected void AddTicket(string ticketId, DateTime lastUpdatedOn)
        {
            db.ExecuteCommand("INSERT INTO Ticket_Master(Ticket_Id,queue_id,priority_id,status_id,[From],Subject,customer_name,Happy_Code,last_updated_on) VALUES ('"
                + ticketId + "',1,1,1,'ann@customer.test','Printer down','Ann','HAPPY1','" + lastUpdatedOn.ToString("yyyy-MM-dd HH:mm:ss") + "')");
        }

        protected DataRow Row(string sql)
        {
            // Single throws unless the query returns exactly one row, so each read also checks
            // that the row is unique.
            return db.GetData(sql).Rows.Cast<DataRow>().Single();
        }

        protected int Count(string sql)
        {
            // Callers pass whatever follows FROM: a table, optionally with an alias, joins and a
            // WHERE clause.
            return Convert.ToInt32(db.ExecuteScalar("SELECT COUNT(*) FROM " + sql));
        }

        protected string Trace(string name)
        {
            // Trace files are kept per name and per day. A missing file reads as empty, so
            // Contains fails with an assertion message instead of an exception.
            string file = "Tracing/" + name + "_" + DateTime.Now.ToString("yyyyMMdd") + ".txt";
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }
    }

    // Dovecot on loopback: IMAP on 10143 and POP3 on 10110; any user, password "secret".
    public class MailServer : IDisposable
    {
        public const int ImapPort = 10143, Pop3Port = 10110;
        static readonly string folder = Path.Combine(Path.GetTempPath(), "quanerix-dovecot");
        static readonly string config = Path.Combine(folder, "dovecot.conf");

        /// <summary>
        /// xUnit builds one instance per class fixture, so this runs once before the incoming-mail
        /// tests.
        /// </summary>
        public MailServer()
        {
            // Stops any server still running with this config. The exit code is ignored because
            // there may be no server to stop.
            Run("dovecot", "-c " + config + " stop");
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
            Directory.CreateDirectory(Path.Combine(folder, "home"));
            // The home folder is handed to the mail user and group, which the userdb below runs
            // each mailbox as.
            Run("chown", "mail:mail " + Path.Combine(folder, "home"));
            // SSL is off and plaintext login is allowed, so clients can connect with
            // SecureSocketOptions.None. The userdb gives each user its own maildir under home/%u,
            // which keeps each test's mailbox separate.
            File.WriteAllText(config, string.Join("\n",
                "protocols = imap pop3", "listen = 127.0.0.1", "ssl = no", "disable_plaintext_auth = no", "first_valid_uid = 8",
                "base_dir = " + folder + "/run", "state_dir = " + folder + "/state", "log_path = " + folder + "/dovecot.log",
                "passdb {", "  driver = static", "  args = password=secret", "}",
                "userdb {", "  driver = static", "  args = uid=mail gid=mail home=" + folder + "/home/%u", "}",
                "mail_location = maildir:~/Maildir",
                "service imap-login {", "  inet_listener imap {", "    port = " + ImapPort, "  }", "}",
                "service pop3-login {", "  inet_listener pop3 {", "    port = " + Pop3Port, "  }", "}", ""));
            // A nonzero exit fails the fixture and puts the Dovecot log in the message.
            if (Run("dovecot", "-c " + config) != 0)
            {
                throw new InvalidOperationException("dovecot did not start: " + File.ReadAllText(Path.Combine(folder, "dovecot.log")));
            }
        }

        static int Run(string program, string arguments)
        {
            // Runs the program directly without the shell and blocks until it exits.
            using (Process process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        // puts the mails into the user's inbox, unread
        public static void Deliver(string user, params MimeMessage[] messages)
        {
            using (ImapClient client = Open(user))
            {
                foreach (MimeMessage message in messages)
                {
                    client.Inbox.Append(new MailKit.AppendRequest(message));
                }
            }
        }

        public static ImapClient Open(string user)
        {
            // The caller owns the connected client and must dispose it.
            ImapClient client = new ImapClient();
            client.Connect("127.0.0.1", ImapPort, MailKit.Security.SecureSocketOptions.None);
            client.Authenticate(user, "secret");
            return client;
        }

        public static MimeMessage Mail(string from, string subject, string messageId, string references = null, string attachementName = null)
        {
            BodyBuilder body = new BodyBuilder { TextBody = "Hello, " + subject };
            if (attachementName != null)
            {
                // IncomingMailTests compares these three bytes against the saved attachment file.
                body.Attachments.Add(attachementName, new byte[] { 1, 2, 3 });
            }
            MimeMessage message = new MimeMessage { Subject = subject, MessageId = messageId, Body = body.ToMessageBody() };
            message.From.Add(MailboxAddress.Parse(from));
            message.To.Add(MailboxAddress.Parse("support@example.test"));
            if (references != null)
            {
                // A References entry lets the mail thread onto an earlier one by its Message-ID.
                message.References.Add(references);
            }
            return message;
        }

        public void Dispose()
        {
            // Stops the server once the class's tests are done.
            Run("dovecot", "-c " + config + " stop");
        }
    }
}
