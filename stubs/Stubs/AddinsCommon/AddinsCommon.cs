// Stand-in for the add-ins' common library (namespace AddinsCommon): only the members that src/ calls.
// Its web pages are shown in an embedded browser, which is not rebuilt: each page is a plain WinForms
// form (AddinsCommon.UI.PromptForm), and the server is reached without sign-in.
using AddinsCommon.UI;
using MIVITIX_Logging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AddinsCommon
{
    /// <summary>
    /// The add-ins' settings.
    /// </summary>
    public static class Settings
    {
        /// <summary>
        /// The server the add-ins talk to, starting from the environment variable ECM_SERVER_URL.
        /// </summary>
        public static string ServerUrl { get; set; } = Environment.GetEnvironmentVariable("ECM_SERVER_URL");

        /// <summary>
        /// The save page URL; when empty the server's own page is used.
        /// </summary>
        public static string PageSaveAttachments { get; set; } = "";
    }

    /// <summary>
    /// Runs the add-ins' actions and gives them the server API.
    /// </summary>
    public class MainManager
    {
        public MainManager(Ui ui, string applicationName)
        {
            ApplicationName = applicationName;
        }

        public string ApplicationName { get; }

        /// <summary>
        /// Shows the settings form and stores what is OK'd.
        /// </summary>
        public void ShowSettings(string page)
        {
            string[] values = PromptForm.Ask($"{ApplicationName} settings", "ECM server settings", true,
                "Server URL", Settings.ServerUrl, "Save page URL", Settings.PageSaveAttachments);
            if (values != null)
            {
                Settings.ServerUrl = values[0];
                Settings.PageSaveAttachments = values[1];
            }
        }

        /// <summary>
        /// Gives the API of the server in the settings; throws when none is set.
        /// </summary>
        public Task<IServerApi> CheckServerApiAsync()
        {
            if (string.IsNullOrEmpty(Settings.ServerUrl))
            {
                throw new InvalidOperationException("No ECM server is set.");
            }
            return Task.FromResult<IServerApi>(new ServerApi(new Uri(Settings.ServerUrl)));
        }

        /// <summary>
        /// Gives the action's result or, when it throws, logs the exception, runs onFailure and gives default(T).
        /// </summary>
        public async Task<T> ExecuteAsync<T>(Func<Task<T>> action, Func<Task> onFailure)
        {
            try
            {
                return await action();
            }
            catch (Exception exception)
            {
                Log.Error(exception, $"{ApplicationName} action failed");
                await onFailure();
                return default(T);
            }
        }
    }

    /// <summary>
    /// The save page.
    /// </summary>
    public static class SaveManager
    {
        /// <summary>
        /// Asks for the destination folder and saves each saver into it; false on Cancel.
        /// </summary>
        public static async Task<bool> ShowSaveDialogAsync(IntPtr owner, IntPtr parent, string url, List<ISaver> savers, string parentId, string applicationName, IServerApi serverApi)
        {
            string[] values = PromptForm.Ask(url, $"Save {savers.Count} document(s) from {applicationName}", true, "Folder id", parentId);
            if (values == null)
            {
                return false;
            }
            foreach (ISaver saver in savers)
            {
                await saver.SaveAsync(values[0]);
            }
            return true;
        }
    }

    /// <summary>
    /// Window handles (user32 is not on these machines).
    /// </summary>
    public static class WinApi
    {
        /// <summary>
        /// The active form's handle, else IntPtr.Zero.
        /// </summary>
        public static IntPtr GetActiveWindow()
        {
            Form form = Form.ActiveForm;
            return form == null ? IntPtr.Zero : form.Handle;
        }
    }
}
