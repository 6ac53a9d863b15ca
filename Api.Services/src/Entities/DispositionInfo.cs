/*
 * Describes a named item's disposition state and count, with an optional protection state and
 * secure identifier.
 */
using System;


namespace Api.Services.Entities
{
    public class DispositionInfo
    {
        #region Constructors...
        /// <summary>
        /// Protection keeps its enum default and SecureId stays null until they are set separately.
        /// </summary>
        public DispositionInfo(string name, DispositionStates state, int count)
        {
            Name = name;
            State = state;
            Count = count;
        }
        #endregion


        #region Public Properties...
        public String Name { get; set; }

        public DispositionStates State { get; set; }

        public ProtectionStates Protection { get; set; }

        public String SecureId { get; set; }

        public Int32 Count { get; set; }
        #endregion
    }
}
