// Stand-in for the add-ins' common library (namespace AddinsCommon): the savers that the save page runs.
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace AddinsCommon
{
    /// <summary>
    /// Saves one document into a server folder.
    /// </summary>
    public interface ISaver
    {
        Task<string> SaveAsync(string parentId);
    }

    /// <summary>
    /// Saves a copy of a document and uploads it.
    /// </summary>
    public abstract class Saver : ISaver
    {
        private readonly string _name;
        private readonly bool _canDelete;
        private readonly IServerApi _serverApi;

        protected Saver(string name, bool canDelete, IServerApi serverApi)
        {
            _name = name;
            _canDelete = canDelete;
            _serverApi = serverApi;
        }

        protected abstract string GetOriginalPath();

        protected abstract void SaveCopyAs(string path);

        protected abstract void CloseDocument();

        /// <summary>
        /// Saves a copy into a new temporary folder, uploads it into parentId, closes the document and,
        /// when allowed, deletes the copy; gives the new document's id.
        /// </summary>
        public async Task<string> SaveAsync(string parentId)
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, _name);
            SaveCopyAs(path);
            string id = await _serverApi.CreateDocumentAsync(path, _name, Path.GetFileNameWithoutExtension(_name), parentId, null, false, false, null, null, null, CancellationToken.None);
            CloseDocument();
            if (_canDelete)
            {
                Directory.Delete(folder, true);
            }
            return id;
        }
    }
}
