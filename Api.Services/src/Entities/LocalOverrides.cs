/*
 * Holds the local direct-IP setting as a pair of a mode and an override.
 */
using System;


namespace Api.Services.Entities
{
    public class LocalOverrides
    {
        #region Public Properties...
        /// <summary>
        /// Starts as Disabled mode with the Default override.
        /// </summary>
        public Tuple<DirectIpModeEnum, Infrastructure.Services.Entities.DirectIpOverrideEnum> DirectIp { get; set; } = Tuple.Create(DirectIpModeEnum.Disabled, Infrastructure.Services.Entities.DirectIpOverrideEnum.Default);
        #endregion
    }
}
