/*
 * Runs the interactive OpenID Connect authorization code flow with a PKCE code verifier. It builds
 * an authorize URL, opens it in the system browser, waits on a local listener for the redirect,
 * extracts the code, and can later exchange that code for tokens. GetAuthorizeUrl produces the
 * verifier, state and URL, and GetAuthorizationCode attaches the verifier and URL to its result.
 * Auth needs that verifier and URL back, because it rebuilds the login state from the URL's query.
 * The instance creates one Listener and initializes it with the state before the browser opens.
 */
using AzureAD.Library.Helpers;
using IdentityModel.Client;
using IdentityModel.OidcClient;
using IdentityProviderLibrary.Messages;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace AzureAD.Library.Auth
{
    internal class AuthorizationCode
    {
        private readonly Logger Log;
        private readonly Listener Listener;

        internal AuthorizationCode(Logger log)
        {
            Log = log;
            Listener = new Listener(log);
        }

        internal async Task<AuthorizeUrlResponse> GetAuthorizeUrl(string discoveryEndpoint, string clientId, string redirectUrl, string prompt)
        {
            // offline_access in the scope asks the provider for a refresh token along with the
            // access token.
            var oidcClient = new OidcClient(new OidcClientOptions
            {
                Authority = discoveryEndpoint,
                ClientId = clientId,
                RedirectUri = redirectUrl,
                Scope = "openid profile email offline_access",
                TokenClientCredentialStyle = ClientCredentialStyle.PostBody,
                Policy = { Discovery = { ValidateEndpoints = false } }
            });
            // PrepareLoginAsync generates the state, nonce and code verifier. The nonce leaves
            // this method only inside StartUrl, which is why Auth reads it back from the URL's
            // query.
            var state = await oidcClient.PrepareLoginAsync().ConfigureAwait(false);

            // The prompt is appended without escaping, so it must already be URL-safe; an empty
            // prompt still adds "&prompt=".
            return new AuthorizeUrlResponse
            {
                CodeVerifier = state.CodeVerifier,
                AuthorizeUrl = state.StartUrl + "&prompt=" + prompt,
                State = state.State
            };
        }

        /// <summary>
        /// Opens the browser for authorization and waits on the listener for the returned authorization code
        /// </summary>
        internal async Task<CodeResponse> GetAuthorizationCode(string discoveryEndpoint, string clientId, string listenerUrl, int timeoutInMinutes, string prompt, CancellationToken cancellationToken)
        {
            var response = await GetAuthorizeUrl(discoveryEndpoint, clientId, listenerUrl, prompt).ConfigureAwait(false);

            // The listener is set up for this state before OpenBrowser runs, so it is ready before
            // the user can be redirected back.
            Listener.Initialize(listenerUrl, response.State);

            OpenBrowser(response.AuthorizeUrl);
            Log.LogInformation("Waiting for authorization code.", nameof(GetAuthorizationCode));
            // GetContext is called synchronously, so this async method holds its thread while it
            // waits.
            var httpListenerContext = Listener.GetContext(timeoutInMinutes, listenerUrl, response.State, cancellationToken);
            CodeResponse codeResponse;
            try
            {
                codeResponse = await GetCodeFromAuthorize(httpListenerContext.Request).ConfigureAwait(false);
            }
            finally
            {
                // Sends an HTTP response to the browser, also when the redirect carries an error.
                await SendResponseToBrowserAsync(httpListenerContext.Response).ConfigureAwait(false);
                // This sits in the finally block, so stopping is attempted even when the code
                // could not be read from the request.
                Listener.StopListenerIfThereIsNoActiveState(listenerUrl, response.State);
            }

            // The verifier and URL are copied only when a code arrived; Auth needs both of them to
            // redeem the code.
            if (!string.IsNullOrEmpty(codeResponse.Code))
            {
                codeResponse.CodeVerifier = response.CodeVerifier;
                codeResponse.AuthorizeUrl = response.AuthorizeUrl;
            }

            return codeResponse;
        }

        /// <summary>
        /// Takes the raw text from GetRequestDataAsync, which is either a URL or a form body. An
        /// error in it becomes UnauthorizedAccessException carrying the provider's description.
        /// </summary>
        internal CodeResponse ParseAuthorizationCode(string requestBody)
        {
            var parser = new AuthorizeResponse(requestBody);
            if (parser.IsError)
            {
                throw new UnauthorizedAccessException(parser.ErrorDescription);
            }

            return new CodeResponse
            {
                Code = parser.Code
            };
        }

        /// <summary>
        /// Exchanges the authorization code for tokens and reads the user information from the returned claims
        /// </summary>
        internal async Task<LoginResponse> Auth(string discoveryEndpoint, string clientId, string clientSecret, string code, string codeVerifier, string authorizeUrl)
        {
            // The redirect URI, state and nonce are recovered from the authorize URL's query, so
            // authorizeUrl must be the exact URL from GetAuthorizeUrl. If any of those keys is
            // missing, the indexer throws KeyNotFoundException.
            var queryString = ParseQueryString(new Uri(authorizeUrl).Query);

            var oidcClient = new OidcClient(new OidcClientOptions
            {
                Authority = discoveryEndpoint,
                ClientId = clientId,
                ClientSecret = clientSecret,
                RedirectUri = queryString["redirect_uri"],
                Scope = "openid profile email offline_access",
                TokenClientCredentialStyle = ClientCredentialStyle.PostBody,
                Policy = { Discovery = { ValidateEndpoints = false } }
            });

            // The code and state are rebuilt into a response string, and the saved values go into
            // an AuthorizeState. OidcClient can then match the state and redeem the code with the
            // verifier.
            var loginResult = await oidcClient.ProcessResponseAsync(
                "code=" + code + "&state=" + queryString["state"],
                new AuthorizeState
                {
                    CodeVerifier = codeVerifier,
                    StartUrl = authorizeUrl,
                    Nonce = queryString["nonce"],
                    RedirectUri = queryString["redirect_uri"],
                    State = queryString["state"]
                }).ConfigureAwait(false);

            if (loginResult.IsError)
            {
                throw new UnauthorizedAccessException(loginResult.Error);
            }
            
            // First throws InvalidOperationException if the user's claims lack oid or
            // preferred_username; Roles may be an empty list.
            return new LoginResponse
            {
                AccessToken = loginResult.AccessToken,
                RefreshToken = loginResult.RefreshToken,
                IdentityToken = loginResult.IdentityToken,
                UserId = loginResult.User.Claims.First(c => c.Type == "oid").Value,
                UserName = loginResult.User.Claims.First(c => c.Type == "preferred_username").Value,
                Roles = loginResult.User.Claims.Where(c => c.Type == "roles").Select(i => i.Value).ToList()
            };
        }

        private void OpenBrowser(string url)
        {
            Log.LogInformation("Starting browser with authorization URL: " + url, nameof(OpenBrowser));

            // Only an absolute, well-formed URL is handed to the shell; anything else is logged
            // and no browser is started.
            if (Uri.IsWellFormedUriString(url, UriKind.Absolute))
            {
                // UseShellExecute lets the operating system open the URL with its default handler.
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
                return;
            }

            Log.LogError("Invalid url: " + url, nameof(OpenBrowser));
        }

        private async Task SendResponseToBrowserAsync(HttpListenerResponse response)
        {
            Log.LogInformation("Sending response to browser.", nameof(SendResponseToBrowserAsync));

            byte[] buffer = Encoding.UTF8.GetBytes("<html><head></head><body>All done. You can close the tab now.</body></html>");

            // The length is set before the first write, as HttpListenerResponse requires, and
            // closing the output stream ends the response.
            response.ContentLength64 = buffer.Length;
            await response.OutputStream.WriteAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
            response.OutputStream.Close();
        }

        private Dictionary<string, string> ParseQueryString(string queryString)
        {
            var result = new Dictionary<string, string>();

            // Splitting on '?' as well as '&' drops the leading '?' of Uri.Query. Entries without
            // '=' are skipped, and a repeated key keeps its last value. Example: "?a=1&b=%20"
            // gives a="1" and b=" ".
            foreach (string entry in queryString.Split(new[] { '&', '?' }))
            {
                if (!string.IsNullOrEmpty(entry))
                {
                    int splitter = entry.IndexOf('=');
                    if (splitter >= 0)
                    {
                        result[Uri.UnescapeDataString(entry.Substring(0, splitter))] = Uri.UnescapeDataString(entry.Substring(splitter + 1));
                    }
                }
            }

            return result;
        }

        private async Task<string> GetRequestDataAsync(HttpListenerRequest request)
        {
            Log.LogInformation("Get data from request.", nameof(GetRequestDataAsync));

            string requestData = null;
            // A GET redirect carries the code in the query of RawUrl, while a POST carries it in
            // the body. Any other method, or a POST without a body, ends in
            // UnauthorizedAccessException.
            if (request.HttpMethod == HttpMethod.Get.ToString())
            {
                requestData = request.RawUrl;
            }
            else if (request.HttpMethod == HttpMethod.Post.ToString())
            {
                requestData = await GetRequestBodyAsync(request).ConfigureAwait(false);
            }

            return requestData ?? throw new UnauthorizedAccessException("Invalid response");
        }

        private async Task<string> GetRequestBodyAsync(HttpListenerRequest request)
        {
            Log.LogInformation("Get body from request.", nameof(GetRequestBodyAsync));

            if (!request.HasEntityBody)
            {
                return null;
            }

            // Disposing the reader also closes the request stream; the request's declared encoding
            // decides how its bytes become text.
            using (var stream = request.InputStream)
            using (var reader = new System.IO.StreamReader(stream, request.ContentEncoding))
            {
                return await reader.ReadToEndAsync().ConfigureAwait(false);
            }
        }

        private async Task<CodeResponse> GetCodeFromAuthorize(HttpListenerRequest request)
        {
            var parameters = await GetRequestDataAsync(request).ConfigureAwait(false);
            Log.LogInformation("Get the received authorization code.", nameof(GetCodeFromAuthorize));

            return ParseAuthorizationCode(parameters);
        }
    }
}
