using System.Collections.Generic;

namespace Infrastructure.Services.Frameworks.Impersonator
{
    public interface IUserImpersonator
    {
        /// <summary>The folders of the user who owns the process.</summary>
        List<string> GetUserPaths(int processId);
    }
}
