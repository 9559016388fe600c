// Stand-in for Unity's API (UnityEngine.Networking, UnityEngine.Rendering), written from the
// plug-in's calls: not Unity rebuilt. Requests run on HttpClient in the background; the server's
// certificate is checked as the machine's trust store says.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public interface IMultipartFormSection
    {
        string sectionName { get; }
        byte[] sectionData { get; }
        string fileName { get; }
        string contentType { get; }
    }

    public class MultipartFormDataSection : IMultipartFormSection
    {
        public MultipartFormDataSection(string name, string data)
        {
            sectionName = name;
            sectionData = Encoding.UTF8.GetBytes(data ?? "");
        }

        public string sectionName { get; }
        public byte[] sectionData { get; }
        public string fileName => null;
        public string contentType => null;
    }

    public class MultipartFormFileSection : IMultipartFormSection
    {
        public MultipartFormFileSection(string name, byte[] data, string fileName, string contentType)
        {
            sectionName = name;
            sectionData = data;
            this.fileName = fileName;
            this.contentType = contentType;
        }

        public string sectionName { get; }
        public byte[] sectionData { get; }
        public string fileName { get; }
        public string contentType { get; }
    }

    /// <summary>Keeps the body in memory, as Unity's buffer handler does.</summary>
    public class DownloadHandler
    {
        private byte[] data = new byte[0];

        public string text => Encoding.UTF8.GetString(data);

        internal virtual void Receive(byte[] body) => data = body;
    }

    public class DownloadHandlerFile : DownloadHandler
    {
        private readonly string path;

        public DownloadHandlerFile(string path) { this.path = path; }

        /// <summary>
        /// The whole body is written once the response has been read, unlike Unity, which writes to
        /// the file as data arrives.
        /// </summary>
        internal override void Receive(byte[] body) => File.WriteAllBytes(path, body);
    }

    public class CertificateHandler
    {
        /// <summary>
        /// No request in this stub takes a certificate handler, so an override is never called,
        /// unlike Unity, which calls it for a request that has one.
        /// </summary>
        protected virtual bool ValidateCertificate(byte[] certificateData) => false;
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        private readonly string url;
        private readonly HttpMethod method;
        private readonly HttpContent content;
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        private UnityWebRequestAsyncOperation operation;
        private volatile bool aborted;

        private UnityWebRequest(string url, HttpMethod method, HttpContent content)
        {
            this.url = url;
            this.method = method;
            this.content = content;
        }

        /// <summary>Seconds; 0 waits for ever.</summary>
        public int timeout { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public DownloadHandler downloadHandler { get; set; } = new DownloadHandler();

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, HttpMethod.Get, null);

        /// <summary>Sends the sections as multipart/form-data.</summary>
        public static UnityWebRequest Post(string uri, List<IMultipartFormSection> multipartFormSections)
        {
            MultipartFormDataContent form = new MultipartFormDataContent();
            foreach (IMultipartFormSection section in multipartFormSections)
            {
                ByteArrayContent part = new ByteArrayContent(section.sectionData);
                if (section.contentType != null) part.Headers.ContentType = MediaTypeHeaderValue.Parse(section.contentType);
                if (section.fileName != null) form.Add(part, section.sectionName, section.fileName);
                else form.Add(part, section.sectionName);
            }
            return new UnityWebRequest(uri, HttpMethod.Post, form);
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            operation = new UnityWebRequestAsyncOperation();
            Task.Run(Send);
            return operation;
        }

        private async Task Send()
        {
            try
            {
                using (HttpRequestMessage request = new HttpRequestMessage(method, url) { Content = content })
                {
                    if (timeout > 0) cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
                    using (HttpResponseMessage response = await Client.SendAsync(request, cancel.Token))
                    {
                        responseCode = (long)response.StatusCode;
                        downloadHandler?.Receive(await response.Content.ReadAsByteArrayAsync(cancel.Token));
                        result = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                        if (!response.IsSuccessStatusCode) error = $"HTTP/1.1 {responseCode} {response.ReasonPhrase}";
                    }
                }
            }
            catch (OperationCanceledException)
            {
                result = Result.ConnectionError;
                error = aborted ? "Request aborted" : "Request timeout";
            }
            catch (Exception e)
            {
                result = Result.ConnectionError;
                // The error text is the base exception's message, not Unity's own wording, for
                // example when a host cannot be resolved.
                error = e.GetBaseException().Message;
            }
            finally
            {
                operation.Finish();
            }
        }

        public void Abort()
        {
            aborted = true;
            cancel.Cancel();
        }

        public void Dispose()
        {
            if (operation != null && !operation.isDone) Abort();
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { OpenGLES3 = 11 }
}
