using Api.Messages;
using Api.Messages.Responses;
using Api.Services.Security;
using Evrania.Services.Windows.CloudClient.Api;
using Evrania.Services.Windows.CloudClient.Api.Binding;
using System;
using System.Linq;
using System.Runtime.Serialization;

namespace Api.Services.Entities
{
    using ApiUser = Evrania.Services.Windows.CloudClient.Api.Binding.ApiBinding;

    /// <summary>
    /// Container for session information.
    /// </summary>
    [DataContract]
    [KnownType(typeof(ContextStates))]
    [KnownType(typeof(SessionStates))]
    [KnownType(typeof(ProtectionStates))]
    public class SessionInfo
    {
        /// <summary>
        /// Captures the state of the context.
        /// </summary>
        [DataMember]
        public ContextStates ContextState;

        /// <summary>
        /// Captures the state of the session.
        /// </summary>
        [DataMember]
        public SessionStates SessionState;

        /// <summary>
        /// Session identifier (if known).
        /// </summary>
        [DataMember]
        public uint SessionIdentifier;

        /// <summary>
        /// Security identifier (if known).
        /// </summary>
        [DataMember]
        public string SecurityIdentifier;

        /// <summary>
        /// Username of active session user ( with domain qualifier if user is a ad account).
        /// </summary>
        [DataMember]
        public string DomainQualifiedUsername;
        
        /// <summary>
        /// Username of active session user.
        /// </summary>
        [DataMember]
        public string Username;

        /// <summary>
        /// Local email address of the user associated with the session (if known).
        /// </summary>
        [DataMember]
        public string LocalEmailAddress;

        /// <summary>
        /// Remote email address of the user associated with the session (if known).
        /// </summary>
        [DataMember]
        public string RemoteEmailAddress;

        /// <summary>
        /// Protection status of the user associated with the session (if any).
        /// </summary>
        [DataMember]
        public ProtectionStates ProtectionState;

        /// <summary>
        /// Outputs value of info as serialised string.
        /// </summary>
        /// <returns>serialised string as string</returns>
        public override string ToString()
        {
            // The output includes email addresses and the security identifier, so anything logging
            // it records user identity data.
            return $"ContextState= {ContextState} SessionState= {SessionState} SessionIdentifier= {SessionIdentifier} SecurityIdentifier= {SecurityIdentifier} DomainQualifiedUsername= {DomainQualifiedUsername} LocalEmailAddress= {LocalEmailAddress} RemoteEmailAddress= {RemoteEmailAddress} ProtectionState= {ProtectionState} Username= {Username}";
        }
    }

    /// <summary>
    /// Represents a container for the update info.
    /// </summary>
    
    public class UpdateInfo
    {
        /// <summary>
        /// Initialises the container element with version, name and hash values.
        /// </summary>
        /// <param name="version">Version</param>
        /// <param name="fileName">File Name</param>
        /// <param name="sha256">SHA256 Hash</param>
        /// <param name="downloadUri">Download Uri</param>
        public UpdateInfo(Version version, string fileName, string sha256, string downloadUri)
        {
            // Version.Build and Version.Revision are -1 when the source version was built from
            // fewer components; clamping to 0 keeps the four-part version comparable, e.g. 2.3.1
            // becomes 2.3.1.0 and 2.3 becomes 2.3.0.0.
            Version = new Version(version.Major, version.Minor, Math.Max(0, version.Build), Math.Max(0, version.Revision));
            FileName = fileName;
            FileHashSha256 = sha256;
            DownloadUrl = downloadUri;
        }

        /// <summary>
        /// Version number.
        /// </summary>
        public Version Version { get; set; }

        /// <summary>
        /// Update file name.
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// SHA256 hash value.
        /// </summary>
        public string FileHashSha256 { get; set; }

        /// <summary>
        /// Download Url.
        /// </summary>
        public string DownloadUrl { get; set; }
    }

    /// <summary>
    /// Container representing information on the user credentials, authentication and optional binding information.
    /// </summary>
    [DataContract]
    public class UserInfo
    {
        /// <summary>
        /// User credentials.
        /// </summary>
        [DataMember]
        public CredentialsInfo Credentials { get; set; }

        /// <summary>
        /// User binding.
        /// </summary>
        [DataMember]
        public ApiUser Binding { get; set; }

        /// <summary>
        /// Outputs user details as a formatted string.
        /// </summary>
        /// <returns>Formatted user details string</returns>
        public override string ToString()
        {
            // Null-conditional access lets this run on a partly populated instance; missing
            // credentials or binding print as empty values instead of throwing.
            return $"ID: '{Credentials?.EmailAddress}', Authentication: {Credentials?.Method}, Binding: {Binding?.IsActive}";
        }
    }

    /// <summary>
    /// Pairs a Windows username with the remediation outcomes reported for that user.
    /// </summary>
    public class UserRemediationResult
    {
        public String Username { get; set; }

        public RemediationResultData[] Results { get; set; }
    }
}
