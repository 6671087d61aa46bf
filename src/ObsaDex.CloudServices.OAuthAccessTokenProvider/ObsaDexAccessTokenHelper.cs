/*
 * Builds an ObsaDexAccessToken from a token endpoint response by decoding its JWT access token.
 * Each user field takes the first claim whose type contains the matching text, and falls back to
 * the response's legacy body field when no such claim exists.
 */
using System;
using System.Linq;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;

namespace ObsaDex.CloudServices.OAuthAccessTokenProvider
{
    public static class ObsaDexAccessTokenHelper
    {
        private const string _obsaDexIdClaimType = "obsadex_id";
        private const string _emailClaimType = "email";
        private const string _nameClaimType = "name";
        private const string _isActivatedClaimType = "is_activated";
        private const string _clientIdClaimType = "client_id";
        private const string _clientGroupIdClaimType = "client_group_id";

        public static ObsaDexAccessToken ConvertFromStsTokenResponseBody(TokenResponse tokenResponse)
        {
            // Decodes the payload without checking its signature; an access token that is not a
            // compact JWT makes this constructor throw.
            var jwtToken = new JwtSecurityToken(tokenResponse.AccessToken);

            // Matching uses Contains, so longer claim types that include the text also match, and
            // the first match in payload order wins.
            var obsadexIdClaim = jwtToken.Payload.Claims.FirstOrDefault(c => c.Type.Contains(_obsaDexIdClaimType))?.Value ?? tokenResponse.ObsaDexId;
            var emailClaim = jwtToken.Payload.Claims.FirstOrDefault(c => c.Type.Contains(_emailClaimType))?.Value ?? tokenResponse.EmailAddress;
            var nameClaim = jwtToken.Payload.Claims.FirstOrDefault(c => c.Type.Contains(_nameClaimType))?.Value ?? tokenResponse.DisplayName;
            var isActivatedClaim = jwtToken.Payload.Claims.FirstOrDefault(c => c.Type.Contains(_isActivatedClaimType))?.Value ?? tokenResponse.IsActivated;
            // The client fields have no body fallback and stay null when the claim is absent.
            var clientIdClaim = jwtToken.Payload.Claims.FirstOrDefault(c => c.Type.Contains(_clientIdClaimType))?.Value;
            var clientGroupIdClaim = jwtToken.Payload.Claims.FirstOrDefault(c => c.Type.Contains(_clientGroupIdClaimType))?.Value;

            // CreationTime comes from the local clock and, with ExpiresIn, drives the expiry
            // checks; a scope of "read write" is stored as "read,write".
            return new ObsaDexAccessToken
            {
                CreationTime = DateTime.Now,
                AccessToken = tokenResponse.AccessToken,
                ExpiresIn = tokenResponse.ExpiresIn,
                IsActivated = isActivatedClaim,
                RefreshToken = tokenResponse.RefreshToken,
                TokenType = tokenResponse.TokenType,
                ObsadexId = obsadexIdClaim,
                EmailAddress = emailClaim,
                DisplayName = nameClaim,
                ClientId = clientIdClaim,
                ClientGroupId = clientGroupIdClaim,
                Scope = tokenResponse.Scope?.Replace(' ', ',')
            };
        }
    }
}
