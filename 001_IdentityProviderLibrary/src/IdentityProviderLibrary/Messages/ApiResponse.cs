/*
 * Holds the error state shared by every response message that derives from this class: one
 * ErrorCode, plus a readable name and an error flag computed from it on each read. The static
 * methods of IdProviderLibrary catch any exception thrown while a request runs and pass it to
 * SetErrorCode, so callers check IsError or ErrorMessage on the returned object instead of
 * catching exceptions. SetErrorCode is internal, so code outside this assembly can read the code
 * but can only change it through the public setter.
 */
using System;

namespace IdentityProviderLibrary.Messages
{ 
    /// <summary>
    ///  ApiResponse
    /// </summary>
    public abstract class ApiResponse
    {
        /// <summary>
        /// エラーコード
        /// </summary>
        public ErrorCode ErrorCode { get; set; }

        /// <summary>
        /// エラーメッセージ
        /// </summary>
        public string ErrorMessage
        {
            // The interpolation formats the enum value with its member name, so
            // ErrorCode.AuthTimeout yields "AuthTimeout"; a value that is not a defined member
            // yields its number.
            get { return $"{this.ErrorCode}"; }
        }

        /// <summary>
        /// エラーが発生したか否か
        /// </summary>
        public bool IsError
        {
            // AuthPending is also not Success, so a device-code poll that is still waiting comes
            // back with IsError true. Callers must check for that code themselves before treating
            // the result as a failure.
            get { return this.ErrorCode != ErrorCode.Success; }
        }

        /// <summary>
        /// エラーコード設定
        /// </summary>
        /// <param name="ex">例外</param>
        internal void SetErrorCode(Exception ex)
        {
            // The first branch that matches wins, so order decides the result.
            // ArgumentNullException and ArgumentOutOfRangeException derive from ArgumentException,
            // so one whose message contains "IDX" becomes TokenInvalid before its own
            // ParameterInvalid branch is reached. The audience exception derives from
            // SecurityTokenValidationException and must stay above it, or it would map to
            // TokenInvalid instead of IdpError. The UnauthorizedAccessException tests match
            // substrings of the message, and the bare UnauthorizedAccessException branch must stay
            // last among them. For example, an InvalidOperationException whose message contains
            // "Error loading discovery document" becomes CommunicationFailed, while one whose
            // message matches none of the listed texts falls through to Other.
            if (ex is TimeoutException)  // 認可タイムアウト
                this.ErrorCode = ErrorCode.AuthTimeout;
            else if (ex is System.Threading.Tasks.TaskCanceledException)  // 認可キャンセル
                this.ErrorCode = ErrorCode.AuthCanceled;
            else if (ex is ArgumentException && ex.Message.Contains("IDX"))  // トークンが不正な場合
                this.ErrorCode = ErrorCode.TokenInvalid;
            else if (ex is Microsoft.IdentityModel.Tokens.SecurityTokenInvalidAudienceException)  // トークンのClientId(Audience)が不正な場合
                this.ErrorCode = ErrorCode.IdpError;
            else if (ex is Microsoft.IdentityModel.Tokens.SecurityTokenInvalidIssuerException)  // トークンのIssuerが不正な場合
                this.ErrorCode = ErrorCode.TokenInvalid;
            else if (ex is Microsoft.IdentityModel.Tokens.SecurityTokenInvalidLifetimeException)  // トークンのLifetimeが不正な場合
                this.ErrorCode = ErrorCode.TokenInvalid;
            else if (ex is Microsoft.IdentityModel.Tokens.SecurityTokenValidationException)  // トークンのValidationが不正な場合
                this.ErrorCode = ErrorCode.TokenInvalid;
            else if (ex is ArgumentNullException)  // Null
                this.ErrorCode = ErrorCode.ParameterInvalid;
            else if (ex is ArgumentOutOfRangeException)
                this.ErrorCode = ErrorCode.ParameterInvalid;
            else if (ex is ArgumentException)  // 形式不正
                this.ErrorCode = ErrorCode.ParameterInvalid;
            else if (ex is System.Net.Http.HttpRequestException)  // 通信失敗
                this.ErrorCode = ErrorCode.CommunicationFailed;
            else if (ex is UriFormatException) // 通信失敗
                this.ErrorCode = ErrorCode.CommunicationFailed;
            else if (ex is InvalidOperationException && ex.Message.Contains("Error loading discovery document"))  // 通信失敗
                this.ErrorCode = ErrorCode.CommunicationFailed;
            else if (ex is InvalidOperationException && ex.Message.Contains("Malformed URL"))  // Discovery Endpoint が存在しない場合
                this.ErrorCode = ErrorCode.CommunicationFailed;
            else if (ex is UnauthorizedAccessException && ex.Message.Contains("AADSTS500112"))  // Discovery Endpoint が間違っている場合
                this.ErrorCode = ErrorCode.AuthFailed;
            else if (ex is UnauthorizedAccessException && ex.Message.Contains("AADSTS501481"))
                this.ErrorCode = ErrorCode.AuthFailed;
            else if (ex is UnauthorizedAccessException && ex.Message.Contains("AADSTS54005"))   // 認可コードを使いまわしている場合
                this.ErrorCode = ErrorCode.IdpError;
            else if (ex is UnauthorizedAccessException && ex.Message.Contains("AADSTS70000"))  // 認可コードがすでに使われた場合
                this.ErrorCode = ErrorCode.IdpError;
            else if (ex is UnauthorizedAccessException && ex.Message.Contains("AADSTS700016"))  // Client Id が間違っている場合
                this.ErrorCode = ErrorCode.IdpError;
            else if (ex is UnauthorizedAccessException && ex.Message.Contains("AADSTS700025"))  // デバイスコード取得において Client Id が間違っている場合
                this.ErrorCode = ErrorCode.IdpError;
            else if (ex is UnauthorizedAccessException && ex.Message.Contains("AADSTS700082"))  // リフレッシュトークンの有効期限が切れた場合
                this.ErrorCode = ErrorCode.Unauthorized;
            else if (ex is UnauthorizedAccessException && ex.Message.Contains("AADSTS7000215"))  // Client Secret が間違っている場合
                this.ErrorCode = ErrorCode.IdpError;
            else if (ex is UnauthorizedAccessException && ex.Message.Contains("AADSTS90002"))  // テナント名が間違っている場合
                this.ErrorCode = ErrorCode.CommunicationFailed;
            else if (ex is UnauthorizedAccessException && ex.Message.Contains("AADSTS9002313"))  // IdPの診断
                this.ErrorCode = ErrorCode.AuthFailed;
            else if (ex is UnauthorizedAccessException && ex.Message.Contains("AADSTS90102"))  // リダイレクトURLが間違っている場合
                this.ErrorCode = ErrorCode.ParameterInvalid;
            else if (ex is UnauthorizedAccessException && ex.Message.Contains("Invalid nonce"))
                this.ErrorCode = ErrorCode.AuthFailed;
            else if (ex is UnauthorizedAccessException && ex.Message.Contains("invalid_grant"))  // AuthorizationCode のトークン引き換えで invalid_grant エラーが返った場合
                this.ErrorCode = ErrorCode.AuthFailed;
            else if (ex is UnauthorizedAccessException && ex.Message.Contains("expired_token"))
                this.ErrorCode = ErrorCode.AuthFailed;
            else if (ex is UnauthorizedAccessException && ex.Message.Contains("invalid_request"))  // Device Code のトークン引き換えで invalid_request エラーが返った場合
                this.ErrorCode = ErrorCode.IdpError;
            else if (ex is UnauthorizedAccessException && ex.Message.Contains("authorization_pending"))
                this.ErrorCode = ErrorCode.AuthPending;
            else if (ex is UnauthorizedAccessException && ex.Message.Contains("An error occurred while sending the request"))  // インターネットに接続していない場合
                this.ErrorCode = ErrorCode.CommunicationFailed;
            else if (ex is UnauthorizedAccessException && ex.Message.Contains("No such host is known"))  // インターネットに接続していない場合
                this.ErrorCode = ErrorCode.CommunicationFailed;
            else if (ex is InvalidOperationException && ex.Message.Contains("Malformed callback URL"))
                this.ErrorCode = ErrorCode.AuthFailed;
            else if (ex is UnauthorizedAccessException)  // アクセス拒否
                this.ErrorCode = ErrorCode.Unauthorized;
            else if (ex is System.Collections.Generic.KeyNotFoundException)  // キー未検出
                this.ErrorCode = ErrorCode.NotFound;
            else
                this.ErrorCode = ErrorCode.Other;
        }
    }
}
