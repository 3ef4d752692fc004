// Stand-in for the vendor's web proxy module ProxyAssembly, which cannot be had here. It holds the
// members the workstation sets (Util.SetProxy, ProxyCredentials) and serves them as a web proxy,
// as a <system.net><defaultProxy><module type="ProxyAssembly.MyProxy, ProxyAssembly"/> would use it.
using System;
using System.Net;
using System.Security;

namespace ProxyAssembly
{
    public class MyProxy : IWebProxy
    {
        public static bool IsProxyBypass { get; set; }
        public static string ProxyCertStore { get; set; }
        public static string ProxyDomain { get; set; }
        public static string ProxyPassword { get; set; }
        public static string ProxyUrl { get; set; }
        public static string ProxyUser { get; set; }
        public static SecureString PW { get; set; }
        public static bool UseConfig { get; set; }

        private ICredentials _credentials;

        /// <summary>
        /// The user, password and domain the workstation set; null when no user is set.
        /// </summary>
        public ICredentials Credentials
        {
            get { return _credentials ?? (string.IsNullOrEmpty(ProxyUser) ? null : new NetworkCredential(ProxyUser, PW, ProxyDomain)); }
            set { _credentials = value; }
        }

        public Uri GetProxy(Uri destination)
        {
            return IsBypassed(destination) ? destination : new Uri(ProxyUrl);
        }

        /// <summary>
        /// Every address bypasses the proxy when bypass is set or no proxy address is given.
        /// </summary>
        public bool IsBypassed(Uri host)
        {
            return IsProxyBypass || string.IsNullOrEmpty(ProxyUrl);
        }
    }
}
