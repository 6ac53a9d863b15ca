namespace Api.Services.Entities
{
    /// <summary>
    /// Represents the maximum, minimum & default timeout (in seconds).
    /// </summary>
    public struct TimeoutPolicies
    {
        /// <summary>Default number of seconds before timeout.</summary>
        public const int Default = 30;

        /// <summary>Default minimum allowable number of seconds before timeout.</summary>
        public const int Minimum = 5;

        /// <summary>Default maximum allowable number of seconds before timeout.</summary>
        public const int Maximum = 90;
    }
}
