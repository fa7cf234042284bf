/*
 * Adds an inbound Windows Firewall block rule for one remote address by running netsh from the
 * system folder, but only when UseFirewallBlock is set. The process is started but not waited on,
 * so the caller sees only a failure to launch it, not the rule's result.
 */
using System;
using System.IO;
using System.Net;

namespace ValmeFen
{
    static class FirewallManager
    {
        internal static void BlockIP(string ipAddress)
        {
            var settings = new ValmeFen.Properties.Settings();
            if (settings.UseFirewallBlock)
            {
                IPAddress parsedAddress;
                // The address is concatenated into the netsh argument line, so only strings that
                // parse as an IP address get that far.
                if (!IPAddress.TryParse(ipAddress, out parsedAddress))
                {
                    return;
                }
                var systemPath = Environment.GetFolderPath(Environment.SpecialFolder.System);
                var netshPath = Path.Combine(systemPath, "netsh.exe");
                var netshArgs = " advfirewall firewall add rule name=\"RDP bruteforce attempt - block ip " + ipAddress + "\" action=block dir=in remoteip=" + ipAddress;
                System.Diagnostics.Process.Start(netshPath, netshArgs);
            }
        }
    }
}
