using System.Collections.Generic;

namespace NORDALIN
{
    /// <summary>
    /// Batch upload parameters
    /// </summary>
    public class EcmBatchUploadParams
    {
        /// <summary>
        /// The list starts empty rather than null, so callers can add items straight away without
        /// creating it first.
        /// </summary>
        public EcmBatchUploadParams()
        {
            BatchItems = new List<System.Tuple<EcmUploadDocumentParams, EcmLinkParams>>();
        }

        /// <summary>
        /// List of individual upload and link items to create
        /// </summary>
        public List<System.Tuple<EcmUploadDocumentParams, EcmLinkParams>> BatchItems { get; set; } 
    }
}
