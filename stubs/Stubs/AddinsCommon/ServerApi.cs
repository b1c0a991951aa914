// Stand-in for the add-ins' common library (namespace AddinsCommon): its server API, reaching the server
// with no credentials, since sign-in is not rebuilt.
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace AddinsCommon
{
    /// <summary>
    /// The calls the add-ins make to the ECM server.
    /// </summary>
    public interface IServerApi
    {
        Uri BaseAddress { get; }

        Task<string> CreateDocumentAsync(string filePath, string fileName, string name, string parentId, string definitionId, bool publish, bool corporateValue, string comment, string catalogues, Action<long, long> progress, CancellationToken cancellationToken);
    }

    /// <summary>
    /// The server API over HTTP.
    /// </summary>
    public class ServerApi : IServerApi
    {
        private readonly HttpClient _client;

        public ServerApi(Uri baseAddress)
        {
            _client = new HttpClient { BaseAddress = baseAddress };
        }

        public Uri BaseAddress => _client.BaseAddress;

        /// <summary>
        /// Uploads the file as a new document in parentId and gives its id.
        /// </summary>
        public async Task<string> CreateDocumentAsync(string filePath, string fileName, string name, string parentId, string definitionId, bool publish, bool corporateValue, string comment, string catalogues, Action<long, long> progress, CancellationToken cancellationToken)
        {
            using (FileStream stream = File.OpenRead(filePath))
            using (var content = new MultipartFormDataContent())
            {
                long length = stream.Length;
                content.Add(new StreamContent(stream), "content", fileName);
                content.Add(new StringContent(parentId), "parentId");
                content.Add(new StringContent(name), "name");
                if (!string.IsNullOrEmpty(definitionId))
                {
                    content.Add(new StringContent(definitionId), "definitionId");
                }
                if (!string.IsNullOrEmpty(comment))
                {
                    content.Add(new StringContent(comment), "comment");
                }
                if (catalogues != null)
                {
                    content.Add(new StringContent(catalogues), "catalogues");
                }
                content.Add(new StringContent(publish.ToString()), "publish");
                content.Add(new StringContent(corporateValue.ToString()), "corporateValue");

                progress?.Invoke(0, length);
                HttpResponseMessage response = await _client.PostAsync("api/resources/documents", content, cancellationToken);
                response.EnsureSuccessStatusCode();
                progress?.Invoke(length, length);
                return (string)JObject.Parse(await response.Content.ReadAsStringAsync())["id"];
            }
        }
    }
}
