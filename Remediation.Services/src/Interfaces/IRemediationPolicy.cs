namespace Remediation.Services.Interfaces
{
    public interface IRemediationPolicy
    {
        /// <summary>Remediates the file; true when it is done.</summary>
        bool Apply(string fullPath);
    }
}
