using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net.Http;
using System.Text;
using lorvenor.fenvavo.data.access.APIModels;
using lorvenor.fenvavo.data.access.Constants;
using Newtonsoft.Json;

namespace lorvenor.fenvavo.data.access.Providers
{
    /// <summary>
    /// JSON over HTTP with the server whose base address is the ApiBaseUrl setting. Answers are
    /// read whatever their status code, since the body carries the code too; a failed connection
    /// throws an AggregateException around the HttpRequestException.
    /// </summary>
    public class APIProvider
    {
        /// <summary>
        /// One client for all instances, so connections are reused rather than opened per provider.
        /// </summary>
        private static readonly HttpClient _client = new HttpClient();

        private readonly Uri _baseAddress;

        public APIProvider()
        {
            _baseAddress = new Uri(ConfigurationManager.AppSettings[APIConstants.BaseUrlSetting].TrimEnd('/') + "/");
        }

        public T Post<T>(string path, string body, Dictionary<string, string> headers)
        {
            var request = CreateRequest(HttpMethod.Post, path, headers);
            request.Content = new StringContent(body ?? string.Empty, Encoding.UTF8, "application/json");
            return Send<T>(request);
        }

        public T Get<T>(string path, Dictionary<string, string> headers)
        {
            return Send<T>(CreateRequest(HttpMethod.Get, path, headers));
        }

        public GetImageDTO Get(string path, Dictionary<string, string> headers)
        {
            // Status and reason are returned instead of thrown, so callers can reject any code but
            // 200.
            using (var response = _client.SendAsync(CreateRequest(HttpMethod.Get, path, headers)).Result)
            {
                return new GetImageDTO
                {
                    Code = ((int)response.StatusCode).ToString(),
                    Message = response.ReasonPhrase,
                    Content = response.Content.ReadAsByteArrayAsync().Result
                };
            }
        }

        public T Upload<T>(string path, Dictionary<string, string> headers, byte[] content, string name, string fileName)
        {
            var request = CreateRequest(HttpMethod.Post, path, headers);
            var form = new MultipartFormDataContent();
            form.Add(new ByteArrayContent(content), name, fileName);
            request.Content = form;
            return Send<T>(request);
        }

        private HttpRequestMessage CreateRequest(HttpMethod method, string path, Dictionary<string, string> headers)
        {
            var request = new HttpRequestMessage(method, new Uri(_baseAddress, path));
            if (headers != null)
            {
                foreach (var header in headers)
                {
                    request.Headers.Add(header.Key, header.Value);
                }
            }
            return request;
        }

        private T Send<T>(HttpRequestMessage request)
        {
            // Disposing the request also disposes its content, including the multipart form.
            using (request)
            using (var response = _client.SendAsync(request).Result)
            {
                // The body is read whatever the status; an empty body gives null, which callers
                // take as no response.
                return JsonConvert.DeserializeObject<T>(response.Content.ReadAsStringAsync().Result);
            }
        }
    }
}
