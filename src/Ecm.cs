/*
 * Wraps a document-management server's REST API in one client object that authenticates once and
 * then exposes get, create, move, upload, download and version operations on documents, folders,
 * files, renditions, definitions and link types. The constructor sets process-wide TLS settings,
 * builds an HttpClient and a RestClient for the chosen auth type, and calls CheckAuthenticated, so
 * a rejected credential makes construction throw. Reads go through GetAsync, SendAsync, PutAsync
 * or DownloadAsync on the Client property, and most writes through RestClient.Execute. Both paths
 * end in a CheckResponse overload that turns a non-success status into an EcmException carrying
 * the status code. For bearer auth, reading either client property past the token's expiry
 * rebuilds both clients, and AddinsCommonBatch reads Client through a delegate so it sees the
 * rebuilt one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using OAuth;
using MIVITIX_Logging;
using RestSharp;
using Token = OAuth.Token;
using System.Security;
using RestSharp.Authenticators;
using MimeTypes;

namespace NORDALIN
{
    /// <summary>
    /// Holds both HTTP clients for the lifetime of the object; Dispose releases only the
    /// HttpClient, and the finalizer only marks the object disposed.
    /// </summary>
    public class Ecm : IDisposable
    {
        #region Enums

        /// <summary>
        /// Selects the path segment used by GetCollectionChildren: File maps to "files", and any
        /// other value maps to "folders".
        /// </summary>
        public enum EcmCollectionType
        {
            File,
            Folder
        }

        #endregion

        #region Static Methods

        /// <summary>
        /// Probes the server without credentials and reads the WWW-Authenticate challenge to choose
        /// an auth type, so it can run before any Ecm instance exists. It throws when no challenge
        /// header names a known scheme.
        /// </summary>
        public static async Task<NORDALIN.EcmAuthType> GetPreferredAuthType(string serverUri)
        {
            // Needed to set up SSL verification within the DLL
            ServicePointManager.ServerCertificateValidationCallback = ValidateCert;
            // These ServicePointManager settings are static, so they apply to every connection in
            // the process, not just this probe; the constructor assigns the same values again.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            serverUri = serverUri.TrimEnd('/');
            using HttpClient client = new HttpClient {BaseAddress = new Uri(serverUri)};
            HttpResponseMessage response = await client.GetAsync($"{serverUri}/api/currentuser");
            // A status other than 401 is only logged; the code still goes on to inspect whatever
            // challenge headers the response carries.
            if (response.StatusCode != HttpStatusCode.Unauthorized)
            {
                Log.Warning("Expected Unauthorized response to get preferred auth type");
            }
            // With no challenge header, the presence of the OIDC authorise endpoint decides
            // between Bearer and Basic.
            if (response.Headers.WwwAuthenticate.Count == 0)
            {
                Log.Info("Expected www-authenticate header to be present in Unauthorized (401) response.");
                // We expect 'www-authenticate' header to be present on unauthorised response.
                // But we may need to manually request OAuth endpoint
                response = await client.GetAsync($"{serverUri}/auth/oidc/authorise");
                // Only a 200 counts as present; any other status, including 404 or 500, falls
                // through to Basic.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    Log.Info("OAuth 'auth/oidc/authorise' endpoint present so returning bearer.");
                    return NORDALIN.EcmAuthType.Bearer;
                }

                Log.Warning("OAuth 'auth/oidc/authorise' endpoint not present so returning basic.");
                return NORDALIN.EcmAuthType.Basic;
            }

            // Headers are checked in the order received and the first recognised scheme wins, so a
            // response offering Negotiate before Basic yields Negotiate.
            foreach (AuthenticationHeaderValue header in response.Headers.WwwAuthenticate)
            {
                // Taking the first space-separated word and lowercasing it makes the three known
                // names match case-insensitively, for example "Bearer" or "BEARER".
                string authString = header.Scheme.Split(' ').First().ToLower();
                switch (authString)
                {
                    case "basic":
                        return NORDALIN.EcmAuthType.Basic;

                    case "negotiate":
                        return NORDALIN.EcmAuthType.Negotiate;

                    case "bearer":
                        return NORDALIN.EcmAuthType.Bearer;

                    default:
                        // For any other scheme the raw text is matched against the enum names; a
                        // scheme that does not match is skipped and the loop moves to the next
                        // header.
                        if (Enum.TryParse(header.Scheme, out NORDALIN.EcmAuthType authType))
                        {
                            return authType;
                        }
                        break;
                }
            }

            // Reached only when every header was checked and none mapped to an auth type.
            throw new Exception($"Failed to get supported authentication type for '{serverUri}'.");
        }

        #endregion

        #region Fields

        /// <summary>
        /// Set only on the Bearer path, by RefreshOAuthTokens; the client properties read its
        /// expiration time before each use.
        /// </summary>
        private OAuth.Token _token;
        /// <summary>
        /// Created only for Bearer auth; RefreshOAuthTokens depends on it.
        /// </summary>
        private OAuthenticator _authenticator;
        /// <summary>
        /// Set only for Bearer auth; supplies the client id and the owner window for token refresh.
        /// </summary>
        private EcmOAuthParams _oauthParams;
        /// <summary>
        /// Its AuthType decides whether the client properties check token expiry at all.
        /// </summary>
        private EcmParams _ecmParams;

        /// <summary>
        /// For Bearer auth this is replaced on every token refresh, so code should read it through
        /// Client rather than keep a reference.
        /// </summary>
        private HttpClient _client;
        /// <summary>
        /// Replaced alongside _client on a token refresh; read it through the RestClient property.
        /// </summary>
        private RestClient _restClient;
        /// <summary>
        /// Makes repeated Dispose calls no-ops.
        /// </summary>
        private bool _disposed = false;

        #endregion

        #region Constructor/Destructor

        /// <summary>
        /// Performs network I/O before returning: for Bearer a token refresh through the
        /// authenticator, then for every auth type a blocking authentication check. A failed check
        /// throws EcmException and a cancelled OAuth sign-in throws AuthCancelledException.
        /// </summary>
        public Ecm(EcmParams ecmParams)
        {
            Log.Verbose("Ecm_Constructor called");

            // Needed to set up SSL verification within the DLL
            ServicePointManager.ServerCertificateValidationCallback = ValidateCert;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            _ecmParams = ecmParams;
            // Must be set before the switch, because every branch builds its clients from BaseUrl.
            BaseUrl = ecmParams.BaseUrl;

            switch (ecmParams.AuthType)
            {

                case EcmAuthType.Bearer:
                    Log.Verbose("OAuth authentication");
                    _oauthParams = ecmParams.OAuthParams;
                    _authenticator = new OAuthenticator(BaseUrl, _oauthParams.ClientId);
                    // RefreshOAuthTokens fills _token, _client and _restClient, so this branch
                    // needs no client setup of its own.
                    RefreshOAuthTokens();
                    break;

                case EcmAuthType.Basic:
                    Log.Verbose("Basic username and password authentication");
                    EcmBasicAuthParams basicAuthParams = ecmParams.BasicAuthParams;
                    _client = new HttpClient { BaseAddress = new Uri(BaseUrl) };
                    // Builds the Basic credential by hand: "user:pass" encoded as ISO-8859-1
                    // bytes, then Base64, so "a:b" becomes "YTpi".
                    string credentials = Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(basicAuthParams.Username + ":" + basicAuthParams.Password));
                    _client.DefaultRequestHeaders.Add("Authorization", $"Basic {credentials}");

                    _restClient = new RestClient(BaseUrl);
                    // The RestClient authenticates on its own with the same username and password;
                    // the header added to the HttpClient does not reach it.
                    _restClient.Authenticator = new HttpBasicAuthenticator(basicAuthParams.Username, basicAuthParams.Password);
                    break;

                case EcmAuthType.Negotiate:
                    Log.Verbose("SSO authentication");
                    // UseDefaultCredentials makes the handler answer the Negotiate challenge with
                    // the running process's Windows identity.
                    _client = new HttpClient(new HttpClientHandler() { UseDefaultCredentials = true }) { BaseAddress = new Uri(BaseUrl) };

                    _restClient = new RestClient(BaseUrl);
                    // The RestClient gets its own NTLM authenticator, so requests through either
                    // client can authenticate.
                    _restClient.Authenticator = new NtlmAuthenticator();
                    break;

                // An unsupported type is only logged, leaving both clients null when
                // CheckAuthenticated runs next.
                default:
                    Log.Error($"Unsupported ECM auth type: {ecmParams.AuthType}");
                    break;
            }

            // Hits api/currentuser through both clients, so a credential that works for only one
            // of them still makes construction throw.
            CheckAuthenticated();

            // A lambda rather than the current instance is passed, so every batch call reads
            // Client afresh and picks up clients rebuilt after a token refresh.
            AddinsCommonBatch = new AddinsCommonBatch(() => Client);
        }

        /// <summary>
        /// Runs only when Dispose was not called; Dispose(false) skips the HttpClient and only sets
        /// the flag.
        /// </summary>
        ~Ecm()
        {
            Dispose(false);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Used by UploadDocuments for the per-item batch create, upload, link and complete calls.
        /// </summary>
        public AddinsCommonBatch AddinsCommonBatch { get; private set; }

        #endregion

        #region Private Properties

        private string BaseUrl { get; set; }

        /// <summary>
        /// For Basic and Negotiate the fixed client is returned; for Bearer an expired token
        /// triggers RefreshOAuthTokens first, which rebuilds both clients.
        /// </summary>
        private RestClient RestClient
        {
            get
            {
                if (_ecmParams.AuthType != EcmAuthType.Bearer)
                {
                    return _restClient;
                }

                if (_token.GetExpirationTime() < DateTime.UtcNow)
                {
                    RefreshOAuthTokens();
                }
                return _restClient;
            }
        }

        /// <summary>
        /// Same expiry rule as RestClient; a refresh started from either property renews both
        /// clients, because RefreshOAuthTokens replaces both.
        /// </summary>
        private HttpClient Client
        {
            get
            {
                if (_ecmParams.AuthType != EcmAuthType.Bearer)
                {
                    return _client;
                }

                if (_token.GetExpirationTime() < DateTime.UtcNow)
                {
                    RefreshOAuthTokens();
                }
                return _client;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Gets document.
        /// </summary>
        public async Task<EcmDocument> GetDocument(string documentId)
        {
            // The awaited call sits inside the using block, so the LogTimer scope stays open until
            // the request and deserialisation finish.
            using (new LogTimer())
            {
                // GetAsync throws EcmException on a non-success status; otherwise the body is
                // deserialised into the requested type.
                return await GetAsync<EcmDocument>($"api/resources/documents/{documentId}");
            }
        }

        /// <summary>
        /// Gets folder.
        /// </summary>
        public async Task<EcmFolder> GetFolder(string folderId)
        {
            using (new LogTimer())
            {
                return await GetAsync<EcmFolder>($"api/resources/folders/{folderId}");
            }
            
        }

        /// <summary>
        /// Creates folder returns folder ID.
        /// </summary>
        public string CreateFolder(string folderName, string parentId)
        {
            // Keys are sent as the JSON field names; objectType is a fixed value that every
            // created folder gets.
            Dictionary<string, object> subFolder = new Dictionary<string, object>
            {
                { "name", folderName},
                { "parentId", parentId},
                { "objectType", "dotdA12"}
            };
            RestRequest request = new RestRequest("/api/resources/folders", Method.POST);
            request.AddJsonBody(subFolder);
            // Runs synchronously and, unlike most methods here, is not wrapped in a LogTimer.
            IRestResponse response = RestClient.Execute(request);
            CheckResponse(response, "Failed to create folder");

            // Only the Id of the returned object is used; a body that is not valid JSON makes
            // deserialisation throw.
            EcmIdAndType idObject = JsonConvert.DeserializeObject<EcmIdAndType>(response.Content);
            return idObject.Id;
        }

        /// <summary>
        /// Gets file.
        /// </summary>
        public async Task<EcmFile> GetFile(string fileId)
        {
            using (new LogTimer())
            {
                return await GetAsync<EcmFile>($"api/resources/files/{fileId}");
            }
        }

        /// <summary>
        /// Gets alias.
        /// </summary>
        public async Task<EcmAlias> GetAlias(string aliasId)
        {
            using (new LogTimer())
            {
                return await GetAsync<EcmAlias>($"api/resources/aliases/{aliasId}");
            }
        }

        /// <summary>
        /// Gets electronic object.
        /// </summary>
        public async Task<EcmElectronicObject> GetElectronicObject(string electronicObjectId)
        {
            using (new LogTimer())
            {
                return await GetAsync<EcmElectronicObject>($"api/resources/electronicobjects/{electronicObjectId}");
            }
        }

        /// <summary>
        /// Gets collection children.
        /// </summary>
        public async Task<List<EcmIdAndType>> GetCollectionChildren(EcmCollectionType collectionType, string id, long? from = null, long? to = null)
        {
            // Returns only document entries, descending through every folder and file it meets.
            // The from/to bounds limit only the top-level request; nested collections are always
            // fetched in full.
            using (new LogTimer())
            {
                // Any type other than File takes the "folders" path.
                string collectionTypePath = collectionType == EcmCollectionType.File ? "files" : "folders";
                string path = $"api/resources/{collectionTypePath}/{id}/children";

                List<EcmIdAndType> children = new List<EcmIdAndType>();
                // Either bound alone is enough for a single ranged request; RangeHeaderValue uses
                // the "bytes" unit by default, so from=10 with no to is sent as "bytes=10-".
                if (from != null || to != null)
                {
                    // Only do single query to get given range of children
                    RangeHeaderValue range = new RangeHeaderValue(from, to);
                    // This single request keeps error logging on, so a 416 here is logged and
                    // thrown to the caller.
                    children.AddRange(await SendAsync<List<EcmIdAndType>>(HttpMethod.Get, path, range));
                }
                else
                {
                    // Without bounds, the loop fetches inclusive pages of 100: 0-99, then 100-199,
                    // and so on.
                    bool more = true;

                    from = 0;
                    to = 99;
                    while (more)
                    {
                        try
                        {
                            RangeHeaderValue range = new RangeHeaderValue(from, to);
                            // Error logging is turned off because a 416 is the expected way this
                            // loop ends and should not be reported as an error.
                            children.AddRange(await SendAsync<List<EcmIdAndType>>(HttpMethod.Get, path, range, false));
                            // If an item is deleted while this loop is running then we may end up with an overlap and some repeated children
                            // but we shouldn't end up missing anything.

                            from = from + 100;
                            // Both bounds move by 100 together, keeping every page 100 items wide.
                            to = to + 100;
                        }
                        catch (EcmException exception)
                        {
                            // Stop queries once we reach 416, these means our range request is out of bounds
                            // see https://www.greenbytes.de/tech/webdav/rfc7233.html#status.416
                            if (exception.StatusCode != 416)
                            {
                                // Any status other than 416 ends the listing with the exception;
                                // exceptions that are not EcmException are not caught here at all.
                                throw exception;
                            }
                            // A 416 keeps everything collected so far; with 250 children the
                            // requests are 0-99, 100-199, 200-299, then 300-399, which the server
                            // is expected to reject.
                            more = false;
                        }
                    }
                }

                // Recursively go into sub folders
                List<EcmIdAndType> allDocuments = new List<EcmIdAndType>();
                // Children are resolved one after another, each nested call paging on its own;
                // entries whose type is not folder, file or document are dropped.
                foreach (EcmIdAndType child in children)
                {
                    if (child.Type == "folder" || child.Type == "file")
                    {
                        // The child's type string picks the path segment for the nested call, and
                        // the nested call gets no range, so it pages through everything.
                        EcmCollectionType type = child.Type == "folder" ? EcmCollectionType.Folder : EcmCollectionType.File;
                        allDocuments.AddRange(await GetCollectionChildren(type, child.Id));
                    }
                    else if (child.Type == "document")
                    {
                        // Only document entries go into the result; the folders and files they
                        // were found in are not included.
                        allDocuments.Add(child);
                    }
                }
                // Duplicates that came from overlapping pages are not removed.
                return allDocuments;
            }
        }

        /// <summary>
        /// Gets folder children.
        /// </summary>
        public async Task<List<EcmIdAndType>> GetFolderChildren(string folderId, long? from = null, long? to = null)
        {
            // Unlike GetCollectionChildren, this returns the folder's direct children of every
            // type and does not descend.
            using (new LogTimer())
            {
                if (from != null || to != null)
                {
                    // Only do single query to get given range of children
                    RangeHeaderValue range = new RangeHeaderValue(from, to);
                    // A caller-supplied range gets one request, and a 416 is thrown rather than
                    // treated as the end.
                    return await SendAsync<List<EcmIdAndType>>(HttpMethod.Get, $"api/resources/folders/{folderId}/children", range);
                }

                List<EcmIdAndType> children = new List<EcmIdAndType>();
                bool more = true;

                from = 0;
                to = 99;
                while (more)
                {
                    try
                    {
                        RangeHeaderValue range = new RangeHeaderValue(from, to);
                        children.AddRange(await SendAsync<List<EcmIdAndType>>(HttpMethod.Get, $"api/resources/folders/{folderId}/children", range, false));
                        // If an item is deleted while this loop is running then we may end up with an overlap and some repeated children
                        // but we shouldn't end up missing anything.

                        from = from + 100;
                        to = to + 100;
                    }
                    catch (EcmException exception)
                    {
                        // Stop queries once we reach 416, these means our range request is out of bounds
                        // see https://www.greenbytes.de/tech/webdav/rfc7233.html#status.416
                        if (exception.StatusCode != 416)
                        {
                            throw exception;
                        }
                        more = false;
                    }
                }
                // May contain repeats if the folder changed between page requests.
                return children;
            }
        }

        /// <summary>
        /// Downloads document.
        /// </summary>
        public async Task<string> DownloadDocument(EcmDocument document, string destDir, string fileName = "")
        {
            using (new LogTimer())
            {
                // The default name combines name, id and extension, so a document "Report" with id
                // 123 and extension pdf becomes "Report (123).pdf".
                if (string.IsNullOrEmpty(fileName))
                {
                    fileName = $"{document.Name} ({document.Id}).{document.Extension}";
                }

                // Only the file name is made safe; destDir is used as given and must exist.
                string filePath = Path.Combine(destDir, MiscHelper.MakeSafeFileName(fileName));

                // Deleting first matters because DownloadAsync opens the file with File.OpenWrite,
                // which does not truncate, so a longer old file would leave its tail behind.
                // File.Delete does not throw when the file is absent.
                File.Delete(filePath);

                Log.Verbose($"Downloading to {filePath}");
                // If the server answers with an error, the exception surfaces here after the old
                // file is already gone.
                await DownloadAsync($"api/resources/documents/{document.Id}/content", filePath);

                return filePath;
            }
        }

        /// <summary>
        /// Downloads document version.
        /// </summary>
        public async Task<string> DownloadDocumentVersion(EcmVersion version, string destDir, string fileName = "")
        {
            using (new LogTimer())
            {
                if (string.IsNullOrEmpty(fileName))
                {
                    // The default name uses only the version name and extension, without an id, so
                    // two versions with the same name overwrite each other in one directory.
                    fileName = $"{version.DocVersionName}.{version.Extension}";
                }

                string filePath = Path.Combine(destDir, MiscHelper.MakeSafeFileName(fileName));

                File.Delete(filePath);

                Log.Verbose($"Downloading to {filePath}");
                // Goes through the same delete-then-write sequence as DownloadDocument.
                await DownloadAsync($"api/resources/documentversions/{version.Id}/content", filePath);

                return filePath;
            }
        }

        /// <summary>
        /// Move document to new folder.
        /// </summary>
        public void MoveDocument(string documentId, string newFolderId)
        {
            using (new LogTimer())
            {
                Dictionary<string, object> data = new Dictionary<string, object>
                {
                    { "parentId", newFolderId}
                };
                // A PUT to the document's parent resource with a JSON body holding the new
                // parentId moves the document; no response body is read.
                RestRequest request = new RestRequest($"/api/resources/documents/{documentId}/parent", Method.PUT);
                request.AddJsonBody(data);
                IRestResponse response = RestClient.Execute(request);
                // Throws EcmException when the server refuses the move.
                CheckResponse(response, "Failed to move document");
            }
        }

        /// <summary>
        /// Get the links for this document.
        /// </summary>
        public async Task<List<EcmLink>> GetDocumentLinks(string documentId)
        {
            using (new LogTimer())
            {
                return await GetAsync<List<EcmLink>>($"api/resources/documents/{documentId}/links");
            }
        }

        /// <summary>
        /// Get the document's catalogue values.
        /// </summary>
        public async Task<List<EcmCatalogueValues>> GetDocumentCatalogueValues(string documentId)
        {
            using (new LogTimer())
            {
                return await GetAsync<List<EcmCatalogueValues>>($"api/resources/documents/{documentId}/fields");
            }
        }

        /// <summary>
        /// Get the file's catalogue values.
        /// </summary>
        public async Task<List<EcmCatalogueValues>> GetFileCatalogueValues(string fileId)
        {
            using (new LogTimer())
            {
                return await GetAsync<List<EcmCatalogueValues>>($"api/resources/files/{fileId}/fields");
            }
        }

        /// <summary>
        /// Get the electronic object's catalogue values.
        /// </summary>
        public async Task<List<EcmCatalogueValues>> GetElectronicObjectCatalogueValues(string electronicObjectId)
        {
            using (new LogTimer())
            {
                return await GetAsync<List<EcmCatalogueValues>>($"api/resources/electronicobjects/{electronicObjectId}/fields");
            }
        }

        /// <summary>
        /// Get a field definition.
        /// </summary>
        public async Task<EcmField> GetField(string fieldId)
        {
            using (new LogTimer())
            {
                return await GetAsync<EcmField>($"api/resources/fields/{fieldId}");
            }
        }

        /// <summary>
        /// Uploads document.
        /// </summary>
        public string UploadDocument(EcmUploadDocumentParams uploadParams)
        {
            // Sends the file and its metadata as one multipart POST and returns the new document's
            // id.
            using (new LogTimer())
            {
                // Name defaults to the file name
                if (string.IsNullOrEmpty(uploadParams.Name))
                {
                    // The default is written back into the caller's params object, so a path of
                    // "C:\in\a.pdf" leaves Name set to "a" after the call.
                    uploadParams.Name = Path.GetFileNameWithoutExtension(uploadParams.FilePath);
                }

                // The MIME type comes only from the file extension, not from the file contents.
                string mimeType = MimeTypeMap.GetMimeType(Path.GetExtension(uploadParams.FilePath));
                RestRequest request = new RestRequest("/api/resources/documents", Method.POST);
                // Adding a file makes RestSharp send a multipart form, and the parameters below
                // travel as form fields beside the "content" part.
                request.AddFile("content", uploadParams.FilePath, mimeType);
                request.AddParameter("parentId", uploadParams.ParentId);
                request.AddParameter("name", uploadParams.Name);
                // definitonId is optional, but if used it should be a GUID not an X number
                if (!string.IsNullOrEmpty(uploadParams.DefinitionId))
                {
                    request.AddParameter("definitionId", uploadParams.DefinitionId);
                }
                // comment (versionComment) is optional, but if present it cannot be blank - so we omit it if it is blank
                if (!string.IsNullOrEmpty(uploadParams.Comment))
                {
                    request.AddParameter("comment", uploadParams.Comment);
                }
                // corporateValue and publish are sent on every upload, even when the caller left
                // them at their defaults.
                request.AddParameter("corporateValue", uploadParams.CorporateValue);
                request.AddParameter("publish", uploadParams.Publish);
                // catalogues is optional, but if is is sent it must be valid
                if (uploadParams.Catalogues != null)
                {
                    // Added as a single form parameter only when non-null.
                    request.AddParameter("catalogues", uploadParams.Catalogues);
                }
                IRestResponse response = RestClient.Execute(request);
                CheckResponse(response, "Failed to upload document");

                // The new document is read back from the response body, and only its Id is
                // returned.
                EcmDocument document = JsonConvert.DeserializeObject<EcmDocument>(response.Content);
                return document.Id;
            }
        }

        /// <summary>
        /// Uploads documents.
        /// </summary>
        public async Task<List<EcmBatchUploadResult>> UploadDocuments(EcmBatchUploadParams batchParams, Action<long, long> progress)
        {
            // Each item gets its own batch: create document, upload content, optionally link, then
            // complete. Failures are caught per item, so one bad item does not stop the rest, and
            // the results list keeps the order of BatchItems.
            using (new LogTimer())
            {
                List<EcmBatchUploadResult> results = new List<EcmBatchUploadResult>();

                foreach (var item in batchParams.BatchItems)
                {
                    try
                    {
                        EcmUploadDocumentParams uploadParams = item.Item1;
                        EcmLinkParams linkParams = item.Item2;

                        // A new batch per item means a failure rolls into that item's result
                        // alone.
                        string batchId = await AddinsCommonBatch.CreateBatchAsync();
                        string fileName = Path.GetFileName(uploadParams.FilePath);

                        string docName = uploadParams.Name;
                        // Unlike UploadDocument, the default name goes into a local, and
                        // uploadParams is left unchanged.
                        if (string.IsNullOrEmpty(uploadParams.Name))
                        {
                            // Name defaults to the file name
                            docName = Path.GetFileNameWithoutExtension(uploadParams.FilePath);
                        }

                        // Item1 of the result is the new document id and Item2 the content id that
                        // the upload step needs.
                        Tuple<string, string> uploadResult = await AddinsCommonBatch.BatchCreateDocumentAsync(batchId, fileName, docName, uploadParams.ParentId, uploadParams.DefinitionId, uploadParams.Publish, uploadParams.CorporateValue, uploadParams.Comment, uploadParams.Catalogues, null, null);

                        string newDocumentId = uploadResult.Item1;
                        string contentId = uploadResult.Item2;

                        // The caller's progress callback is handed straight to the upload, so it
                        // fires for every item in turn.
                        await AddinsCommonBatch.BatchUploadDocumentAsync(batchId, contentId, uploadParams.FilePath, progress);

                        if (linkParams != null)
                        {
                            // The link is added only after the content upload, using the new
                            // document id as the link target.
                            await AddinsCommonBatch.BatchAddLinkAsync(batchId, linkParams.SourceDocumentId, newDocumentId, linkParams.LinkTypeId, linkParams.System);
                        }

                        // Completion is the last step; if any earlier step throws, this batch is
                        // never completed.
                        await AddinsCommonBatch.CompleteBatchAsync(batchId);

                        EcmBatchUploadResult result = new EcmBatchUploadResult
                        {
                            BatchItem = item,
                            Succeeded = true,
                            NewDocumentId = newDocumentId
                        };
                        results.Add(result);
                    }
                    catch (Exception exception)
                    {
                        Log.Error(exception, "Failed to upload batch item");
                        // Upload failed
                        EcmBatchUploadResult result = new EcmBatchUploadResult
                        {
                            BatchItem = item,
                            Succeeded = false,
                            Exception = exception
                        };
                        results.Add(result);
                    }
                }
                return results;
            }
        }

        /// <summary>
        /// Releases a new version of a document.
        /// </summary>
        public void ReleaseDocumentVersion(string documentVersionId, EcmReleaseDocumentVersionParams releaseParams)
        {
            using (new LogTimer())
            {
                // Posts new content to an existing document version as a multipart form; the flags
                // are always sent, and the two comments only when non-empty.
                string mimeType = MimeTypeMap.GetMimeType(Path.GetExtension(releaseParams.FilePath));
                RestRequest request = new RestRequest($"/api/resources/documentversions/{documentVersionId}/content", Method.POST);
                request.AddFile("content", releaseParams.FilePath, mimeType);
                request.AddParameter("publish", releaseParams.Publish);
                request.AddParameter("corporateValue", releaseParams.CorporateValue);
                request.AddParameter("submitApproval", releaseParams.SubmitApproval);
                request.AddParameter("publishAddCorporateValue", releaseParams.PublishAddCorporateValue);
                // Empty comments are left out rather than sent blank.
                if (!string.IsNullOrEmpty(releaseParams.VersionComment))
                {
                    request.AddParameter("versionComment", releaseParams.VersionComment);
                }
                if (!string.IsNullOrEmpty(releaseParams.ApprovalComment))
                {
                    request.AddParameter("approvalComment", releaseParams.ApprovalComment);
                }
                IRestResponse response = RestClient.Execute(request);
                // Nothing from the response body is returned; success means CheckResponse did not
                // throw.
                CheckResponse(response, "Failed to release document version");
            }
        }

        /// <summary>
        /// Creates a document version.
        /// </summary>
        public string CreateDocumentVersion(string documentId, string reason)
        {
            // documentId and reason are sent as a JSON body, and the id of the created version is
            // returned.
            Dictionary<string, object> data = new Dictionary<string, object>
            {
                { "documentId", documentId},
                { "reason", reason}
            };
            RestRequest request = new RestRequest("/api/resources/documentversions", Method.POST);
            request.AddJsonBody(data);
            IRestResponse response = RestClient.Execute(request);
            CheckResponse(response, "Failed to create document version");

            // Only the Id of the returned object is used.
            EcmIdAndType idObject = JsonConvert.DeserializeObject<EcmIdAndType>(response.Content);
            return idObject.Id;
        }

        /// <summary>
        /// Reverts a document version.
        /// </summary>
        public void RevertDocumentVersion(string documentId)
        {
            // A PUT with no body; success is judged only by the status code.
            RestRequest request = new RestRequest($"api/resources/documents/{documentId}/revert", Method.PUT);
            IRestResponse response = RestClient.Execute(request);
            CheckResponse(response, "Failed to revert");
        }

        /// <summary>
        /// Get document's versions
        /// </summary>
        public async Task<List<EcmVersion>> GetDocumentVersions(string documentId, long? from = null, long? to = null)
        {
            // Versions are requested newest first, so range offsets count from the newest version.
            using (new LogTimer())
            {
                if (from != null || to != null)
                {
                    // Only do single query to get given range of children
                    RangeHeaderValue range = new RangeHeaderValue(from, to);
                    // A caller-supplied range gets a single request, and a 416 is thrown to the
                    // caller.
                    return await SendAsync<List<EcmVersion>>(HttpMethod.Get, $"api/resources/documents/{documentId}/versions?sortDirection=desc", range);
                }

                List<EcmVersion> versions = new List<EcmVersion>();
                bool moreVersions = true;

                from = 0;
                to = 99;
                while (moreVersions)
                {
                    try
                    {
                        RangeHeaderValue range = new RangeHeaderValue(from, to);
                        // Uses the same 100-item paging and 416 stop as GetFolderChildren.
                        versions.AddRange(await SendAsync<List<EcmVersion>>(HttpMethod.Get, $"api/resources/documents/{documentId}/versions?sortDirection=desc", range, false));
                        // If a version is deleted while this loop is running then we may end up with an overlap and some repeated versions
                        // but we shouldn't end up missing anything.

                        from = from + 100;
                        to = to + 100;
                    }
                    catch (EcmException exception)
                    {
                        // Stop queries once we reach 416, these means our range request is out of bounds
                        // see https://www.greenbytes.de/tech/webdav/rfc7233.html#status.416
                        if (exception.StatusCode != 416)
                        {
                            throw exception;
                        }
                        moreVersions = false;
                    }
                }
                return versions;
            }
        }

        /// <summary>
        /// Get all definitions 
        /// </summary>
        public async Task<List<EcmDefinition>> GetDefinitions(long? from = null, long? to = null)
        {
            // Lists every definition, using the same caller-range or 100-item paging rules as the
            // other list methods.
            using (new LogTimer())
            {
                if (from != null || to != null)
                {
                    // Only do single query to get given range of children
                    RangeHeaderValue range = new RangeHeaderValue(from, to);
                    return await SendAsync<List<EcmDefinition>>(HttpMethod.Get, $"api/resources/definitions", range);
                }

                List<EcmDefinition> defs = new List<EcmDefinition>();
                bool moreDefinitions = true;

                from = 0;
                to = 99;
                while (moreDefinitions)
                {
                    try
                    {
                        RangeHeaderValue range = new RangeHeaderValue(from, to);
                        // The endpoint is the same for every page; only the Range header changes.
                        defs.AddRange(await SendAsync<List<EcmDefinition>>(HttpMethod.Get, "api/resources/definitions", range, false));
                        // If a version is deleted while this loop is running then we may end up with an overlap and some repeated versions
                        // but we shouldn't end up missing anything.

                        from = from + 100;
                        to = to + 100;
                    }
                    catch (EcmException exception)
                    {
                        // Stop queries once we reach 416, these means our range request is out of bounds
                        // see https://www.greenbytes.de/tech/webdav/rfc7233.html#status.416
                        if (exception.StatusCode != 416)
                        {
                            throw exception;
                        }
                        // Only a 416 ends the loop quietly; other failures propagate.
                        moreDefinitions = false;
                    }
                }
                return defs;
            }
        }

        /// <summary>
        /// Get a document definition.
        /// </summary>
        public async Task<EcmDefinition> GetDefinition(string definitionId)
        {
            using (new LogTimer())
            {
                return await GetAsync<EcmDefinition>($"api/resources/definitions/{definitionId}");
            }
        }

        /// <summary>
        /// Update the electronic objects's catalogue field values
        /// </summary>
        public async Task UpdateElectronicObjectCatalogueValues(string id, List<EcmCatalogueValues> catalogueValues)
        {
            // The values the server returned from a GET are reshaped into update form before the
            // PUT.
            using (new LogTimer())
            {
                var content = CreateHttpContent(CreateUpdateCatalogueValues(catalogueValues));
                // The response is deserialised but not returned, so a successful PUT is all the
                // caller learns.
                await PutAsync<List<EcmCatalogueValues>>($"api/resources/electronicobjects/{id}/fields", content);
            }
        }

        /// <summary>
        /// Convert a list of EcmCatalogueValues to a list of EcmUpdateCatalogueValues.
        /// (Becuase the data we send in a PUT request must be slightly different to that we receive in a GET response.)
        /// </summary>
        private List<EcmUpdateCatalogueValues> CreateUpdateCatalogueValues(List<EcmCatalogueValues> catalogueValues)
        {
            // Flattens each catalogue and field down to its Id, keeping the same Values list
            // objects; a null catalogueValues throws on the first loop.
            var result = new List<EcmUpdateCatalogueValues>();
            foreach (EcmCatalogueValues catalogueValue in catalogueValues)
            {
                EcmUpdateCatalogueValues entry = new EcmUpdateCatalogueValues
                {
                    Id = catalogueValue.Catalogue.Id,
                    Fields = new List<EcmUpdateCatalogueValuesField>()
                };
                // Every field value of the catalogue is carried over; none are filtered out.
                foreach (EcmFieldValues fieldValue in catalogueValue.FieldValues)
                {
                    EcmUpdateCatalogueValuesField field = new EcmUpdateCatalogueValuesField
                    {
                        Id = fieldValue.Field.Id,
                        Values = fieldValue.Values
                    };
                    entry.Fields.Add(field);
                }
                result.Add(entry);
            }
            return result;
        }

        /// <summary>
        /// Get document renditions.
        /// </summary>
        public async Task<List<EcmRendition>> GetRenditions(string documentId)
        {
            using (new LogTimer())
            {
                return await GetAsync<List<EcmRendition>>($"api/resources/documents/{documentId}/renditions");
            }
        }

        /// <summary>
        /// Get rendition.
        /// </summary>
        public async Task<EcmRendition> GetRendition(string renditionId)
        {
            using (new LogTimer())
            {
                return await GetAsync<EcmRendition>($"api/resources/renditions/{renditionId}");
            }
        }

        /// <summary>
        /// Downloads rendition.
        /// </summary>
        public async Task<string> DownloadRendition(EcmRendition rendition, string destDir, string fileName = "")
        {
            using (new LogTimer())
            {
                if (string.IsNullOrEmpty(fileName))
                {
                    // The default name combines name, id and file type, as in "Scan (42).pdf".
                    fileName = $"{rendition.Name} ({rendition.Id}).{rendition.FileType}";
                }

                string filePath = Path.Combine(destDir, MiscHelper.MakeSafeFileName(fileName));

                // Deleted first for the same reason as in DownloadDocument: the later write does
                // not truncate.
                File.Delete(filePath);

                Log.Verbose($"Downloading to {filePath}");
                await DownloadAsync($"api/resources/renditions/{rendition.Id}/content", filePath);

                return filePath;
            }
        }

        /// <summary>
        /// Gets all link types
        /// </summary>
        public async Task<List<EcmLinkType>> GetLinkTypes(long? from = null, long? to = null)
        {
            // Paging is the same as the other list methods, except that a 403 also stops the loop.
            using (new LogTimer())
            {
                if (from != null || to != null)
                {
                    // Only do single query to get given range of children
                    RangeHeaderValue range = new RangeHeaderValue(from, to);
                    return await SendAsync<List<EcmLinkType>>(HttpMethod.Get, $"api/resources/linktypes", range);
                }

                List<EcmLinkType> linkTypes = new List<EcmLinkType>();
                bool more = true;

                from = 0;
                to = 99;
                while (more)
                {
                    try
                    {
                        RangeHeaderValue range = new RangeHeaderValue(from, to);
                        linkTypes.AddRange(await SendAsync<List<EcmLinkType>>(HttpMethod.Get, "api/resources/linktypes", range, false));
                        // If a version is deleted while this loop is running then we may end up with an overlap and some repeated versions
                        // but we shouldn't end up missing anything.

                        from = from + 100;
                        to = to + 100;
                    }
                    catch (EcmException exception)
                    {
                        // Stop queries once we reach 416, these means our range request is out of bounds
                        // see https://www.greenbytes.de/tech/webdav/rfc7233.html#status.416
                        // OR we get a 403 Forbidden if we don't have permissions to access a Link Type
                        if (exception.StatusCode != 416 && exception.StatusCode != 403)
                        {
                            throw exception;
                        }
                        more = false;
                    }
                }
                return linkTypes;
            }
        }

        /// <summary>
        /// Gets a link type.
        /// </summary>
        public async Task<EcmLinkType> GetLinkType(string linkTypeId)
        {
            using (new LogTimer())
            {
                return await GetAsync<EcmLinkType>($"api/resources/linktypes/{linkTypeId}");
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Obtains fresh tokens through the authenticator and rebuilds both clients around the new
        /// access token. Only a cancellation throws; a false result is logged and the tokens are
        /// read anyway.
        /// </summary>
        private void RefreshOAuthTokens()
        {
            bool cancelled = false;
            // The cancelled flag is filled by reference and is checked separately from the return
            // value.
            bool success = _authenticator.RefreshTokens(true, _oauthParams.OwnerWindow, 440, 570, ref cancelled, true);
            if (!success)
            {
                Log.Error("RefreshTokens returned false");
            }
            if (cancelled)
            {
                throw new AuthCancelledException();
            }
            string authUrl = "";
            string accessToken = "";
            // Both values are filled by reference; only the access token is used afterwards.
            _authenticator.GetTokens(ref authUrl, ref accessToken);
            // The Token object wraps the access token so the client properties can read its
            // expiration time.
            _token = new Token(accessToken);
            _client = MakeHttpClient(accessToken);
            // Both clients are replaced together, so either one built after this refresh carries
            // the same bearer header.
            _restClient = MakeRestClient(accessToken);
        }

        private HttpClient MakeHttpClient(string accessToken)
        {
            // Bearer clients have an infinite timeout, unlike the Basic and Negotiate clients,
            // which keep HttpClient's default.
            return new HttpClient
            {
                BaseAddress = new Uri(BaseUrl),
                Timeout = Timeout.InfiniteTimeSpan,
                DefaultRequestHeaders = 
                { 
                    Authorization = new AuthenticationHeaderValue("Bearer", accessToken)
                }
            };
        }

        private RestClient MakeRestClient(string accessToken)
        {
            RestClient restClient = new RestClient(BaseUrl);

            // The bearer header is added as a default header, so every request through this client
            // carries it.
            restClient.AddDefaultHeader("Authorization", $"Bearer {accessToken}");
            return restClient;
        }

        /// <summary>
        /// Calls api/currentuser once through each client and throws EcmException if either call
        /// fails.
        /// </summary>
        private void CheckAuthenticated()
        {
            // Blocks on the async call because the constructor that calls this cannot await;
            // GetResult rethrows the original exception rather than an AggregateException.
            var response = Client.GetAsync($"{BaseUrl}/api/currentuser").GetAwaiter().GetResult();
            CheckResponse(response, "Failed to authenticate");

            RestRequest request = new RestRequest("api/currentuser", Method.GET);
            IRestResponse restResponse = RestClient.Execute(request);
            CheckResponse(restResponse, "Failed to authenticate");
        }

        /// <summary>
        /// The logError switch lets the paging loops skip logging for the 416 they expect, while
        /// still throwing so the loop can stop.
        /// </summary>
        private void CheckResponse(HttpResponseMessage response, string failedMessage, bool logError = true)
        {
            if (!response.IsSuccessStatusCode)
            {
                string request = $"{response.RequestMessage.Method} {response.RequestMessage.RequestUri}";
                string reason = $"{response.ReasonPhrase} ({(int)response.StatusCode})";
                if (logError)
                {
                    Log.Error($"Unsuccessful response: {request} {reason}");
                }
                // StatusCode is copied onto the exception so callers can tell 416 or 403 apart
                // from other failures.
                throw new EcmException($"{failedMessage}: {reason}") { StatusCode = (int)response.StatusCode };
            }
        }

        /// <summary>
        /// A RestSharp response also counts as unsuccessful when the transport itself fails, in
        /// which case the status code is 0 and ErrorException holds the cause.
        /// </summary>
        private void CheckResponse(IRestResponse response, string failedMessage)
        {
            if (!response.IsSuccessful)
            {
                string request = $"{response.Request.Method} {response.Request.Resource}";
                string reason = $"{response.StatusDescription} ({(int)response.StatusCode})";
                Log.Error($"Unsuccessful response: {request} {reason}");
                if (response.ErrorException != null)
                {
                    Log.Error(response.ErrorException, request);
                }
                if (!string.IsNullOrEmpty(response.ErrorMessage))
                {
                    Log.Error(response.ErrorMessage);
                }
                // Throws with the same message shape as the HttpResponseMessage overload, for
                // example "Failed to move document: Not Found (404)".
                throw new EcmException($"{failedMessage}: {reason}") { StatusCode = (int)response.StatusCode };
            }
        }

        private async Task<T> GetAsync<T>(string endpoint)
        {
            // The URL is built as an absolute string from BaseUrl and the endpoint, so the
            // HttpClient's BaseAddress plays no part in the request.
            HttpResponseMessage response = await Client.GetAsync($"{BaseUrl}/{endpoint}");
            CheckResponse(response, $"GET {endpoint} failed");
            string data = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<T>(data);
        }

        private async Task<T> SendAsync<T>(HttpMethod method, string endpoint, RangeHeaderValue rangeHeader, bool logError = true)
        {
            // The request message is created per call so its Range header affects only this
            // request, and it is disposed once the body has been read.
            using (var requestMessage = new HttpRequestMessage(method, $"{BaseUrl}/{endpoint}"))
            {
                requestMessage.Headers.Range = rangeHeader;
                HttpResponseMessage response = await Client.SendAsync(requestMessage);
                // Callers pass logError false when a failing status is part of normal paging.
                CheckResponse(response, $"{method} {endpoint} failed", logError);
                string data = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<T>(data);
            }
        }

        private async Task<T> PutAsync<T>(string endpoint, HttpContent content = null)
        {
            if (content == null)
            {
                // A null content is replaced with an empty body, so the PUT always sends content.
                content = new StringContent("");
            }
            HttpResponseMessage response = await Client.PutAsync($"{BaseUrl}/{endpoint}", content);
            CheckResponse(response, $"PUT {endpoint} failed");
            string data = await response.Content.ReadAsStringAsync();
            // The caller chooses the response type; an empty response body deserialises to the
            // type's default.
            return JsonConvert.DeserializeObject<T>(data);
        }

        private async Task DownloadAsync(string endpoint, string filePath)
        {
            // Get stream and response
            HttpResponseMessage response = await Client.GetAsync($"{BaseUrl}/{endpoint}");
            CheckResponse(response, $"GET {endpoint} failed");

            // File.OpenWrite creates or opens the file without truncating it, which is why each
            // caller deletes the file first.
            using (FileStream writer = File.OpenWrite(filePath))
                await response.Content.CopyToAsync(writer);
        }

        /// <summary>
        /// Accepts a certificate only when the platform reported no SSL policy errors.
        /// </summary>
        private static bool ValidateCert(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Returns null for null input, which PutAsync then turns into an empty body.
        /// </summary>
        private static HttpContent CreateHttpContent(object content)
        {
            HttpContent httpContent = null;
            if (content != null)
            {
                // Null properties are left out of the JSON, and property names go through
                // LowercaseContractResolver.
                var settings = new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    ContractResolver = new LowercaseContractResolver()
                };
                string json = JsonConvert.SerializeObject(content, Formatting.Indented, settings);

                httpContent = new StringContent(json);
                // Replaces StringContent's default text/plain content type with application/json.
                httpContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            }
            return httpContent;
        }

        /// <summary>
        /// Writes compact UTF-8 JSON without a byte-order mark; the writer is opened with leaveOpen
        /// true, so the caller's stream stays usable afterwards.
        /// </summary>
        public static void SerializeJsonIntoStream(object value, Stream stream)
        {
            using (var sw = new StreamWriter(stream, new UTF8Encoding(false), 1024, true))
            using (var jtw = new JsonTextWriter(sw) { Formatting = Newtonsoft.Json.Formatting.None })
            {
                var js = new JsonSerializer();
                js.Serialize(jtw, value);
                // Flushing before the writers are disposed makes sure every byte reaches the
                // stream.
                jtw.Flush();
            }
        }

        #endregion

        #region IDisposable Methods

        public void Dispose()
        {
            Dispose(true);
            // The finalizer has nothing left to do once Dispose has run, so finalisation is
            // skipped.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// disposing is true from Dispose and false from the finalizer, where the HttpClient is
        /// left alone.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                // Only the HttpClient is disposed here; the RestClient is simply released.
                _client?.Dispose();
            }

            _disposed = true;
        }

        #endregion
    }
}
