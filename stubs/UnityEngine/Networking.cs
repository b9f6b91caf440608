// Stand-in for Unity's UnityWebRequest (UnityEngine.Networking): the real HTTP request, through HttpClient.
// Where the environment variable UNITY_WEB_HOST is set (e.g. http://127.0.0.1:8080), every request goes to
// that scheme, host and port instead of its URL's own, keeping the path. Not Unity's code.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public interface IMultipartFormSection
    {
        byte[] sectionData { get; }
    }

    public class MultipartFormDataSection : IMultipartFormSection
    {
        public MultipartFormDataSection(string data)
        {
            sectionData = Encoding.UTF8.GetBytes(data);
        }

        public byte[] sectionData { get; }
    }

    public class DownloadHandler
    {
        public string text { get; internal set; }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public class UnityWebRequest : IDisposable
    {
        /// <summary>
        /// Every request times out after 10 seconds here. Unity's UnityWebRequest has no timeout
        /// unless its timeout is set.
        /// </summary>
        private static readonly HttpClient s_Client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        private readonly HttpMethod m_Method;
        private readonly HttpContent m_Content;

        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError
        }

        private readonly string m_Url;

        private UnityWebRequest(string url, HttpMethod method, HttpContent content)
        {
            m_Url = url;
            m_Method = method;
            m_Content = content;
        }

        public Result result { get; private set; } = Result.InProgress;

        public string error { get; private set; }

        public DownloadHandler downloadHandler { get; } = new DownloadHandler();

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, HttpMethod.Get, null);

        public static UnityWebRequest Post(string uri, List<IMultipartFormSection> multipartFormSections)
        {
            var content = new MultipartFormDataContent();
            foreach (var section in multipartFormSections)
            {
                content.Add(new ByteArrayContent(section.sectionData));
            }

            return new UnityWebRequest(uri, HttpMethod.Post, content);
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation();
            Task.Run(async () =>
            {
                try
                {
                    var response = await s_Client.SendAsync(new HttpRequestMessage(m_Method, Redirect(m_Url)) { Content = m_Content });
                    downloadHandler.text = await response.Content.ReadAsStringAsync();
                    error = response.IsSuccessStatusCode ? null : $"HTTP/1.1 {(int)response.StatusCode} {response.ReasonPhrase}";
                    result = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                }
                catch (Exception exception)
                {
                    error = exception.GetBaseException().Message;
                    result = Result.ConnectionError;
                }

                operation.isDone = true;
            });
            return operation;
        }

        private static string Redirect(string url)
        {
            var host = Environment.GetEnvironmentVariable("UNITY_WEB_HOST");
            if (string.IsNullOrEmpty(host))
            {
                return url;
            }

            var target = new Uri(host);
            return new UriBuilder(url) { Scheme = target.Scheme, Host = target.Host, Port = target.Port }.Uri.ToString();
        }

        /// <summary>
        /// This is empty here. Unity's Dispose releases the request's native resources.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
