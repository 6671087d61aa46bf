// Stand-in for the ObsaDex identity server and ObsaDex APIs, for trying the library here; it is not the real server.
// One client, its users, the scopes and the token lifetime come from appsettings.json; every answer is computed from the request.
using Microsoft.AspNetCore.WebUtilities;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

var app = WebApplication.CreateBuilder(args).Build();
var settings = app.Configuration.GetSection("StandIn");
var clientId = settings["ClientId"];
var clientSecret = settings["ClientSecret"];
var lifetime = settings.GetValue<int>("TokenLifetimeSeconds");
var knownScopes = settings.GetSection("Scopes").Get<string[]>();
var users = settings.GetSection("Users").GetChildren().ToDictionary(u => u["Email"], u => (Password: u["Password"], Name: u["DisplayName"], Id: u["ObsaDexId"]));

var codes = new ConcurrentDictionary<string, (string Email, string RedirectUri, string Challenge, string[] Scopes)>();
var refreshTokens = new ConcurrentDictionary<string, (string Email, string[] Scopes)>();
var accessTokens = new ConcurrentDictionary<string, DateTime>();

string NewSecret() => WebEncoders.Base64UrlEncode(RandomNumberGenerator.GetBytes(24));
string Challenge(string verifier) => WebEncoders.Base64UrlEncode(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
// Splits scopes on spaces and commas, so comma-joined values pass too. RFC 6749 defines scope as a
// space-delimited list only.
string[] Scopes(string scope) => scope.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
IResult Error(int status, string error, string description) => Results.Json(new { error, error_description = description }, statusCode: status);
bool SignedIn(string email, string password) => users.TryGetValue(email, out var user) && user.Password == password;

IResult Issue(string email, string[] scopes)
{
    var user = users[email];
    var header = WebEncoders.Base64UrlEncode(JsonSerializer.SerializeToUtf8Bytes(new { alg = "none", typ = "JWT" }));
    var payload = WebEncoders.Base64UrlEncode(JsonSerializer.SerializeToUtf8Bytes(new {
        obsadex_id = user.Id, email, name = user.Name, is_activated = true, client_id = clientId,
        scope = string.Join(" ", scopes), exp = DateTimeOffset.UtcNow.AddSeconds(lifetime).ToUnixTimeSeconds(), jti = NewSecret(),
    }));
    var accessToken = $"{header}.{payload}.";
    accessTokens[accessToken] = DateTime.UtcNow.AddSeconds(lifetime);

    string refreshToken = null;
    if (scopes.Contains("offline_access"))
    {
        refreshToken = NewSecret();
        refreshTokens[refreshToken] = (email, scopes);
    }

    return Results.Json(new { access_token = accessToken, token_type = "Bearer", expires_in = lifetime, scope = string.Join(" ", scopes), refresh_token = refreshToken });
}

app.MapGet("/oauth/authorize", (string client_id, string redirect_uri, string username, string password, string code_challenge, string scope) =>
{
    if (client_id != clientId) return Error(401, "invalid_client", "unknown client");
    if (!SignedIn(username, password)) return Error(400, "invalid_grant", "wrong email or password");

    var code = NewSecret();
    codes[code] = (username, redirect_uri, code_challenge, Scopes(scope ?? string.Empty));
    return Results.Redirect(QueryHelpers.AddQueryString(redirect_uri, "code", code));
});

app.MapPost("/oauth/token", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    string Field(string name) => form[name].ToString();

    var withVerifier = Field("grant_type") == "authorization_code" && Field("code_verifier") != string.Empty;
    if (Field("client_id") != clientId) return Error(401, "invalid_client", "unknown client");
    if (!withVerifier && Field("client_secret") != clientSecret) return Error(401, "invalid_client", "wrong client secret");

    var asked = Scopes(Field("scope"));
    var unknown = asked.FirstOrDefault(s => !knownScopes.Contains(s));
    if (unknown != null) return Error(400, "invalid_scope", $"unknown scope {unknown}");

    switch (Field("grant_type"))
    {
        case "password":
            return SignedIn(Field("username"), Field("password"))
                ? Issue(Field("username"), asked)
                : Error(400, "invalid_grant", "wrong email or password");
        case "authorization_code":
            if (!codes.TryRemove(Field("code"), out var code)) return Error(400, "invalid_grant", "unknown or used code");
            if (code.RedirectUri != Field("redirect_uri")) return Error(400, "invalid_grant", "redirect_uri does not match");
            if (withVerifier && (code.Challenge == null || Challenge(Field("code_verifier")) != code.Challenge)) return Error(400, "invalid_grant", "code_verifier does not match");
            return Issue(code.Email, asked.Length > 0 ? asked : code.Scopes);
        case "refresh_token":
            // Reissues the scopes stored with the refresh token and ignores the requested scope.
            // RFC 6749 lets a client ask for a narrower scope on refresh.
            return refreshTokens.TryGetValue(Field("refresh_token"), out var refresh)
                ? Issue(refresh.Email, refresh.Scopes)
                : Error(400, "invalid_grant", "unknown refresh token");
        default:
            return Error(400, "unsupported_grant_type", $"grant_type {Field("grant_type")} is not supported");
    }
});

app.Map("/api/{**path}", async (HttpRequest request) =>
{
    var authorization = request.Headers.Authorization.ToString();
    var token = authorization.StartsWith("Bearer ") ? authorization.Substring("Bearer ".Length) : string.Empty;
    if (!accessTokens.TryGetValue(token, out var expiry) || expiry <= DateTime.UtcNow)
    {
        // Answers with only a JSON body. RFC 6750 also requires a WWW-Authenticate header on this
        // 401, and the stub sends none.
        return Error(401, "invalid_token", "no valid bearer token");
    }

    var body = await new StreamReader(request.Body).ReadToEndAsync();
    return Results.Json(new {
        method = request.Method, path = request.Path.Value, contentType = request.ContentType,
        headers = request.Headers.ToDictionary(h => h.Key, h => h.Value.ToString()), body,
    });
});

app.Run();
