/*
 * The four kinds a field can have: name, string, phone or URL.
 */
namespace BravaLor.Datasources.RUS2015.Support
{
    public enum DatasourceFieldType
    {
        Name,
        String,
        Phone,
        Url
    }
}
