namespace NORDALIN
{
    /// <summary>
    /// ECM upload document parameters
    /// </summary>
    public class EcmUploadDocumentParams
    {
        /// <summary>
        /// Folder id to create the document in
        /// </summary>
        /// <param name="parentId">The folder id to create the document in</param>
        /// <param name="filePath">The file to upload</param>
        public EcmUploadDocumentParams(string parentId, string filePath)
        {
            // Only the folder and the file are required; every other field can be left at its
            // default.
            ParentId = parentId;
            FilePath = filePath;
        }

        /// <summary>
        /// File path of document to upload
        /// </summary>
        public string FilePath { get; set; }
        
        /// <summary>
        /// Folder id to create the document in
        /// </summary>
        public string ParentId { get; set; }
        
        /// <summary>
        /// Document name if given
        /// </summary>
        public string Name { get; set; }
        
        /// <summary>
        /// Document catalogue definition Id
        /// </summary>
        public string DefinitionId { get; set; }
        
        /// <summary>
        /// Add corporate value to document indicator
        /// </summary>
        public bool CorporateValue { get; set; }
        
        /// <summary>
        /// Publish indicator
        /// </summary>
        public bool Publish { get; set; }
        
        /// <summary>
        /// Version comment
        /// </summary>
        public string Comment { get; set; }
        
        /// <summary>
        /// Document catalogues
        /// </summary>
        public string Catalogues { get; set; }
    }
}
