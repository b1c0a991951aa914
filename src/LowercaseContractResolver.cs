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
            // ToLower uses the current culture, so the same property name can come out differently
            // on machines with different culture settings.
            return propertyName.ToLower();
        }
    }
}
