// STAND-IN FOR THE CHILKAT MAIL LIBRARY, which no registry serves. Not part of QUANERIX itself.
// Only the members that QUANERIX calls, doing the real work through MailKit and MimeKit: real
// POP3, IMAP and SMTP sessions and real MIME. Connections are plain unless SSL is asked for.
// Paths may be written as on Windows, with '\'; files are saved into real folders. Attachments
// make their folder as needed; SaveXml, like Chilkat's, needs the folder that the program made.
// Licence: UnlockComponent is Chilkat's licence and trial check, and this stand-in accepts no
// unlock code: it refuses, and every session call fails, unless a test's own call has set
// LicensedComponent.UnlockedByTest. Nothing in QUANERIX, its App.config or its start sets it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace Chilkat
{
    // Chilkat's licence and trial check, for MailMan and Imap.
    public abstract class LicensedComponent
    {
        // Set only by a test's own call.
        public static bool UnlockedByTest;
        const string notUnlocked = "The component is not unlocked: this stand-in accepts no unlock code.";
        bool unlocked;

        public string LastErrorText { get; private set; } = "";

        /// <summary>
        /// Any code is refused unless UnlockedByTest is set, unlike Chilkat, where any string
        /// starts a fully working 30-day trial. Here, FunctionClass.SendMail therefore returns the
        /// not-unlocked text.
        /// </summary>
        public bool UnlockComponent(string unlockCode)
        {
            unlocked = UnlockedByTest;
            LastErrorText = unlocked ? "" : notUnlocked;
            return unlocked;
        }

        // Runs a call of the component; false, with LastErrorText, when it fails or the component is locked.
        protected bool Run(Action action)
        {
            try
            {
                if (!unlocked)
                {
                    throw new InvalidOperationException(notUnlocked);
                }
                action();
                LastErrorText = "";
                return true;
            }
            catch (Exception ex)
            {
                LastErrorText = ex.Message;
                return false;
            }
        }
    }

    static class LocalPath
    {
        internal static string Of(string path)
        {
            return path.Replace('\\', Path.DirectorySeparatorChar);
        }

        // the path of a file to write, its folder made
        internal static string ToWrite(string path)
        {
            path = Of(path);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            return path;
        }

        // the path of a file to write into a folder that the program made: under Mono a folder made
        // as "A\B" is named just so, and the real folder A/B is made for it
        internal static string ToWriteInMadeFolder(string path)
        {
            return Directory.Exists(path.Substring(0, Math.Max(0, path.LastIndexOfAny(new[] { '\\', '/' })))) ? ToWrite(path) : Of(path);
        }
    }

    public class MailMan : LicensedComponent
    {
        readonly Pop3Client pop3 = new Pop3Client();
        IList<string> uidls;

        public string MailHost { get; set; }
        public int MailPort { get; set; }
        public string PopUsername { get; set; }
        public string PopPassword { get; set; }
        public bool PopSsl { get; set; }
        public int ReadTimeout { get { return pop3.Timeout / 1000; } set { pop3.Timeout = value * 1000; } }
        public string SmtpHost { get; set; }
        public int SmtpPort { get; set; }
        public string SmtpUsername { get; set; }
        public string SmtpPassword { get; set; }
        public bool SmtpSsl { get; set; }

        public bool IsPop3Connected { get { return pop3.IsConnected; } }

        public bool Pop3Connect()
        {
            return Run(() =>
            {
                pop3.Connect(MailHost, MailPort, PopSsl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.None);
                pop3.Authenticate(PopUsername, PopPassword);
            });
        }

        // null when the session fails
        public StringArray GetUidls()
        {
            StringArray result = null;
            Run(() => result = new StringArray(uidls = pop3.GetMessageUids()));
            return result;
        }

        public Email FetchEmail(string uidl)
        {
            Email email = null;
            Run(() => email = new Email(pop3.GetMessage((uidls ?? (uidls = pop3.GetMessageUids())).IndexOf(uidl))));
            return email;
        }

        // Message numbers count from 1; the deletion takes effect when the session ends.
        public bool DeleteByMsgnum(int msgnum)
        {
            return Run(() => pop3.DeleteMessage(msgnum - 1));
        }

        public bool Pop3EndSession()
        {
            return Run(() =>
            {
                if (pop3.IsConnected)
                {
                    pop3.Disconnect(true);
                }
            });
        }

        public bool SendEmail(Email email)
        {
            return Run(() =>
            {
                using (SmtpClient smtp = new SmtpClient())
                {
                    smtp.Connect(SmtpHost, SmtpPort, SmtpSsl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.None);
                    if (!string.IsNullOrEmpty(SmtpUsername) && smtp.Capabilities.HasFlag(SmtpCapabilities.Authentication))
                    {
                        smtp.Authenticate(SmtpUsername, SmtpPassword);
                    }
                    smtp.Send(email.Message);
                    smtp.Disconnect(true);
                }
            });
        }
    }

    public class Imap : LicensedComponent
    {
        readonly ImapClient client = new ImapClient();
        ImapFolder folder;

        public int Port { get; set; } = 143;
        /// <summary>
        /// This stub never reads ConnectTimeout, unlike Chilkat, where it limits how long
        /// connecting may take.
        /// </summary>
        public int ConnectTimeout { get; set; }
        // When false, fetching a mail marks it seen.
        public bool PeekMode { get; set; }

        ImapFolder Folder(string name)
        {
            return (ImapFolder)(name.Equals("Inbox", StringComparison.OrdinalIgnoreCase) ? client.Inbox : client.GetFolder(name));
        }

        static IStoreFlagsRequest FlagRequest(string flagName, int value)
        {
            MessageFlags flag = (MessageFlags)Enum.Parse(typeof(MessageFlags), flagName.TrimStart('\\'), true);
            return new StoreFlagsRequest(value == 1 ? StoreAction.Add : StoreAction.Remove, flag) { Silent = true };
        }

        // The port is the one set before the call; 993 means SSL.
        public bool Connect(string hostname)
        {
            // SSL follows the port alone, unlike Chilkat, which takes it from its separate Ssl
            // property.
            return Run(() => client.Connect(hostname, Port, Port == 993 ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.None));
        }

        public bool Login(string login, string password)
        {
            return Run(() => client.Authenticate(login, password));
        }

        public bool IsConnected()
        {
            return client.IsConnected;
        }

        public bool SelectMailbox(string mailbox)
        {
            return Run(() =>
            {
                folder = Folder(mailbox);
                folder.Open(FolderAccess.ReadWrite);
            });
        }

        // criteria: IMAP search keys such as "NOT SEEN"; the set holds UIDs.
        public MessageSet Search(string criteria, bool bUid)
        {
            // bUid is ignored and UIDs are always returned, unlike Chilkat, which returns sequence
            // numbers when bUid is false.
            MessageSet result = null;
            Run(() => result = new MessageSet(folder.Search(criteria).UniqueIds));
            return result;
        }

        public bool SetFlags(MessageSet messageSet, string flagName, int value)
        {
            return Run(() => folder.Store(messageSet.Uids, FlagRequest(flagName, value)));
        }

        public bool SetMailFlag(Email email, string flagName, int value)
        {
            return Run(() => folder.Store(email.Uid, FlagRequest(flagName, value)));
        }

        public string GetMailboxStatus(string mailbox)
        {
            string status = null;
            Run(() =>
            {
                ImapFolder box = Folder(mailbox);
                box.Status(StatusItems.Count | StatusItems.Recent | StatusItems.Unread | StatusItems.UidNext);
                status = "(MESSAGES " + box.Count + " RECENT " + box.Recent + " UIDNEXT " + box.UidNext + " UNSEEN " + box.Unread + ")";
            });
            return status;
        }

        public Email FetchSingle(int msgId, bool bUid)
        {
            Email email = null;
            // bUid is ignored and msgId is always taken as a UID, unlike Chilkat, which reads it
            // as a sequence number when bUid is false.
            Run(() =>
            {
                UniqueId uid = new UniqueId((uint)msgId);
                email = new Email(folder.GetMessage(uid)) { Uid = uid };
                if (!PeekMode)
                {
                    folder.Store(uid, FlagRequest("Seen", 1));
                }
            });
            return email;
        }

        // Removes the mails flagged Deleted.
        public bool Expunge()
        {
            return Run(() => folder.Expunge());
        }

        public bool Logout()
        {
            return Run(() => client.Disconnect(true));
        }

        public bool Disconnect()
        {
            if (client.IsConnected)
            {
                client.Disconnect(false);
            }
            return true;
        }
    }

    public class Email
    {
        internal MimeMessage Message;
        internal UniqueId Uid;

        public Email() : this(new MimeMessage())
        {
        }

        internal Email(MimeMessage message)
        {
            Message = message;
        }

        public string Subject { get { return Message.Subject ?? ""; } set { Message.Subject = value; } }
        public string From { get { return Message.From.ToString(); } set { Message.From.Clear(); Message.From.Add(MailboxAddress.Parse(value)); } }
        public string FromAddress { get { return Message.From.Mailboxes.Select(m => m.Address).FirstOrDefault() ?? ""; } }
        public DateTime LocalDate { get { return Message.Date.LocalDateTime; } }
        public string Body { get { return Message.HtmlBody ?? Message.TextBody ?? ""; } }

        public string GetHeaderField(string fieldName)
        {
            return Message.Headers[fieldName] ?? "";
        }

        public bool AddHeaderField(string fieldName, string fieldValue)
        {
            Message.Headers.Add(fieldName, fieldValue);
            return true;
        }

        public bool HasHtmlBody()
        {
            return Message.HtmlBody != null;
        }

        public string GetHtmlBody()
        {
            return Message.HtmlBody;
        }

        public string GetPlainTextBody()
        {
            return Message.TextBody ?? "";
        }

        public void SetHtmlBody(string html)
        {
            Message.Body = new TextPart("html") { Text = html };
        }

        // Address lists: "Name <address>" for GetTo, the bare address for Get...Addr.
        public string GetTo(int index) { return Message.To.Mailboxes.ElementAtOrDefault(index)?.ToString(); }
        public int NumTo { get { return Message.To.Mailboxes.Count(); } }
        public int NumCC { get { return Message.Cc.Mailboxes.Count(); } }
        public int NumBcc { get { return Message.Bcc.Mailboxes.Count(); } }
        public string GetToAddr(int index) { return Message.To.Mailboxes.ElementAt(index).Address; }
        public string GetCcAddr(int index) { return Message.Cc.Mailboxes.ElementAt(index).Address; }
        public string GetBccAddr(int index) { return Message.Bcc.Mailboxes.ElementAt(index).Address; }

        // A comma-separated list of addresses.
        static bool AddMultiple(InternetAddressList list, string addresses)
        {
            if (!string.IsNullOrWhiteSpace(addresses))
            {
                list.AddRange(InternetAddressList.Parse(addresses));
            }
            return true;
        }

        public bool AddMultipleTo(string addresses) { return AddMultiple(Message.To, addresses); }
        public bool AddMultipleCC(string addresses) { return AddMultiple(Message.Cc, addresses); }
        public bool AddMultipleBcc(string addresses) { return AddMultiple(Message.Bcc, addresses); }

        // Returns the attachment's content type.
        public string AddFileAttachment(string path)
        {
            MimePart part = new MimePart(MimeTypes.GetMimeType(path))
            {
                Content = new MimeContent(new MemoryStream(File.ReadAllBytes(LocalPath.Of(path)))),
                ContentDisposition = new ContentDisposition(ContentDisposition.Attachment),
                ContentTransferEncoding = ContentEncoding.Base64,
                FileName = path.Split('\\', '/').Last()
            };
            Multipart mixed = Message.Body as Multipart;
            if (mixed == null || mixed.ContentType.MediaSubtype != "mixed")
            {
                mixed = new Multipart("mixed");
                if (Message.Body != null)
                {
                    mixed.Add(Message.Body);
                }
                Message.Body = mixed;
            }
            mixed.Add(part);
            return part.ContentType.MimeType;
        }

        List<MimePart> Attachments { get { return Message.Attachments.OfType<MimePart>().ToList(); } }

        // Related items: the parts of a multipart/related (inline images) other than its root.
        List<MimePart> RelatedItems
        {
            get
            {
                List<MimePart> items = new List<MimePart>();
                MimeIterator iterator = new MimeIterator(Message);
                while (iterator.MoveNext())
                {
                    MultipartRelated related = iterator.Parent as MultipartRelated;
                    MimePart part = iterator.Current as MimePart;
                    if (related != null && part != null && part != related.Root && !part.IsAttachment)
                    {
                        items.Add(part);
                    }
                }
                return items;
            }
        }

        static string FileName(MimePart part)
        {
            return part.FileName ?? (part.ContentId ?? "item").Trim('<', '>');
        }

        // Creates the folder when it is missing.
        static bool Save(MimePart part, string dirPath)
        {
            try
            {
                using (FileStream file = File.Create(LocalPath.ToWrite(Path.Combine(dirPath, FileName(part)))))
                {
                    part.Content.DecodeTo(file);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public int NumAttachments { get { return Attachments.Count; } }
        public string GetAttachmentFilename(int index) { return FileName(Attachments[index]); }
        public string GetAttachmentContentType(int index) { return Attachments[index].ContentType.MimeType; }
        public bool SaveAttachedFile(int index, string dirPath) { return Save(Attachments[index], dirPath); }
        public int NumRelatedItems { get { return RelatedItems.Count; } }
        public string GetRelatedFilename(int index) { return FileName(RelatedItems[index]); }
        public string GetRelatedContentType(int index) { return RelatedItems[index].ContentType.MimeType; }
        public bool SaveRelatedItem(int index, string dirPath) { return Save(RelatedItems[index], dirPath); }

        // The whole mail in one XML file: <email><mime>the MIME text, base64</mime></email>.
        public bool SaveXml(string path)
        {
            try
            {
                using (MemoryStream mime = new MemoryStream())
                {
                    Message.WriteTo(mime);
                    new XElement("email", new XElement("mime", Convert.ToBase64String(mime.ToArray()))).Save(LocalPath.ToWriteInMadeFolder(path));
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool LoadXml(string path)
        {
            try
            {
                Message = MimeMessage.Load(new MemoryStream(Convert.FromBase64String(XElement.Load(LocalPath.Of(path)).Element("mime").Value)));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public class StringArray
    {
        readonly List<string> strings = new List<string>();

        public StringArray()
        {
        }

        internal StringArray(IEnumerable<string> values)
        {
            strings.AddRange(values);
        }

        public int Count { get { return strings.Count; } }
        public bool Append(string str) { strings.Add(str); return true; }
        public void Clear() { strings.Clear(); }
        public string GetString(int index) { return index >= 0 && index < strings.Count ? strings[index] : null; }
        public bool Contains(string str) { return strings.Contains(str); }
        public int Find(string str, int firstIndex) { return strings.IndexOf(str, firstIndex); }

        // One string a line.
        public bool LoadFromFile(string path)
        {
            try
            {
                strings.AddRange(File.ReadAllLines(path).Where(line => line.Length > 0));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool SaveToFile(string path)
        {
            try
            {
                File.WriteAllLines(path, strings);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public class MessageSet
    {
        internal readonly List<UniqueId> Uids;

        internal MessageSet(IEnumerable<UniqueId> uids)
        {
            Uids = uids.ToList();
        }

        public int Count { get { return Uids.Count; } }
        public int GetId(int index) { return (int)Uids[index].Id; }
    }
}
