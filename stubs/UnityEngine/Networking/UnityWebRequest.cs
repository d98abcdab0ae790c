// Stand-in for part of the Unity engine: AsyncOperation and UnityEngine.Networking's UnityWebRequest and DownloadHandler, over real HTTP (System.Net.Http) and file:// URIs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    /// <summary>
    /// Work that finishes later. <see cref="completed"/> is raised on the synchronization context
    /// that started the work (the player loop's main thread in a host), or at once on the finishing
    /// thread when there was none; a handler added after completion runs at once.
    /// </summary>
    public class AsyncOperation
    {
        readonly SynchronizationContext m_Context = SynchronizationContext.Current;
        Action<AsyncOperation> m_Completed;
        volatile bool m_IsDone;

        public bool isDone => m_IsDone;

        public event Action<AsyncOperation> completed
        {
            add
            {
                bool runNow;
                lock (this)
                {
                    runNow = m_IsDone;
                    if (!runNow)
                    {
                        m_Completed += value;
                    }
                }

                if (runNow)
                {
                    value?.Invoke(this);
                }
            }
            remove
            {
                lock (this)
                {
                    m_Completed -= value;
                }
            }
        }

        internal void Complete()
        {
            Action<AsyncOperation> handlers;
            lock (this)
            {
                m_IsDone = true;
                handlers = m_Completed;
                m_Completed = null;
            }

            if (handlers == null)
            {
                return;
            }

            if (m_Context != null)
            {
                m_Context.Post(_ => handlers(this), null);
            }
            else
            {
                handlers(this);
            }
        }
    }
}

namespace UnityEngine.Networking
{
    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest webRequest)
        {
            this.webRequest = webRequest;
        }

        public UnityWebRequest webRequest { get; }
    }

    /// <summary>Receives a response body.</summary>
    public class DownloadHandler : IDisposable
    {
        byte[] m_Data;

        public byte[] data => m_Data;

        /// <summary>The body decoded as UTF-8 (a leading byte order mark is dropped).</summary>
        public string text
        {
            get
            {
                if (m_Data == null)
                {
                    return null;
                }

                var hasBom = m_Data.Length >= 3 && m_Data[0] == 0xEF && m_Data[1] == 0xBB && m_Data[2] == 0xBF;
                // The body is always decoded as UTF-8 here. The engine's DownloadHandler takes the
                // text encoding from the charset of the response's Content-Type header and falls
                // back to UTF-8 only when there is none, so a response in another charset reads
                // differently in this stub.
                return hasBom ? Encoding.UTF8.GetString(m_Data, 3, m_Data.Length - 3) : Encoding.UTF8.GetString(m_Data);
            }
        }

        internal void Receive(byte[] body)
        {
            m_Data = body;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>Keeps the whole body in memory.</summary>
    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }

    /// <summary>
    /// One web request. http(s) goes through a shared HttpClient; file:// reads the file (no
    /// response headers, response code 0). A status of 400 or more is a protocol error with the
    /// body still downloaded; a failure to connect or open the file is a connection error.
    /// </summary>
    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";

        public enum Result
        {
            InProgress = 0,
            Success = 1,
            ConnectionError = 2,
            ProtocolError = 3,
            DataProcessingError = 4,
        }

        static readonly HttpClient k_Client = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

        readonly Dictionary<string, string> m_RequestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly CancellationTokenSource m_Abort = new CancellationTokenSource();
        Dictionary<string, string> m_ResponseHeaders;
        UnityWebRequestAsyncOperation m_Operation;

        public UnityWebRequest(Uri uri, string method)
        {
            this.uri = uri;
            this.method = method;
        }

        public UnityWebRequest(string url, string method) : this(new Uri(url, UriKind.RelativeOrAbsolute), method) { }

        public static UnityWebRequest Get(Uri uri) => new UnityWebRequest(uri, kHttpVerbGET) { downloadHandler = new DownloadHandlerBuffer() };

        public static UnityWebRequest Get(string uri) => Get(new Uri(uri, UriKind.RelativeOrAbsolute));

        public Uri uri { get; set; }

        public string url
        {
            get => uri?.OriginalString;
            set => uri = new Uri(value, UriKind.RelativeOrAbsolute);
        }

        public string method { get; set; }

        public DownloadHandler downloadHandler { get; set; }

        /// <summary>Seconds before the request is given up (0: never).</summary>
        public int timeout { get; set; }

        public Result result { get; private set; } = Result.InProgress;

        public string error { get; private set; }

        public long responseCode { get; private set; }

        public ulong downloadedBytes { get; private set; }

        public bool isDone => m_Operation != null && m_Operation.isDone;

        public void SetRequestHeader(string name, string value) => m_RequestHeaders[name] = value;

        /// <summary>A response header (name matched without case), or null.</summary>
        public string GetResponseHeader(string name) =>
            m_ResponseHeaders != null && m_ResponseHeaders.TryGetValue(name, out var value) ? value : null;

        /// <summary>Starts the request in the background; the operation completes when the response has been read.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_Operation != null)
            {
                throw new InvalidOperationException("UnityWebRequest has already been sent; its method cannot be called again.");
            }

            m_Operation = new UnityWebRequestAsyncOperation(this);
            Task.Run(RunAsync);
            return m_Operation;
        }

        async Task RunAsync()
        {
            try
            {
                if (uri.IsAbsoluteUri && uri.IsFile)
                {
                    ReadFile();
                }
                else
                {
                    await SendHttpAsync();
                }
            }
            catch (OperationCanceledException)
            {
                Fail(Result.ConnectionError, m_Abort.IsCancellationRequested ? "Request aborted" : "Request timeout");
            }
            catch (Exception e)
            {
                Fail(Result.ConnectionError, "Cannot connect to destination host: " + e.Message);
            }
            finally
            {
                m_Operation.Complete();
            }
        }

        void ReadFile()
        {
            var path = uri.LocalPath;
            if (!File.Exists(path))
            {
                Fail(Result.ConnectionError, $"Cannot connect to destination host: file not found {path}");
                return;
            }

            var body = File.ReadAllBytes(path);
            Receive(body);
            result = Result.Success;
        }

        async Task SendHttpAsync()
        {
            using var cancel = CancellationTokenSource.CreateLinkedTokenSource(m_Abort.Token);
            if (timeout > 0)
            {
                cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            }

            using var message = new HttpRequestMessage(new HttpMethod(method), uri);
            foreach (var header in m_RequestHeaders)
            {
                // HttpRequestMessage.Headers takes no content headers such as Content-Type, so
                // TryAddWithoutValidation returns false for them and they are dropped without
                // notice. The engine sends every header set through SetRequestHeader, so a header
                // set that way can reach the server there but not here.
                message.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            using var response = await k_Client.SendAsync(message, cancel.Token).ConfigureAwait(false);
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var header in response.Headers)
            {
                headers[header.Key] = string.Join(", ", header.Value);
            }

            foreach (var header in response.Content.Headers)
            {
                headers[header.Key] = string.Join(", ", header.Value);
            }

            var body = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            m_ResponseHeaders = headers;
            responseCode = (long)response.StatusCode;
            Receive(body);
            if (responseCode >= 400)
            {
                Fail(Result.ProtocolError, $"HTTP/1.1 {responseCode} {response.ReasonPhrase}");
            }
            else
            {
                result = Result.Success;
            }
        }

        void Receive(byte[] body)
        {
            downloadedBytes = (ulong)body.Length;
            downloadHandler?.Receive(body);
        }

        void Fail(Result kind, string message)
        {
            result = kind;
            error = message;
        }

        public void Abort() => m_Abort.Cancel();

        public void Dispose()
        {
            if (m_Operation != null && !m_Operation.isDone)
            {
                m_Abort.Cancel();
            }

            downloadHandler?.Dispose();
        }
    }
}
