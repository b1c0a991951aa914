namespace NORDALIN
{
    /// <summary>
    /// ECM release document parameters
    /// </summary>
    public class EcmReleaseDocumentVersionParams
    {
        /// <summary>
        /// Path of the file
        /// </summary>
        /// <param name="filePath">The file full path</param>
        public EcmReleaseDocumentVersionParams(string filePath)
        {
            // No check is made on the path here, so a null or missing file is only found when the
            // release runs.
            FilePath = filePath;
        }
        /// <summary>
        /// File path
        /// </summary>
        public string FilePath { get; set; }
        /// <summary>
        /// Add corporate value to document indicator
        /// </summary>
        public bool PublishAddCorporateValue { get; set; }
        /// <summary>
        /// Approval comment
        /// </summary>
        public string ApprovalComment { get; set; }
        /// <summary>
        /// Publish indicator
        /// </summary>
        public bool Publish { get; set; }
        /// <summary>
        /// Add corporate value indicator
        /// </summary>
        public bool CorporateValue { get; set; }
        /// <summary>
        /// Submit for approval indicator
        /// </summary>
        public bool SubmitApproval { get; set; }
        /// <summary>
        /// Version comment
        /// </summary>
        public string VersionComment { get; set; }
    }
}
