/*
 * Deletes a file as its remediation step and reports true only when the file existed beforehand
 * and is gone afterwards. Any exception is logged through the injected environment and reported as
 * false.
 */
using System;
using System.IO;
using Infrastructure.Services.Interfaces;
using Remediation.Services.Interfaces;

namespace Remediation.Services.Frameworks.FileSystem
{
    /// <summary>Remediates a file by deleting it.</summary>
    public class RemediationPolicyDelete : IRemediationPolicy
    {
        public RemediationPolicyDelete(IDefineEnvironment environment)
        {
            Environment = environment;
        }

        private IDefineEnvironment Environment { get; }

        public bool Apply(string fullPath)
        {
            try
            {
                // A file that is already missing gives false, so this call never reports a
                // deletion it did not make.
                if (!File.Exists(fullPath))
                    return false;
                File.Delete(fullPath);
                // File.Delete raises no error when the file is not there, so the result comes from
                // checking again after the call.
                return !File.Exists(fullPath);
            }
            catch (Exception ex)
            {
                Environment.Log.Error($"Apply - {fullPath} could not be deleted: {ex.Message}");
                return false;
            }
        }
    }
}
