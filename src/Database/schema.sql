-- QUANERIX database, T-SQL for SQL Server. Run it once on a new, empty database.
-- Flags are BIT; the ids that the service reads back are identities.

CREATE TABLE Status_Master (
    Status_Id INT IDENTITY(1,1) PRIMARY KEY,
    Status NVARCHAR(50) NOT NULL
)
GO
INSERT INTO Status_Master(Status) VALUES ('Open')
INSERT INTO Status_Master(Status) VALUES ('Closed')
GO

-- mailboxes: read over POP3 or IMAP (ServerType), sent through over SMTP
CREATE TABLE EmailAccount_master (
    emailaccount_id INT IDENTITY(1,1) PRIMARY KEY,
    Display_Name NVARCHAR(200),
    Email_Id NVARCHAR(200) NOT NULL,
    ServerType NVARCHAR(10) NOT NULL,
    IncomingMailServer NVARCHAR(200),
    Incoming_Port INT,
    Incoming_Enable_SSL BIT NOT NULL DEFAULT 0,
    User_Name NVARCHAR(200),
    Password NVARCHAR(200),
    OutgoingMailServer NVARCHAR(200),
    Outgoing_Port INT,
    Outgoing_Enable_SSL BIT NOT NULL DEFAULT 0,
    outgoing_user_name NVARCHAR(200),
    outgoing_password NVARCHAR(200),
    IsActive BIT NOT NULL DEFAULT 1,
    Stop_Incoming BIT NOT NULL DEFAULT 0,
    Stop_Outgoing BIT NOT NULL DEFAULT 0
)
GO

-- DontGenerateTicket..., autoreplydisable...: senders and domains that get no ticket, no auto-reply.
-- AutoReplyStop 1: a new ticket gets the queue's OPEN template as auto-reply.
-- Incoming_Close_Status: the status a ticket takes when a reply comes in (NULL keeps it).
-- sms_api: an HTTP URL holding ##mobile## and ##message##.
CREATE TABLE queue_master (
    queue_id INT IDENTITY(1,1) PRIMARY KEY,
    name NVARCHAR(200) NOT NULL,
    isactive BIT NOT NULL DEFAULT 1,
    DefaultPriority INT NOT NULL DEFAULT 1,
    Incoming_Close_Status INT,
    DontGenerateTicket NVARCHAR(MAX),
    DontGenerateTicket_Domain NVARCHAR(MAX),
    autoreplydisable NVARCHAR(MAX),
    AutoReplyDisable_Domain NVARCHAR(MAX),
    AutoReplyStop BIT NOT NULL DEFAULT 0,
    SubjectDaysBefore INT,
    DontGenerateBefore DATETIME NOT NULL DEFAULT '1900-01-01',
    sms_api NVARCHAR(1000),
    Auto_Assign BIT NOT NULL DEFAULT 0
)
GO

CREATE TABLE queue_account_master (
    queue_account_id INT IDENTITY(1,1) PRIMARY KEY,
    queue_id INT NOT NULL,
    default_account_id INT NOT NULL,
    send_account_id INT NOT NULL
)
GO

-- template_type: OPEN (auto-reply), ASSIGN (to the agent); ##name## placeholders
CREATE TABLE Queue_Template_Master (
    template_id INT IDENTITY(1,1) PRIMARY KEY,
    queue_id INT NOT NULL,
    template_type NVARCHAR(50) NOT NULL,
    subject NVARCHAR(500),
    body NVARCHAR(MAX)
)
GO

-- a ticket whose subject holds keyword takes the rule's priority and agent, where set
CREATE TABLE Queue_Rule_Master (
    rule_id INT IDENTITY(1,1) PRIMARY KEY,
    queue_id INT NOT NULL,
    keyword NVARCHAR(200) NOT NULL,
    priority_id INT,
    assigned_to INT
)
GO

-- the agents, and the queues they work
CREATE TABLE User_Master (
    user_id INT IDENTITY(1,1) PRIMARY KEY,
    user_name NVARCHAR(200) NOT NULL,
    email_id NVARCHAR(200),
    phone_no NVARCHAR(50),
    isactive BIT NOT NULL DEFAULT 1
)
GO
CREATE TABLE User_Queue_Master (
    user_queue_id INT IDENTITY(1,1) PRIMARY KEY,
    user_id INT NOT NULL,
    queue_id INT NOT NULL
)
GO

-- a queue's escalation levels: after escalation_minutes since the ticket's last update,
-- notify_user_id gets the e-mail (Is_EMail) and the SMS (Is_SMS)
CREATE TABLE Escalation_Matrix_Master (
    escalation_matrix_id INT IDENTITY(1,1) PRIMARY KEY,
    queue_id INT NOT NULL,
    escalation_level INT NOT NULL,
    escalation_minutes INT NOT NULL,
    notify_user_id INT NOT NULL,
    email_subject_user NVARCHAR(500),
    template_body_user NVARCHAR(MAX),
    sms_template_body_user NVARCHAR(1000),
    Is_EMail BIT NOT NULL DEFAULT 1,
    Is_SMS BIT NOT NULL DEFAULT 0
)
GO

CREATE TABLE Ticket_Master (
    ticket_unique_id INT IDENTITY(1,1) PRIMARY KEY,
    Ticket_Id NVARCHAR(50),
    queue_id INT NOT NULL,
    priority_id INT NOT NULL,
    status_id INT NOT NULL,
    [From] NVARCHAR(500),
    [To] NVARCHAR(MAX),
    Cc NVARCHAR(MAX),
    Subject NVARCHAR(MAX),
    customer_name NVARCHAR(500),
    mailbox NVARCHAR(200),
    Happy_Code NVARCHAR(20),
    assigned_to INT,
    Auto_Assigned BIT NOT NULL DEFAULT 0,
    Escalation_id INT,
    Last_Escalation_On DATETIME,
    created_on DATETIME NOT NULL DEFAULT GETDATE(),
    last_updated_on DATETIME NOT NULL DEFAULT GETDATE()
)
GO

CREATE TABLE Ticket_Action_Log (
    action_log_id INT IDENTITY(1,1) PRIMARY KEY,
    ticket_unique_id INT NOT NULL,
    user_id INT NOT NULL,
    action NVARCHAR(100),
    action_text NVARCHAR(MAX),
    action_on DATETIME NOT NULL DEFAULT GETDATE()
)
GO

-- every mail in and out; Email_Status and SMS_Status NEW (or ERROR) are sent by the service
CREATE TABLE Conversation_Master (
    Conversation_Id INT IDENTITY(1,1) PRIMARY KEY,
    ticket_unique_id INT,
    Ticket_Id NVARCHAR(50),
    queue_id INT,
    Account_Id INT,
    conversation_type NVARCHAR(50),
    conversation_date DATETIME,
    [From] NVARCHAR(500),
    [To] NVARCHAR(MAX),
    Cc NVARCHAR(MAX),
    Bcc NVARCHAR(MAX),
    Subject NVARCHAR(MAX),
    email_message_id NVARCHAR(500),
    xml_file_name NVARCHAR(200),
    status_id INT,
    priority_id INT,
    login_id INT,
    Email_Status NVARCHAR(50),
    No_Of_Try INT NOT NULL DEFAULT 0,
    Phone_No NVARCHAR(50),
    SMS_Status NVARCHAR(200),
    sms_conversation NVARCHAR(MAX),
    SMS_max_try INT
)
GO

CREATE TABLE Conversation_Attachements (
    Attachement_Id INT IDENTITY(1,1) PRIMARY KEY,
    Conversation_Id INT NOT NULL,
    Ticked_Id INT,
    Attachement_Name NVARCHAR(500),
    Content_Type NVARCHAR(200),
    Attachement_FilePath NVARCHAR(1000)
)
GO

CREATE TABLE UnreadConversationCount (
    unread_id INT IDENTITY(1,1) PRIMARY KEY,
    ticket_unique_id INT,
    ticket_id NVARCHAR(50),
    Conversation_date DATETIME,
    UserId INT,
    Subject NVARCHAR(MAX),
    ConversationType NVARCHAR(50)
)
GO

-- One row for each open ticket whose next escalation level (the level of its queue just above
-- its Escalation_id) is due: that level's minutes since the ticket's last update have passed.
CREATE PROCEDURE EMAILESCALATION
AS
BEGIN
    SELECT E.template_body_user, E.email_subject_user, E.sms_template_body_user, E.escalation_level, E.Is_EMail, E.Is_SMS,
        T.ticket_unique_id, T.Ticket_Id ticket_id, T.Subject subject, T.customer_name, T.[From] [from], T.[To] [TO], T.Cc cc,
        T.Happy_Code, T.last_updated_on, T.status_id, T.queue_id, T.priority_id,
        U.user_name, U.email_id, U.phone_no, U.phone_no Send_Sms, A.Email_Id account_email_id, A.emailaccount_id
    FROM Ticket_Master T
    JOIN Status_Master S ON S.Status_Id = T.status_id
    JOIN Escalation_Matrix_Master E ON E.queue_id = T.queue_id
        AND E.escalation_level = (SELECT MIN(N.escalation_level) FROM Escalation_Matrix_Master N WHERE N.queue_id = T.queue_id AND N.escalation_level > ISNULL(T.Escalation_id, 0))
    JOIN User_Master U ON U.user_id = E.notify_user_id
    JOIN queue_account_master Q ON Q.queue_id = T.queue_id
    JOIN EmailAccount_master A ON A.emailaccount_id = Q.send_account_id
    WHERE S.Status = 'Open' AND DATEDIFF(MINUTE, T.last_updated_on, GETDATE()) >= E.escalation_minutes;
END
GO

-- Gives each open, unassigned ticket of a queue with Auto_Assign to an active agent of that queue:
-- the agents in order of their open tickets, fewest first, take the queue's tickets in turn.
-- Returns the tickets it has just assigned, each once.
CREATE PROCEDURE sp_AutoMailAssign
AS
BEGIN
    UPDATE Ticket_Master SET Auto_Assigned = 0 WHERE Auto_Assigned = 1;
    UPDATE Ticket_Master SET Auto_Assigned = 1, assigned_to = (
        SELECT L.user_id FROM (
            SELECT A.user_id, A.queue_id, ROW_NUMBER() OVER (PARTITION BY A.queue_id ORDER BY A.open_tickets, A.user_id) - 1 agent_no,
                COUNT(*) OVER (PARTITION BY A.queue_id) agents
            FROM (SELECT UQ.user_id, UQ.queue_id,
                    (SELECT COUNT(*) FROM Ticket_Master O JOIN Status_Master OS ON OS.Status_Id = O.status_id
                     WHERE OS.Status = 'Open' AND O.assigned_to = UQ.user_id AND O.Auto_Assigned = 0) open_tickets
                FROM User_Queue_Master UQ JOIN User_Master U ON U.user_id = UQ.user_id WHERE U.isactive = 1) A) L
        WHERE L.queue_id = Ticket_Master.queue_id
            AND L.agent_no = (SELECT COUNT(*) FROM Ticket_Master P WHERE P.queue_id = Ticket_Master.queue_id AND P.status_id = Ticket_Master.status_id
                AND (P.assigned_to IS NULL OR P.Auto_Assigned = 1) AND P.ticket_unique_id < Ticket_Master.ticket_unique_id) % L.agents)
    WHERE assigned_to IS NULL
        AND status_id IN (SELECT Status_Id FROM Status_Master WHERE Status = 'Open')
        AND queue_id IN (SELECT queue_id FROM queue_master WHERE Auto_Assign = 1)
        AND queue_id IN (SELECT UQ.queue_id FROM User_Queue_Master UQ JOIN User_Master U ON U.user_id = UQ.user_id WHERE U.isactive = 1);
    SELECT ticket_unique_id, assigned_to, queue_id FROM Ticket_Master WHERE Auto_Assigned = 1;
END
GO
