/*
 * Turns a service address into a netsh urlacl command line. The digits after the address's last
 * colon become the port and the text after them becomes the path. An empty address, or one without
 * a positive port, gives a fixed placeholder.
 */
using System;

namespace Backups.Utils
{
    public static class NetshUtil
    {
        private const string invalidAddress = "{invalid address}";

        public static string GetNetShUrl(string serviceName)
        {
            if (string.IsNullOrEmpty(serviceName))
            {
                return invalidAddress;
            }

            int iDigits = serviceName.LastIndexOf(':') + 1;
            if (iDigits > 0)
            {
                int iEnd = iDigits;
                for (; iEnd < serviceName.Length && Char.IsDigit(serviceName[iEnd]); iEnd++)
                {
                }

                int port = 0;
                int.TryParse(serviceName.Substring(iDigits, iEnd - iDigits), out port);

                if (port > 0)
                {
                    var relative = serviceName.Substring(iEnd);
                    return string.Format("netsh http add urlacl url=http://+:{0}{1} user=DOMAIN\\username", port, relative);
                }
            }

            return invalidAddress;
        }
    }
}
