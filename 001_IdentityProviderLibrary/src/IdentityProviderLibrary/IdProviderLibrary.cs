using System;
using System.Threading;
using System.Threading.Tasks;

using IdentityProviderLibrary.Messages;

using AzureAD.Library.Helpers;
using AzureAD.Library.Auth;

namespace IdentityProviderLibrary
{
  
    /// <summary>
    /// IdProviderLibrary
    /// </summary>
    public class IdProviderLibrary
    {
        /// <summary>
        /// LoggerCallback
        /// </summary>
        /// <param name="context">context</param>
        /// <param name="logLevel">logLevel</param>
        /// <param name="message">message</param>
        public delegate void LoggerCallback(object context, Logger.LogLevel logLevel, string message);

        static IdProviderLibrary()
        {
            #if NET_CORE
            // NONE
            #else
            DependentAssembly.BindingRedirect();
            #endif

            #if NET_CORE
            // NONE
            #else
            System.AppContext.SetSwitch("Switch.System.Net.DontEnableSystemDefaultTlsVersions", false);
            #endif
        }


        /// <summary>
        /// GetEndpointsWithDiscoveryAsync
        /// </summary>
        /// <param name="discoveryEndpoint">discoveryEndpoint</param>
        /// <param name="loggerInfo">loggerInfo</param>
        /// <returns>エンドポイント</returns>
        public async static Task<IdentityProviderLibrary.Messages.EndpointResponse> GetEndpointsWithDiscoveryAsync(string discoveryEndpoint, LoggerInfo loggerInfo)
        {
            Logger log = Logger.CreateLogger(loggerInfo);
            IdentityProviderLibrary.Messages.EndpointResponse response = new IdentityProviderLibrary.Messages.EndpointResponse();

            try
            {
                Parameter.CheckIsNullOrEmpty(nameof(discoveryEndpoint), discoveryEndpoint, log);

                response = await new EndpointDiscovery().GetEndpoints(discoveryEndpoint).ConfigureAwait(false);

                log.LogInformation($"tokenEndpoint: {response.TokenEndpoint}", nameof(GetEndpointsWithDiscoveryAsync));
                log.LogInformation($"authorizeEndpoint: {response.AuthorizeEndpoint}", nameof(GetEndpointsWithDiscoveryAsync));
                log.LogInformation($"deviceAuthorizationEndpoint: {response.DeviceAuthorizationEndpoint}", nameof(GetEndpointsWithDiscoveryAsync));
            }
            catch (Exception ex)
            {
                log.LogException(ex, nameof(GetEndpointsWithDiscoveryAsync));
                response.SetErrorCode(ex);
            }

            log.LogReturnCode(response, nameof(GetEndpointsWithDiscoveryAsync));
            return response;
        }

        /// <summary>
        /// AuthWithClientCredentialAsync
        /// </summary>
        /// <param name="discoveryEndpoint">discoveryEndpoint</param>
        /// <param name="clientId">clientId</param>
        /// <param name="clientSecret">clientSecret</param>
        /// <param name="loggerInfo">loggerInfo</param>
        /// <returns>トークン</returns>
        public async static Task<IdentityProviderLibrary.Messages.TokenResponse> AuthWithClientCredentialAsync(string discoveryEndpoint, string clientId, string clientSecret, LoggerInfo loggerInfo)
        {
            Logger log = Logger.CreateLogger(loggerInfo);
            IdentityProviderLibrary.Messages.TokenResponse response = new IdentityProviderLibrary.Messages.TokenResponse();

            try
            {
                Parameter.CheckIsNullOrEmpty(nameof(discoveryEndpoint), discoveryEndpoint, log);
                Parameter.CheckIsNullOrEmpty(nameof(clientId), clientId, log);
                Parameter.CheckIsNullOrEmpty(nameof(clientSecret), clientSecret, log);

                response = await new ClientCredential().Auth(discoveryEndpoint, clientId, clientSecret).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                log.LogException(ex, nameof(AuthWithClientCredentialAsync));
                response.SetErrorCode(ex);
            }

            log.LogReturnCode(response, nameof(AuthWithClientCredentialAsync));
            return response;
        }


        /// <summary>
        /// GetAuthorizeUrlAsync
        /// </summary>
        /// <param name="discoveryEndpoint">discoveryEndpoint</param>
        /// <param name="clientId">clientId</param>
        /// <param name="redirectUrl">redirectUrl</param>
        /// <param name="prompt">prompt</param>
        /// <param name="loggerInfo">loggerInfo</param>
        /// <returns>認可URL</returns>
        public async static Task<IdentityProviderLibrary.Messages.AuthorizeUrlResponse> GetAuthorizeUrlAsync(string discoveryEndpoint, string clientId, string redirectUrl, string? prompt, LoggerInfo loggerInfo)
        {
            Logger log = Logger.CreateLogger(loggerInfo);
            IdentityProviderLibrary.Messages.AuthorizeUrlResponse response = new IdentityProviderLibrary.Messages.AuthorizeUrlResponse();
            
            try
            {
                Parameter.CheckIsNullOrEmpty(nameof(discoveryEndpoint), discoveryEndpoint, log);
                Parameter.CheckIsNullOrEmpty(nameof(clientId), clientId, log);
                Parameter.CheckIsNullOrEmpty(nameof(redirectUrl), redirectUrl, log);
                Parameter.CheckAndNormalizePrompt(ref prompt, log);

                response = await new AuthorizationCode(log).GetAuthorizeUrl(discoveryEndpoint, clientId, redirectUrl, prompt).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                log.LogException(ex, nameof(GetAuthorizeUrlAsync));
                response.SetErrorCode(ex);
            }

            log.LogReturnCode(response, nameof(GetAuthorizeUrlAsync));
            return response;
        }


        /// <summary>
        /// GetAuthorizationCodeAsync  認可コード取得
        /// </summary>
        /// <param name="discoveryEndpoint">discoveryEndpoint</param>
        /// <param name="clientId">clientId</param>
        /// <param name="listenerUrl">listenerUrl</param>
        /// <param name="timeoutInMinutes">timeoutInMinutes</param>
        /// <param name="prompt">prompt</param>
        /// <param name="cancellationToken">cancellationToken</param>
        /// <param name="loggerInfo">loggerInfo</param>
        /// <returns>認可コード</returns>
        public async static Task<IdentityProviderLibrary.Messages.CodeResponse> GetAuthorizationCodeAsync(string discoveryEndpoint, string clientId, string listenerUrl, int timeoutInMinutes, string? prompt, CancellationToken? cancellationToken, LoggerInfo loggerInfo)
        {
            Logger log = Logger.CreateLogger(loggerInfo);
            IdentityProviderLibrary.Messages.CodeResponse response = new IdentityProviderLibrary.Messages.CodeResponse();

            try
            {
                Parameter.CheckIsNullOrEmpty(nameof(discoveryEndpoint), discoveryEndpoint, log);
                Parameter.CheckIsNullOrEmpty(nameof(clientId), clientId, log);
                Parameter.CheckIsNullOrEmpty(nameof(listenerUrl), listenerUrl, log);
                Parameter.CheckIsOutOfRange(nameof(timeoutInMinutes), timeoutInMinutes, 1, 30, log);
                Parameter.CheckAndNormalizePrompt(ref prompt, log);

                response = await new AuthorizationCode(log).GetAuthorizationCode(discoveryEndpoint, clientId, listenerUrl, timeoutInMinutes, prompt, cancellationToken ?? CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                log.LogException(ex, nameof(GetAuthorizationCodeAsync));
                response.SetErrorCode(ex);
            }

            log.LogReturnCode(response, nameof(GetAuthorizationCodeAsync));
            return response;
        }


        /// <summary>
        /// ParseAuthorizationCode  認可コード取り出し
        /// </summary>
        /// <param name="requestBody">requestBody</param>
        /// <param name="loggerInfo">loggerInfo</param>
        /// <returns>認可コード</returns>
        public static IdentityProviderLibrary.Messages.CodeResponse ParseAuthorizationCode(string requestBody, LoggerInfo loggerInfo)
        {
            Logger log = Logger.CreateLogger(loggerInfo);
            IdentityProviderLibrary.Messages.CodeResponse response = new IdentityProviderLibrary.Messages.CodeResponse();

            try
            {
                Parameter.CheckIsNullOrEmpty(nameof(requestBody), requestBody, log);

                response = new AuthorizationCode(log).ParseAuthorizationCode(requestBody);
            }
            catch (Exception ex)
            {
                log.LogException(ex, nameof(ParseAuthorizationCode));
                response.SetErrorCode(ex);
            }

            log.LogReturnCode(response, nameof(ParseAuthorizationCode));
            return response;
        }


        /// <summary>
        /// AuthWithAuthorizationCodeAsync
        /// </summary>
        /// <param name="discoveryEndpoint">discoveryEndpoint</param>
        /// <param name="clientId">clientId</param>
        /// <param name="clientSecret">clientSecret</param>
        /// <param name="authorizationCode">authorizationCode</param>
        /// <param name="codeVerifier">codeVerifier</param>
        /// <param name="authorizeUrl">authorizeUrl</param>
        /// <param name="loggerInfo">loggerInfo</param>
        /// <returns>ログインレスポンス</returns>
        public async static Task<IdentityProviderLibrary.Messages.LoginResponse> AuthWithAuthorizationCodeAsync(string discoveryEndpoint, string clientId, string? clientSecret, string authorizationCode, string codeVerifier, string authorizeUrl, LoggerInfo loggerInfo)
        {
            Logger log = Logger.CreateLogger(loggerInfo);
            IdentityProviderLibrary.Messages.LoginResponse response = new IdentityProviderLibrary.Messages.LoginResponse();
            
            try
            {
                Parameter.CheckIsNullOrEmpty(nameof(discoveryEndpoint), discoveryEndpoint, log);
                Parameter.CheckIsNullOrEmpty(nameof(clientId), clientId, log);
                Parameter.CheckIsNullOrEmpty(nameof(authorizationCode), authorizationCode, log);
                Parameter.CheckIsNullOrEmpty(nameof(codeVerifier), codeVerifier, log);
                Parameter.CheckIsNullOrEmpty(nameof(authorizeUrl), authorizeUrl, log);

                response = await new AuthorizationCode(log).Auth(discoveryEndpoint, clientId, clientSecret, authorizationCode, codeVerifier, authorizeUrl).ConfigureAwait(false);

                log.LogInformation($"userId: {response.UserId}", nameof(AuthWithAuthorizationCodeAsync));
                log.LogInformation($"userName: {response.UserName}", nameof(AuthWithAuthorizationCodeAsync));
                log.LogInformation($"roles: {response.Roles}", nameof(AuthWithAuthorizationCodeAsync));
            }
            catch (Exception ex)
            {
                log.LogException(ex, nameof(AuthWithAuthorizationCodeAsync));
                response.SetErrorCode(ex);
            }
            
            log.LogReturnCode(response, nameof(AuthWithAuthorizationCodeAsync));
            return response;
        }


        /// <summary>
        /// AuthWithRefreshTokenAsync
        /// </summary>
        /// <param name="discoveryEndpoint">discoveryEndpoint</param>
        /// <param name="clientId">clientId</param>
        /// <param name="clientSecret">clientSecret</param>
        /// <param name="refreshToken">refreshToken</param>
        /// <param name="loggerInfo">loggerInfo</param>
        /// <returns>トークンレスポンス</returns>
        public async static Task<IdentityProviderLibrary.Messages.TokenResponse> AuthWithRefreshTokenAsync(string discoveryEndpoint, string clientId, string? clientSecret, string refreshToken, LoggerInfo loggerInfo)
        {
            Logger log = Logger.CreateLogger(loggerInfo);
            IdentityProviderLibrary.Messages.TokenResponse response = new IdentityProviderLibrary.Messages.TokenResponse();

            try
            {
                Parameter.CheckIsNullOrEmpty(nameof(discoveryEndpoint), discoveryEndpoint, log);
                Parameter.CheckIsNullOrEmpty(nameof(clientId), clientId, log);
                Parameter.CheckIsNullOrEmpty(nameof(refreshToken), refreshToken, log);

                response = await new RefreshToken().Auth(discoveryEndpoint, clientId, clientSecret, refreshToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                log.LogException(ex, nameof(AuthWithRefreshTokenAsync));
                response.SetErrorCode(ex);
            }

            log.LogReturnCode(response, nameof(AuthWithRefreshTokenAsync));
            return response;
        }


        /// <summary>
        /// StartDeviceCodeAsync
        /// </summary>
        /// <param name="discoveryEndpoint">discoveryEndpoint</param>
        /// <param name="clientId">clientId</param>
        /// <param name="language">language</param>
        /// <param name="loggerInfo">loggerInfo</param>
        /// <returns>デバイス認可</returns>
        public async static Task<IdentityProviderLibrary.Messages.DeviceAuthResponse> StartDeviceCodeAsync(string discoveryEndpoint, string clientId, string? language, LoggerInfo loggerInfo)
        {
            Logger log = Logger.CreateLogger(loggerInfo);
            IdentityProviderLibrary.Messages.DeviceAuthResponse response = new IdentityProviderLibrary.Messages.DeviceAuthResponse();

            try
            {
                Parameter.CheckIsNullOrEmpty(nameof(discoveryEndpoint), discoveryEndpoint, log);
                Parameter.CheckIsNullOrEmpty(nameof(clientId), clientId, log);
                Parameter.CheckAndNormalizeLanguage(ref language, log);

                response = await new DeviceCode(log).Start(discoveryEndpoint, clientId, language).ConfigureAwait(false);

                log.LogInformation($"DeviceCode: {(string.IsNullOrEmpty(response.DeviceCode) ? string.Empty : "***")}", nameof(StartDeviceCodeAsync));
                log.LogInformation($"UserCode: {response.UserCode}", nameof(StartDeviceCodeAsync));
                log.LogInformation($"VerificationUri: {response.VerificationUri}", nameof(StartDeviceCodeAsync));
                log.LogInformation($"VerificationUriComplete: {response.VerificationUriComplete}", nameof(StartDeviceCodeAsync));
                log.LogInformation($"Message: {response.Message}", nameof(StartDeviceCodeAsync));
                log.LogInformation($"IntervalInSeconds: {response.IntervalInSeconds}", nameof(StartDeviceCodeAsync));
            }
            catch (Exception ex)
            {
                log.LogException(ex, nameof(StartDeviceCodeAsync));
                response.SetErrorCode(ex);
            }

            log.LogReturnCode(response, nameof(StartDeviceCodeAsync));
            return response;
        }


        /// <summary>
        /// CheckAuthWithDeviceCodeAsync
        /// </summary>
        /// <param name="discoveryEndpoint">discoveryEndpoint</param>
        /// <param name="clientId">clientId</param>
        /// <param name="deviceCode">deviceCode</param>
        /// <param name="loggerInfo">loggerInfo</param>
        /// <returns>ログインレスポンス</returns>
        public async static Task<IdentityProviderLibrary.Messages.LoginResponse> CheckAuthWithDeviceCodeAsync(string discoveryEndpoint, string clientId, string deviceCode, LoggerInfo loggerInfo)
        {
            Logger log = Logger.CreateLogger(loggerInfo);
            IdentityProviderLibrary.Messages.LoginResponse response = new IdentityProviderLibrary.Messages.LoginResponse();

            try
            {
                Parameter.CheckIsNullOrEmpty(nameof(discoveryEndpoint), discoveryEndpoint, log);
                Parameter.CheckIsNullOrEmpty(nameof(clientId), clientId, log);
                Parameter.CheckIsNullOrEmpty(nameof(deviceCode), deviceCode, log);

                response = await new DeviceCode(log).CheckAuthWithDeviceCode(discoveryEndpoint, clientId, deviceCode).ConfigureAwait(false);

                log.LogInformation($"userId: {response.UserId}", nameof(CheckAuthWithDeviceCodeAsync));
                log.LogInformation($"userName: {response.UserName}", nameof(CheckAuthWithDeviceCodeAsync));
            }
            catch (Exception ex)
            {
                log.LogException(ex, nameof(CheckAuthWithDeviceCodeAsync));
                response.SetErrorCode(ex);
            }

            log.LogReturnCode(response, nameof(CheckAuthWithDeviceCodeAsync));
            return response;
        }


        /// <summary>
        /// WaitAuthWithDeviceCodeAsync
        /// </summary>
        /// <param name="discoveryEndpoint">discoveryEndpoint</param>
        /// <param name="clientId">clientId</param>
        /// <param name="deviceCode">deviceCode</param>
        /// <param name="intervalInSeconds">intervalInSeconds</param>
        /// <param name="cancellationToken">cancellationToken</param>
        /// <param name="loggerInfo">loggerInfo</param>
        /// <returns>ログインレスポンス</returns>
        public async static Task<IdentityProviderLibrary.Messages.LoginResponse> WaitAuthWithDeviceCodeAsync(string discoveryEndpoint, string clientId, string deviceCode, int intervalInSeconds, CancellationToken? cancellationToken, LoggerInfo loggerInfo)
        {
            Logger log = Logger.CreateLogger(loggerInfo);
            IdentityProviderLibrary.Messages.LoginResponse response = new IdentityProviderLibrary.Messages.LoginResponse();

            try
            {
                Parameter.CheckIsNullOrEmpty(nameof(discoveryEndpoint), discoveryEndpoint, log);
                Parameter.CheckIsNullOrEmpty(nameof(clientId), clientId, log);
                Parameter.CheckIsNullOrEmpty(nameof(deviceCode), deviceCode, log);

                response = await new DeviceCode(log).WaitAuthWithDeviceCode(discoveryEndpoint, clientId, deviceCode, intervalInSeconds, cancellationToken ?? CancellationToken.None).ConfigureAwait(false);

                log.LogInformation($"userId: {response.UserId}", nameof(WaitAuthWithDeviceCodeAsync));
                log.LogInformation($"userName: {response.UserName}", nameof(WaitAuthWithDeviceCodeAsync));
            }
            catch (Exception ex)
            {
                log.LogException(ex, nameof(WaitAuthWithDeviceCodeAsync));
                response.SetErrorCode(ex);
            }

            log.LogReturnCode(response, nameof(WaitAuthWithDeviceCodeAsync));
            return response;
        }


        /// <summary>
        /// ValidateTokenAsync
        /// </summary>
        /// <param name="clientId">clientId</param>
        /// <param name="token">token</param>
        /// <param name="loggerInfo">loggerInfo</param>
        /// <returns>検証結果</returns>
        public async static Task<IdentityProviderLibrary.Messages.ValidateTokenResponse> ValidateTokenAsync(string clientId, string token, LoggerInfo loggerInfo)
        {
            Logger log = Logger.CreateLogger(loggerInfo);
            IdentityProviderLibrary.Messages.ValidateTokenResponse response = new IdentityProviderLibrary.Messages.ValidateTokenResponse();

            try
            {
                Parameter.CheckIsNullOrEmpty(nameof(clientId), clientId, log);
                Parameter.CheckIsNullOrEmpty(nameof(token), token, log);

                response = await new ValidateToken().Validate(clientId, token).ConfigureAwait(false);

                log.LogInformation($"IsValid: {response.IsValid}", nameof(ValidateTokenAsync));
                log.LogInformation($"Id: {response.Id}", nameof(ValidateTokenAsync));
                log.LogInformation($"Name: {response.Name}", nameof(ValidateTokenAsync));
                log.LogInformation($"Claims: {Newtonsoft.Json.JsonConvert.SerializeObject(response.Claims)}", nameof(ValidateTokenAsync));
            }
            catch (Exception ex)
            {
                log.LogException(ex, nameof(ValidateTokenAsync));
                response.SetErrorCode(ex);
            }

            log.LogReturnCode(response, nameof(ValidateTokenAsync));
            return response;
        }
    }
}
