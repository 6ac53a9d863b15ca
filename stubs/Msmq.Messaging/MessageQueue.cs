// Stand-in for the MSMQ queue calls of System.Messaging: MSMQ is a Windows service. A queue is the
// folder that the message transport (NServiceBus' LearningTransport, see MsmqTransport) keeps for
// it under <base directory>/.learningtransport; creating, purging and deleting act on that folder.
// Folders carry the permissions of the transport folder, so queue permissions change nothing.
using System;
using System.IO;
using System.Linq;

namespace System.Messaging
{
    [Flags]
    public enum MessageQueueAccessRights
    {
        DeleteMessage = 1,
        PeekMessage = 2,
        WriteMessage = 4,
        DeleteJournalMessage = 8,
        SetQueueProperties = 16,
        GetQueueProperties = 32,
        DeleteQueue = 65536,
        GetQueuePermissions = 131072,
        ChangeQueuePermissions = 262144,
        TakeQueueOwnership = 524288,
        ReceiveMessage = DeleteMessage | PeekMessage,
        ReceiveJournalMessage = DeleteJournalMessage | PeekMessage,
        GenericRead = GetQueueProperties | GetQueuePermissions | ReceiveMessage | ReceiveJournalMessage,
        GenericWrite = GetQueueProperties | GetQueuePermissions | WriteMessage,
        FullControl = 983103
    }

    public enum AccessControlEntryType
    {
        Allow = 1,
        Set = 2,
        Deny = 3,
        Revoke = 4
    }

    public enum MessageQueueErrorCode
    {
        FormatNameBufferTooSmall = -1072824289
    }

    public class MessageQueueException : Exception
    {
        public MessageQueueException(MessageQueueErrorCode code) : base(code.ToString())
        {
            MessageQueueErrorCode = code;
        }

        public MessageQueueErrorCode MessageQueueErrorCode { get; }
    }

    public class MessageQueue : IDisposable
    {
        public static string QueuesDirectory => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".learningtransport");

        private readonly string name;

        /// <param name="path">"machine\private$\queue" (machine "." is this one).</param>
        public MessageQueue(string path)
        {
            name = path.Substring(path.LastIndexOf('\\') + 1);
        }

        public string QueueName => @"private$\" + name.ToLowerInvariant();

        public string FormatName => @"DIRECT=OS:.\private$\" + name;

        private string Folder => Path.Combine(QueuesDirectory, name);

        public static bool Exists(string path) => Directory.Exists(new MessageQueue(path).Folder);

        /// <summary>
        /// The transactional flag is ignored here, and creating a queue whose folder already exists
        /// just returns it, whereas System.Messaging creates a transactional queue when the flag is
        /// true and throws a MessageQueueException for an existing queue.
        /// </summary>
        public static MessageQueue Create(string path, bool transactional)
        {
            var queue = new MessageQueue(path);
            Directory.CreateDirectory(queue.Folder);
            return queue;
        }

        public static void Delete(string path)
        {
            var wanted = new MessageQueue(path).name;
            foreach (var folder in Directory.Exists(QueuesDirectory) ? Directory.GetDirectories(QueuesDirectory) : new string[0])
                if (string.Equals(Path.GetFileName(folder), wanted, StringComparison.OrdinalIgnoreCase))
                    Directory.Delete(folder, true);
        }

        /// <summary>
        /// The machine name is ignored here: every folder under QueuesDirectory is listed as a
        /// queue, whereas System.Messaging asks MSMQ on the named machine.
        /// </summary>
        public static MessageQueue[] GetPrivateQueuesByMachine(string machineName)
        {
            return Directory.Exists(QueuesDirectory)
                ? Directory.GetDirectories(QueuesDirectory).Select(f => new MessageQueue(Path.GetFileName(f))).ToArray()
                : new MessageQueue[0];
        }

        /// <summary>Removes every message waiting in the queue.</summary>
        public void Purge()
        {
            foreach (var folder in new[] { Folder, Path.Combine(Folder, ".bodies") }.Where(Directory.Exists))
                foreach (var file in Directory.GetFiles(folder))
                    File.Delete(file);
        }

        public void ResetPermissions()
        {
        }

        public void SetPermissions(string user, MessageQueueAccessRights rights, AccessControlEntryType entryType)
        {
        }

        public void Dispose()
        {
        }
    }
}
