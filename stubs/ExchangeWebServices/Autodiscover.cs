// Stand-in for the EWS Managed API (not served by NuGet): autodiscover's user settings, read from the mailbox file.
using System;
using System.Collections.Generic;
using Microsoft.Exchange.WebServices.Data;

namespace Microsoft.Exchange.WebServices.Autodiscover
{
    public enum UserSettingName
    {
        UserDN,
        InternalRpcClientServer
    }

    public class GetUserSettingsResponse
    {
        public Dictionary<UserSettingName, object> Settings { get; } = new Dictionary<UserSettingName, object>();
    }

    public class AutodiscoverService
    {
        private string _domain;

        public AutodiscoverService(string Domain)
        {
            _domain = Domain;
        }
        public AutodiscoverService(string Domain, ExchangeVersion RequestedServerVersion) : this(Domain)
        {
        }

        public WebCredentials Credentials { get; set; }
        public bool EnableScpLookup { get; set; }
        public Func<string, bool> RedirectionUrlValidationCallback { get; set; }
        public bool PreAuthenticate { get; set; }
        public bool KeepAlive { get; set; }

        /// <summary>
        /// This stub ignores EnableScpLookup, PreAuthenticate, KeepAlive and the redirection
        /// callback. The real service uses them while it searches for and queries the autodiscover
        /// endpoint over the network.
        /// </summary>
        public GetUserSettingsResponse GetUserSettings(string UserSmtpAddress, params UserSettingName[] UserSettingNames)
        {
            var mailbox = Mailbox.Read(Credentials);
            if (_domain != new Uri(mailbox.EwsUrl).Authority || UserSmtpAddress != mailbox.UserName)
                throw new AutodiscoverLocalException("The Autodiscover service couldn't be located.");
            var response = new GetUserSettingsResponse();
            foreach (var name in UserSettingNames)
                response.Settings[name] = typeof(Mailbox).GetProperty(name.ToString()).GetValue(mailbox);
            return response;
        }
    }
}
