using AddinsCommon;
using System.IO;

namespace NORDALIN
{
    /// <summary>
    /// A file based document saver
    /// </summary>
    public class DocumentSaver : Saver
    {
        /// <summary>
        /// File path
        /// </summary>
        private string FilePath { get; set; }

        /// <summary>
        /// The base class is given only the file name, while the full path is kept here so it can
        /// be copied from later.
        /// </summary>
        public DocumentSaver(string filePath, bool canDelete, IServerApi serverApi)
            : base(Path.GetFileName(filePath), canDelete, serverApi)
        {
            FilePath = filePath;
        }

        protected override string GetOriginalPath()
        {
            return FilePath;
        }

        /// <summary>
        /// Save the document as
        /// </summary>
        /// <param name="path">Path to save as</param>
        protected override void SaveCopyAs(string path)
        {
            // File.Copy is called without overwrite, so it throws if a file already exists at the
            // target path.
            File.Copy(GetOriginalPath(), path);
        }

        /// <summary>
        /// Close document
        /// </summary>
        protected override void CloseDocument()
        {
            // Nothing to close for a plain file
        }
    }
}
