// Stand-in for the Unity engine: UnityWebRequest, real HTTP through .NET's HttpClient. SendWebRequest starts
// the request on a worker; a coroutine that yields the returned operation resumes once the reply is in. The
// result, response code and error read as Unity's do (an HTTP status of 400 or more is a ProtocolError, the
// body still in the download handler).
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbPOST = "POST";

        static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        readonly string m_Url;
        readonly string m_Method;
        readonly List<KeyValuePair<string, string>> m_Headers = new List<KeyValuePair<string, string>>();
        CancellationTokenSource m_Cancel;
        UnityWebRequestAsyncOperation m_Operation;
        volatile bool m_Aborted;

        public UnityWebRequest(string url, string method)
        {
            m_Url = url;
            m_Method = method;
        }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };
        }

        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }

        // Seconds; 0 waits as long as it takes.
        public int timeout { get; set; }

        public long responseCode { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        public void SetRequestHeader(string name, string value)
        {
            // Unity's SetRequestHeader replaces a header of the same name and throws once the
            // request is sent. This stub appends with no checks, so two calls with one name send
            // both values, except for Content- headers, where Send keeps the last.
            m_Headers.Add(new KeyValuePair<string, string>(name, value));
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_Operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its request cannot be sent again");
            m_Operation = new UnityWebRequestAsyncOperation(this);
            m_Cancel = new CancellationTokenSource();
            if (timeout > 0) m_Cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            Task.Run(() => Send(m_Cancel.Token));
            return m_Operation;
        }

        async Task Send(CancellationToken cancel)
        {
            try
            {
                using var message = new HttpRequestMessage(new HttpMethod(m_Method), m_Url);
                if (uploadHandler != null)
                {
                    message.Content = new ByteArrayContent(uploadHandler.m_Data ?? new byte[0]);
                    message.Content.Headers.TryAddWithoutValidation("Content-Type", "application/octet-stream");
                }
                foreach (var header in m_Headers)
                {
                    if (message.Content != null && header.Key.StartsWith("Content-", StringComparison.OrdinalIgnoreCase))
                    {
                        message.Content.Headers.Remove(header.Key);
                        message.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                    else
                    {
                        message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }
                using HttpResponseMessage response = await Client.SendAsync(message, cancel).ConfigureAwait(false);
                byte[] body = await response.Content.ReadAsByteArrayAsync(cancel).ConfigureAwait(false);
                responseCode = (long)response.StatusCode;
                if (downloadHandler != null) downloadHandler.m_Data = body;
                if (responseCode >= 400)
                {
                    error = "HTTP/" + response.Version.ToString(2) + " " + responseCode + " " + response.ReasonPhrase;
                    result = Result.ProtocolError;
                }
                else
                {
                    result = Result.Success;
                }
            }
            catch (OperationCanceledException)
            {
                error = m_Aborted ? "Request aborted" : "Request timeout";
                result = Result.ConnectionError;
            }
            catch (HttpRequestException e)
            {
                error = e.InnerException is SocketException s && s.SocketErrorCode == SocketError.HostNotFound
                    ? "Cannot resolve destination host"
                    : "Cannot connect to destination host";
                result = Result.ConnectionError;
            }
            catch (Exception e)
            {
                error = e.Message;
                result = Result.ConnectionError;
            }
            finally
            {
                m_Operation.m_Done = true;
            }
        }

        public void Abort()
        {
            if (m_Cancel == null || m_Operation.isDone) return;
            m_Aborted = true;
            m_Cancel.Cancel();
        }

        public void Dispose()
        {
            // This only aborts, while Unity's Dispose also disposes the attached handlers by
            // default, so the downloaded data here stays readable after Dispose.
            Abort();
        }

        // Form-style escaping: a space becomes '+'.
        public static string EscapeURL(string s)
        {
            return WebUtility.UrlEncode(s);
        }

        public enum Result
        {
            InProgress = 0,
            Success = 1,
            ConnectionError = 2,
            ProtocolError = 3,
            DataProcessingError = 4
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        /// <summary>
        /// The request argument is ignored, whereas Unity's operation keeps it as webRequest.
        /// </summary>
        internal UnityWebRequestAsyncOperation(UnityWebRequest request)
        {
        }
    }

    public class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri)
        {
            return new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerTexture() };
        }
    }
}
