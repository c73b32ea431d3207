// Stand-in for Azure AD (a sign-in service) and Microsoft Graph (a directory server), neither of
// which can be had here. One small ASP.NET Core program serves, on the address given with --urls,
// what IdentityProviderLibrary asks of them and nothing more: the sign-in endpoints below (discovery,
// keys, authorize, token, device code, userinfo) and, in Graph.cs, Graph's v1.0 directory paths.
// Every answer is computed from the directory data file given with --data (re-read on each request,
// so a test can change the directory between calls); sample-directory.json is the default.
using System.Collections.Concurrent;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.IdentityModel.Tokens;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var directory = new DirectoryData(app.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "sample-directory.json"));
var tokens = new TokenIssuer();
var codes = new ConcurrentDictionary<string, (string ClientId, string RedirectUri, string Challenge, string? Nonce, string UserId)>();
var refreshTokens = new ConcurrentDictionary<string, (string ClientId, string UserId)>();
var deviceCodes = new ConcurrentDictionary<string, DeviceGrant>();

string Origin(HttpRequest r) => $"{r.Scheme}://{r.Host}";
string Issuer(HttpRequest r, string tenant) => $"{Origin(r)}/{tenant}/v2.0";

app.MapGet("/{tenant}/v2.0/.well-known/openid-configuration", (HttpRequest r, string tenant) => Results.Json(new
{
    issuer = Issuer(r, tenant),
    authorization_endpoint = $"{Origin(r)}/{tenant}/oauth2/v2.0/authorize",
    token_endpoint = $"{Origin(r)}/{tenant}/oauth2/v2.0/token",
    device_authorization_endpoint = $"{Origin(r)}/{tenant}/oauth2/v2.0/devicecode",
    userinfo_endpoint = $"{Origin(r)}/{tenant}/oidc/userinfo",
    jwks_uri = $"{Origin(r)}/{tenant}/discovery/v2.0/keys"
}));

app.MapGet("/{tenant}/discovery/v2.0/keys", () => Results.Json(new { keys = new[] { tokens.Jwk() } }));

// Signs in without a page: the login_hint user, else the first user of the directory.
app.MapGet("/{tenant}/oauth2/v2.0/authorize", (HttpRequest r) =>
{
    var q = r.Query;
    var dir = directory.Load();
    if (DirectoryData.Client(dir, q["client_id"]) == null)
        return Results.BadRequest($"AADSTS700016: Application with identifier '{q["client_id"]}' was not found in the directory.");
    string redirectUri = q["redirect_uri"].ToString();
    // redirect_uri only has to be an absolute URI here. Azure AD also requires it to be registered
    // for the application and rejects any other.
    if (!Uri.TryCreate(redirectUri, UriKind.Absolute, out _) || q["response_type"] != "code" || string.IsNullOrEmpty(q["code_challenge"]))
        return Results.BadRequest("AADSTS90102: redirect_uri, response_type=code and a PKCE code_challenge are required.");
    var user = DirectoryData.User(dir, q["login_hint"]) ?? dir["users"]!.AsArray()[0]!;
    string code = TokenIssuer.NewHandle();
    // Codes here never expire and are removed only when redeemed, while Azure AD authorization
    // codes are short-lived.
    codes[code] = (q["client_id"]!, redirectUri, q["code_challenge"]!, q["nonce"], (string)user["id"]!);
    string separator = redirectUri.Contains('?') ? "&" : "?";
    return Results.Redirect($"{redirectUri}{separator}code={Uri.EscapeDataString(code)}&state={Uri.EscapeDataString(q["state"].ToString())}");
});

app.MapPost("/{tenant}/oauth2/v2.0/devicecode", async (HttpRequest r, string tenant) =>
{
    var form = await r.ReadFormAsync();
    var dir = directory.Load();
    if (DirectoryData.Client(dir, form["client_id"]) == null)
        return OAuthError("unauthorized_client", $"AADSTS700016: Application with identifier '{form["client_id"]}' was not found in the directory.");
    string userCode = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 9);
    string deviceCode = TokenIssuer.NewHandle();
    // A grant stays until it is redeemed. The expires_in below is reported but never enforced,
    // whereas Azure AD stops honouring a device code once that time has passed.
    deviceCodes[deviceCode] = new DeviceGrant(form["client_id"]!, userCode);
    string verificationUri = $"{Origin(r)}/{tenant}/device";
    return Results.Json(new
    {
        device_code = deviceCode,
        user_code = userCode,
        verification_uri = verificationUri,
        verification_uri_complete = $"{verificationUri}?user_code={userCode}",
        expires_in = 900,
        interval = (int?)dir["deviceCodeIntervalSeconds"] ?? 5,
        message = $"To sign in, use a web browser to open the page {verificationUri} and enter the code {userCode} to authenticate."
    });
});

// The verification page: opening it with the user code approves the sign-in, as a user would.
app.MapGet("/{tenant}/device", (HttpRequest r) =>
{
    var grant = deviceCodes.Values.FirstOrDefault(g => g.UserCode == r.Query["user_code"]);
    if (grant == null)
        return Results.NotFound("That code was not recognised.");
    var dir = directory.Load();
    var user = DirectoryData.User(dir, r.Query["login_hint"]) ?? dir["users"]!.AsArray()[0]!;
    grant.UserId = (string)user["id"]!;
    return Results.Text($"{user["userPrincipalName"]} signed in. You can close this page.");
});

app.MapPost("/{tenant}/oauth2/v2.0/token", async (HttpRequest r, string tenant) =>
{
    var form = await r.ReadFormAsync();
    var dir = directory.Load();
    string? clientId = form["client_id"], secret = form["client_secret"];
    string header = r.Headers.Authorization.ToString();
    if (header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
    {
        var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..])).Split(':', 2);
        (clientId, secret) = (Uri.UnescapeDataString(pair[0]), pair.Length > 1 ? Uri.UnescapeDataString(pair[1]) : null);
    }
    var client = DirectoryData.Client(dir, clientId);
    if (client == null)
        return OAuthError("unauthorized_client", $"AADSTS700016: Application with identifier '{clientId}' was not found in the directory.");
    // A secret, when sent, must match; only the client credentials grant requires one.
    string grantType = form["grant_type"].ToString();
    if ((secret != null || grantType == "client_credentials") && secret != (string?)client["secret"])
        return OAuthError("invalid_client", "AADSTS7000215: Invalid client secret provided.", 401);

    string issuer = Issuer(r, tenant);
    switch (grantType)
    {
        case "client_credentials":
            return Results.Json(new { token_type = "Bearer", expires_in = directory.LifetimeSeconds(dir), access_token = tokens.AppToken(issuer, clientId!, directory.LifetimeSeconds(dir)) });
        case "authorization_code":
            if (!codes.TryRemove(form["code"].ToString(), out var grant) || grant.ClientId != clientId)
                return OAuthError("invalid_grant", "AADSTS70000: The provided authorization code is invalid or has been used.");
            if (grant.RedirectUri != form["redirect_uri"])
                return OAuthError("invalid_grant", "AADSTS50011: The redirect URI does not match the one the code was issued to.");
            string challenge = Base64UrlEncoder.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString())));
            if (challenge != grant.Challenge)
                return OAuthError("invalid_grant", "AADSTS501481: The code_verifier does not match the code_challenge supplied in the authorization request.");
            return UserTokens(dir, issuer, clientId!, grant.UserId, grant.Nonce);
        case "refresh_token":
            if (!refreshTokens.TryRemove(form["refresh_token"].ToString(), out var refresh) || refresh.ClientId != clientId)
                return OAuthError("invalid_grant", "AADSTS9002313: Invalid request. The refresh token is malformed or not valid.");
            return UserTokens(dir, issuer, clientId!, refresh.UserId, null);
        case "urn:ietf:params:oauth:grant-type:device_code":
            if (!deviceCodes.TryGetValue(form["device_code"].ToString(), out var device) || device.ClientId != clientId)
                return OAuthError("expired_token", "AADSTS70019: The device code has expired or is unknown.");
            if (device.UserId == null)
                return OAuthError("authorization_pending", "AADSTS70016: OAuth 2.0 device flow error. Authorization is pending.");
            deviceCodes.TryRemove(form["device_code"].ToString(), out _);
            return UserTokens(dir, issuer, clientId!, device.UserId, null);
        default:
            return OAuthError("unsupported_grant_type", $"AADSTS70003: The grant type '{grantType}' is not supported.");
    }
});

app.MapGet("/{tenant}/oidc/userinfo", (HttpRequest r) =>
{
    var principal = tokens.Validate(r);
    var user = DirectoryData.User(directory.Load(), principal?.FindFirst("oid")?.Value);
    return user == null ? Results.Unauthorized() : Results.Json(new
    {
        sub = (string?)user["id"],
        oid = (string?)user["id"],
        name = (string?)user["displayName"],
        preferred_username = (string?)user["userPrincipalName"],
        email = (string?)user["mail"]
    });
});

Graph.Map(app, directory, tokens);
app.Run();

IResult UserTokens(JsonNode dir, string issuer, string clientId, string userId, string? nonce)
{
    var user = DirectoryData.User(dir, userId)!;
    string refreshToken = TokenIssuer.NewHandle();
    refreshTokens[refreshToken] = (clientId, userId);
    int lifetime = directory.LifetimeSeconds(dir);
    // The scope is fixed whatever was requested, and the access token's audience is the client id.
    // Azure AD issues access tokens for the requested resource and scopes.
    return Results.Json(new
    {
        token_type = "Bearer",
        scope = "openid profile email offline_access",
        expires_in = lifetime,
        access_token = tokens.UserToken(issuer, clientId, user, null, lifetime),
        id_token = tokens.UserToken(issuer, clientId, user, nonce ?? "", lifetime),
        refresh_token = refreshToken
    });
}

static IResult OAuthError(string error, string description, int status = 400) =>
    Results.Json(new { error, error_description = description, error_codes = Array.Empty<int>() }, statusCode: status);

class DeviceGrant(string clientId, string userCode)
{
    public string ClientId { get; } = clientId;
    public string UserCode { get; } = userCode;
    public volatile string? UserId;
}

/// <summary>The directory data file: clients, domains, users and groups.</summary>
class DirectoryData(string path)
{
    public JsonNode Load() => JsonNode.Parse(File.ReadAllText(path))!;

    public int LifetimeSeconds(JsonNode dir) => 60 * ((int?)dir["tokenLifetimeMinutes"] ?? 60);

    public static JsonNode? Client(JsonNode dir, string? id) => dir["clients"]!.AsArray().FirstOrDefault(c => (string?)c!["id"] == id);

    /// <summary>A user by id or user principal name, ignoring case.</summary>
    public static JsonNode? User(JsonNode dir, string? key) => string.IsNullOrEmpty(key) ? null : dir["users"]!.AsArray()
        .FirstOrDefault(u => string.Equals((string?)u!["id"], key, StringComparison.OrdinalIgnoreCase)
                          || string.Equals((string?)u!["userPrincipalName"], key, StringComparison.OrdinalIgnoreCase));
}

/// <summary>RS256 tokens signed with a key made at start, and their check.</summary>
class TokenIssuer
{
    private readonly RsaSecurityKey key = new RsaSecurityKey(RSA.Create(2048)) { KeyId = Guid.NewGuid().ToString("N") };
    private readonly JwtSecurityTokenHandler handler = new JwtSecurityTokenHandler { MapInboundClaims = false };

    public static string NewHandle() => Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));

    public object Jwk()
    {
        var p = key.Rsa.ExportParameters(false);
        return new { kty = "RSA", use = "sig", alg = "RS256", kid = key.KeyId, n = Base64UrlEncoder.Encode(p.Modulus), e = Base64UrlEncoder.Encode(p.Exponent) };
    }

    public string AppToken(string issuer, string clientId, int lifetime) =>
        Write(issuer, clientId, lifetime, new Claim("appid", clientId), new Claim("oid", clientId), new Claim("sub", clientId), new Claim("roles", "Directory.Read.All"));

    /// <summary>An access token (nonce null) or an id token for the user.</summary>
    public string UserToken(string issuer, string clientId, JsonNode user, string? nonce, int lifetime)
    {
        var claims = new List<Claim>
        {
            new Claim("sub", (string)user["id"]!),
            new Claim("oid", (string)user["id"]!),
            new Claim("preferred_username", (string)user["userPrincipalName"]!),
            new Claim("name", (string?)user["displayName"] ?? "")
        };
        claims.AddRange((user["roles"]?.AsArray() ?? new JsonArray()).Select(role => new Claim("roles", (string)role!)));
        claims.Add(nonce == null ? new Claim("scp", "openid profile email offline_access") : new Claim("nonce", nonce));
        return Write(issuer, clientId, lifetime, claims.ToArray());
    }

    private string Write(string issuer, string audience, int lifetime, params Claim[] claims)
    {
        var now = DateTime.UtcNow;
        var all = claims.Append(new Claim("iat", EpochTime.GetIntDate(now).ToString(), ClaimValueTypes.Integer64));
        return handler.WriteToken(new JwtSecurityToken(issuer, audience, all, now, now.AddSeconds(lifetime), new SigningCredentials(key, SecurityAlgorithms.RsaSha256)));
    }

    /// <summary>The principal of a valid bearer token in the request, else null.</summary>
    public ClaimsPrincipal? Validate(HttpRequest request)
    {
        string header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            return null;
        try
        {
            // Issuer and audience are not checked, so any unexpired token signed with this key
            // passes, id tokens included. Graph accepts only tokens issued for it.
            return handler.ValidateToken(header[7..], new TokenValidationParameters
            {
                IssuerSigningKey = key,
                ValidateIssuer = false,
                ValidateAudience = false
            }, out _);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
