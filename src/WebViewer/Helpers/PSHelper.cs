/*
 * Runs Windows networking cmdlets, each in a new PowerShell instance. They read connection
 * profiles, change a profile's network category, and add a static IPv4 address to an interface.
 * Results are matched to adapters by interface alias or instance ID. Errors that PowerShell raises
 * as exceptions go to the caller.
 */
using lib.ecl4.connect.Models;
using System;
using System.Linq;
using System.Management.Automation;

namespace ecl4.connect.Helpers
{
    static class PSHelper
    {
        public static NetworkAdapter[] GetNetworkFWAdapters()
        {
            // Maps each returned profile to a NetworkAdapter using its InstanceID, InterfaceAlias
            // and NetworkCategory properties. Enum.Parse throws if the category text names no
            // NetworkCategory member. A null property value throws when ToString is called on it.
            return PowerShell.Create()
                        .AddCommand("Get-NetConnectionProfile")
                        .Invoke()
                        .Where(r => r != null)
                        .Select(r => new NetworkAdapter()
                        {
                            Id = (r.Properties["InstanceID"].Value).ToString(),
                            InterfaceName = (r.Properties["InterfaceAlias"].Value).ToString(),
                            NetworkCategory = (lib.ecl4.connect.Enums.NetworkCategory)Enum.Parse(typeof(lib.ecl4.connect.Enums.NetworkCategory), r.Properties["NetworkCategory"].Value.ToString()),
                        }).ToArray();

        }

        public static void SetNetworkCategory(string alias, lib.ecl4.connect.Enums.NetworkCategory category)
        {
            // Passes the enum member's name as the category text, so only names the cmdlet accepts
            // can succeed.
            PowerShell.Create()
                .AddCommand("Set-NetConnectionProfile")
                .AddParameter("InterfaceAlias", alias)
                .AddParameter("NetworkCategory", category.ToString())
                .Invoke();
        }

        internal static void TryAddIP(string alias, string ip, string mask = "24")
        {
            // The mask argument is a prefix length, not a dotted mask. The default "24" means
            // 255.255.255.0.
            PowerShell.Create()
                .AddCommand("New-NetIPAddress")
                .AddParameter("InterfaceAlias", alias)
                .AddParameter("PrefixLength", mask)
                .AddParameter("IPAddress", ip)
                .Invoke();
        }
    }
}
