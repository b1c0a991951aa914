namespace NORDALIN
{
    /// <summary>
    /// ECM link parameters
    /// </summary>
    public class EcmLinkParams
    {
        /// <summary>
        /// Contructor for Ecm link parameters
        /// </summary>
        /// <param name="sourceDocumentId">The source of the link</param>
        /// <param name="linkTypeId">Type of the link to create</param>
        /// <param name="system">system flag</param>
        public EcmLinkParams(string sourceDocumentId, string linkTypeId, bool system)
        {
            // No checks are made here, so empty ids are only found by whoever uses these values.
            SourceDocumentId = sourceDocumentId;
            LinkTypeId = linkTypeId;
            // This property named System hides the System namespace inside this class, so code
            // here must write global::System to reach it.
            System = system;
        }

        /// <summary>
        /// Source document to link onto
        /// </summary>
        public string SourceDocumentId { get; set; }
        
        /// <summary>
        /// Link type to use
        /// </summary>
        public string LinkTypeId { get; set; }

        /// <summary>
        /// System indicator
        /// </summary>
        public bool System { get; set; }
    }
}
