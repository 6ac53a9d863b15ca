namespace Api.Services.Entities
{
    /// <summary>
    /// Available authentication types.
    /// </summary>
    public enum LoginMethods
    {
        /// <summary>No authentication.</summary>
        None = -1,

        /// <summary>Basic cloud authentication.</summary>
        BasicCloud = 0,

        /// <summary>Basic directory authentication.</summary>
        BasicAd = 1,

        /// <summary>Integrated authentication.</summary>
        Integrated = 2,

        /// <summary>Single sign-on authentication.</summary>
        SingleSignOn = 3
    }
}
