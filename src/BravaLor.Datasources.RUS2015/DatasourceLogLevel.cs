/*
 * Log levels numbered 0 to 4, where Info is another name for Information.
 */
namespace BravaLor.Datasources.RUS2015
{
    public enum DatasourceLogLevel
    {
        Usertrace,
        Debug,
        Information,
        Info = Information,
        Warning,
        Error
    }
}
