namespace NORDALIN
{
    /// <summary>
    /// Ecm service params
    /// </summary>
    public class EcmParams
    {
        /// <summary>
        /// Constructor, sets the default values
        /// </summary>
        /// <param name="baseUrl"></param>
        public EcmParams(string baseUrl)
        {
            BaseUrl = baseUrl;
            // Negotiate is the default, so the basic and OAuth parameters are only needed when
            // AuthType is changed.
            AuthType = EcmAuthType.Negotiate;
        }

        /// <summary>
        /// The base url such as http://server/ecmwebapi/v1/
        /// </summary>
        public string BaseUrl { get; set; }
        
        /// <summary>
        /// Authorisation type
        /// </summary>
        public EcmAuthType AuthType { get; set; }

        /// <summary>
        /// Basic auth params if supported
        /// </summary>
        public EcmBasicAuthParams BasicAuthParams { get; set; }

        /// <summary>
        /// OAuth params if supported
        /// </summary>
        public EcmOAuthParams OAuthParams { get; set; }
    }
}
