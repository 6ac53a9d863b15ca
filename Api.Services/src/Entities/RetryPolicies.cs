namespace Api.Services.Entities
{
    /// <summary>
    /// Represents the maximum, minimum & default retry times that will be applied to the agent.
    /// </summary>
    public struct RetryPolicies
    {
        /// <summary>Default number of retry.</summary>
        public const int Default = 6;

        /// <summary>Default minimum allowable number of retry before warning.</summary>
        public const int Minimum = 3;
    }
}
