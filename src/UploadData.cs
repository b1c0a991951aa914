/*
 * Carries one document upload's fields, which UploadAsync forwards unchanged to
 * CreateDocumentAsync with a default cancellation token.
 */
using System;

namespace NORDALIN
{
    public class UploadData
    {
        public string FilePath { get; set; }
        public string FileName { get; set; }
        public string Name { get; set; }
        public string ParentId { get; set; }
        public string DefinitionId { get; set; }
        public bool Publish { get; set; }
        public bool CorporateValue { get; set; }
        public string Comment { get; set; }
        public string Catalogues { get; set; }
        /// <summary>
        /// Passed as-is to CreateDocumentAsync as the upload's progress callback.
        /// </summary>
        public Action<long, long> Progress { get; set; }
    }
}
