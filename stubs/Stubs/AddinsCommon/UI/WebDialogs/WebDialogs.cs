// Stand-in for the add-ins' common library (namespace AddinsCommon.UI.WebDialogs): its web dialogs, each a
// plain form instead of the server's page in a browser.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AddinsCommon.UI.WebDialogs
{
    /// <summary>
    /// Picks a document on the server.
    /// </summary>
    public class OpenDocumentDialog
    {
        /// <summary>
        /// Asks for a document id; the result's id is null on Cancel.
        /// </summary>
        public Task<OpenDocumentResult> ShowAsync(IntPtr owner, string applicationName, List<string> extensions, IServerApi serverApi)
        {
            string[] values = PromptForm.Ask($"{applicationName}: open document", $"Document types: {string.Join(", ", extensions)}", true, "Document id", "");
            return Task.FromResult(new OpenDocumentResult { id = values?[0] });
        }
    }

    /// <summary>
    /// What the open-document page gives back.
    /// </summary>
    public class OpenDocumentResult
    {
        public string id { get; set; }
    }

    /// <summary>
    /// Releases a document version.
    /// </summary>
    public class ReleaseDialog
    {
        /// <summary>
        /// Names the version; true on OK, false on Cancel.
        /// </summary>
        public Task<bool> ShowAsync(IntPtr owner, string applicationName, string versionId, IServerApi serverApi)
        {
            return Task.FromResult(PromptForm.Ask($"{applicationName}: release", $"Release version {versionId}", true) != null);
        }
    }
}
