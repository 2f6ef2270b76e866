/*
 * Wraps the backend's account, character, payment and VIP endpoints as Unity coroutines. Each
 * public method only builds a URL under `authBaseUrl` and hands it to `Get` or `Post`. Those two
 * helpers send through `UnityWebRequest`, add a Bearer header when a token is given, and yield
 * until the reply arrives. They then invoke at most one of the two callbacks. A reply counts as a
 * failure when the transport result is not a success or when its body does not parse into the
 * response type. Nothing is sent until the returned enumerator is run, for example by
 * `StartCoroutine`.
 */
using System;
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using Melbedor.Shared;
using Melbedor.Shared.Auth;
using Melbedor.Shared.Localization;

namespace Melbedor.Client.Net
{
    /// <summary>
    /// Public fields on a `[Serializable]` class are what `JsonUtility` reads and writes, so each
    /// field name must match the JSON key exactly.
    /// </summary>
    [Serializable]
    public class TopUpPackDto
    {
        public string key;
        public long amountVnd;
        public long gems;
    }

    [Serializable]
    public class TopUpPackListDto
    {
        public bool enabled;
        public TopUpPackDto[] items;
    }

    /// <summary>
    /// Serialized by `Post` into the request body of `CreateTopUpOrder`.
    /// </summary>
    [Serializable]
    public class CreateTopUpOrderRequestDto
    {
        public string serverId;
        public string packKey;
    }

    [Serializable]
    public class TopUpOrderDto
    {
        public string payCode;
        public string packKey;
        public long amountVnd;
        public long gems;
        public string status;
        public int secondsLeft;
        public string bankName;
        public string bankCode;
        public string accountNumber;
        public string accountHolder;
        public string qrUrl;
    }

    [Serializable]
    public class TopUpOrderListDto
    {
        public TopUpOrderDto[] items;
    }

    /// <summary>
    /// Every method returns an unstarted enumerator, and failures reach the caller only through
    /// `onError`, never as exceptions.
    /// </summary>
    public static class AuthApi
    {
        public static IEnumerator Register(
            string authBaseUrl,
            string username,
            string password,
            Action<LoginResponseDto> onSuccess,
            Action<AuthError> onError)
        {
            // No token is sent, and `remember` keeps its default in the serialized body.
            return Post<LoginRequestDto,LoginResponseDto>(authBaseUrl+"/auth/register",null,
                new LoginRequestDto{username=username,password=password},onSuccess,onError);
        }

        public static IEnumerator Login(
            string authBaseUrl,
            string username,
            string password,
            bool remember,
            Action<LoginResponseDto> onSuccess,
            Action<AuthError> onError)
        {
            return Post<LoginRequestDto,LoginResponseDto>(authBaseUrl+"/auth/login",null,
                new LoginRequestDto{username=username,password=password,remember=remember},
                onSuccess,onError);
        }

        public static IEnumerator Enter(
            string authBaseUrl,
            string token,
            string serverId,
            Action<EnterResponseDto> onSuccess,
            Action<AuthError> onError)
        {
            // This is the first call that sends the bearer token; the body carries only the server
            // id.
            return Post<EnterRequestDto,EnterResponseDto>(authBaseUrl+"/auth/enter",token,
                new EnterRequestDto{serverId=serverId},onSuccess,onError);
        }

        public static IEnumerator CreateCharacter(
            string authBaseUrl,
            string token,
            string serverId,
            string name,
            string factionKey,
            string baseClassKey,
            string sexKey,
            Action<CharacterSummaryDto> onSuccess,
            Action<AuthError> onError)
        {
            return Post<CreateCharacterRequestDto,CharacterSummaryDto>(
                authBaseUrl+"/characters",token,
                new CreateCharacterRequestDto
                {
                    serverId=serverId,
                    name=name,
                    factionKey=factionKey,
                    baseClassKey=baseClassKey,
                    sexKey=sexKey,
                },
                onSuccess,onError);
        }

        public static IEnumerator ListServers(
            string authBaseUrl,
            Action<ServerListDto> onSuccess,
            Action<AuthError> onError)
        {
            // The identity `wrap` is used because this endpoint already answers with a JSON
            // object.
            return Get(authBaseUrl+"/servers",null,text=>text,onSuccess,onError);
        }

        public static IEnumerator ListCharacters(
            string authBaseUrl,
            string token,
            string serverId,
            Action<CharacterListDto> onSuccess,
            Action<AuthError> onError)
        {
            // The server answers with a bare array, and `JsonUtility` cannot read one — so the
            // list is lifted before the parse. `{"items":[…]}` becomes a `CharacterListDto`.
            return Get(authBaseUrl+"/characters?serverId="+UnityWebRequest.EscapeURL(serverId),token,
                text=>"{\"items\":"+text+"}",onSuccess,onError);
        }

        public static IEnumerator ListTopUpPacks(
            string authBaseUrl,
            string token,
            Action<TopUpPackListDto> onSuccess,
            Action<AuthError> onError)
        {
            return Get(authBaseUrl+"/payments/packs",token,text=>text,onSuccess,onError);
        }

        public static IEnumerator CreateTopUpOrder(
            string authBaseUrl,
            string token,
            string serverId,
            string packKey,
            Action<TopUpOrderDto> onSuccess,
            Action<AuthError> onError)
        {
            return Post<CreateTopUpOrderRequestDto,TopUpOrderDto>(
                authBaseUrl+"/payments/orders",token,
                new CreateTopUpOrderRequestDto {serverId=serverId,packKey=packKey},
                onSuccess,onError);
        }

        public static IEnumerator GetTopUpOrder(
            string authBaseUrl,
            string token,
            string payCode,
            Action<TopUpOrderDto> onSuccess,
            Action<AuthError> onError)
        {
            // Escaping keeps a `/` or space in the code from changing the request path.
            return Get(authBaseUrl+"/payments/orders/"+UnityWebRequest.EscapeURL(payCode),token,
                text=>text,onSuccess,onError);
        }

        public static IEnumerator ListTopUpOrders(
            string authBaseUrl,
            string token,
            int days,
            Action<TopUpOrderListDto> onSuccess,
            Action<AuthError> onError)
        {
            // `days` is an int, so it is concatenated without escaping.
            return Get(authBaseUrl+"/payments/orders?days="+days,token,
                text=>text,onSuccess,onError);
        }

        public static IEnumerator GetVip(
            string authBaseUrl,
            string token,
            string serverId,
            Action<VipDto> onSuccess,
            Action<AuthError> onError)
        {
            return Get(authBaseUrl+"/vip?serverId="+UnityWebRequest.EscapeURL(serverId),token,
                text=>text,onSuccess,onError);
        }

        public static IEnumerator GetFirstTopUp(
            string authBaseUrl,
            string token,
            string serverId,
            Action<FirstTopUpDto> onSuccess,
            Action<AuthError> onError)
        {
            return Get(authBaseUrl+"/first-topup?serverId="+UnityWebRequest.EscapeURL(serverId),token,
                text=>text,onSuccess,onError);
        }

        /// <summary>
        /// `wrap` reshapes a non-empty body before parsing, which lets endpoints that return
        /// non-object JSON still map onto a DTO.
        /// </summary>
        static IEnumerator Get<TResponse>(
            string url,
            string token,
            Func<string,string> wrap,
            Action<TResponse> onSuccess,
            Action<AuthError> onError)
            where TResponse:class
        {
            // `using var` disposes the request when the iterator finishes, including after the
            // `yield break` on failure.
            using var request=UnityWebRequest.Get(url);
            // A null or empty token sends no Authorization header at all.
            if(!string.IsNullOrEmpty(token))
                request.SetRequestHeader("Authorization","Bearer "+token);

            // The coroutine is suspended here until the request completes or fails.
            yield return request.SendWebRequest();

            // The body is read before the result check so that an error reply can still supply its
            // code.
            var body=request.downloadHandler.text;
            if(request.result!=UnityWebRequest.Result.Success)
            {
                // A network failure with no HTTP reply gives `responseCode` 0, which
                // `TopUpStatus.ErrorText` treats as "cannot reach server".
                onError?.Invoke(new AuthError(
                    request.responseCode,ErrorCodeOf(body),request.error));
                yield break;
            }

            // `wrap` runs only on a non-empty body. Because of this, `ListCharacters` never parses
            // `{"items":}`, and an empty success reply becomes a parse error.
            var response=string.IsNullOrEmpty(body)?null:Parse<TResponse>(wrap(body));
            if(response==null)
                onError?.Invoke(new AuthError(
                    request.responseCode,"",Loc.T("phản hồi không đọc được")));
            else
                onSuccess?.Invoke(response);
        }

        static IEnumerator Post<TRequest,TResponse>(
            string url,
            string token,
            TRequest body,
            Action<TResponse> onSuccess,
            Action<AuthError> onError)
            where TResponse:class
        {
            // The request is built by hand with a raw upload handler so that the body goes out as
            // UTF-8 JSON instead of form data.
            using var request=new UnityWebRequest(url,UnityWebRequest.kHttpVerbPOST);
            request.uploadHandler=new UploadHandlerRaw(
                Encoding.UTF8.GetBytes(JsonUtility.ToJson(body)));
            // This constructor provides no download handler, and without this one
            // `downloadHandler.text` below would throw.
            request.downloadHandler=new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type","application/json");
            if(!string.IsNullOrEmpty(token))
                request.SetRequestHeader("Authorization","Bearer "+token);

            yield return request.SendWebRequest();

            var text=request.downloadHandler.text;
            if(request.result!=UnityWebRequest.Result.Success)
            {
                onError?.Invoke(new AuthError(
                    request.responseCode,ErrorCodeOf(text),request.error));
                yield break;
            }

            // There is no `wrap` step here, because every POST endpoint answers with an object;
            // `Parse` turns an empty body into null.
            var response=Parse<TResponse>(text);
            if(response==null)
                onError?.Invoke(new AuthError(
                    request.responseCode,"",Loc.T("phản hồi không đọc được")));
            else
                onSuccess?.Invoke(response);
        }

        /// <summary>
        /// Returns null instead of throwing when the text is empty or is not valid JSON, which
        /// `JsonUtility` reports with `ArgumentException`.
        /// </summary>
        static T Parse<T>(string json)
            where T:class
        {
            if(string.IsNullOrEmpty(json))
                return null;

            try
            {
                return JsonUtility.FromJson<T>(json);
            }
            catch(ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns "" when the body is empty, unparseable, or has no `error` key. For example,
        /// `{"error":"rate_limited"}` yields `rate_limited`, which `TopUpStatus.ErrorText` maps to
        /// a message.
        /// </summary>
        static string ErrorCodeOf(string body)
        {
            var error=Parse<ErrorBodyDto>(body);
            return error==null||error.error==null?"":error.error;
        }

        /// <summary>
        /// The `""` default means a parsed body without an `error` key still yields an empty code
        /// rather than null.
        /// </summary>
        [Serializable]
        private class ErrorBodyDto
        {
            public string error="";
        }
    }
}
