using AddinsCommon;
using AddinsCommon.UI;
using AddinsCommon.UI.WebDialogs;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace NORDALIN
{
    /// <summary>
    /// Facade to support methods common across the Word and Excel ECM addins.
    /// </summary>
    public class EcmAddinsCommon
    {
        /// <summary>
        /// One Ui and one MainManager are built per facade and shared by every dialog and upload
        /// call made through it.
        /// </summary>
        private Ui _ui;
        private MainManager _mainManager;

        /// <summary>
        /// Constructor
        /// </summary>
        public EcmAddinsCommon()
        {
            _ui = new Ui();
            // The application name passed here is always "Word", even when this facade is used
            // from Excel.
            _mainManager = new MainManager(_ui, "Word");
        }

        /// <summary>
        /// Shows the addin settings dialog
        /// </summary>
        public void ShowSettings()
        {
            _mainManager.ShowSettings("");
        }

        /// <summary>
        /// Show the file picker dialog
        /// </summary>
        /// <param name="extensions"></param>
        /// <returns></returns>
        public async Task<string> BrowseDocumentAsync(List<string> extensions)
        {
            // The handle is read before any await, while the calling window is still the active
            // one, and is then used as the owner of the dialog.
            var hwnd = WinApi.GetActiveWindow();

            var serverApi = await _mainManager.CheckServerApiAsync();
            var complete = await new OpenDocumentDialog().ShowAsync(hwnd, _mainManager.ApplicationName, extensions, serverApi);
            // Only the id is taken from the dialog result; whatever the dialog does on cancel
            // decides what comes back here.
            return complete.id;
        }

        /// <summary>
        /// Show the save web dialog
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="parentId"></param>
        public async Task SaveAsync(string filePath, string parentId = "")
        {
            var hwnd = WinApi.GetActiveWindow();

            // The second delegate is passed as the failure handler and shows the save failure
            // message.
            await _mainManager.ExecuteAsync(async () =>
            {
                var serverApi = await _mainManager.CheckServerApiAsync();
                // Only one saver is passed, for the single file, and it is created with canDelete
                // set to true.
                var list = new List<ISaver>
                {
                    new DocumentSaver(filePath, true, serverApi)
                };

                return await SaveManager.ShowSaveDialogAsync(hwnd, IntPtr.Zero, GetSaveDocumentDialogUrl(serverApi), list, parentId, _mainManager.ApplicationName, serverApi);

            }, async () =>
            {
                await _ui.ShowFailedToSaveDocumentAsync();
            });
        }

        /// <summary>
        /// The save dialog url to use, allows for overriding via setting
        /// </summary>
        /// <param name="serverApi">The serverapi</param>
        /// <returns>Url to use</returns>
        private string GetSaveDocumentDialogUrl(IServerApi serverApi)
        {
            // A non-empty PageSaveAttachments setting replaces the default page completely; the
            // server base address is not applied to it.
            if (string.IsNullOrEmpty(Settings.PageSaveAttachments))
            {
                return new Uri(serverApi.BaseAddress, "/documentUpload.html/#/dialog/uploadAttachments").AbsoluteUri;
            }

            return Settings.PageSaveAttachments;
        }

        /// <summary>
        /// Show the release web dialog
        /// </summary>
        /// <param name="versionId">The document to release</param>
        public async Task ReleaseAsync(string versionId)
        {
            var hwnd = WinApi.GetActiveWindow();

            await _mainManager.ExecuteAsync(async () =>
            {
                var serverApi = await _mainManager.CheckServerApiAsync();
                await new ReleaseDialog().ShowAsync(hwnd, _mainManager.ApplicationName, versionId, serverApi);
                // The dialog result is not looked at; true is returned once the dialog has been
                // shown.
                return true;
            }, async () =>
            {
                await _ui.ShowFailedToReleaseDialogAsync();
            });
        }

        /// <summary>
        /// Upload a document to ECM using the SDK methods
        /// We need this public method here so that the managed-vsto can call it without having to know
        /// about the sdk or its dependencies
        /// </summary>
        /// <param name="ud">Upload data from unmanaged-vsto to manage-vsto</param>
        public async Task UploadAsync(UploadData ud)
        {
            // The upload has no error handler or message of its own, so any failure from the
            // server API goes back to the caller.
            var serverApi = await _mainManager.CheckServerApiAsync();

            await serverApi.CreateDocumentAsync(
                ud.FilePath,
                ud.FileName,
                ud.Name,
                ud.ParentId,
                ud.DefinitionId,
                ud.Publish,
                ud.CorporateValue,
                ud.Comment,
                ud.Catalogues,
                ud.Progress,
                default(System.Threading.CancellationToken)
            );
        }

        public async Task BatchLinkTestAsync()
        {
        }
    }
}
