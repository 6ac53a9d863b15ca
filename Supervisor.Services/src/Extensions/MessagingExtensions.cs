/*
 * Static helpers over System.Messaging for the private queues on this machine. They create or
 * purge an endpoint's queues, reset the queue ACLs to an admin-only default, grant an account
 * write or read access, delete per-user queue sets, and turn well-known SIDs into account names.
 * Setup covers three queues per endpoint, while permission grants cover four, adding ".retries",
 * which is only touched if it already exists. Permission failures are logged, not thrown;
 * creation, purge and delete errors reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Messaging;
using System.Security.Principal;
using NServiceBus.Logging;

namespace Supervisor.Services.Extensions
{
    public class MessagingExtensions
    {
        #region Constructor

        #endregion

        #region Methods

        /// <summary>
        /// A logger is fetched from LogManager on every access.
        /// </summary>
        private static ILog Log => LogManager.GetLogger<MessagingExtensions>();

        /// <summary>
        /// Creates or purges the main, ".timeouts" and ".timeoutsdispatcher" queues. It never
        /// creates a ".retries" queue.
        /// </summary>
        public static void SetupQueuesForEndpoint(string endpoint)
        {
            SetupQueue(endpoint);
            SetupQueue($"{endpoint}.timeouts");
            SetupQueue($"{endpoint}.timeoutsdispatcher");
        }

        public static void SetupQueue(string queueName)
        {
            // The private queue path has the form "MachineName\private$\name".
            var queueNameFormat = $"{System.Environment.MachineName}\\private$\\{queueName}";
            if (!MessageQueue.Exists(queueNameFormat))
            {
                // The second argument to Create makes the new queue transactional.
                using (var queue = MessageQueue.Create(queueNameFormat, true))
                {
                    Log.Info($"SetupQueue - {queueNameFormat} created");
                    SetDefaultPermissionsForQueue(queue);
                }
            }
            else
            {
                // An existing queue is emptied, so any pending messages are lost. Its ACL is then
                // reset to the default, which removes earlier grants, so callers must reapply user
                // permissions after each setup.
                var queue = new MessageQueue(queueNameFormat);
                queue.Purge();
                Log.Debug($"SetupQueue - {queueNameFormat} purged");
                SetDefaultPermissionsForQueue(queue);
            }
        }

        /// <summary>
        /// A queue that does not exist is skipped without notice, because
        /// SetUserPermissionsForQueue checks that it exists first.
        /// </summary>
        public static void SetUserPermissionsForEndpoint(string endpoint, string account, bool requiresElevatedPermissions)
        {
            SetUserPermissionsForQueue(endpoint, endpoint, account, requiresElevatedPermissions);
            SetUserPermissionsForQueue($"{endpoint}.timeouts", endpoint, account, requiresElevatedPermissions);
            SetUserPermissionsForQueue($"{endpoint}.timeoutsdispatcher", endpoint, account, requiresElevatedPermissions);
            SetUserPermissionsForQueue($"{endpoint}.retries", endpoint, account, requiresElevatedPermissions);
        }

        public static void SetUserPermissionsForQueue(string queue, string endpoint, string account, bool requiresElevatedPermissions)
        {
            var queueNameFormat = $"{System.Environment.MachineName}\\private$\\{queue}";
            if (MessageQueue.Exists(queueNameFormat))
            {
                SetUserPermissionsForQueue(new MessageQueue(queueNameFormat), endpoint, account, requiresElevatedPermissions);
            }
        }

        /// <summary>
        /// Write access is always granted. Elevated access adds property, receive and peek rights,
        /// which the log shows as "R|W|P|G". Failures are logged and never rethrown.
        /// </summary>
        static void SetUserPermissionsForQueue(MessageQueue queue, string endpoint, string account, bool requiresElevatedPermissions)
        {
            Log.Debug($"SetUserPermissionsForQueue - {endpoint}, account: {account}, access: {(requiresElevatedPermissions ? "R|W|P|G" : "W")}, queue: {queue.FormatName}");
            try
            {
                queue.SetPermissions(account, MessageQueueAccessRights.WriteMessage, AccessControlEntryType.Allow);
                if (requiresElevatedPermissions)
                {
                    queue.SetPermissions(account, MessageQueueAccessRights.GetQueueProperties, AccessControlEntryType.Allow);
                    queue.SetPermissions(account, MessageQueueAccessRights.ReceiveMessage, AccessControlEntryType.Allow);
                    queue.SetPermissions(account, MessageQueueAccessRights.PeekMessage, AccessControlEntryType.Allow);
                }
            }
            catch (MessageQueueException e)
            {
                // FormatNameBufferTooSmall means the queue name is too long for ACL changes, so it
                // is logged as a warning rather than an error.
                if (e.MessageQueueErrorCode == MessageQueueErrorCode.FormatNameBufferTooSmall)
                {
                    Log.Warn($"SetUserPermissionsForQueue - The name for queue '{queue.FormatName}' is too long for permissions to be applied. Please consider a shorter endpoint name.", e);
                }
                else
                {
                    Log.Error($"SetUserPermissionsForQueue - '{queue.FormatName}' - Error code: {e.MessageQueueErrorCode}", e);
                }
            }
            catch (Exception e)
            {
                Log.Error($"SetUserPermissionsForQueue - '{queue.FormatName}'", e);
            }
        }

        /// <summary>
        /// Resets the ACL first so that no earlier explicit grants remain. Then it gives
        /// Administrators full control and revokes generic write from Everyone and Anonymous.
        /// </summary>
        static void SetDefaultPermissionsForQueue(MessageQueue queue)
        {
            try
            {
                // The names are resolved from well-known SIDs, so they match the group names on
                // this machine whatever its display language.
                var everyoneGroupName = GetGroupName(WellKnownSidType.WorldSid);
                var anonGroupName = GetGroupName(WellKnownSidType.AnonymousSid);
                var adminGroupName = GetGroupName(WellKnownSidType.BuiltinAdministratorsSid);

                Log.Info($"SetDefaultPermissionsForQueue - {queue.FormatName}, {everyoneGroupName}: None, {anonGroupName}: None, {adminGroupName}: Full");

                queue.ResetPermissions();
                queue.SetPermissions(adminGroupName, MessageQueueAccessRights.FullControl, AccessControlEntryType.Allow);
                queue.SetPermissions(everyoneGroupName, MessageQueueAccessRights.GenericWrite, AccessControlEntryType.Revoke);
                queue.SetPermissions(anonGroupName, MessageQueueAccessRights.GenericWrite, AccessControlEntryType.Revoke);
            }
            catch (MessageQueueException e)
            {
                if (e.MessageQueueErrorCode == MessageQueueErrorCode.FormatNameBufferTooSmall)
                {
                    Log.Warn($"SetDefaultPermissionsForQueue - The name for queue '{queue.FormatName}' is too long for permissions to be applied. Please consider a shorter endpoint name.", e);
                }
                else
                {
                    Log.Error($"SetDefaultPermissionsForQueue - '{queue.FormatName}' - Error code: {e.MessageQueueErrorCode}", e);
                }
            }
            catch (Exception e)
            {
                Log.Error($"SetDefaultPermissionsForQueue - '{queue.FormatName}'", e);
            }
        }

        /// <summary>
        /// Queues are collected first and deleted afterwards. The endpoint is lowercased before an
        /// ordinal StartsWith match, so the match assumes the listed queue names are lower case.
        /// For example, endpoint "App.Frontend" matches "private$\app.frontend-x" and its
        /// ".timeouts" queue, but not "private$\app.frontend" itself.
        /// </summary>
        public static void CleanupMultiUserEndpoint(string endpoint)
        {
            var queuesToDelete = new List<string>();
            foreach (var queue in MessageQueue.GetPrivateQueuesByMachine("."))
            {
                if (queue.QueueName.StartsWith($@"private$\{endpoint.ToLower()}-"))
                {
                    queuesToDelete.Add(queue.QueueName);
                }
            }

            foreach (var queueName in queuesToDelete)
            {
                // The ".\" prefix points the delete at the local machine, the same machine "."
                // used for the listing.
                MessageQueue.Delete($@".\{queueName}");
            }
        }

        public static string GetGroupName(WellKnownSidType wellKnownSidType)
        {
            // Translates the SID into the "DOMAIN\Name" account form used by SetPermissions.
            // Translate throws if the SID cannot be mapped to an account.
            return new SecurityIdentifier(wellKnownSidType, null).Translate(typeof(NTAccount)).ToString();
        }

        #endregion
    }
}
