namespace NORDALIN
{
    /// <summary>
    /// Parameters for the oauth authorisation type
    /// </summary>
    public class EcmOAuthParams
    {
        /// <summary>
        /// OAuth client id
        /// </summary>
        /// <param name="clientId">Client id</param>
        public EcmOAuthParams(string clientId)
        {
            // The client id is the only value required; OwnerWindow keeps its default of 0 unless
            // it is set.
            ClientId = clientId;
        }

        /// <summary>
        /// Client id
        /// </summary>
        public string ClientId { get; set; }

        /// <summary>
        /// Handle of owner of the auth browser dialog
        /// </summary>
        public long OwnerWindow { get; set; }
    }
}
