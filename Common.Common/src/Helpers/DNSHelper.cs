/*
 * Reports the local machine's network identity and connectivity: the first IPv4 address resolved
 * for the host name, and whether the Windows wininet connection check reports a connection. Both
 * members swallow failures and return a neutral value, an empty string or false, instead of
 * throwing.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Common.Common.Generics;

namespace Common.Common.Helpers
{
    public class DNSHelper : Singleton<DNSHelper>
    {
        [DllImport("wininet.dll", CharSet = CharSet.Auto)]
        public static extern bool InternetGetConnectedState(ref InternetConnectionState_e lpdwFlags, int dwReserved);

        /// <summary>
        /// Resolves the local host name and returns the first InterNetwork (IPv4) address. IPv6
        /// entries are skipped. The result is an empty string when no IPv4 address exists or
        /// resolution throws.
        /// </summary>
        public string GetIpAddress()
        {
            var result = string.Empty;
            try
            {
                foreach (var ip in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
                {
                    if (ip.AddressFamily != AddressFamily.InterNetwork)
                        continue;
                    result = ip.ToString();
                    break;
                }
            }
            catch
            {
            }

            return result;
        }

        [Flags]
        public enum InternetConnectionState_e
        {
            INTERNET_CONNECTION_MODEM = 0x1,
            INTERNET_CONNECTION_LAN = 0x2,
            INTERNET_CONNECTION_PROXY = 0x4,
            INTERNET_RAS_INSTALLED = 0x10,
            INTERNET_CONNECTION_OFFLINE = 0x20,
            INTERNET_CONNECTION_CONFIGURED = 0x40
        }

        public bool IsConnectedInternet
        {
            get
            {
                try
                {
                    InternetConnectionState_e flags = 0;
                    // Only the call's boolean result is used, and the flags it writes back are
                    // discarded. Any exception from the native call, such as wininet.dll not being
                    // loadable, yields false.
                    return InternetGetConnectedState(ref flags, 0);
                }
                catch
                {
                    return false;
                }
            }
        }
    }
}
