/*
 * Tests two periodic jobs of Service1 against a seeded queue. EscalationMatrix queues a notice for
 * an open ticket left untouched longer than a matrix level's minutes. AutoAssignExt hands
 * unassigned tickets to the queue's agents and queues a mail to each. Each job is run twice, so
 * the single-row reads through Row also show that the second run adds nothing.
 */
using System;
using System.Data;
using Xunit;

namespace QUANERIX.Tests
{
    public class EscalationAutoAssignTests : ServiceTest
    {
        [Fact]
        public void OverdueTicketIsEscalatedOnceToTheNextLevel()
        {
            SeedQueue("IMAP", "support@example.test", 143, 25);
            db.ExecuteCommand("INSERT INTO User_Master(user_name,email_id,phone_no) VALUES ('Dan','dan@example.test','+15550101')");
            db.ExecuteCommand("INSERT INTO Escalation_Matrix_Master(queue_id,escalation_level,escalation_minutes,notify_user_id,email_subject_user,template_body_user,sms_template_body_user,Is_EMail,Is_SMS)"
                + " VALUES (1,1,60,1,'Late: ##ticketid##','##username##, ##ticketid## from ##customername## waits','##ticketid## waits',1,1)");
            db.ExecuteCommand("INSERT INTO Escalation_Matrix_Master(queue_id,escalation_level,escalation_minutes,notify_user_id,email_subject_user,template_body_user,Is_EMail,Is_SMS)"
                + " VALUES (1,2,600,1,'Very late: ##ticketid##','waits',1,0)");
            // TKT000001 was last updated 120 minutes ago. That is past level 1's 60 minutes but
            // short of level 2's 600, so only level 1 should fire. TKT000002 is not overdue at
            // all.
            AddTicket("TKT000001", DateTime.Now.AddHours(-2));
            AddTicket("TKT000002", DateTime.Now);

            service.EscalationMatrix();
            service.EscalationMatrix();

            // Row throws unless exactly one row matches, so this read also fails if the second run
            // queued a repeat or if level 2 fired.
            DataRow queued = Row("SELECT [To],Subject,email_status,sms_status,sms_conversation,Phone_No,xml_file_name FROM Conversation_Master WHERE conversation_type='Escalation Matrix'");
            Assert.Equal("dan@example.test", queued["To"]);
            Assert.Equal("Late: TKT000001", queued["Subject"]);
            Assert.Equal("new", queued["email_status"]);
            Assert.Equal("new", queued["sms_status"]);
            Assert.Equal("TKT000001 waits", queued["sms_conversation"]);
            Assert.Equal("+15550101", queued["Phone_No"]);
            Chilkat.Email mail = new Chilkat.Email();
            // The email body is not kept in the table but in an XML file under today's Email
            // folder, named by xml_file_name.
            Assert.True(mail.LoadXml("Email/" + DateTime.Now.ToString("yyyyMMdd") + "/" + queued["xml_file_name"] + ".xml"));
            // The placeholders are filled from the notified user (Dan), the ticket id and the
            // ticket's customer_name, which AddTicket sets to Ann.
            Assert.Contains("Dan, TKT000001 from Ann waits", mail.Body);
            Assert.Equal("1", Row("SELECT Escalation_id FROM Ticket_Master WHERE Ticket_Id='TKT000001'")[0].ToString());
            // The ticket that is not overdue keeps a null Escalation_id.
            Assert.Equal(DBNull.Value, Row("SELECT Escalation_id FROM Ticket_Master WHERE Ticket_Id='TKT000002'")[0]);
        }

        [Fact]
        public void NewTicketsGoToTheLeastBusyAgentsAndTheyAreMailed()
        {
            SeedQueue("IMAP", "support@example.test", 143, 25);
            db.ExecuteCommand("UPDATE queue_master SET Auto_Assign=1");
            db.ExecuteCommand("INSERT INTO Queue_Template_Master(queue_id,template_type,subject,body) VALUES (1,'ASSIGN','##ticketid## is yours','##username##: ##subject##')");
            db.ExecuteCommand("INSERT INTO User_Master(user_name,email_id) VALUES ('Dan','dan@example.test')");
            db.ExecuteCommand("INSERT INTO User_Master(user_name,email_id) VALUES ('Eve','eve@example.test')");
            db.ExecuteCommand("INSERT INTO User_Queue_Master(user_id,queue_id) VALUES (1,1)");
            db.ExecuteCommand("INSERT INTO User_Queue_Master(user_id,queue_id) VALUES (2,1)");
            AddTicket("TKT000001", DateTime.Now);
            db.ExecuteCommand("UPDATE Ticket_Master SET assigned_to=1");
            AddTicket("TKT000002", DateTime.Now);
            AddTicket("TKT000003", DateTime.Now);

            service.AutoAssignExt();
            service.AutoAssignExt();

            // Dan already holds TKT000001 and Eve holds nothing, so TKT000002 goes to Eve. Both
            // then hold one ticket, and TKT000003 goes to Dan, so the tie goes to user 1.
            Assert.Equal("2", Row("SELECT assigned_to FROM Ticket_Master WHERE Ticket_Id='TKT000002'")[0].ToString());
            Assert.Equal("1", Row("SELECT assigned_to FROM Ticket_Master WHERE Ticket_Id='TKT000003'")[0].ToString());
            // There are only two mails: none for TKT000001, which was assigned before the job ran,
            // and none from the second run.
            Assert.Equal(2, Count("Conversation_Master WHERE conversation_type='Auto Assign'"));
            // Each queued mail must be addressed to its ticket's own assignee and carry the ASSIGN
            // template subject with the ticket id filled in.
            Assert.Equal(2, Count("Conversation_Master C JOIN Ticket_Master T ON T.ticket_unique_id=C.ticket_unique_id JOIN User_Master U ON U.user_id=T.assigned_to"
                + " WHERE C.conversation_type='Auto Assign' AND C.Email_Status='NEW' AND C.[To]=U.email_id AND C.Subject=T.Ticket_Id + ' is yours'"));
        }
    }
}
