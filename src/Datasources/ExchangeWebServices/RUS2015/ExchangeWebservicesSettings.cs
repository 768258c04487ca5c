namespace BravaLor.Datasources.ExchangeWebServices.RUS2015
{
    /// <summary>
    /// Deserialized from the datasource settings JSON. Url is replaced with the resolved endpoint
    /// before the object is serialized back.
    /// </summary>
    public class ExchangeWebservicesSettings
    {
        /// <summary>
        /// Username with format: domain\username (example\user) or username@domain (user@example)
        /// </summary>
        public string UserName
        {
            get; set;
        }
        /// <summary>
        /// Password
        /// </summary>
        public string Password
        {
            get; set;
        }
        /// <summary>
        /// Endpoint I.e. "https://example.com/ews/exchange.asmx"
        /// </summary>
        public string Url
        {
            get; set;
        }
        /// <summary>
        /// AutoDiscoverUrl
        /// </summary>
        public string AutoDiscoverUrl
        {
            get; set;
        }
    }
}
