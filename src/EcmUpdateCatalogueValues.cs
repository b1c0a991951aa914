using System.Collections.Generic;

namespace NORDALIN
{
    /// <summary>
    /// Update catalogue values
    /// </summary>
    public class EcmUpdateCatalogueValues
    {
        /// <summary>
        /// Id of the catalogue to update
        /// </summary>
        public string Id { get; set; }
        /// <summary>
        /// List of fields to update
        /// </summary>
        public List<EcmUpdateCatalogueValuesField>Fields { get; set; }
    }

    /// <summary>
    /// Update catalogue values field
    /// </summary>
    public class EcmUpdateCatalogueValuesField
    {
        /// <summary>
        /// The id of the field to update
        /// </summary>
        public string Id { get; set; }
        /// <summary>
        /// List of values to update it to
        /// </summary>
        public List<EcmValue> Values { get; set; }
    }
}
