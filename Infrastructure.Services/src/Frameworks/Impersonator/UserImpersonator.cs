using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Infrastructure.Services.Frameworks.Impersonator
{
    /// <summary>
    /// Finds the folders of the user who owns a process. Here a user's files live under the home
    /// folder of the account that owns the process (read from /proc and /etc/passwd).
    /// </summary>
    public class UserImpersonator : IUserImpersonator
    {
        public List<string> GetUserPaths(int processId)
        {
            var uid = File.ReadAllLines($"/proc/{processId}/status").First(l => l.StartsWith("Uid:")).Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries)[1];
            var account = File.ReadAllLines("/etc/passwd").Select(l => l.Split(':')).First(f => f.Length > 5 && f[2] == uid);
            return new List<string> { account[5] };
        }
    }
}
