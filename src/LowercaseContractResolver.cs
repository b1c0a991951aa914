using Newtonsoft.Json.Serialization;

namespace NORDALIN
{
    /// <summary>
    /// Contract resolver for json serialization
    /// </summary>
    public class LowercaseContractResolver : DefaultContractResolver
    {
        /// <summary>
        /// Every JSON property name is lowercased entirely, so "ParentId" is written as "parentid"
        /// and not in camel case.
        /// </summary>
        protected override string ResolvePropertyName(string propertyName)
        {
            // ToLowerInvariant, so the name is the same whatever the machine's culture (a Turkish
            // culture would turn the I of "Id" into a dotless i).
            return propertyName.ToLowerInvariant();
        }
    }
}
