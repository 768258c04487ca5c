// Stand-in for the Exchange server behind the EWS Managed API (not served by NuGet): the mailbox file named by EWS_MAILBOX.
using System;
using System.IO;
using System.Net;
using Newtonsoft.Json;

namespace Microsoft.Exchange.WebServices.Data
{
    internal class Mailbox
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public string EwsUrl { get; set; }
        public string UserDN { get; set; }
        public string InternalRpcClientServer { get; set; }
        public ExchangeServerInfo ServerVersion { get; set; }
        public ContactsFolder Contacts { get; set; }

        internal static Mailbox Read(WebCredentials Credentials)
        {
            var mailbox = JsonConvert.DeserializeObject<Mailbox>(File.ReadAllText(Environment.GetEnvironmentVariable("EWS_MAILBOX")));
            if (Credentials == null || Credentials.UserName != mailbox.UserName || Credentials.Password != mailbox.Password)
                throw new WebException("The remote server returned an error: (401) Unauthorized.");
            return mailbox;
        }
    }
}
