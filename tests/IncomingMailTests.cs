/*
 * Feeds real mail through Service1.readEmail from a local Dovecot server and checks what it makes
 * of it. The checks cover tickets, conversation rows, saved XML and attachment files,
 * auto-replies, priority rules, sender blocking, POP3 deduplication and deletion, and the licence
 * check. Each test seeds queue 1 with its own mailbox user, delivers mails over IMAP with
 * MailServer.Deliver and runs readEmail on the queue's account row. It then inspects the database,
 * the working folders and the mailbox. The class fixture shares one server across the tests, and
 * the distinct user names keep each test's mails apart.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using MailKit.Net.Imap;
using MimeKit;
using Xunit;

namespace QUANERIX.Tests
{
    public class IncomingMailTests : ServiceTest, IClassFixture<MailServer>
    {
        /// <summary>
        /// Returns the single queue_account_master row that SeedQueue creates, in the shape
        /// readEmail takes.
        /// </summary>
        DataRow Mailbox()
        {
            return Row("select queue_id,default_account_id,send_account_id from queue_account_master");
        }

        [Fact]
        public void ImapMailsBecomeTicketsWithAttachementAutoReplyAndRules()
        {
            SeedQueue("IMAP", "imap@example.test", MailServer.ImapPort, 25);
            db.ExecuteCommand("INSERT INTO Queue_Template_Master(queue_id,template_type,subject,body) VALUES (1,'OPEN','Ticket ##ticketid## opened','We got: ##subject##')");
            // The keyword is lowercase while the subject starts with "Urgent", so the priority 3
            // assertion expects a match regardless of case.
            db.ExecuteCommand("INSERT INTO Queue_Rule_Master(queue_id,keyword,priority_id) VALUES (1,'urgent',3)");
            MailServer.Deliver("imap@example.test",
                MailServer.Mail("ann@customer.test", "Printer's down", "<p1@customer.test>", null, "error.log"),
                MailServer.Mail("bob@customer.test", "Urgent: no mail", "<p2@customer.test>"),
                MailServer.Mail("blocked@customer.test", "Spam", "<p3@customer.test>"));

            service.readEmail(Mailbox());

            Assert.Equal(2, Count("Ticket_Master"));
            Assert.Equal("3", Row("SELECT priority_id FROM Ticket_Master WHERE Subject='Urgent: no mail'")[0].ToString());
            // The doubled quote escapes the apostrophe inside the SQL literal.
            DataRow ticket = Row("SELECT ticket_unique_id,Ticket_Id FROM Ticket_Master WHERE Subject='Printer''s down'");
            DataRow incoming = Row("SELECT Conversation_Id,xml_file_name FROM Conversation_Master WHERE email_message_id='<p1@customer.test>' AND conversation_type='New' AND ticket_unique_id=" + ticket["ticket_unique_id"]);
            DataRow reply = Row("SELECT [To],xml_file_name FROM Conversation_Master WHERE conversation_type='Auto Reply Email' AND Email_Status='NEW' AND Subject='Ticket " + ticket["Ticket_Id"] + " opened'");
            Assert.Equal("ann@customer.test", reply["To"]);
            // There is one auto-reply per ticket, and the blocked sender gets none.
            Assert.Equal(2, Count("Conversation_Master WHERE conversation_type='Auto Reply Email'"));

            DataRow attachement = Row("SELECT Attachement_Name,Attachement_FilePath,Ticked_Id FROM Conversation_Attachements WHERE Conversation_Id=" + incoming["Conversation_Id"]);
            Assert.Equal("error.log", attachement["Attachement_Name"]);
            // Ticked_Id holds the ticket's numeric ticket_unique_id, not the TKT text id.
            Assert.Equal(ticket["ticket_unique_id"].ToString(), attachement["Ticked_Id"].ToString());
            // The attachment lands under a folder named by the incoming conversation's
            // xml_file_name, then a 0 subfolder. The three bytes are the ones MailServer.Mail
            // attaches.
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes("Attachement/attachement/" + incoming["xml_file_name"] + "/0/error.log"));
            string day = "Email/" + DateTime.Now.ToString("yyyyMMdd") + "/";
            Assert.True(File.Exists(day + incoming["xml_file_name"] + ".xml"));
            Chilkat.Email replyMail = new Chilkat.Email();
            Assert.True(replyMail.LoadXml(day + reply["xml_file_name"] + ".xml"));
            Assert.Contains("We got: Printer's down", replyMail.Body);
            // The blocked sender is still logged, in today's not_allow trace.
            Assert.Contains("blocked@customer.test", Trace("not_allow"));

            using (ImapClient client = MailServer.Open("imap@example.test"))
            {
                client.Inbox.Open(MailKit.FolderAccess.ReadOnly);
                // No unread mail is left, which means readEmail marked every message seen, the
                // blocked one included.
                Assert.Empty(client.Inbox.Search(MailKit.Search.SearchQuery.NotSeen));
            }
        }

        [Fact]
        public void Pop3MailsAreReadOnceAndAReplyJoinsItsTicket()
        {
            SeedQueue("POP3", "pop3@example.test", MailServer.Pop3Port, 25);
            MailServer.Deliver("pop3@example.test", MailServer.Mail("ann@customer.test", "Printer down", "<q1@customer.test>"));

            service.readEmail(Mailbox());
            Assert.Equal(1, Count("Ticket_Master"));
            // After one mail the seen-UIDL trace file holds one line. That record is what lets the
            // next read skip mails it has already taken.
            Assert.Single(File.ReadAllLines("Tracing/1seenUidls.txt"));

            // The reply's References header points at the first mail's Message-ID, which is what
            // ties it to the existing ticket.
            MailServer.Deliver("pop3@example.test", MailServer.Mail("ann@customer.test", "Re: Printer down", "<q2@customer.test>", "<q1@customer.test>"));
            service.readEmail(Mailbox());

            // There is still one ticket with two conversations: the first mail was not imported
            // again, and the reply joined as type Reply.
            Assert.Equal(1, Count("Ticket_Master"));
            Assert.Equal(2, Count("Conversation_Master WHERE ticket_unique_id=1"));
            Assert.Equal(1, Count("Conversation_Master WHERE email_message_id='<q2@customer.test>' AND conversation_type='Reply'"));
        }

        // with enableAutoDeleteEmail; mails older than the queue's DontGenerateBefore stay in the mailbox
        [Fact]
        public void Pop3DeletesTheMailsItReadAndTheBounces()
        {
            SeedQueue("POP3", "delete@example.test", MailServer.Pop3Port, 25);
            // Mails dated 2020 fall before this cutoff, so they make no ticket.
            db.ExecuteCommand("UPDATE queue_master SET DontGenerateBefore='2025-01-01'");
            // enableAutoDeleteEmail is a private instance field, so the test sets it through
            // reflection.
            typeof(Service1).GetField("enableAutoDeleteEmail", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(service, true);
            MimeMessage old1 = MailServer.Mail("ann@customer.test", "Old one", "<o1@customer.test>"), old2 = MailServer.Mail("ann@customer.test", "Old two", "<o2@customer.test>");
            old1.Date = old2.Date = new DateTimeOffset(2020, 1, 1, 0, 0, 0, TimeSpan.Zero);
            MailServer.Deliver("delete@example.test", old1, old2);
            // This first read sees only the two old mails.
            service.readEmail(Mailbox());

            // A bounce and a real mail arrive, and only the real one should become a ticket.
            MailServer.Deliver("delete@example.test",
                MailServer.Mail("mailer-daemon@example.test", "Mail delivery failed: returning message to sender", "<b1@example.test>"),
                MailServer.Mail("bob@customer.test", "Scanner down", "<n1@customer.test>"));
            service.readEmail(Mailbox());

            Assert.Equal(1, Count("Ticket_Master WHERE Subject='Scanner down'"));
            using (ImapClient client = MailServer.Open("delete@example.test"))
            {
                client.Inbox.Open(MailKit.FolderAccess.ReadOnly);
                // Only the two old mails remain, in order, so both the bounce and the mail that
                // was read were deleted. MailKit's envelope gives the Message-IDs without angle
                // brackets.
                Assert.Equal(new[] { "o1@customer.test", "o2@customer.test" }, client.Inbox.Fetch(0, -1, new MailKit.FetchRequest(MailKit.MessageSummaryItems.Envelope)).Select(mail => mail.Envelope.MessageId));
            }
        }

        [Fact]
        public void WithoutLicenceTheMailboxIsSkipped()
        {
            // With the unlock failing, readEmail should log the key error and create no ticket.
            // The constructor sets this back to true for the next test.
            Chilkat.LicensedComponent.UnlockedByTest = false;
            SeedQueue("IMAP", "locked@example.test", MailServer.ImapPort, 25);
            MailServer.Deliver("locked@example.test", MailServer.Mail("carl@customer.test", "Hello", "<r1@customer.test>"));

            service.readEmail(Mailbox());

            Assert.Contains("Error in Key", Trace("Inbox_Imap"));
            Assert.Equal(0, Count("Ticket_Master"));
        }
    }
}
