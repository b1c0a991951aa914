// Stand-in for the maker's OAuth sign-in library (namespace OAuth), which is a sign-in service and is not
// rebuilt: where the real one opens a sign-in window, this one makes an unsigned JWT access token itself.
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;

namespace OAuth
{
    /// <summary>
    /// Gets access tokens for a server and client id.
    /// </summary>
    public class OAuthenticator
    {
        private readonly string _baseUrl;
        private readonly string _clientId;
        private string _accessToken;

        /// <summary>
        /// How long a new token lasts: an hour, unless a test sets it shorter.
        /// </summary>
        public static TimeSpan Lifetime { get; set; } = TimeSpan.FromHours(1);

        public OAuthenticator(string baseUrl, string clientId)
        {
            _baseUrl = baseUrl.TrimEnd('/');
            _clientId = clientId;
        }

        /// <summary>
        /// Makes a new access token: an unsigned JWT whose subject is the client id and which expires
        /// <see cref="Lifetime"/> from now. No window is shown, so nothing is ever cancelled.
        /// </summary>
        public bool RefreshTokens(bool interactive, long ownerWindow, int width, int height, ref bool cancelled, bool useBrowser)
        {
            var token = new JwtSecurityToken(claims: new[] { new Claim("sub", _clientId) }, expires: DateTime.UtcNow.Add(Lifetime));
            _accessToken = new JwtSecurityTokenHandler().WriteToken(token);
            cancelled = false;
            return true;
        }

        /// <summary>
        /// Gives the sign-in URL and the current access token.
        /// </summary>
        public void GetTokens(ref string authUrl, ref string accessToken)
        {
            authUrl = $"{_baseUrl}/auth/oidc/authorise";
            accessToken = _accessToken;
        }
    }

    /// <summary>
    /// An access token, read as a JWT.
    /// </summary>
    public class Token
    {
        private readonly JwtSecurityToken _jwt;

        public Token(string accessToken)
        {
            _jwt = new JwtSecurityTokenHandler().ReadJwtToken(accessToken);
        }

        /// <summary>
        /// The token's expiry, in UTC.
        /// </summary>
        public DateTime GetExpirationTime()
        {
            return _jwt.ValidTo;
        }
    }
}
