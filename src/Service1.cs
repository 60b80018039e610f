/*
 * Runs as a Windows service that reads mailboxes into tickets, drains the outgoing email and SMS
 * queues kept in the database, and runs escalation and auto-assignment jobs. OnStart creates the
 * working folders and starts five System.Timers.Timer instances. Each Elapsed handler checks its
 * own Thread field and starts a fresh worker only when none exists or the last one has ended;
 * otherwise it only logs. The incoming job starts one reader thread per active queue and account
 * combination, tracked by name in Thread_list. Each reader connects by POP3 or IMAP through
 * Chilkat, saves messages as XML files in dated folders, and creates or extends tickets. The
 * outgoing job later reloads those XML files and stores a status and a try count per conversation,
 * and the SMS job increments the same count.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Configuration;
using System.IO;
using Chilkat;
using System.Data;
using System.Threading;
using System.Timers;
using System.Net;

namespace QUANERIX
{
    /// <summary>
    /// Holds one timer and one worker thread field per job. Without a SynchronizingObject,
    /// System.Timers.Timer raises Elapsed on thread-pool threads. The handlers only start workers,
    /// so the long work runs on the dedicated threads kept in the fields below.
    /// </summary>
    public class Service1 : ServiceBase
    {
        /// <summary>
        /// Dispatcher thread running CreateIncomingThread. StartThread replaces it only when it is
        /// null or no longer alive.
        /// </summary>
        private Thread incoming;
        /// <summary>
        /// Worker running sendEmail, restarted by OutgoingEmailClient_Load under the same
        /// null-or-dead rule.
        /// </summary>
        private Thread Outgoing;
        /// <summary>
        /// Worker running sendSMS, managed by smsClient_Load.
        /// </summary>
        private Thread send_sms;

        /// <summary>
        /// Timers for the incoming, outgoing-email and SMS jobs. OnStart gives all three the same
        /// ReCall interval, in seconds.
        /// </summary>
        private System.Timers.Timer tmrExecutor = new System.Timers.Timer();
        private System.Timers.Timer tmrExecutor_outbox = new System.Timers.Timer();
        private System.Timers.Timer tmrExecutor_sms = new System.Timers.Timer();

        /// <summary>
        /// Workers for the escalation and auto-assign jobs, started by EscalationMatrix_Load and
        /// AutoAssign_Load.
        /// </summary>
        private Thread escalationMatrix;
        private Thread Autoassign;

        /// <summary>
        /// Escalation fires every ReCallEscalation minutes. Auto-assign uses a fixed one-minute
        /// interval set in OnStart.
        /// </summary>
        private System.Timers.Timer tmrExecutor_escalation = new System.Timers.Timer();
        private System.Timers.Timer tmrExecutor_AutoAssign = new System.Timers.Timer();

        /// <summary>
        /// Container created in InitializeComponent and released in Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// These settings are read when the service object is constructed. AppSettings yields null
        /// for a missing key, so calling ToString on it throws and construction fails.
        /// AttachementFolder is the root for saved attachments, and sendEmail also prefixes it onto
        /// stored attachment paths.
        /// </summary>
        string sAttachementFolder = ConfigurationManager.AppSettings["AttachementFolder"].ToString();
        /// <summary>
        /// TracingFolder holds the per-account seen-UIDL files that readEmail reads and writes.
        /// </summary>
        string sTracingFolder = ConfigurationManager.AppSettings["TracingFolder"].ToString();
        /// <summary>
        /// EmailFolder holds the saved message XML files, with one subfolder per yyyyMMdd day.
        /// </summary>
        string sEmailFolder = ConfigurationManager.AppSettings["EmailFolder"].ToString();
        /// <summary>
        /// Decides whether readEmail removes each processed message from the server. The setting
        /// must parse as a boolean, or Convert.ToBoolean throws during construction.
        /// </summary>
        bool enableAutoDeleteEmail = Convert.ToBoolean(ConfigurationManager.AppSettings["enableAutoDeleteEmail"].ToString());
        /// <summary>
        /// Caps retries in both the email and SMS outbox queries. Rows in ERROR are picked again
        /// while No_Of_Try is less than or equal to this value.
        /// </summary>
        int noOfMaxTry = Convert.ToInt32(ConfigurationManager.AppSettings["noOfMaxTry"].ToString());

        /// <summary>
        /// Maps a reader thread name such as th3_7_9 to the Thread reading that queue and account
        /// pair. Only CreateIncomingThread writes it, and OnStart clears it.
        /// </summary>
        Hashtable Thread_list = new Hashtable();

        /// <summary>
        /// InitializeComponent runs first and sets ServiceName to Service1. The configured
        /// ServiceName then replaces it, so the configured value is the one the service reports.
        /// </summary>
        public Service1()
        {
            InitializeComponent();
            ServiceName = ConfigurationManager.AppSettings["ServiceName"].ToString();
        }

        /// <summary>
        /// All start-up work sits in one try. A failure, such as a non-numeric ReCall, is logged
        /// and the timers after it are not started, yet OnStart still returns normally and the
        /// service counts as started.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {
                // Starts each run with no remembered reader threads, so CreateIncomingThread adds
                // entries afresh.
                Thread_list.Clear();   
                
                using (FunctionClass obj = new FunctionClass())
                {
                    obj.traceWithTime("start service", "log");
                }

                // Creates the tracing, attachment and email folders up front, because the workers
                // write into them and into subfolders of them.
                if (!Directory.Exists(sTracingFolder))
                {
                    Directory.CreateDirectory(sTracingFolder);
                }
                if (!Directory.Exists(sAttachementFolder))
                {
                    Directory.CreateDirectory(sAttachementFolder);
                }
                if (!Directory.Exists(sEmailFolder))
                {
                    Directory.CreateDirectory(sEmailFolder);
                }



                using (FunctionClass obj = new FunctionClass())
                {

                    obj.traceWithTime("start thread", "log");
                    // ReCall is a number of seconds: a setting of 30 gives 1000 * 30 = 30000 ms.
                    // AutoReset keeps its default of true, so the handler keeps firing at that
                    // interval until OnStop.
                    tmrExecutor.Elapsed += new ElapsedEventHandler(StartThread);
                    tmrExecutor.Interval = 1000 * (Convert.ToInt32(ConfigurationManager.AppSettings["ReCall"].ToString()));
                    tmrExecutor.Enabled = true;
                    tmrExecutor.Start();
                    obj.traceWithTime("send mail start", "log");
                    tmrExecutor_outbox.Elapsed += new ElapsedEventHandler(OutgoingEmailClient_Load);
                    tmrExecutor_outbox.Interval = 1000 * (Convert.ToInt32(ConfigurationManager.AppSettings["ReCall"].ToString()));
                    tmrExecutor_outbox.Enabled = true;
                    tmrExecutor_outbox.Start();
                    obj.traceWithTime("sendmail Tread start", "log");
                    obj.traceWithTime("sms start", "log");
                    tmrExecutor_sms.Elapsed += new ElapsedEventHandler(smsClient_Load);
                    tmrExecutor_sms.Interval = 1000 * (Convert.ToInt32(ConfigurationManager.AppSettings["ReCall"].ToString()));
                    tmrExecutor_sms.Enabled = true;
                    tmrExecutor_sms.Start();
                    obj.traceWithTime("sms Tread start", "log");
                    obj.traceWithTime("start escalation matrix", "log");
                    tmrExecutor_escalation.Elapsed += new ElapsedEventHandler(EscalationMatrix_Load);
                    // ReCallEscalation is in minutes: a setting of 5 gives 1000 * 5 * 60 = 300000
                    // ms between escalation runs.
                    tmrExecutor_escalation.Interval = 1000  * (Convert.ToInt32(ConfigurationManager.AppSettings["ReCallEscalation"].ToString()))* 60;
                    tmrExecutor_escalation.Enabled = true;
                    tmrExecutor_escalation.Start();
                    obj.traceWithTime("start escalation matrix", "log");


                    obj.traceWithTime("start Auto Assign", "log");
                    tmrExecutor_AutoAssign.Elapsed += new ElapsedEventHandler(AutoAssign_Load);
                    // Fixed interval of 60000 ms (one minute), not read from configuration.
                    tmrExecutor_AutoAssign.Interval = 60000; 
                    tmrExecutor_AutoAssign.Enabled = true;
                    tmrExecutor_AutoAssign.Start();
                    obj.traceWithTime("start Auto Assign", "log");

                }
            }
            catch (Exception ex)
            {
                // A start-up exception is only traced to the log category.
                using (FunctionClass obj = new FunctionClass())
                {
                    obj.traceWithTime(ex.ToString(), "log");
                }
            }
        }

        /// <summary>
        /// Stops all five timers so no new workers start. Threads already running are not
        /// interrupted here and finish their current pass.
        /// </summary>
        protected override void OnStop()
        {
            try
            {
                tmrExecutor.Stop();
                tmrExecutor_outbox.Stop();
                tmrExecutor_sms.Stop();
                tmrExecutor_escalation.Stop();
                tmrExecutor_AutoAssign.Stop();
                using (FunctionClass obj = new FunctionClass())
                {
                    obj.traceWithTime("stop service !", "log");
                }
            }
            catch (Exception ex)
            {
                using (FunctionClass obj = new FunctionClass())
                {
                    obj.traceWithTime(ex.ToString(), "log");
                }
            }
        }

        /// <summary>
        /// Runs the start-up path directly, outside the service control manager. OnStart never
        /// reads its args, so null is accepted.
        /// </summary>
        public void onDebug()
        {
            OnStart(null);
        }


        /// <summary>
        /// Elapsed handler for tmrExecutor; readEmail also calls it when the connectivity check
        /// reports offline. It starts a new CreateIncomingThread dispatcher when none has been
        /// created yet or the previous one has finished. A tick that finds the dispatcher still
        /// alive only logs.
        /// </summary>
        private void StartThread(object sender, System.EventArgs e)
        {

            using (FunctionClass obj = new FunctionClass())
            {
                try
                {
                    
                    if (incoming != null)
                    {
                        if (!incoming.IsAlive)
                        {
                            obj.traceWithTime("readmail is start " + DateTime.Now, "Inbox");
                            incoming = new Thread(CreateIncomingThread);
                            incoming.Start();
                        }
                        else
                        {
                            obj.traceWithTime("readmail is live " + DateTime.Now, "Inbox");
                        }
                    }
                    else
                    {
                        obj.traceWithTime("readmail is start " + DateTime.Now, "Inbox");
                        incoming = new Thread(CreateIncomingThread);
                        incoming.Start();

                    }
                }
                catch(Exception ex)
                {
                    obj.traceWithTime(ex.ToString(), "log");
                }
                
            }
            
        }

        /// <summary>
        /// Dispatcher that starts one readEmail thread per active queue and account row, then
        /// returns without waiting for them. A reader is launched only when no thread under the
        /// same name is alive, so a mailbox still being read by an earlier thread is skipped on
        /// this pass.
        /// </summary>
        private void CreateIncomingThread()
        {
            using (FunctionClass obj = new FunctionClass())
            {
                try
                {
                    DataTable dt = new DataTable();
                    // Lists only active queues, with one row per queue_account_master entry, so a
                    // queue with several account mappings yields several readers.
                    dt = obj.GetData(@" select queue_master.queue_id,queue_account_master.default_account_id,queue_account_master.send_account_id
                            from queue_master WITH(NOLOCK) join queue_account_master WITH(NOLOCK) ON queue_account_master.queue_id=queue_master.queue_id WHERE queue_master.isactive=1 ");

                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        Boolean isThreadAlive = false;
                        Boolean isHashKeyExist = false;
                        // The name joins the three ids: queue 3, default account 7 and send
                        // account 9 give th3_7_9. It is both the Thread_list key and the thread's
                        // name.
                        string threadName = "th" + dt.Rows[i]["queue_id"].ToString() + "_" + dt.Rows[i]["default_account_id"].ToString() + "_" + dt.Rows[i]["send_account_id"].ToString();
                        // Linear scan of the keys. A matching name marks the entry as existing,
                        // and the scan stops early only when that thread is still alive.
                        foreach (var key in Thread_list.Keys)
                        {
                            if (key.ToString() == threadName)
                            {
                                isHashKeyExist = true;
                                if (((Thread)Thread_list[key]).IsAlive)
                                {

                                    obj.traceWithTime(key.ToString() + "thread is live " + DateTime.Now, "Inbox");
                                    isThreadAlive = true;
                                    break;
                                }
                            }
                        }
                        
                        // A dead entry, or a name not seen before, gets a fresh thread.
                        if (!isThreadAlive)
                        {
                            // Copies the row into a local declared inside the loop, so each lambda
                            // captures its own row. Capturing i instead would let a thread read
                            // whatever index the loop had reached by the time it ran.
                            DataRow rw = dt.Rows[i];
                            Thread threadRead = new Thread(() => { readEmail(rw); });
                            threadRead.Name = threadName;
                            // Hashtable.Add throws on an existing key, so an existing name is
                            // overwritten through the indexer instead.
                            if (!isHashKeyExist)
                            {
                                Thread_list.Add(threadName, threadRead);
                            }
                            else
                            {
                                Thread_list[threadName] = threadRead;
                            }

                            threadRead.Start();
                        }

                    }
                    if (dt != null)
                    {
                        dt.Dispose();
                    }
                }

                catch (Exception ex)
                {
                    obj.traceWithTime(ex.ToString(), "log");
                }
            }
        }

        /// <summary>
        /// Reads every mailbox configured for one queue and default account, as given by the row
        /// from CreateIncomingThread, and turns new messages into tickets or conversations. For
        /// each mailbox row it connects by POP3 or IMAP, builds the list of messages to process,
        /// then fetches them one at a time. A failing message is logged and the loop moves on; a
        /// failing mailbox is logged and the next mailbox is tried.
        /// </summary>
        public void readEmail(DataRow row)
        {
            using (FunctionClass obj = new FunctionClass())
            {
                int NoOfMailBox = 0;
                DataTable dt = new DataTable();
                Boolean success;
                int imapMailCount = 0;
                int pop3MailCount = 0;
                int i_imap = 0;
                int i_pop3 = 0;
                obj.traceWithTime("Start Receiving Email", "Inbox");

                // Re-reads the queue and account details: the Stop_Incoming switch, the ticket and
                // auto-reply exclusion lists, and the DontGenerateBefore cutoff. The cutoff is
                // cast to a date, so any time of day is dropped. If no row comes back, the mailbox
                // loop below does nothing.
                dt = obj.GetData(@"select ISNULL(queue_master.Incoming_Close_Status,0)Incoming_Close_Status,queue_master.queue_id,queue_master.name,EmailAccount_master.*,DontGenerateTicket,autoreplydisable,DefaultPriority,isnull(SubjectDaysBefore,0)SubjectDaysBefore,isnull(AutoReplyStop,0)AutoReplyStop,AutoReplyDisable_Domain,DontGenerateTicket_Domain,Convert(date,DontGenerateBefore)DontGenerateBefore,queue_account_master.send_account_id
                                                    from queue_master WITH(NOLOCK) join queue_account_master WITH(NOLOCK) ON queue_account_master.queue_id=queue_master.queue_id
	                                                JOIN emailaccount_master WITH(NOLOCK) ON emailaccount_master.emailaccount_id=queue_account_master.default_account_id
                                                     WHERE ISNULL(Stop_Incoming,0)=0 and queue_master.isactive=1 AND queue_master.queue_id=" + row["queue_id"].ToString() + " and queue_account_master.default_account_id=" + row["default_account_id"].ToString() + " ");
                NoOfMailBox = dt.Rows.Count;

                obj.traceWithTime("Total " + NoOfMailBox + " Active MailBox found(s)", "Inbox");


                try
                {
                    // When the connectivity check reports offline, StartThread is called and the
                    // event is logged. The method does not return, so the mailbox loop still runs.
                    // An exception from the check is only logged.
                    if (!Internet.CheckConnection.IsConnectedToInternet())
                    {
                        StartThread(this, null);
                        obj.traceWithTime("No internet connection found!!", "Inbox");
                    }
                }
                catch (Exception ex)
                {
                    obj.traceWithTime("Error : " + ex.ToString(), "Inbox");
                }

                string serverType = string.Empty;

                // The client arrays are sized by how many rows have each server type.
                // pop3MailCount and imapMailCount index the current slot in each array.
                MailMan[] mailBoxMailman = new MailMan[obj.FilterRecords(dt, "serverType='POP3'").Rows.Count];

                Imap[] mailBoxImap = new Imap[obj.FilterRecords(dt, "serverType='IMap'").Rows.Count];
                
                obj.traceWithTime("Total IMAP Count :" + obj.FilterRecords(dt, "serverType='IMap'").Rows.Count + " found(s)", "Inbox");
                obj.traceWithTime("Total pop3 Count :" + obj.FilterRecords(dt, "serverType='POP3'").Rows.Count + " found(s)", "Inbox");

                string ticketId = "";
                string statusId = "";
                string custom_email_content = "";
                string queueId_cust = "";
                string X_priority = "";
                // Looks up the id of the Open status once and uses it for every ticket and
                // auto-reply saved in this run.
                statusId = obj.ExecuteScalarString("SELECT Status_Id FROM Status_Master WITH(NOLOCK) WHERE Status = 'Open' ");

                bool mailBoxStatus = false;
                obj.traceWithTime("Start Reading Mails", "Inbox");
                for (int j = 0; j < NoOfMailBox; j++)
                {
                    try
                    {
                        obj.traceWithTime("Mail Box  " + j, "Inbox");

                        // New lists per mailbox. mails_read holds the message keys to fetch (UIDLs
                        // for POP3, UIDs for IMAP), seenUidlArray the UIDLs already handled, and
                        // allUidlArray the UIDLs now on the POP3 server.
                        StringArray mails_read = new StringArray();
                        StringArray seenUidlArray = new StringArray();
                        StringArray allUidlArray = new StringArray();

                        String queue_name = Convert.ToString(dt.Rows[j]["name"]);
                        String disableTicket = dt.Rows[j]["DontGenerateTicket"].ToString().ToLower();
                        String disableReply = dt.Rows[j]["autoreplydisable"].ToString().ToLower();
                        string email_id = dt.Rows[j]["emailaccount_id"].ToString();
                        // Lower-cased so the checks below compare against pop3 and imap. Any value
                        // other than pop3 takes the IMAP path.
                        serverType = dt.Rows[j]["ServerType"].ToString().ToLower();
                        bool IsQueueReply = obj.StringToBoolean(Convert.ToString(dt.Rows[j]["AutoReplyStop"]));
                        String disableTicket_Domain = dt.Rows[j]["DontGenerateTicket_Domain"].ToString().ToLower();
                        String disableReply_Domain = dt.Rows[j]["AutoReplyDisable_Domain"].ToString().ToLower();
                        // Convert.ToString turns a database null into an empty string, which
                        // Convert.ToDateTime cannot parse. A queue without a cutoff date therefore
                        // throws here, and the outer catch skips that mailbox.
                        DateTime DontGenerateBefore = Convert.ToDateTime(Convert.ToString(dt.Rows[j]["DontGenerateBefore"]));
                        queueId_cust = dt.Rows[j]["queue_id"].ToString();
                        // DefaultPriority becomes the priority of tickets created from this
                        // mailbox.
                        X_priority = Convert.ToString(dt.Rows[j]["DefaultPriority"]);
                        string SubjectDaysBefore = Convert.ToString(dt.Rows[j]["SubjectDaysBefore"]);

                        obj.traceWithTime("Mail Box  Active " + serverType, "Inbox");
                        if (serverType == "pop3")
                        {
                            // Creates a client object in this mailbox's slot of the array that
                            // matches its server type.
                            mailBoxMailman[pop3MailCount] = new MailMan();
                        }
                        else
                        {
                            mailBoxImap[imapMailCount] = new Imap();
                        }

                        if (serverType == "pop3")
                        {
                            if (mailBoxMailman[pop3MailCount] != null)
                            {

                                // The component must be unlocked before use. On failure the error
                                // text is logged and the mailbox is skipped, while the finally
                                // block still advances pop3MailCount.
                                success = mailBoxMailman[pop3MailCount].UnlockComponent("CHILKAT_UNLOCK_CODE");
                                if (success != true)
                                {
                                    obj.traceWithTime("Error in Key :" + mailBoxMailman[pop3MailCount].LastErrorText, "Inbox");
                                    continue;
                                }

                                // Host, credentials, SSL flag and port come straight from the
                                // account row. Incoming_Enable_SSL must hold a boolean string, or
                                // Convert.ToBoolean throws.
                                mailBoxMailman[pop3MailCount].MailHost = dt.Rows[j]["IncomingMailServer"].ToString();
                                mailBoxMailman[pop3MailCount].PopUsername = dt.Rows[j]["User_Name"].ToString();
                                mailBoxMailman[pop3MailCount].PopPassword = dt.Rows[j]["Password"].ToString();
                                mailBoxMailman[pop3MailCount].PopSsl = Convert.ToBoolean(dt.Rows[j]["Incoming_Enable_SSL"].ToString());
                                mailBoxMailman[pop3MailCount].MailPort = obj.StringToInt(dt.Rows[j]["Incoming_Port"].ToString());

                                // The connection result comes from IsPop3Connected, not from a
                                // return value. Through mailBoxStatus, that flag decides whether
                                // any reading happens below.
                                mailBoxMailman[pop3MailCount].Pop3Connect();
                                mailBoxMailman[pop3MailCount].ReadTimeout = 300;
                                mailBoxStatus = mailBoxMailman[pop3MailCount].IsPop3Connected;
                                obj.traceWithTime("Connected to Server", "Inbox");
                            }
                        }
                        else
                        {
                            if (mailBoxImap[imapMailCount] != null)
                            {
                                success = mailBoxImap[imapMailCount].UnlockComponent("CHILKAT_UNLOCK_CODE");
                                if (success != true)
                                {
                                    obj.traceWithTime("Error in Key :" + mailBoxImap[imapMailCount].LastErrorText, "Inbox_Imap");
                                    continue;
                                }

                                // The port is set before Connect. Login's result overwrites
                                // Connect's in success, so the traced success value reflects the
                                // login. IsConnected then sets mailBoxStatus.
                                mailBoxImap[imapMailCount].Port = obj.StringToInt(dt.Rows[j]["Incoming_Port"].ToString());
                                success = mailBoxImap[imapMailCount].Connect(dt.Rows[j]["IncomingMailServer"].ToString());
                                success = mailBoxImap[imapMailCount].Login(dt.Rows[j]["User_Name"].ToString(), dt.Rows[j]["Password"].ToString());

                                obj.traceWithTime(dt.Rows[j]["IncomingMailServer"].ToString() + ":" + success + "," + dt.Rows[j]["Incoming_Port"].ToString() + ":" + success.ToString(), "IMap_Inbox");
                                mailBoxImap[imapMailCount].ConnectTimeout = 300;
                                mailBoxStatus = mailBoxImap[imapMailCount].IsConnected();

                            }
                        }
                        
                        // Reading happens only when the connect step above reported a live
                        // connection.
                        if (mailBoxStatus)
                        {
                            if (serverType == "pop3")
                            {
                                obj.traceWithTime("Connected to Pop3 Server", "Inbox");

                                // Keeps one seen-list text file per account under TracingFolder;
                                // account 12, for example, uses 12seenUidls.txt. An empty file is
                                // created the first time so that LoadFromFile has something to
                                // read.
                                if (!File.Exists(sTracingFolder + "//" + email_id + "seenUidls.txt"))
                                {
                                    File.Create(sTracingFolder + "//" + email_id + "seenUidls.txt").Dispose();
                                }
                                //load seen uidlls in seenUidls string array
                                success = seenUidlArray.LoadFromFile(sTracingFolder + "//" + email_id + "seenUidls.txt");

                                // GetUidls returns null on failure. In that case the mailbox is
                                // disconnected and skipped.
                                allUidlArray.Clear();
                                allUidlArray = mailBoxMailman[pop3MailCount].GetUidls();
                                if (allUidlArray == null)
                                {
                                    obj.disconnectMailBox(ref mailBoxMailman[pop3MailCount]);
                                    continue;
                                }
                                // Queues only UIDLs absent from the seen file. With server UIDLs
                                // A, B and C and seen A and B, only C is queued.
                                for (int i = 0; i <= allUidlArray.Count - 1; i++)
                                {
                                    if (!seenUidlArray.Contains(allUidlArray.GetString(i)))
                                    {
                                        //add mail not contaion in seen uidlls..
                                        success = mails_read.Append(allUidlArray.GetString(i));
                                    }
                                }



                                // Nothing new, so the mailbox is disconnected and the loop moves
                                // to the next one.
                                if (mails_read.Count == 0)
                                {
                                    obj.traceWithTime("No unseen emails in " + mailBoxMailman[pop3MailCount].PopUsername, "Inbox");
                                    obj.disconnectMailBox(ref mailBoxMailman[pop3MailCount]);
                                    continue;
                                }
                                // Both counters start at the queue length. i_imap stays fixed as
                                // the total, and i_pop3 counts down as messages are handled.
                                i_imap = i_pop3 = mails_read.Count;

                                obj.traceWithTime("total mail read : - " + mails_read.Count, "Inbox");
                            }
                            else
                            {
                                obj.traceWithTime("Connected to Imap Server", "Inbox");

                                // Only the Inbox folder is read. A failed select is logged and the
                                // mailbox is skipped.
                                success = mailBoxImap[imapMailCount].SelectMailbox("Inbox");
                                if (success != true)
                                {
                                    obj.traceWithTime("imap mail box false return in selectmailbox", "Inbox");
                                    obj.traceWithTime(mailBoxImap[imapMailCount].LastErrorText, "Inbox_Imap");
                                    continue;
                                }

                                // Set the "peek" property
                                mailBoxImap[imapMailCount].PeekMode = true;

                                // PeekMode is on, so fetching does not mark messages seen by
                                // itself. Unread state is changed explicitly after each message is
                                // handled.
                                Chilkat.MessageSet unreadMessages = null;
                                Boolean bUid = true;
                                string searchCriteria = "NOT SEEN";
                                // With bUid true the search returns UIDs rather than sequence
                                // numbers. FetchSingle below is also called with its UID flag set,
                                // so the two agree.
                                unreadMessages = mailBoxImap[imapMailCount].Search(searchCriteria, bUid);
                                obj.traceWithTime("total mail read : - " + unreadMessages.Count, "Inbox");
                                
                                // When AllMaillSeen is true, every currently unseen message is
                                // flagged SEEN and the search is repeated, which normally leaves
                                // nothing to process. The existing backlog is then marked read
                                // instead of becoming tickets.
                                if (Convert.ToBoolean( ConfigurationManager.AppSettings["AllMaillSeen"].ToString()))
                                {
                                    mailBoxImap[imapMailCount].SetFlags(unreadMessages, "SEEN", 1);
                                    unreadMessages = mailBoxImap[imapMailCount].Search(searchCriteria, bUid);
                                }

                                obj.traceWithTime("Mailbox "+ email_id + " Status: " + mailBoxImap[imapMailCount].GetMailboxStatus("Inbox"), "Inbox_Imap");

                                // Copies each UID into mails_read as text, so both server types
                                // share the same string list.
                                int x = 0;
                                for (x = 0; x < unreadMessages.Count; x++)
                                {
                                    mails_read.Append(Convert.ToString(unreadMessages.GetId(x)));
                                }

                                if (unreadMessages == null)
                                {
                                    obj.traceWithTime(mailBoxImap[imapMailCount].LastErrorText, "Inbox_Imap");
                                    continue;
                                }
                                // Same counter setup as in the POP3 branch.
                                i_pop3 = i_imap = unreadMessages.Count;
                                obj.traceWithTime("total mail read : - " + unreadMessages.Count, "Inbox");
                            }
                            // Runs once per queued message. The normal path, the bounce skip and
                            // the catch each lower i_pop3 once, and that is what ends the loop.
                            while (i_pop3 > 0)
                            {
                                string seenUidlString = string.Empty;
                                string sReferences = "";
                                try
                                {
                                    custom_email_content = "";
                                    Chilkat.Email mailEmailMessage;
                                    // POP3 walks the list forward with i_imap - i_pop3. With 3
                                    // messages, i_pop3 goes 3, 2, 1 and the index goes 0, 1, 2.
                                    string uidl = mails_read.GetString(i_imap - i_pop3);
                                    if (serverType == "pop3")
                                    {
                                        seenUidlString = uidl;
                                        mailEmailMessage = mailBoxMailman[pop3MailCount].FetchEmail(uidl);
                                    }
                                    else
                                    {
                                        // IMAP walks the list backwards with i_pop3 - 1, giving
                                        // indices 2, 1, 0 for 3 messages, and fetches by UID. The
                                        // UID text is kept as seenUidlString and passed to
                                        // saveEmail.
                                        seenUidlString = mails_read.GetString(i_pop3 - 1);
                                        mailEmailMessage = mailBoxImap[imapMailCount].FetchSingle(Convert.ToInt32(mails_read.GetString(i_pop3 - 1)), true);
                                    }


                                    if (mailEmailMessage != null)
                                    {

                                        {
                                            obj.traceWithTime(mailEmailMessage.LocalDate.ToString() + DontGenerateBefore.ToString() + 
                                                "condition :- " + (mailEmailMessage.LocalDate >= DontGenerateBefore).ToString() + 
                                                "  New Condition : " + 
                                                DateTime.Compare(mailEmailMessage.LocalDate , DontGenerateBefore), "DontGenerateBefore");
                                            // Messages whose local date is earlier than the
                                            // queue's DontGenerateBefore date are only logged.
                                            // Because the cutoff has no time part, mail from any
                                            // time on the cutoff day passes.
                                            if (mailEmailMessage.LocalDate >= DontGenerateBefore)
                                            {

                                                obj.traceWithTime(mailEmailMessage.LocalDate.ToString() + " More than " + DontGenerateBefore.ToString(), "DontGenerateBefore");
                                                // Each message gets a new id and a generated file
                                                // name. rawContent serves as the XML file name and
                                                // the attachment folder name, and is passed to
                                                // saveEmail.
                                                String uniqueEmailId = obj.GenerateGuid("");
                                                String rawContent = obj.GenerateFilename();
                                                String messageId = mailEmailMessage.GetHeaderField("Message-ID");
                                                sReferences = mailEmailMessage.GetHeaderField("References");
                              
                                                // A References header links the message to earlier
                                                // ones. The first ticket found for any referenced
                                                // Message-ID in this queue goes into
                                                // custom_email_content, which later attaches the
                                                // message to that ticket instead of opening a new
                                                // one.
                                                if (!string.IsNullOrEmpty(sReferences))
                                                {
                                                    // Doubles quotes and turns each space into
                                                    // quote-comma-quote. A header such as <a@x> <b@y>
                                                    // becomes <a@x>','<b@y>, which the query wraps in
                                                    // ('...') to form an IN list.
                                                    sReferences = sReferences.Replace("'", "''").Replace(" ", "','");
                                                    custom_email_content = obj.ExecuteScalarString("select top 1 ticket_unique_id from conversation_master with(nolock) where email_message_id in ('" + sReferences + "') and queue_id='" + queueId_cust + "' and ticket_unique_id is not null and conversation_type!='Details Updated';");

                                                }
                                                // The XML copy goes under EmailFolder in a folder
                                                // named for today in yyyyMMdd. sendEmail later looks
                                                // in the folder named by conversation_date in the
                                                // same format.
                                                String path = sEmailFolder + "\\" + DateTime.Now.ToString("yyyyMMdd");
                                                if (!Directory.Exists(path))
                                                {
                                                    Directory.CreateDirectory(path);
                                                }
                                                path = path + "\\" + rawContent + ".xml";
                                                DirectoryInfo d = new DirectoryInfo(path);
                                                if (!d.Exists)
                                                {
                                                    mailEmailMessage.SaveXml(path);
                                                }
                                                // A Message-ID already recorded for this queue skips
                                                // the ticket work, but the auto-delete step after
                                                // this block still applies.
                                                if (!obj.isEmailExist(messageId, queueId_cust))
                                                {
                                                    String rawEmail = "";
                                                    obj.traceWithTime("getraw content of email : ", "Inbox");
                                                    if (mailEmailMessage.HasHtmlBody())
                                                    {
                                                        rawEmail = mailEmailMessage.GetHtmlBody();
                                                    }
                                                    else
                                                    {
                                                        rawEmail = mailEmailMessage.GetPlainTextBody();
                                                    }
                                                    //condition for Delivery Failed 

                                                    if (mailEmailMessage.Subject.ToLower() == ("mail delivery failed: returning message to sender") || dt.Rows[j]["User_Name"].ToString() == mailEmailMessage.FromAddress.ToString())
                                                    {
                                                        // Bounce notices with this exact subject (compared
                                                        // in lower case), and mail sent from the mailbox's
                                                        // own user name, are removed from the server without
                                                        // creating anything. i_pop3 is lowered here because
                                                        // the continue below skips the decrement at the end
                                                        // of the loop body.
                                                        i_pop3--;
                                                        if (serverType == "pop3")
                                                        {
                                                            obj.traceWithTime("true", "Inbox");
                                                            // POP3 deletion is by message number. Find gives the
                                                            // zero-based position of the UIDL in the server
                                                            // list, and adding 1 gives the one-based number, so
                                                            // the third UIDL is message 3.
                                                            obj.deleteEmailFromMailBox(mailBoxMailman[pop3MailCount], allUidlArray.Find(uidl, 0) + 1);
                                                            obj.traceWithTime("Trace message :" + mailEmailMessage.Subject.ToLower() + " From:" + mailEmailMessage.FromAddress.ToString(), "Inbox");
                                                        }
                                                        else
                                                        {
                                                            mailBoxImap[imapMailCount].SetMailFlag(mailEmailMessage, "Deleted", 1);
                                                            obj.traceWithTime("Trace message :" + mailEmailMessage.Subject.ToLower() + " From:" + mailEmailMessage.FromAddress.ToString(), "Inbox_Imap");
                                                        }
                                                        // The continue also skips setting the SEEN flag
                                                        // further down.
                                                        continue;
                                                    }

                                                    obj.traceWithTime("if Ticket Generate allowed: ", "Inbox");
                                                    // A ticket is made only when both the sender-level
                                                    // and domain-level exclusion checks pass. Otherwise
                                                    // the sender and copy lists are traced under
                                                    // not_allow.
                                                    if (obj.IsGenerateTicket(mailEmailMessage, disableTicket) && obj.IsGenerateTicket_Domain(mailEmailMessage, disableTicket_Domain))
                                                    {

                                                        obj.traceWithTime("Is Generate Email & Domain True ", "Inbox");
                                                        obj.traceWithTime("Save Email Process ", "Inbox");
                                                        // saveEmail stores the conversation and returns its
                                                        // id through the out parameter. An id of 0 or less
                                                        // stops all further work on this message.
                                                        obj.saveEmail(dt.Rows[j]["email_id"].ToString(), obj.StringToInt(dt.Rows[j]["EmailAccount_Id"].ToString()),
                                                               dt.Rows[j]["Display_Name"].ToString(), uniqueEmailId, mailEmailMessage, statusId, queueId_cust, X_priority, out int id, seenUidlString, rawContent);
                                                        obj.traceWithTime("Complete Save Email ", "Inbox");
                                                        if (id > 0)
                                                        {
                                                            obj.traceWithTime("check attachment ", "Inbox");
                                                            int NumAttachments = mailEmailMessage.NumAttachments;
                                                            if (NumAttachments > 0)
                                                            {
                                                                // Attachments go to
                                                                // AttachementFolder\attachement\<rawContent>\<k>\,
                                                                // one numbered subfolder per index, so two
                                                                // attachments with the same file name do not
                                                                // overwrite each other.
                                                                String destinationFolder = "\\attachement\\" + obj.RemoveInvalidChars(rawContent);
                                                                if (!Directory.Exists(sAttachementFolder + destinationFolder))
                                                                {
                                                                    Directory.CreateDirectory(sAttachementFolder + destinationFolder);
                                                                }

                                                                for (int k = 0; k < NumAttachments; k++)
                                                                {
                                                                    try
                                                                    {
                                                                        if (!Directory.Exists(sAttachementFolder + destinationFolder + "\\" + k))
                                                                        {
                                                                            Directory.CreateDirectory(sAttachementFolder + destinationFolder + "\\" + k);
                                                                        }
                                                                        // The database path is stored relative, starting
                                                                        // with ~\, and sendEmail replaces the ~ with
                                                                        // AttachementFolder. For rawContent abc, index 0 and
                                                                        // file a.pdf, the stored value is
                                                                        // ~\\attachement\abc\0\a.pdf.
                                                                        mailEmailMessage.SaveAttachedFile(k, sAttachementFolder + "\\" + destinationFolder + "\\" + k);
                                                                        string attachementPath = destinationFolder + "\\" + k + "\\" + mailEmailMessage.GetAttachmentFilename(k);
                                                                        // Single quotes are stripped from the name, content
                                                                        // type and path before they go into the SQL text.
                                                                        // Ticked_Id is left empty here and filled in by the
                                                                        // update after the mailbox loop.
                                                                        obj.ExecuteCommand("INSERT INTO Conversation_Attachements(Conversation_Id,Attachement_Name,Content_Type,Attachement_FilePath) Values('" + id + "','" + mailEmailMessage.GetAttachmentFilename(k).Replace("'", "") + "','" + mailEmailMessage.GetAttachmentContentType(k).Replace("'", "") + "','~\\" + attachementPath.Replace("'", "") + "')");
                                                                        if (serverType == "pop3")
                                                                        {
                                                                            obj.traceWithTime("Email attachement saved at " + attachementPath + " for Message Id :" + id, "Inbox");
                                                                        }
                                                                        else
                                                                        {
                                                                            obj.traceWithTime("Email attachement saved at " + attachementPath + " for Message Id :" + id, "Inbox_Imap");
                                                                        }
                                                                    }
                                                                    catch (Exception ex)
                                                                    {
                                                                        // A failing attachment is logged, and the remaining
                                                                        // ones are still saved.
                                                                        obj.traceWithTime(ex.ToString(), "Inbox");
                                                                    }
                                                                }
                                                            }

                                                            // Related items, such as inline images, use the same
                                                            // layout and share the numbered subfolders 0, 1, ...
                                                            // with the attachments.
                                                            NumAttachments = mailEmailMessage.NumRelatedItems;
                                                            if (NumAttachments > 0)
                                                            {
                                                                String destinationFolder = "\\attachement\\" + obj.RemoveInvalidChars(rawContent);
                                                                if (!Directory.Exists(sAttachementFolder + destinationFolder))
                                                                {
                                                                    Directory.CreateDirectory(sAttachementFolder + destinationFolder);
                                                                }
                                                                for (int k = 0; k < NumAttachments; k++)
                                                                {
                                                                    try
                                                                    {
                                                                        if (!Directory.Exists(sAttachementFolder + destinationFolder + "\\" + k))
                                                                        {
                                                                            Directory.CreateDirectory(sAttachementFolder + destinationFolder + "\\" + k);
                                                                        }
                                                                        mailEmailMessage.SaveRelatedItem(k, sAttachementFolder + "\\" + destinationFolder + "\\" + k);
                                                                        string attachementPath = destinationFolder + "\\" + k + "\\" + mailEmailMessage.GetRelatedFilename(k);
                                                                        obj.ExecuteCommand("INSERT INTO Conversation_Attachements(Conversation_Id,Attachement_Name,Content_Type,Attachement_FilePath) Values('" + id + "','" + mailEmailMessage.GetRelatedFilename(k).Replace("'", "") + "','" + mailEmailMessage.GetRelatedContentType(k).Replace("'", "") + "','~\\" + attachementPath.Replace("'", "") + "')");
                                                                        if (serverType == "pop3")
                                                                        {
                                                                            obj.traceWithTime("Email attachement saved at " + attachementPath + " for Message Id :" + id, "Inbox");
                                                                        }
                                                                        else
                                                                        {
                                                                            obj.traceWithTime("Email attachement saved at " + attachementPath + " for Message Id :" + id, "Inbox_Imap");
                                                                        }
                                                                    }
                                                                    catch (Exception ex)
                                                                    {
                                                                        obj.traceWithTime(ex.ToString(), "Inbox");
                                                                    }
                                                                }
                                                            }

                                                            // retriveTicketId reads a ticket id from the subject
                                                            // into ticketId. In the new-ticket branch,
                                                            // generateNewTicketId replaces that value.
                                                            obj.retriveTicketId(mailEmailMessage.Subject.Replace("'", "''"), out ticketId, out string ticketIDType);

                                                            // A ticket found through References gets this
                                                            // conversation added to it. Otherwise a new ticket
                                                            // is created.
                                                            if (!string.IsNullOrEmpty(custom_email_content))
                                                            {
                                                                obj.updateTicketId(custom_email_content, id, dt.Rows[j]);
                                                            }
                                                            else
                                                            {
                                                                string tran_Ticket_Id = "";
                                                                string ticketUniqueId = "";
                                                                // Returns the new ticket's id, which is used as
                                                                // ticketId from here on. It also returns
                                                                // tran_Ticket_Id, which the unread-count row, the
                                                                // message master update and the auto reply use
                                                                // alongside it.
                                                                ticketId = obj.generateNewTicketId(Convert.ToString(queueId_cust), Convert.ToString(X_priority), mailEmailMessage.FromAddress.ToString(), obj.GetMultipleEmail(mailEmailMessage, "", "TO"), mailEmailMessage.Subject.Replace("'", "''")
                                                                    , obj.GetMultipleEmail(mailEmailMessage, "", "CC"), mailEmailMessage.FromAddress.ToString(), statusId, out tran_Ticket_Id, out ticketUniqueId,
                                                                    mailEmailMessage.LocalDate, dt.Rows[j]["email_id"].ToString());

                                                                // Records the new ticket as unread, with user 0 and
                                                                // type New. The subject has its quotes doubled for
                                                                // the SQL literal.
                                                                obj.ExecuteScalar("insert into UnreadConversationCount(ticket_unique_id,ticket_id,Conversation_date,UserId,Subject,ConversationType)  VALUES ('" + ticketId + "','" + tran_Ticket_Id + "','" + Convert.ToDateTime(mailEmailMessage.LocalDate).ToString("yyyy-MM-dd HH:mm:ss.sss") + "','0',N'" + mailEmailMessage.Subject.Replace("'", "''") + "','New')");
                                                                obj.updateMessageMaster(id, ticketId, tran_Ticket_Id, "New", "None");
                                                                obj.TicketActionLog(obj.StringToInt(ticketId), 0, "New Ticket", "New ticket generated from incoming email");

                                                                // IsQueueReply comes from the AutoReplyStop column.
                                                                // When it is true an auto-reply is considered;
                                                                // otherwise the skip is logged.
                                                                if (IsQueueReply == true)
                                                                {
                                                                    string email_feedback_form = "";
                                                                    if (mailEmailMessage.Subject.Contains("Feedback (mail: "))
                                                                    {
                                                                        email_feedback_form = mailEmailMessage.Subject.Substring(16).Replace(")", "");
                                                                    }
                                                                    if (mailEmailMessage.Subject.Contains("Forgot Password Query (mail: "))
                                                                    {
                                                                        // Same extraction, using the 29-character 'Forgot
                                                                        // Password Query (mail: ' prefix.
                                                                        email_feedback_form = mailEmailMessage.Subject.Substring(29).Replace(")", "");
                                                                    }
                                                                    string happycode = obj.ExecuteScalarString("SELECT TOP 1 Happy_Code FROM ticket_master WHERE ticket_unique_id=" + ticketId + " ");
                                                                    // Fills the queue's OPEN template. Of the six
                                                                    // results named below, only the body and subject are
                                                                    // used for the reply.
                                                                    Tuple<string, string, string, string, string, string> getReturnInfo = obj.GetTemplateAndReplaceContent(dt.Rows[j]["queue_id"].ToString(),
                                                                        "OPEN", tran_Ticket_Id, "", "", "", mailEmailMessage.Body, mailEmailMessage.Subject, "", "", "", "", mailEmailMessage.FromAddress, obj.GetMultipleEmail(mailEmailMessage, "", "TO"), obj.GetMultipleEmail(mailEmailMessage, "", "CC"), happycode, "","","");
                                                                    string toFinal = getReturnInfo.Item1;
                                                                    string emailBody = getReturnInfo.Item2;
                                                                    string phone_no_result = getReturnInfo.Item3;
                                                                    string from_Email = getReturnInfo.Item4;
                                                                    string email_subject = getReturnInfo.Item5;
                                                                    string ccFinal = getReturnInfo.Item6;

                                                                    // Builds extra recipients from the TO list, with the
                                                                    // account's own address passed in. They are appended
                                                                    // after the sender when not empty.
                                                                    string ccAdd = obj.GetMultipleEmail(mailEmailMessage, dt.Rows[j]["Email_Id"].ToString(), "TO");

                                                                    // For form-relayed mail, the extracted address is
                                                                    // checked against the reply exclusion lists;
                                                                    // otherwise the real From address is. Contains is a
                                                                    // substring test on the lower-cased lists.
                                                                    // Split('@')[1] takes the domain, so an address
                                                                    // without @ throws and the message falls to the
                                                                    // catch.
                                                                    if (email_feedback_form != "")
                                                                    {
                                                                        if (disableReply.Contains(email_feedback_form.ToLower()) == false
                                                                        && disableReply_Domain.Contains(email_feedback_form.ToLower().Split('@')[1]) == false && !string.IsNullOrEmpty(emailBody))
                                                                        {
                                                                            // The reply is saved with status NEW from
                                                                            // send_account_id, the status sendEmail picks up. It
                                                                            // is saved only when the template produced a body.
                                                                            obj.saveReplyEmail(ticketId, tran_Ticket_Id, "Auto Reply Email", dt.Rows[j]["send_account_id"].ToString(), obj.FilterEmailAddress(dt.Rows[j]["Email_Id"].ToString()), mailEmailMessage.FromAddress + (string.IsNullOrEmpty(ccAdd) ? "" : "," + ccAdd), email_subject, emailBody, "NEW", statusId, "0", queueId_cust, "0", obj.GETccBcc(mailEmailMessage, "CC"), obj.GETccBcc(mailEmailMessage, "BCC"), "", "");
                                                                        }
                                                                    }
                                                                    else if (disableReply.Contains(mailEmailMessage.FromAddress.ToLower()) == false && disableReply_Domain.Contains(mailEmailMessage.FromAddress.ToLower().Split('@')[1]) == false)

                                                                    {
                                                                        obj.traceWithTime("Auto Reply condition :- " + IsQueueReply.ToString() + " disableReply :- " + disableReply + " disableReply_Domain :-" + disableReply_Domain, "AutoReplay");
                                                                        if (!string.IsNullOrEmpty(emailBody))
                                                                        {
                                                                            obj.saveReplyEmail(ticketId, tran_Ticket_Id, "Auto Reply Email", dt.Rows[j]["send_account_id"].ToString(), obj.FilterEmailAddress(dt.Rows[j]["Email_Id"].ToString()), mailEmailMessage.FromAddress + (string.IsNullOrEmpty(ccAdd)?"":","+ ccAdd), email_subject, emailBody, "NEW", statusId, "0", queueId_cust, "0", obj.GETccBcc(mailEmailMessage, "CC"), obj.GETccBcc(mailEmailMessage, "BCC"),"","");
                                                                        }

                                                                    }


                                                                }
                                                                else
                                                                {
                                                                    obj.traceWithTime("Auto Reply is disable for this Queue : " + queue_name + " Set Date in queue  :- " + DontGenerateBefore, "AutoReplay");
                                                                }
                                                                // CheckRules runs only for newly created tickets
                                                                // with a non-empty id.
                                                                if (!string.IsNullOrEmpty(ticketId))
                                                                {
                                                                    obj.CheckRules(ticketId);

                                                                }
                                                            }
                                                        }

                                                    }

                                                    else
                                                    {
                                                        obj.traceWithTime("Is Generate Email & Domain False :  From : "+ mailEmailMessage.FromAddress + " CC : " + obj.GETccBcc(mailEmailMessage, "CC") + " BCC : " + obj.GETccBcc(mailEmailMessage, "BCC"), "not_allow");
                                                    }

                                                }
                                                // When auto delete is enabled, this runs for every
                                                // message at or after the cutoff, duplicates
                                                // included. POP3 deletes by message number as above;
                                                // IMAP sets the Deleted flag.
                                                if (enableAutoDeleteEmail)
                                                {
                                                    if (serverType == "pop3")
                                                    {
                                                        obj.traceWithTime("true", "Inbox");
                                                        obj.deleteEmailFromMailBox(mailBoxMailman[pop3MailCount], allUidlArray.Find(uidl, 0) + 1);
                                                        obj.traceWithTime("delete mail", "Inbox");
                                                        obj.traceWithTime("Trace message :" + mailEmailMessage.Subject.ToLower() + " From:" + mailEmailMessage.FromAddress.ToString(), "Inbox");
                                                    }
                                                    else
                                                    {
                                                        mailBoxImap[imapMailCount].SetMailFlag(mailEmailMessage, "Deleted", 1);
                                                        obj.traceWithTime("Trace message :" + mailEmailMessage.Subject.ToLower() + " From:" + mailEmailMessage.FromAddress.ToString(), "Inbox_Imap");
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                obj.traceWithTime("Email Date " + mailEmailMessage.LocalDate + " is before " + DontGenerateBefore + " Subject : " + mailEmailMessage.Subject.ToLower() + " From : " + mailEmailMessage.FromAddress + " to : " + mailEmailMessage.GetTo(0) + "", "DontGenerateBefore");
                                            }
                                        }
                                        // IMAP messages are flagged SEEN once handled, including
                                        // those before the cutoff, so the next NOT SEEN search
                                        // leaves them out.
                                        if (serverType == "imap")
                                        {
                                            obj.traceWithTime(i_pop3 + " UID " + mails_read.GetString(i_pop3 - 1) + " setting Seen", "Inbox_Imap");
                                            success = mailBoxImap[imapMailCount].SetMailFlag(mailEmailMessage, "SEEN", 1);
                                            obj.traceWithTime(i_pop3 + " UID " + mails_read.GetString(i_pop3 - 1) + " SET Seen :" + success, "Inbox_Imap");
                                        }

                                    }
                                    else
                                    {
                                        obj.traceWithTime("mailEmailMessage IS NULL", "Inbox");
                                    }
                                    i_pop3--;
                                }
                                catch (Exception ex)
                                {
                                    // Lowering the counter here keeps a failing message from being
                                    // retried endlessly within this pass.
                                    i_pop3--;
                                    obj.traceWithTime("error : " + ex.Message, "Inbox");
                                }

                            }
                            // Writes every UIDL now on the POP3 server as seen, so the next run
                            // queues only newer ones. For IMAP accounts allUidlArray is never
                            // filled, so the file gets no UIDLs.
                            allUidlArray.SaveToFile(sTracingFolder + "//" + email_id + "seenUidls.txt");
                        }
                        // Disconnects this mailbox's client once its messages have been read or
                        // skipped.
                        if (serverType == "pop3")
                        {
                            if (mailBoxMailman[pop3MailCount] != null)
                            {
                                obj.disconnectMailBox(ref mailBoxMailman[pop3MailCount]);
                            }
                        }
                        else
                        {
                            if (mailBoxImap[imapMailCount] != null)
                            {
                                obj.disconnectMailBox_Imap(ref mailBoxImap[imapMailCount]);
                            }
                        }
                        // Copies each conversation's ticket id onto attachment rows that still
                        // lack one. This covers the attachments inserted above before their ticket
                        // was known.
                        obj.ExecuteCommand("UPDATE A SET A.Ticked_Id=B.ticket_unique_id  FROM conversation_attachements A JOIN conversation_master B ON A.Conversation_Id = B.Conversation_Id WHERE A.Ticked_Id IS NULL AND B.ticket_unique_id IS NOT NULL");

                    }
                    catch (Exception ex)
                    {
                        obj.traceWithTime("error : " + ex.ToString(), "Inbox");
                    }
                    finally
                    {
                        // The slot counters advance in finally, so a skipped or failed mailbox
                        // still moves on to the next array slot. A server type other than pop3 or
                        // imap advances neither counter.
                        if (serverType == "pop3")
                        {
                            pop3MailCount++;
                        }
                        else if (serverType == "imap")
                        {
                            imapMailCount++;
                        }
                    }
                }
                obj.traceWithTime("stop readmail", "Inbox");
            }
        }



        /// <summary>
        /// Timer handler for auto-assign. It starts AutoAssignExt when no worker exists or the last
        /// one has ended, and logs otherwise.
        /// </summary>
        private void AutoAssign_Load(Object sender, EventArgs e)
        {
            using (FunctionClass obj = new FunctionClass())
            {
                if (Autoassign != null)
                {
                    if (!Autoassign.IsAlive)
                    {
                        obj.traceWithTime("Autoassign is start", "Autoassign");
                        Autoassign = new Thread(AutoAssignExt);
                        Autoassign.Start();
                    }
                    else
                    {
                        obj.traceWithTime(" Autoassign Inprocess ", "Autoassign");
                    }
                }
                else
                {
                    obj.traceWithTime("Autoassign is start", "Autoassign");
                    Autoassign = new Thread(AutoAssignExt);
                    Autoassign.Start();
                }
            }
        }





        #region Outgoing Email
        /// <summary>
        /// Timer handler for the outbox, starting sendEmail under the same start-if-not-alive rule.
        /// </summary>
        private void OutgoingEmailClient_Load(Object sender, EventArgs e)
        {
            using (FunctionClass obj = new FunctionClass())
            {
                if (Outgoing != null)
                {
                    if (!Outgoing.IsAlive)
                    {
                        obj.traceWithTime("sendEmail is start", "Inbox");
                        Outgoing = new Thread(sendEmail);
                        Outgoing.Start();
                    }
                    else
                    {
                        obj.traceWithTime(" Outgoing Email Inprocess ", "Outbox");
                    }
                }
                else
                {
                    obj.traceWithTime("sendEmail is start", "Inbox");
                    Outgoing = new Thread(sendEmail);
                    Outgoing.Start();
                }
            }
        }

        /// <summary>
        /// Sends queued conversations: for each row it reloads the saved XML for the body, attaches
        /// the stored files, and writes back a status. The finally block stores a status and adds
        /// one to No_Of_Try for every attempted row. A row leaves the queue once its status is
        /// neither NEW nor ERROR, or once its tries pass noOfMaxTry.
        /// </summary>
        public void sendEmail()
        {
            using (FunctionClass obj = new FunctionClass())
            {
                try
                {
                    int NoOfMailBox = 0;
                    DataTable dt = new DataTable();
                    obj.traceWithTime("Start Sending Email", "Outbox");

                    // Takes at most 500 rows per run, from active accounts not stopped for
                    // outgoing mail, with a To longer than 5 characters. Style 112 formats
                    // conversation_date as yyyymmdd, matching the dated folders. With noOfMaxTry 3
                    // and tries starting at 0, a failing row is attempted at tries 0 to 3, four
                    // times in all.
                    dt = obj.GetData(@"SELECT TOP 500 
                                            Conversation_Master.Ticket_Id,Conversation_Id,ticket_unique_id,coalesce(Conversation_Master.xml_file_name,Conversation_Master.email_message_id)email_message_id,
                                            Display_Name Account_Name,Conversation_Master.[From],Conversation_Master.[To],
                                            Conversation_Master.[Cc],
                                            case when conversation_type='Auto Reply Email' then '' else  Conversation_Master.[Bcc] end [Bcc], 
                                            REPLACE(Conversation_Master.[Subject],'##ticketid##',Conversation_Master.Ticket_Id)[Subject],
                                            Email_Id,[outgoing_user_name][User_Name],
                                            [outgoing_password] [Email_Password] ,[outgoing_password][Outgoing_Password],[OutgoingMailServer] SMTP_Server,
                                            [Outgoing_Port] SMTP_Port,[Outgoing_Enable_SSL] SMTP_isSSL,CONVERT(varchar(10),conversation_date,112)conversation_date
                                            FROM  Conversation_Master WITH(NOLOCK)
                                            JOIN EmailAccount_master WITH(NOLOCK) ON Conversation_Master.Account_Id = EmailAccount_master.emailaccount_id
                                            WHERE EmailAccount_master.IsActive='1' AND ISNULL(emailaccount_master.Stop_Outgoing,0)=0 AND LEN([to])>5
                                            AND (Email_Status = 'NEW' OR (Email_Status = 'ERROR' AND No_Of_Try <= " + noOfMaxTry + "))");
                    NoOfMailBox = dt.Rows.Count;
                    obj.traceWithTime("Total : " + NoOfMailBox + " Email(s) found in Outbox.", "Outbox");

                    if (NoOfMailBox > 0)
                    {
                        try
                        {
                            // Unlike readEmail, an offline result ends the run before any row is
                            // touched, so statuses and try counts stay unchanged.
                            if (!Internet.CheckConnection.IsConnectedToInternet())
                            {
                                obj.traceWithTime("No internet connection found!!", "Outbox");
                                return;
                            }
                        }
                        catch (Exception ex)
                        {
                            obj.traceWithTime("Error : " + ex.ToString(), "Outbox");
                        }
                        foreach (DataRow row in dt.Rows)
                        {
                            bool success = false;
                            // ERROR is the value written if the attempt throws before setting a
                            // status.
                            string status = "ERROR";

                            try
                            {
                                obj.traceWithTime(row["Account_Name"].ToString() + " : Sending email to " + row["To"].ToString(), "Outbox");
                                Chilkat.Email mailEmailMessage = new Chilkat.Email();
                          
                                // Builds absolute attachment paths by removing the ~ from each
                                // stored path and prefixing AttachementFolder.
                                DataTable dtStatus = obj.GetData("select '" + sAttachementFolder + @"' + Replace(Attachement_FilePath,'~','') Attachement_FilePath from conversation_attachements WITH(NOLOCK) where Conversation_Id=" + row["Conversation_Id"].ToString() + "");

                                // email_message_id here is xml_file_name when present, otherwise
                                // the message id. Angle brackets are removed to form the file
                                // name.
                                if (!string.IsNullOrEmpty(row["email_message_id"].ToString()))
                                {
                                    // Looks first in the conversation_date folder, then falls back
                                    // to the top of EmailFolder.
                                    success = mailEmailMessage.LoadXml(sEmailFolder + "\\" + row["conversation_date"].ToString() + "\\" + row["email_message_id"].ToString().Replace("<", "").Replace(">", "") + ".xml");
                                    if (!success)
                                    {
                                        success = mailEmailMessage.LoadXml(sEmailFolder + "\\" + row["email_message_id"].ToString().Replace("<", "").Replace(">", "") + ".xml");
                                    }
                                    if (success)
                                    {

                                        if (!string.IsNullOrEmpty(row["To"].ToString()))
                                        {
                                            string newAllMessageId = "";
                                            // Collects the message ids of this ticket's
                                            // conversations that were sent or marked none, plus
                                            // this conversation's own. They are joined with spaces
                                            // and passed to SendMail along with this message's id.
                                            // Rows matching neither case give empty values.
                                            DataTable dtEaEmlId = obj.GetData(@"select (case when email_status='SEND' or email_status='none' then email_message_id when conversation_id='"
                                                + row["Conversation_Id"].ToString() + @"' then email_message_id end)email_message_id from conversation_master with(nolock) where ticket_unique_id='"
                                                + row["ticket_unique_id"].ToString() + "';");
                                            if (dtEaEmlId.Rows.Count > 0)
                                            {
                                                newAllMessageId = string.Join(" ", dtEaEmlId.AsEnumerable().Select(m => m["email_message_id"].ToString()).Where(m => m != null));
                                              
                                            }
                                            newAllMessageId = newAllMessageId.Trim();
                                            status = obj.SendMail(row["To"].ToString(), row["Cc"].ToString(), row["Bcc"].ToString(), row["From"].ToString()
                                                , row["Subject"].ToString(), System.Net.WebUtility.HtmlDecode(mailEmailMessage.Body),
                                                dtStatus.Rows.OfType<DataRow>().Select(k => k[0].ToString()).ToArray(), row["SMTP_Server"].ToString(),
                                                row["User_Name"].ToString(), row["Outgoing_Password"].ToString(), row["SMTP_Port"].ToString(),
                                                Convert.ToBoolean(row["SMTP_isSSL"].ToString()), row["email_message_id"].ToString(), newAllMessageId);
                                            // Success is recognised only by this exact return
                                            // text. Any other text is logged and stored as ERROR,
                                            // so the row is retried.
                                            if (status == "E-Mail has been sent successfully.")
                                            {
                                                status = "SEND";
                                                obj.traceWithTime(row["Account_Name"].ToString() + " : Email send successfully to " + row["To"].ToString(), "Outbox");
                                            }
                                            else
                                            {
                                                obj.traceWithTime(row["Account_Name"].ToString() + " : Error sending email.Error : " + status, "Outbox");
                                                status = "ERROR";
                                            }
                                        }
                                        else
                                        {
                                            obj.traceWithTime(row["Account_Name"].ToString() + " : Error sending email.Error : receipt is blank", "Outbox");
                                            // Statuses such as receipt is blank or File not found
                                            // are neither NEW nor ERROR, so those rows are not
                                            // picked up again.
                                            status = "receipt is blank";
                                        }
                                    }
                                    else
                                    {
                                        status = "xml file not found";
                                        obj.traceWithTime(row["Account_Name"].ToString() + " : " + sEmailFolder + "\\" + row["conversation_date"].ToString() + "\\" + row["email_message_id"].ToString().Replace("<", "").Replace(">", "") + ".xml", "Outbox");
                                        obj.traceWithTime(row["Account_Name"].ToString() + " : " + sEmailFolder + "\\" + row["email_message_id"].ToString().Replace("<", "").Replace(">", "") + ".xml", "Outbox");
                                        obj.traceWithTime(row["Account_Name"].ToString() + " : Error sending email.Error : xml file not fond", "Outbox");
                                        status = "File not found";
                                    }
                                }
                                else
                                {
                                    obj.traceWithTime("email unique id is blank ", "Outbox");
                                    status = "email unique id is blank ";
                                }


                            }
                            catch (Exception ex)
                            {
                                status = "ERROR";
                                obj.traceWithTime(row["Account_Name"].ToString() + " : Error sending email.Error : " + ex.ToString(), "Outbox");
                            }
                            finally
                            {
                                // Runs for every attempted row, success or not: the status is
                                // stored and No_Of_Try goes up by one.
                                obj.ExecuteCommand("UPDATE Conversation_Master SET Email_Status = '" + status + "',No_Of_Try = No_Of_Try + 1 WHERE Conversation_Id = " + row["Conversation_Id"].ToString() + "");
                            }

                        }
                    }
                    else
                    {
                        obj.traceWithTime("Outgoing Mail is not Found ", "Outbox");
                    }
                    return;
                }
                catch (Exception ex)
                {
                    obj.traceWithTime("Error in Outgoing Email Server : " + ex.ToString(), "Outbox");
                }
            }
        }
        #endregion


        /// <summary>
        /// Runs sp_AutoMailAssign and, for each returned row, writes an auto-assign XML file for
        /// that ticket, assignee and queue. An exception stops the rest of the batch and is logged.
        /// </summary>
        public void AutoAssignExt()
        {
            using (FunctionClass obj = new FunctionClass())
            {
                try
                {
                    DataTable dt = new DataTable();
                    dt = obj.GetData(@"exec sp_AutoMailAssign");

                    for (int j = 0; j < dt.Rows.Count; j++)
                    {
                        obj.GenerateXMLFile_AutoAssign(dt.Rows[j]["ticket_unique_id"].ToString(), dt.Rows[j]["assigned_to"].ToString(), dt.Rows[j]["queue_id"].ToString());
                        obj.traceWithTime("generate auto assign xml ticket id : " + dt.Rows[j]["ticket_unique_id"].ToString(), "AutoAssign");
                    }




                }
                catch (Exception ex)
                {
                    obj.traceWithTime("Error in AutoAssign : " + ex.ToString(), "AutoAssign");
                }
            }
        }
        #region OutgoingSMS
        /// <summary>
        /// Timer handler for the SMS outbox, using the same start-if-not-alive rule.
        /// </summary>
        private void smsClient_Load(Object sender, EventArgs e)
        {
            using (FunctionClass obj = new FunctionClass())
            {
                if (send_sms != null)
                {
                    if (!send_sms.IsAlive)
                    {
                        obj.traceWithTime("sendSMS is start", "Inbox");
                        send_sms = new Thread(sendSMS);
                        send_sms.Start();
                    }
                    else
                    {
                        obj.traceWithTime("sendSMS is live", "Inbox");
                    }
                }
                else
                {
                    obj.traceWithTime("sendSMS is start", "Inbox");
                    send_sms = new Thread(sendSMS);
                    send_sms.Start();
                }
            }
        }

        /// <summary>
        /// Sends up to 50 queued SMS messages through each queue's SMS API and records a status per
        /// conversation. It shares the No_Of_Try counter with the email outbox.
        /// </summary>
        public void sendSMS()
        {
            string smsApi = "";
            FunctionClass obj = new FunctionClass();
            int NoOfMailBox = 0;
            DataTable dt = new DataTable();
            try
            {

                obj.traceWithTime("Start Sending SMS", "OutboxSMS");

                // Picks rows that are NEW, or ERROR with No_Of_Try at or below noOfMaxTry; a null
                // status counts as empty. sms_api comes from the queue.
                dt = obj.GetData(@"SELECT top 50 Conversation_Id,Phone_No[To],sms_conversation [Conversation],sms_api FROM Conversation_Master WITH(NOLOCK) JOIN queue_master WITH(NOLOCK) ON queue_master.queue_id=conversation_master.queue_id WHERE ISNULL(SMS_Status,'') = 'NEW' OR (ISNULL(SMS_Status,'') = 'ERROR' AND No_Of_Try <= " + noOfMaxTry + ")");

                NoOfMailBox = dt.Rows.Count;
                obj.traceWithTime("Total : " + NoOfMailBox + " SMS(s) found in Outbox.", "OutboxSMS");

                try
                {
                    // An offline result ends the run before any row is updated.
                    if (!Internet.CheckConnection.IsConnectedToInternet())
                    {
                        obj.traceWithTime("No internet connection found!!", "OutboxSMS");
                        return;
                    }

                }
                catch (Exception ex)
                {
                    obj.traceWithTime("Error : " + ex.ToString(), "OutboxSMS");
                }


                foreach (DataRow row in dt.Rows)
                {
                    string status = "ERROR";
                    try
                    {
                        // A missing API, a blank number or an empty message body leave the status
                        // at ERROR. Only the exact success text becomes SEND.
                        if (row["SMS_API"].ToString() != "")
                        {
                            if (!string.IsNullOrEmpty(row["To"].ToString()))
                            {
                                smsApi = row["SMS_API"].ToString();
                                obj.traceWithTime("Sending SMS to " + row["To"].ToString(), "OutboxSMS");

                                if (!string.IsNullOrEmpty(row["Conversation"].ToString()))
                                {
                                    status = obj.SendSMS(smsApi, row["To"].ToString(), row["Conversation"].ToString());
                                }

                                if (status == "SMS has been sent successfully.")
                                {
                                    obj.traceWithTime("SMS send successfully to " + row["To"].ToString(), "OutboxSMS");
                                    status = "SEND";
                                }
                                else
                                {
                                    obj.traceWithTime("Error sending sms to " + row["To"].ToString() + ".Error : " + status, "OutboxSMS");
                                    status = "ERROR";
                                }
                            }
                            else
                            {
                                status = "Invalid Phone No";
                                obj.traceWithTime("Error : phone no is blank ", "OutboxSMS");
                            }
                        }
                        else
                        {
                            obj.traceWithTime("Please configure SMS API in queue master", "OutboxSMS");
                            status = "ERROR";
                        }
                    }
                    catch (Exception ex)
                    {
                        // The exception's message becomes the stored status, which is neither NEW
                        // nor ERROR, so that row is not retried.
                        status = ex.Message;
                        obj.traceWithTime("Error sending sms to " + row["To"].ToString() + ".Error : " + status, "OutboxSMS");
                    }
                    finally
                    {
                        // Quotes in the status are doubled for the SQL literal, and a null status
                        // is stored as empty.
                        obj.ExecuteCommand("UPDATE Conversation_Master SET SMS_Status = '" + (status ?? "").Replace("'", "''") + "',No_Of_Try = No_Of_Try + 1 WHERE Conversation_Id = " + row["Conversation_Id"].ToString() + "");
                    }

                }
            }

            catch (Exception ex)
            {
                obj.traceWithTime("Error in sending SMS : " + ex.ToString(), "OutboxSMS");
            }
        }
        #endregion


        //Escalation Matrix
        private void EscalationMatrix_Load(Object sender, EventArgs e)
        {
            // Timer handler for escalation, starting EscalationMatrix only when no escalation
            // worker is alive.
            using (FunctionClass obj = new FunctionClass())
            {
                if (escalationMatrix != null)
                {
                    if (!escalationMatrix.IsAlive)
                    {
                        obj.traceWithTime("EscalationMatrix is start", "Inbox");
                        escalationMatrix = new Thread(EscalationMatrix);
                        escalationMatrix.Start();
                    }
                    else
                    {
                        obj.traceWithTime("EscalationMatrix is live", "Inbox");
                    }
                }
                else
                {
                    obj.traceWithTime("EscalationMatrix is start", "Inbox");
                    escalationMatrix = new Thread(EscalationMatrix);
                    escalationMatrix.Start();
                }
            }
        }

        /// <summary>
        /// Turns each row from DBO.EMAILESCALATION into an escalation notice. It renders the email
        /// body, subject and SMS text from templates, saves the email as an XML file, and in one
        /// SQL batch stamps the ticket's escalation level and inserts a Conversation_Master row for
        /// the outgoing jobs. A failing row is logged with its ticket id and the remaining rows
        /// continue.
        /// </summary>
        public void EscalationMatrix()
        {
            try
            {
                FunctionClass obj = new FunctionClass();

                DataTable dt = obj.GetData(@"EXEC DBO.EMAILESCALATION");
                int count = dt.Rows.Count;
                if (count > 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        try
                        {
                            string conv_unique_Id = obj.GenerateGuid("");
                            string rawContent = obj.GenerateFilename();
                            // The body formats last_updated_on with 24-hour HH plus tt, while the
                            // subject and SMS use 12-hour hh plus tt. A time of 14:05:00 shows as
                            // 14:05:00 PM in the body and 02:05:00 PM in the other two.
                            string emailBody = obj.ReplaceTemplateContent(dt.Rows[i]["template_body_user"].ToString(), dt.Rows[i]["ticket_id"].ToString(), dt.Rows[i]["phone_no"].ToString(), "", "", "", dt.Rows[i]["subject"].ToString(),
                                dt.Rows[i]["user_name"].ToString(), "", "", dt.Rows[i]["customer_name"].ToString(), dt.Rows[i]["from"].ToString(), dt.Rows[i]["TO"].ToString(), dt.Rows[i]["cc"].ToString(), dt.Rows[i]["Happy_Code"].ToString(), Convert.ToDateTime(dt.Rows[i]["last_updated_on"]).ToString("dd-MM-yyyy HH:mm:ss tt"), "","");
                            string Subject = obj.ReplaceTemplateContent(dt.Rows[i]["email_subject_user"].ToString(), dt.Rows[i]["ticket_id"].ToString(), dt.Rows[i]["phone_no"].ToString(), "", "", "", dt.Rows[i]["subject"].ToString(),
                                dt.Rows[i]["user_name"].ToString(), "", "", dt.Rows[i]["customer_name"].ToString(), dt.Rows[i]["from"].ToString(), dt.Rows[i]["TO"].ToString(), dt.Rows[i]["cc"].ToString(), dt.Rows[i]["Happy_Code"].ToString(), Convert.ToDateTime(dt.Rows[i]["last_updated_on"]).ToString("dd-MM-yyyy hh:mm:ss tt"), "","");
                            string smsBody = obj.ReplaceTemplateContent(dt.Rows[i]["sms_template_body_user"].ToString(), dt.Rows[i]["ticket_id"].ToString(), dt.Rows[i]["phone_no"].ToString(), "", "", "", dt.Rows[i]["subject"].ToString(),
                              dt.Rows[i]["user_name"].ToString(), "", "", dt.Rows[i]["customer_name"].ToString(), dt.Rows[i]["from"].ToString(), dt.Rows[i]["TO"].ToString(), dt.Rows[i]["cc"].ToString(), dt.Rows[i]["Happy_Code"].ToString(), Convert.ToDateTime(dt.Rows[i]["last_updated_on"]).ToString("dd-MM-yyyy hh:mm:ss tt"), "","");

                            using (FunctionClass fs = new FunctionClass())
                            {
                                // Saves the email under the generated name and today's yyyyMMdd
                                // date. The insert below stores the same pair as xml_file_name and
                                // conversation_date, which sendEmail uses to locate the file.
                                fs.SaveXmlFile(emailBody, dt.Rows[i]["email_id"].ToString(), "", Subject, dt.Rows[i]["account_email_id"].ToString(), rawContent, DateTime.Now.ToString("yyyyMMdd"));
                            }
                            // email_status and sms_status become new or none from the Is_EMail and
                            // Is_SMS flags, and none keeps the row out of the outgoing queries.
                            // Tries start at 0, and the Send_Sms value is stored as phone_no,
                            // which the SMS job reads as its To column.
                            obj.ExecuteScalar(" UPDATE Ticket_Master SET Last_Escalation_On=GETDATE(),Escalation_id='" + dt.Rows[i]["escalation_level"].ToString() + "' WHERE ticket_unique_id=" + dt.Rows[i]["ticket_unique_id"].ToString() + "  INSERT INTO Conversation_Master(xml_file_name,Ticket_Id,phone_no,ticket_unique_id,conversation_date,account_id,email_message_id,[From],[To],Subject,status_id,queue_id,priority_id,login_id,conversation_type,email_status,no_of_try,sms_status,sms_conversation,SMS_max_try)Values('" + rawContent + "','" + dt.Rows[i]["ticket_id"].ToString() + "','" + dt.Rows[i]["Send_Sms"].ToString() + "'," + dt.Rows[i]["ticket_unique_id"].ToString()
                                + ",GETDATE(),'" + dt.Rows[i]["emailaccount_id"].ToString() + "','" + conv_unique_Id + "','" + dt.Rows[i]["account_email_id"].ToString() + "','" + dt.Rows[i]["email_id"].ToString() + "','" + Subject.ToString().Replace("'", "''") + "'," + dt.Rows[i]["status_id"].ToString() + "," + dt.Rows[i]["queue_id"].ToString() +
                                "," + dt.Rows[i]["priority_id"].ToString() + ",0,'Escalation Matrix','" + (Convert.ToBoolean(dt.Rows[i]["Is_EMail"].ToString()) ? "new" : "none") + "',0,'" + (Convert.ToBoolean(dt.Rows[i]["Is_SMS"].ToString()) ? "new" : "none") + "','" + (smsBody ?? "").Replace("'", "''") + "',0);");
                            using (FunctionClass fs = new FunctionClass())
                            {

                                fs.traceWithTime("escalate mail to : " + dt.Rows[i]["email_id"].ToString() + " ", "EscalationMatrix");
                            }
                        }
                        catch (Exception ex)
                        {
                            using (FunctionClass fs = new FunctionClass())
                            {
                                // The ticket id in the trace identifies which escalation row
                                // failed.
                                fs.traceWithTime("error escalation mail ticket id is : " + dt.Rows[i]["ticket_id"].ToString() + " " + ex.ToString() + " subject", "EscalationMatrix");
                            }
                        }
                    }

                }
                else
                {
                    using (FunctionClass fs = new FunctionClass())
                    {

                        fs.traceWithTime("no record found ", "EscalationMatrix");
                    }
                }

            }
            catch (Exception ex)
            {
                using (FunctionClass fs = new FunctionClass())
                {

                    fs.traceWithTime("error escalation mail : " + ex.ToString() + " ", "EscalationMatrix");
                }
            }
        }

        /// <summary>
        /// Releases the component container when disposing, then disposes the base service.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The constructor calls this first; the ServiceName set here is replaced by the configured
        /// name right after.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
    }
}
