/*
 * Wraps a batch REST API over HttpClient. A caller creates a batch to get its id, registers
 * documents in it, uploads file content for the version id each registration returns, adds links
 * between documents, and then completes or cancels the batch. Each call builds a JSON body tagged
 * with a "type" string and posts it under the vendor media type. Every response goes through one
 * shared status check that turns failures into ResponseException. Request paths are relative, so
 * they resolve against whatever base address the supplied client carries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NORDALIN
{
    public class AddinsCommonBatch
    {
        /// <summary>
        /// Used both as the initial type of outgoing JSON bodies and to recognise JSON error
        /// replies in the status check.
        /// </summary>
        const string JsonMediaType = "application/json";
        /// <summary>
        /// Replaces the Content-Type of every JSON request body; the upload sends multipart content
        /// instead.
        /// </summary>
        const string BatchContentMediaType = "application/vnd.com.objective.inform+json; v=1.0";

        /// <summary>
        /// Never cached, so each request asks the delegate afresh.
        /// </summary>
        Func<HttpClient> _getHttpClient;

        /// <summary>
        /// Read once per request, so a client swapped between calls is picked up by the next call.
        /// </summary>
        HttpClient _httpClient => _getHttpClient();

        /// <summary>
        /// Wraps a fixed client in a delegate that returns the same instance on every call.
        /// </summary>
        public AddinsCommonBatch(HttpClient httpClient) : this(() => httpClient)
        {
        }

        /// <summary>
        /// Reads the client on each call, so that an Ecm whose bearer token is renewed hands on its
        /// new client.
        /// </summary>
        internal AddinsCommonBatch(Func<HttpClient> getHttpClient)
        {
            _getHttpClient = getHttpClient;
        }

        /// <summary>
        /// Opens a batch and returns the "id" field of the JSON reply; that id is the batchId every
        /// other method needs.
        /// </summary>
        public async Task<string> CreateBatchAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            JObject batch = new JObject();
            batch.Add("type", "com.objective.inform.batch.new.v1");
            string content = JsonConvert.SerializeObject(batch);
            HttpResponseMessage response = await _httpClient
                .PostAsync("/api/batches", CreateBatchContent(content), cancellationToken);
            // Checked before the body is read; on failure the body is disposed and
            // ResponseException is thrown instead of returning an id.
            await EnsureSuccessStatusCodeAsync(response);
            var stringContent = await response.Content.ReadAsStringAsync();
            dynamic batchResponse = JsonConvert.DeserializeObject(stringContent);
            return batchResponse.id;
        }

        /// <summary>
        /// Posts an empty complete command; batchId goes into the path exactly as given.
        /// </summary>
        public async Task CompleteBatchAsync(string batchId, CancellationToken cancellationToken = default(CancellationToken))
        {
            JObject batch = new JObject();
            batch.Add("type", "com.objective.inform.batch.complete.v1");
            string content = JsonConvert.SerializeObject(batch);
            HttpResponseMessage response = await _httpClient
                .PostAsync($"/api/batches/{batchId}/complete", CreateBatchContent(content), cancellationToken);
            await EnsureSuccessStatusCodeAsync(response);
        }

        public async Task CancelBatchAsync(string batchId, CancellationToken cancellationToken = default(CancellationToken))
        {
            JObject batch = new JObject();
            batch.Add("type", "com.objective.inform.batch.cancel.v1");
            string content = JsonConvert.SerializeObject(batch);
            HttpResponseMessage response = await _httpClient
                .PostAsync($"/api/batches/{batchId}/cancel", CreateBatchContent(content), cancellationToken);
            await EnsureSuccessStatusCodeAsync(response);
        }

        /// <summary>
        /// Registers a document in the batch and returns its document id and version id; the
        /// version id is what BatchUploadDocumentAsync takes.
        /// </summary>
        public async Task<Tuple<string, string>> BatchCreateDocumentAsync(
            string batchId,
            string fileName,
            string name,
            string parentId,
            string definitionId,
            bool publish,
            bool corporateValue,
            string comment,
            string catalogues,
            string classification,
            string caveats,
            CancellationToken cancellationToken = default(CancellationToken)
        )
        {
            JObject batch = new JObject();
            batch.Add("type", "com.objective.inform.document.registration.bare.v1");
            batch.Add("name", name);
            batch.Add("fileName", fileName);
            batch.Add("parentId", parentId);
            batch.Add("definitionId", definitionId);
            batch.Add("publish", publish);
            batch.Add("corporateValue", corporateValue);
            // These fields are always sent; a null string becomes a JSON null rather than being
            // left out.
            batch.Add("comment", comment);
            // Catalogues and caveats arrive as JSON text and are parsed so they are embedded as
            // JSON structure, e.g. "[1,2]" becomes an array, not a string; malformed text throws
            // before any request. Null or empty omits the field.
            if (!string.IsNullOrEmpty(catalogues))
            {
                batch.Add("catalogues", (JToken)JsonConvert.DeserializeObject(catalogues));
            }
            if (!string.IsNullOrEmpty(classification))
            {
                // Unlike catalogues and caveats, classification is sent as a plain string.
                batch.Add("classification", classification);
            }
            if (!string.IsNullOrEmpty(caveats))
            {
                batch.Add("caveats", (JToken)JsonConvert.DeserializeObject(caveats));
            }
            string content = JsonConvert.SerializeObject(batch);
            HttpResponseMessage response = await _httpClient
                .PostAsync($"/api/batches/{batchId}/documents", CreateBatchContent(content), cancellationToken);
            await EnsureSuccessStatusCodeAsync(response);
            var stringContent = await response.Content.ReadAsStringAsync();
            dynamic res = JsonConvert.DeserializeObject(stringContent);
            // A reply without document.id or document.version.id fails here at run time through
            // the dynamic binder.
            var docId = (string)res.document.id;
            var docVersionId = (string)res.document.version.id;
            return new Tuple<string, string>(docId, docVersionId);
        }

        public async Task BatchUploadDocumentAsync(
            string batchId,
            string versionId,
            string filePath,
            Action<long, long> progress,
            CancellationToken cancellationToken = default(CancellationToken)
        )
        {
            // The file stream is owned by the StreamContent; disposing the content at the end of
            // the upload closes the file.
            StreamContent sc = new StreamContent(new FileStream(filePath, FileMode.Open, FileAccess.Read));
            // Disposing the multipart content also disposes its parts, which is what closes the
            // file stream once the response has arrived.
            using var content = new ProgressMultipartFormDataContent(progress, 4096);

            // The part is named "content" and carries only the file name, e.g. "C:\docs\a.pdf" is
            // sent as "a.pdf".
            content.Add(sc, "content", Path.GetFileName(filePath));
            HttpResponseMessage response = await _httpClient
                .PostAsync($"/api/batches/{batchId}/versions/{versionId}/upload", content, cancellationToken);
            await EnsureSuccessStatusCodeAsync(response);
        }

        /// <summary>
        /// Adds one link from source to target document, with linkTypeId as the behaviour id.
        /// </summary>
        public async Task BatchAddLinkAsync(
            string batchId,
            string sourceDocumentId,
            string targetDocumentId,
            string linkTypeId,
            bool system,
            CancellationToken cancellationToken = default(CancellationToken)
        )
        {
            JObject batch =
                new JObject(
                    new JProperty("type", "com.objective.inform.graph.link.update.operation.v1"),
                    new JProperty("op", "add"),
                    new JProperty("edge",
                        new JObject(
                            new JProperty("type", "com.objective.inform.graph.link.edge.v1"),
                            new JProperty("source",
                                new JObject(
                                    new JProperty("type", "com.objective.inform.graph.link.node.object.v1"),
                                    new JProperty("object",
                                        new JObject(
                                            new JProperty("type", "document"),
                                            new JProperty("id", sourceDocumentId)
                                        )
                                    )
                                )
                            ),
                            new JProperty("target",
                                new JObject(
                                    new JProperty("type", "com.objective.inform.graph.link.node.object.v1"),
                                    new JProperty("object",
                                        new JObject(
                                            new JProperty("type", "document"),
                                            new JProperty("id", targetDocumentId)
                                        )
                                    )
                                )
                            ),
                            new JProperty("behaviour",
                                new JObject(
                                    new JProperty("type", "com.objective.inform.link.behaviour.v1"),
                                    new JProperty("id", linkTypeId)
                                )
                            ),
                            new JProperty("system", system)
                        )
                    )
                );
            // This endpoint takes a JSON array of operations, so the single operation is wrapped
            // in a one-element list, unlike the other bodies.
            var list = new List<JObject>() { batch };
            string content = JsonConvert.SerializeObject(list);
            HttpResponseMessage response = await _httpClient
                .PostAsync($"/api/batches/{batchId}/links", CreateBatchContent(content), cancellationToken);
            await EnsureSuccessStatusCodeAsync(response);
        }

        /// <summary>
        /// StringContent sets "application/json; charset=utf-8" itself. Content-Type holds only one
        /// value, so the existing one must be removed before the vendor type is added; otherwise
        /// Add throws. The charset parameter is dropped in the swap.
        /// </summary>
        StringContent CreateBatchContent(string content)
        {
            var result = new StringContent(content, Encoding.UTF8, JsonMediaType);
            result.Headers.Remove("Content-Type");
            result.Headers.Add("Content-Type", BatchContentMediaType);
            return result;
        }

        /// <summary>
        /// Returns quietly on any 2xx status. Otherwise it always throws, first trying to lift a
        /// server error code and message from the body.
        /// </summary>
        static async Task EnsureSuccessStatusCodeAsync(HttpResponseMessage response)
        {
            if (!response.IsSuccessStatusCode)
            {
                ResponseException responseException = null;
                var headerValue = response.Content?.Headers.ContentType;
                // Only a 403 with a JSON body is parsed. MediaType ignores parameters, so
                // "application/json; charset=utf-8" still matches.
                if (response.StatusCode == HttpStatusCode.Forbidden && headerValue?.MediaType == JsonMediaType)
                {
                    // Any parse failure, including a missing code or message field, is swallowed
                    // and falls back to the generic exception below.
                    try
                    {
                        string content = await response.Content.ReadAsStringAsync();
                        dynamic responseContent = JsonConvert.DeserializeObject(content);
                        string serverErrorCode = responseContent.code.ToString();
                        string serverErrorMessage = responseContent.message.ToString();
                        responseException =
                            new ResponseException(response.StatusCode, response.ReasonPhrase, serverErrorCode, serverErrorMessage);
                    }
                    catch { }
                }

                // The body is disposed before throwing, because the caller never receives the
                // response to dispose it.
                response.Content?.Dispose();

                if (responseException == null)
                {
                    responseException =
                        new ResponseException(response.StatusCode, response.ReasonPhrase, "", "");
                }

                throw responseException;
            }
        }
    }

    /// <summary>
    /// Carries the HTTP status and, when the server supplied them, its own error code and message.
    /// </summary>
    public class ResponseException : System.Exception
    {
        public HttpStatusCode StatusCode { get; set; }
        public string ReasonPhrase { get; set; }
        public string ServerErrorCode { get; set; }
        public string ServerErrorMessage { get; set; }

        /// <summary>
        /// The message is "Forbidden (E1: denied)" when both server fields are non-empty, e.g.
        /// reason "Forbidden", code "E1", message "denied". Otherwise it is just the reason phrase.
        /// </summary>
        public ResponseException(HttpStatusCode statusCode, string reasonPhrase, string serverErrorCode = "", string serverErrorMessage = "")
            : base((!string.IsNullOrEmpty(serverErrorCode) && !string.IsNullOrEmpty(serverErrorMessage)) ?
                string.Format("{0} ({1}: {2})", reasonPhrase, serverErrorCode, serverErrorMessage) : reasonPhrase)
        {
            StatusCode = statusCode;
            ReasonPhrase = reasonPhrase;
            ServerErrorCode = serverErrorCode;
            ServerErrorMessage = serverErrorMessage;
        }
    }
}
