/*
 * Builds a ready-to-call Exchange Web Services client from a URL, an optional proxy, a server
 * version and one of two ways to sign in. It also reads those same values from an application
 * configuration section. A caller takes the values from EWSDataProviderSettings.Settings, passes
 * them to the EWSDataProvider constructor and then issues calls through ServiceBinding. The
 * provider keeps no state beyond that one binding.
 */
using System;
using System.Configuration;
using System.Net;
using Sellalin.Exchange.Data.ews;

namespace Sellalin.Exchange.Data
{
    /// <summary>
    /// How the pages reach Exchange Web Services: as the signed-in user, or as the account that
    /// the settings name.
    /// </summary>
    public enum ConnectionType
    {
        UserImpersonation,
        ServiceAccount
    }

    /// <summary>
    /// An Exchange Web Services client set up for one request.
    /// </summary>
    public class EWSDataProvider
    {
        /// <summary>
        /// One binding per provider, created with it and handed out as is, so headers or settings
        /// changed through ServiceBinding affect every later call made with it.
        /// </summary>
        private readonly ExchangeServiceBinding serviceBinding = new ExchangeServiceBinding();

        public EWSDataProvider(ExchangeVersionType version, ConnectionType connectionType, string url, string proxyUrl,
                               string username, string password, string domain)
        {
            serviceBinding.Url = url;
            // The version header goes out with every operation, since each method of
            // ExchangeServiceBinding names RequestServerVersionValue as a SOAP header.
            serviceBinding.RequestServerVersionValue = new RequestServerVersion();
            serviceBinding.RequestServerVersionValue.Version = version;
            // A null or empty proxyUrl leaves Proxy unset on the binding.
            if (!String.IsNullOrEmpty(proxyUrl))
            {
                serviceBinding.Proxy = new WebProxy(proxyUrl);
            }
            if (ConnectionType.UserImpersonation == connectionType)
            {
                // Calls run as the current security context; username, password and domain are
                // then ignored.
                serviceBinding.UseDefaultCredentials = true;
            }
            else
            {
                // Any other value, that is ServiceAccount, uses the given account; nothing here
                // checks that the three parts are filled in.
                serviceBinding.Credentials = new NetworkCredential(username, password, domain);
            }
        }

        public ExchangeServiceBinding ServiceBinding
        {
            get { return serviceBinding; }
        }
    }

    /// <summary>
    /// Read once per AppDomain from the "sellalin.EWSDataProviderSettings" section.
    /// </summary>
    public class EWSDataProviderSettings : ConfigurationSection
    {
        /// <summary>
        /// Set once by the static constructor and never re-read, so every request shares this one
        /// instance.
        /// </summary>
        private static EWSDataProviderSettings settings;

        static EWSDataProviderSettings()
        {
            // A missing section, or one registered with another type so that the cast yields null,
            // falls back to an instance that holds only the default values declared below.
            settings = ConfigurationManager.GetSection("sellalin.EWSDataProviderSettings") as EWSDataProviderSettings;
            if (settings == null)
            {
                settings = new EWSDataProviderSettings();
            }
        }

        public static EWSDataProviderSettings Settings
        {
            get { return settings; }
        }

        [ConfigurationProperty("url", DefaultValue = "", IsRequired = false)]
        public string Url
        {
            get { return (string)this["url"]; }
        }

        [ConfigurationProperty("version", DefaultValue = ExchangeVersionType.Exchange2007_SP1, IsRequired = false)]
        public ExchangeVersionType Version
        {
            get { return (ExchangeVersionType)this["version"]; }
        }

        [ConfigurationProperty("connectionType", DefaultValue = ConnectionType.UserImpersonation, IsRequired = false)]
        public ConnectionType ConnectionType
        {
            get { return (ConnectionType)this["connectionType"]; }
        }

        [ConfigurationProperty("username", DefaultValue = "", IsRequired = false)]
        public string Username
        {
            get { return (string)this["username"]; }
        }

        [ConfigurationProperty("password", DefaultValue = "", IsRequired = false)]
        public string Password
        {
            get { return (string)this["password"]; }
        }

        [ConfigurationProperty("userDomain", DefaultValue = "", IsRequired = false)]
        public string UserDomain
        {
            get { return (string)this["userDomain"]; }
        }
    }
}
