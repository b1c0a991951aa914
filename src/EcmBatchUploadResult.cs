using System;

namespace NORDALIN
{
    /// <summary>
    /// Batch upload result
    /// </summary>
    public class EcmBatchUploadResult
    {
        /// <summary>
        /// The upload and link items that the client submitted
        /// </summary>
        public Tuple<EcmUploadDocumentParams, EcmLinkParams> BatchItem { get; set; }

        /// <summary>
        /// Whether the service created the item and link or not
        /// </summary>
        public bool Succeeded { get; set; }

        /// <summary>
        /// The id of the newly created document if successful
        /// </summary>
        public string NewDocumentId { get; set; }

        /// <summary>
        /// If it failed the exception
        /// </summary>
        public Exception Exception { get; set; }
    }
}
