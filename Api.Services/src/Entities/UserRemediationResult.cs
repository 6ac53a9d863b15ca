/*
 * Pairs one username with the array of remediation result entries for that user.
 */
using System;

namespace Api.Services.Entities
{
    public class UserRemediationResult
    {
        public String Username { get; set; }

        public RemediationResultData[] Results { get; set; }
    }
}
