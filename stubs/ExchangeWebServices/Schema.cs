// Stand-in for the EWS Managed API (not served by NuGet): property definitions; the stub gives every property whatever the set asks.
using System.Collections.Generic;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum BasePropertySet
    {
        IdOnly,
        FirstClassProperties
    }

    public enum MapiPropertyType
    {
        Binary
    }

    public class PropertyDefinitionBase
    {
    }

    public class ExtendedPropertyDefinition : PropertyDefinitionBase
    {
        public ExtendedPropertyDefinition(int Tag, MapiPropertyType PropertyType)
        {
            this.Tag = Tag;
        }
        public int Tag { get; }
    }

    public static class ItemSchema
    {
        public static readonly PropertyDefinitionBase StoreEntryId = new PropertyDefinitionBase();
        public static readonly PropertyDefinitionBase WebClientReadFormQueryString = new PropertyDefinitionBase();
    }

    public static class FolderSchema
    {
        public static readonly PropertyDefinitionBase DisplayName = new PropertyDefinitionBase();
        public static readonly PropertyDefinitionBase TotalCount = new PropertyDefinitionBase();
    }

    public class PropertySet : List<PropertyDefinitionBase>
    {
        /// <summary>
        /// The base set is dropped in this stub; in the real API it decides which first-class
        /// properties are loaded along with the added ones.
        /// </summary>
        public PropertySet(BasePropertySet BasePropertySet, params PropertyDefinitionBase[] AdditionalProperties) : base(AdditionalProperties)
        {
        }
    }
}
