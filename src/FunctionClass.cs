/*
 * Gives a mail-ticketing process its database access, trace logging and mail and SMS helpers.
 * Every query goes through Execute, which opens a fresh connection from the "QUANERIX" connection
 * string and closes it on each call. On any error Execute writes the SQL and the exception to the
 * "log" trace file and returns a fallback (an empty table, null or ""), so callers see no
 * exception from a failed query. Incoming mail is stored in Conversation_Master, matched to a
 * Ticket_Master row through a Ticket_Id found in its subject or given a new ticket, and the
 * queue's keyword rules are applied. Outgoing mail is either sent at once (SendMail, SendSMS) or
 * written as an XML file under EmailFolder with a Conversation_Master row that points to it.
 * Values are pasted into SQL text: Text() turns strings into N'...' literals, while ids and
 * numbers are appended exactly as given.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Chilkat;

namespace QUANERIX
{
    public class FunctionClass : IDisposable
    {
        /// <summary>
        /// Static, so every instance in the process takes the same lock and appends to shared trace
        /// files one at a time.
        /// </summary>
        private static readonly object traceLock = new object();

        /// <summary>
        /// Read once per instance. ToString() on a missing appSettings key throws, so construction
        /// fails when TracingFolder or EmailFolder is not configured.
        /// </summary>
        string sTracingFolder = ConfigurationManager.AppSettings["TracingFolder"].ToString();
        string sEmailFolder = ConfigurationManager.AppSettings["EmailFolder"].ToString();
        /// <summary>
        /// Null when the entry is missing. Execute then throws while reading ProviderName inside
        /// its try block, so every query is traced and returns its fallback.
        /// </summary>
        ConnectionStringSettings connection = ConfigurationManager.ConnectionStrings["QUANERIX"];

        // nothing is held between calls: each query opens its own connection
        public void Dispose()
        {
        }

        #region Common
        /// <summary>
        /// Appends "yyyy-MM-dd HH:mm:ss.fff : text" to TracingFolder\name_yyyyMMdd.txt, so each
        /// name gets one file per day. I/O errors are not caught here and reach the caller,
        /// including when this is called from Execute's catch block.
        /// </summary>
        public void traceWithTime(string text, string name)
        {
            lock (traceLock)
            {
                Directory.CreateDirectory(sTracingFolder);
                File.AppendAllText(Path.Combine(sTracingFolder, name + "_" + DateTime.Now.ToString("yyyyMMdd") + ".txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " : " + text + Environment.NewLine);
            }
        }

        // runs sql on a new connection; on error traces it and returns failed
        private T Execute<T>(string sql, Func<DbProviderFactory, DbCommand, T> run, T failed)
        {
            try
            {
                // The provider is looked up by the invariant name stored with the connection
                // string.
                DbProviderFactory factory = DbProviderFactories.GetFactory(connection.ProviderName);
                using (DbConnection con = factory.CreateConnection())
                {
                    con.ConnectionString = connection.ConnectionString;
                    con.Open();
                    // The result of run is returned from inside both using blocks, so the
                    // connection is disposed before the caller sees it. run must therefore fully
                    // read its result, as a filled table or a scalar, rather than return a live
                    // reader.
                    using (DbCommand cmd = con.CreateCommand())
                    {
                        cmd.CommandText = sql;
                        return run(factory, cmd);
                    }
                }
            }
            catch (Exception ex)
            {
                traceWithTime("Error in query : " + sql + " " + ex.ToString(), "log");
                // The caller's fallback object is returned as is, so the failure itself is visible
                // only in the trace file.
                return failed;
            }
        }

        /// <summary>
        /// On failure this returns a table with no columns and no rows. A Rows.Count check reads 0,
        /// but indexing a column by name would throw.
        /// </summary>
        public DataTable GetData(string sql)
        {
            return Execute(sql, (factory, cmd) =>
            {
                DataTable dt = new DataTable();
                // Fill finds the connection already open and leaves it open; the using block in
                // Execute closes it.
                DbDataAdapter adapter = factory.CreateDataAdapter();
                adapter.SelectCommand = cmd;
                adapter.Fill(dt);
                return dt;
            }, new DataTable());
        }

        /// <summary>
        /// Returns null on error. Otherwise it follows ADO.NET: null when the query returns no
        /// rows, and DBNull.Value when the first column is NULL.
        /// </summary>
        public object ExecuteScalar(string sql)
        {
            return Execute(sql, (factory, cmd) => cmd.ExecuteScalar(), null);
        }

        public string ExecuteScalarString(string sql)
        {
            // Convert.ToString turns null and DBNull into "", so an error, no row and a NULL value
            // all arrive here as "".
            return Convert.ToString(ExecuteScalar(sql));
        }

        public void ExecuteCommand(string sql)
        {
            // The affected-row count is dropped. A failed command shows only in the trace file.
            Execute(sql, (factory, cmd) => cmd.ExecuteNonQuery(), 0);
        }

        public DataTable FilterRecords(DataTable dt, string filter)
        {
            // filter uses DataColumn expression syntax. An invalid expression throws here and is
            // not caught.
            DataRow[] rows = dt.Select(filter);
            // CopyToDataTable throws on an empty row array, so no match gives Clone(): the same
            // columns with no rows.
            return rows.Length > 0 ? rows.CopyToDataTable() : dt.Clone();
        }

        public bool StringToBoolean(string value)
        {
            // Only "1" or "true" in any letter case gives true. "yes", "0", null and "" all give
            // false.
            return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }

        public int StringToInt(string value)
        {
            int result;
            // Null, empty, non-numeric, decimal or out-of-range text gives 0. For example, " 12 "
            // gives 12 (surrounding spaces are allowed), while "12.5" gives 0.
            return int.TryParse(value, out result) ? result : 0;
        }

        public string GenerateGuid(string prefix)
        {
            // The "N" format is 32 hex digits with no hyphens, so the result is prefix plus 32
            // characters.
            return prefix + Guid.NewGuid().ToString("N");
        }

        public string GenerateFilename()
        {
            // Gives a 17-digit local timestamp, "_", then 32 hex digits: 50 characters in all. The
            // GUID keeps names distinct even within the same millisecond.
            return GenerateGuid(DateTime.Now.ToString("yyyyMMddHHmmssfff") + "_");
        }

        public string RemoveInvalidChars(string value)
        {
            // Drops the characters that Windows forbids in file names, and all control characters.
            // A null value throws.
            return new string(value.Where(c => "\\/:*?\"<>|".IndexOf(c) < 0 && !char.IsControl(c)).ToArray());
        }

        public string FilterEmailAddress(string value)
        {
            // For "Name <x>" this returns x trimmed, taken from the first angle-bracket pair. Text
            // without brackets is returned whole and trimmed. Null throws.
            Match address = Regex.Match(value, "<([^>]+)>");
            return address.Success ? address.Groups[1].Value.Trim() : value.Trim();
        }

        // a T-SQL text literal
        private string Text(string value)
        {
            // Null becomes N''. Each quote is doubled, so it's becomes N'it''s'. The N prefix
            // keeps Unicode text intact.
            return "N'" + (value ?? "").Replace("'", "''") + "'";
        }
        #endregion

        #region Incoming Email
        public void disconnectMailBox(ref MailMan mailman)
        {
            // The bool result is ignored. Under POP3, deletions marked during the session are
            // committed when the session ends here.
            mailman.Pop3EndSession();
        }

        public void disconnectMailBox_Imap(ref Imap imap)
        {
            // Expunge runs first so that mails flagged Deleted are removed before logging out.
            // None of the three results is checked.
            imap.Expunge();
            imap.Logout();
            imap.Disconnect();
        }

        public void deleteEmailFromMailBox(MailMan mailman, int msgnum)
        {
            // msgnum counts from 1. The result is ignored.
            mailman.DeleteByMsgnum(msgnum);
        }

        public bool isEmailExist(string messageId, string queueId)
        {
            // An empty or null Message-ID returns false without querying, so such mails are never
            // seen as duplicates. A failed query gives "" → 0 → false, so the mail is treated as
            // new. queueId is appended raw and must be numeric text.
            return !string.IsNullOrEmpty(messageId) && StringToInt(ExecuteScalarString("SELECT COUNT(*) FROM Conversation_Master WITH(NOLOCK) WHERE email_message_id=" + Text(messageId) + " AND queue_id=" + queueId)) > 0;
        }

        // false when the sender stands in the queue's DontGenerateTicket list
        public bool IsGenerateTicket(Email email, string disableTicket)
        {
            // This is a substring test on the whole list text, case-sensitive against the
            // lowercased sender, so list entries must be lowercase. An empty FromAddress is found
            // in any string, which gives false. A null list throws.
            return !disableTicket.Contains(email.FromAddress.ToLower());
        }

        public bool IsGenerateTicket_Domain(Email email, string disableTicket_Domain)
        {
            // The domain is the text after the last '@'; an address without '@' is used whole. The
            // test is again a substring search in the lowercased form.
            return !disableTicket_Domain.Contains(email.FromAddress.ToLower().Split('@').Last());
        }

        // the TO, CC or BCC addresses, comma-separated, less exclude
        public string GetMultipleEmail(Email email, string exclude, string type)
        {
            // Any type other than "TO" or "CC" reads the BCC list.
            List<string> addresses = new List<string>();
            int count = type == "TO" ? email.NumTo : type == "CC" ? email.NumCC : email.NumBcc;
            for (int i = 0; i < count; i++)
            {
                string address = type == "TO" ? email.GetToAddr(i) : type == "CC" ? email.GetCcAddr(i) : email.GetBccAddr(i);
                // Compares bare addresses case-insensitively with the bare form of exclude. An
                // empty exclude removes nothing, and a null exclude throws inside
                // FilterEmailAddress.
                if (!string.Equals(address, FilterEmailAddress(exclude), StringComparison.OrdinalIgnoreCase))
                {
                    addresses.Add(address);
                }
            }
            return string.Join(",", addresses);
        }

        public string GETccBcc(Email email, string type)
        {
            return GetMultipleEmail(email, "", type);
        }

        public void saveEmail(string mailbox, int accountId, string displayName, string uniqueEmailId, Email email, string statusId, string queueId, string priority, out int id, string uidl, string rawContent)
        {
            // SCOPE_IDENTITY returns the new Conversation_Id, which is parsed into id; a failed
            // insert gives 0. rawContent goes between plain quotes without escaping, so it must be
            // quote-free, as GenerateFilename output is. queueId, statusId and priority are
            // appended raw.
            id = StringToInt(ExecuteScalarString("INSERT INTO Conversation_Master(Account_Id,queue_id,[From],[To],Cc,Subject,email_message_id,xml_file_name,conversation_date,status_id,priority_id,email_status,no_of_try) VALUES ("
                + accountId + "," + queueId + "," + Text(email.FromAddress) + "," + Text(GetMultipleEmail(email, "", "TO")) + "," + Text(GETccBcc(email, "CC")) + "," + Text(email.Subject) + ","
                + Text(email.GetHeaderField("Message-ID")) + ",'" + rawContent + "',GETDATE()," + statusId + "," + priority + ",'none',0); SELECT SCOPE_IDENTITY()"));
        }

        // subject comes with its quotes doubled; the ticket whose Ticket_Id it carries: ticketId its ticket_unique_id, ticketIdType its Ticket_Id ("" when none)
        public void retriveTicketId(string subject, out string ticketId, out string ticketIdType)
        {
            // Each Ticket_Id is used as a LIKE pattern inside the subject, so a subject containing
            // "TKT000042" matches that ticket. Rows whose Ticket_Id is still NULL are skipped.
            // With no ORDER BY, the server chooses which row comes back when several match.
            DataTable dt = GetData("SELECT TOP 1 ticket_unique_id,Ticket_Id FROM Ticket_Master WITH(NOLOCK) WHERE Ticket_Id IS NOT NULL AND N'" + subject + "' LIKE '%' + Ticket_Id + '%'");
            // No match or a failed query leaves both outputs "".
            ticketId = dt.Rows.Count > 0 ? dt.Rows[0]["ticket_unique_id"].ToString() : "";
            ticketIdType = dt.Rows.Count > 0 ? dt.Rows[0]["Ticket_Id"].ToString() : "";
        }

        // a reply joins its ticket
        public void updateTicketId(string ticketUniqueId, int conversationId, DataRow queueRow)
        {
            // A failed lookup leaves ticketId "", and that value is then written into the
            // conversation row.
            string ticketId = ExecuteScalarString("SELECT Ticket_Id FROM Ticket_Master WITH(NOLOCK) WHERE ticket_unique_id=" + ticketUniqueId);
            updateMessageMaster(conversationId, ticketUniqueId, ticketId, "Reply", "None");
            // Reading a column the row lacks throws ArgumentException, which is not caught here.
            string closeStatus = queueRow["Incoming_Close_Status"].ToString();
            // "0" only touches last_updated_on. Any other value also sets the status, so "5" adds
            // ",status_id=5".
            ExecuteCommand("UPDATE Ticket_Master SET last_updated_on=GETDATE()" + (closeStatus != "0" ? ",status_id=" + closeStatus : "") + " WHERE ticket_unique_id=" + ticketUniqueId);
        }

        // subject comes with its quotes doubled; returns the new ticket_unique_id
        public string generateNewTicketId(string queueId, string priority, string from, string to, string subject, string cc, string customer, string statusId, out string ticketId, out string ticketUniqueId, DateTime date, string mailbox)
        {
            // Happy_Code is the first 8 hex digits of a new GUID, in upper case. created_on takes
            // the mail's own date, while last_updated_on takes the server's clock.
            ticketUniqueId = ExecuteScalarString("INSERT INTO Ticket_Master(queue_id,priority_id,status_id,[From],[To],Cc,Subject,customer_name,mailbox,Happy_Code,created_on,last_updated_on) VALUES ("
                + queueId + "," + priority + "," + statusId + "," + Text(from) + "," + Text(to) + "," + Text(cc) + ",N'" + subject + "'," + Text(customer) + "," + Text(mailbox) + ",'"
                + GenerateGuid("").Substring(0, 8).ToUpper() + "','" + date.ToString("yyyy-MM-dd HH:mm:ss") + "',GETDATE()); SELECT SCOPE_IDENTITY()");
            // The identity is zero-padded to at least six digits and never cut: 42 gives
            // "TKT000042" and 1234567 gives "TKT1234567". A failed insert gives "" and
            // "TKT000000", and the update below then has nothing after "=" and fails in Execute.
            ticketId = "TKT" + StringToInt(ticketUniqueId).ToString("D6");
            // Ticket_Id is set in a second statement. Until it runs, the row has a NULL Ticket_Id,
            // which retriveTicketId ignores.
            ExecuteCommand("UPDATE Ticket_Master SET Ticket_Id='" + ticketId + "' WHERE ticket_unique_id=" + ticketUniqueId);
            return ticketUniqueId;
        }

        public void updateMessageMaster(int conversationId, string ticketUniqueId, string ticketId, string conversationType, string emailStatus)
        {
            // ticketId, conversationType and emailStatus go between plain quotes without Text(),
            // so they must not contain quotes. ticketUniqueId is appended raw.
            ExecuteCommand("UPDATE Conversation_Master SET ticket_unique_id=" + ticketUniqueId + ",Ticket_Id='" + ticketId + "',conversation_type='" + conversationType + "',email_status='" + emailStatus + "' WHERE Conversation_Id=" + conversationId);
        }

        public void TicketActionLog(int ticketUniqueId, int userId, string action, string actionText)
        {
            // CheckRules passes userId 0 for rule actions.
            ExecuteCommand("INSERT INTO Ticket_Action_Log(ticket_unique_id,user_id,action,action_text,action_on) VALUES (" + ticketUniqueId + "," + userId + "," + Text(action) + "," + Text(actionText) + ",GETDATE())");
        }

        // the queue's template of templateType filled in: (to, body, phone, from, subject, cc); no template, empty body
        public Tuple<string, string, string, string, string, string> GetTemplateAndReplaceContent(string queueId, string templateType, string ticketId, string phoneNo, string status, string priority, string body, string subject,
            string userName, string queueName, string assignedTo, string customerName, string from, string to, string cc, string happyCode, string date, string dueDate, string remarks)
        {
            string templateSubject = "";
            string templateBody = "";
            // templateType goes between plain quotes unescaped. Without ORDER BY, TOP 1 takes
            // whichever matching template the server returns first.
            DataTable dt = GetData("SELECT TOP 1 subject,body FROM Queue_Template_Master WITH(NOLOCK) WHERE queue_id=" + queueId + " AND template_type='" + templateType + "'");
            // The template's subject and body go through the same placeholder values.
            Func<string, string> fill = template => ReplaceTemplateContent(template, ticketId, phoneNo, status, priority, body, subject, userName, queueName, assignedTo, customerName, from, to, cc, happyCode, date, dueDate, remarks);
            if (dt.Rows.Count > 0)
            {
                templateSubject = fill(dt.Rows[0]["subject"].ToString());
                templateBody = fill(dt.Rows[0]["body"].ToString());
            }
            // to, phoneNo, from and cc pass through unchanged; only Item2 (body) and Item5
            // (subject) come from the template.
            return Tuple.Create(to, templateBody, phoneNo, from, templateSubject, cc);
        }

        // saves the reply's XML and queues it in Conversation_Master for sendEmail (and sendSMS when sms is given)
        public void saveReplyEmail(string ticketUniqueId, string ticketId, string conversationType, string accountId, string from, string to, string subject, string body, string emailStatus, string statusId,
            string loginId, string queueId, string priorityId, string cc, string bcc, string phone, string sms)
        {
            // One generated name serves as both the XML file name and xml_file_name, so the row
            // points at the file written below.
            string rawContent = GenerateFilename();
            // The file goes under today's yyyyMMdd folder. SaveXmlFile only traces its errors, so
            // the row is inserted even when no file was written. bcc is not put into the file,
            // only into the row.
            SaveXmlFile(body, to, cc, subject, from, rawContent, DateTime.Now.ToString("yyyyMMdd"));
            // email_message_id is a fresh 32-hex GUID. sms_status becomes "NEW" only when sms text
            // is given, otherwise "none". statusId, queueId, priorityId, loginId and
            // ticketUniqueId are appended raw.
            ExecuteCommand("INSERT INTO Conversation_Master(xml_file_name,Ticket_Id,ticket_unique_id,conversation_date,account_id,email_message_id,[From],[To],Cc,Bcc,Subject,status_id,queue_id,priority_id,login_id,conversation_type,email_status,no_of_try,phone_no,sms_status,sms_conversation) VALUES ('"
                + rawContent + "','" + ticketId + "'," + ticketUniqueId + ",GETDATE()," + accountId + ",'" + GenerateGuid("") + "'," + Text(from) + "," + Text(to) + "," + Text(cc) + "," + Text(bcc) + "," + Text(subject) + ","
                + statusId + "," + queueId + "," + priorityId + "," + loginId + "," + Text(conversationType) + "," + Text(emailStatus) + ",0," + Text(phone) + ",'" + (string.IsNullOrEmpty(sms) ? "none" : "NEW") + "'," + Text(sms) + ")");
        }

        // the queue's ticket rules: a keyword in the subject sets the ticket's priority or agent
        public void CheckRules(string ticketUniqueId)
        {
            // The keyword is a LIKE pattern, so any '%' or '_' it contains acts as a wildcard.
            DataTable dt = GetData("SELECT R.keyword,R.priority_id,R.assigned_to FROM Queue_Rule_Master R WITH(NOLOCK) JOIN Ticket_Master T WITH(NOLOCK) ON T.queue_id=R.queue_id WHERE T.ticket_unique_id=" + ticketUniqueId + " AND T.Subject LIKE '%' + R.keyword + '%'");
            // Each matching rule runs its own update in row order. When several rules match, the
            // last one processed sets both fields.
            foreach (DataRow rule in dt.Rows)
            {
                // A NULL rule value becomes the column's own name, which gives SET
                // priority_id=priority_id and keeps the current value. For example, priority 3
                // with no agent gives "priority_id=3,assigned_to=assigned_to".
                string priority = rule["priority_id"] == DBNull.Value ? "priority_id" : rule["priority_id"].ToString();
                string assignedTo = rule["assigned_to"] == DBNull.Value ? "assigned_to" : rule["assigned_to"].ToString();
                ExecuteCommand("UPDATE Ticket_Master SET priority_id=" + priority + ",assigned_to=" + assignedTo + " WHERE ticket_unique_id=" + ticketUniqueId);
                // The log entry is written whether or not the update succeeded.
                TicketActionLog(StringToInt(ticketUniqueId), 0, "Rule", "Rule applied for keyword " + rule["keyword"].ToString());
            }
        }
        #endregion

        #region Outgoing Email and SMS
        public string SendMail(string to, string cc, string bcc, string from, string subject, string body, string[] attachements, string smtpServer, string userName, string password, string port, bool isSSL, string messageId, string references)
        {
            // Each call builds, unlocks and configures its own MailMan. The result is either the
            // fixed success sentence or Chilkat's LastErrorText, so callers can tell the outcome
            // only by comparing the string.
            MailMan mailman = new MailMan();
            if (!mailman.UnlockComponent("CHILKAT_UNLOCK_CODE"))
            {
                return mailman.LastErrorText;
            }
            mailman.SmtpHost = smtpServer;
            // A non-numeric port becomes 0.
            mailman.SmtpPort = StringToInt(port);
            mailman.SmtpUsername = userName;
            mailman.SmtpPassword = password;
            mailman.SmtpSsl = isSSL;

            Email email = new Email();
            email.Subject = subject;
            email.From = from;
            email.AddMultipleTo(to);
            email.AddMultipleCC(cc);
            email.AddMultipleBcc(bcc);
            email.SetHtmlBody(body);
            // attachements must not be null (pass an empty array for none); a null array throws
            // here, and nothing in this method catches it.
            foreach (string attachement in attachements)
            {
                email.AddFileAttachment(attachement);
            }
            if (!string.IsNullOrEmpty(references))
            {
                // References is added only when given, which lets the recipient's client thread
                // the reply.
                email.AddHeaderField("References", references);
            }
            if (!mailman.SendEmail(email))
            {
                return mailman.LastErrorText;
            }
            return "E-Mail has been sent successfully.";
        }

        // smsApi: an HTTP URL holding ##mobile## and ##message##
        public string SendSMS(string smsApi, string phoneNo, string message)
        {
            // The placeholders receive percent-encoded values, so "Hi there" becomes "Hi%20there".
            // The response body is discarded, so any successful HTTP reply counts as sent.
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.DownloadString(smsApi.Replace("##mobile##", Uri.EscapeDataString(phoneNo)).Replace("##message##", Uri.EscapeDataString(message)));
                }
                return "SMS has been sent successfully.";
            }
            catch (Exception ex)
            {
                // An HTTP error status raises WebException, and a null phone or message throws in
                // EscapeDataString. Either way the exception's message is returned instead of the
                // success text.
                return ex.Message;
            }
        }
        #endregion

        #region Escalation and Auto Assign
        // the template with each ##name## placeholder replaced by its argument
        public string ReplaceTemplateContent(string template, string ticketId, string phoneNo, string status, string priority, string body, string subject, string userName, string queueName, string assignedTo,
            string customerName, string from, string to, string cc, string happyCode, string date, string dueDate, string remarks)
        {
            // names[i] pairs with values[i], so both arrays must keep the same order. Placeholders
            // match case-sensitively: "##ticketid##" is replaced but "##TicketId##" is not.
            string[] names = { "ticketid", "phoneno", "status", "priority", "body", "subject", "username", "queuename", "assignedto", "customername", "from", "to", "cc", "happycode", "date", "duedate", "remarks" };
            string[] values = { ticketId, phoneNo, status, priority, body, subject, userName, queueName, assignedTo, customerName, from, to, cc, happyCode, date, dueDate, remarks };
            for (int i = 0; i < names.Length; i++)
            {
                // Replacements run in array order, so a placeholder that an earlier value brings
                // in is filled later. For example, a body containing "##subject##" gets the
                // subject. A null value removes its placeholder.
                template = template.Replace("##" + names[i] + "##", values[i]);
            }
            return template;
        }

        // writes the mail to EmailFolder\dateFolder\fileName.xml (the folder made as needed), where sendEmail reads it
        public void SaveXmlFile(string body, string to, string cc, string subject, string from, string fileName, string dateFolder)
        {
            try
            {
                Email email = new Email();
                email.From = from;
                email.AddMultipleTo(to);
                email.AddMultipleCC(cc);
                email.Subject = subject;
                email.SetHtmlBody(body);
                Directory.CreateDirectory(Path.Combine(sEmailFolder, dateFolder));
                // SaveXml's bool result is not checked. Only exceptions reach the trace below, so
                // callers cannot tell whether the file was written.
                email.SaveXml(Path.Combine(sEmailFolder, dateFolder, fileName + ".xml"));
            }
            catch (Exception ex)
            {
                traceWithTime("Error in SaveXmlFile : " + fileName + " " + ex.ToString(), "log");
            }
        }

        // queues the queue's ASSIGN template, filled in for the ticket, to its new agent
        public void GenerateXMLFile_AutoAssign(string ticketUniqueId, string assignedTo, string queueId)
        {
            try
            {
                // Inner joins return a row only when the ticket, the agent, a queue_account_master
                // row and its send account all exist. Several account rows give several rows, and
                // only the first is used.
                DataTable dt = GetData("SELECT T.Ticket_Id,T.Subject,T.[From],T.[To],T.Cc,T.customer_name,T.Happy_Code,T.last_updated_on,T.status_id,T.priority_id,U.user_name,U.email_id,U.phone_no,A.emailaccount_id,A.Email_Id account_email_id"
                    + " FROM Ticket_Master T WITH(NOLOCK) JOIN User_Master U WITH(NOLOCK) ON U.user_id=" + assignedTo + " JOIN queue_account_master Q WITH(NOLOCK) ON Q.queue_id=T.queue_id"
                    + " JOIN EmailAccount_master A WITH(NOLOCK) ON A.emailaccount_id=Q.send_account_id WHERE T.ticket_unique_id=" + ticketUniqueId);
                if (dt.Rows.Count == 0)
                {
                    traceWithTime("No ticket, agent or send account for ticket " + ticketUniqueId, "AutoAssign");
                    return;
                }
                DataRow row = dt.Rows[0];
                // Status, priority, body, queue name, assigned-to, due date and remarks are passed
                // as "", so those placeholders become empty. The date is last_updated_on as
                // dd-MM-yyyy HH:mm:ss; a NULL there throws, and the exception is traced below.
                Tuple<string, string, string, string, string, string> template = GetTemplateAndReplaceContent(queueId, "ASSIGN", row["Ticket_Id"].ToString(), row["phone_no"].ToString(), "", "", "", row["Subject"].ToString(),
                    row["user_name"].ToString(), "", "", row["customer_name"].ToString(), row["From"].ToString(), row["To"].ToString(), row["Cc"].ToString(), row["Happy_Code"].ToString(),
                    Convert.ToDateTime(row["last_updated_on"]).ToString("dd-MM-yyyy HH:mm:ss"), "", "");
                // An empty body counts as no template, even when the template has a subject.
                if (string.IsNullOrEmpty(template.Item2))
                {
                    traceWithTime("No ASSIGN template for queue " + queueId + ", no mail for ticket " + ticketUniqueId, "AutoAssign");
                    return;
                }
                // The mail goes from the queue's send account to the agent's email_id as an "Auto
                // Assign" conversation with status NEW and login 0. With no sms text, sms_status
                // becomes "none".
                saveReplyEmail(ticketUniqueId, row["Ticket_Id"].ToString(), "Auto Assign", row["emailaccount_id"].ToString(), row["account_email_id"].ToString(), row["email_id"].ToString(), template.Item5, template.Item2,
                    "NEW", row["status_id"].ToString(), "0", queueId, row["priority_id"].ToString(), "", "", "", "");
            }
            catch (Exception ex)
            {
                traceWithTime("Error in GenerateXMLFile_AutoAssign : " + ex.ToString(), "AutoAssign");
            }
        }
        #endregion
    }
}
