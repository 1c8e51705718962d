/*
 * Finds private IPv4 addresses for sharing the server on the local network and manages a single
 * named Windows Firewall rule through netsh. Firewall reads the saved configuration, removes any
 * rule with that name, and adds a new one only when network access is enabled. ShareAddress picks,
 * from Addresses' ordered list, the first address the configuration allows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Web.Script.Serialization;

class NativeNetwork
{
    internal static bool PrivateIPv4(IPAddress address)
    {
        if (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) return false;
        byte[] bytes = address.GetAddressBytes();
        // Matches the private ranges 10/8, 172.16/12 and 192.168/16. For example, 172.31.x.x
        // passes and 172.32.x.x does not.
        return bytes[0]==10 || (bytes[0]==172 && bytes[1]>=16 && bytes[1]<=31) || (bytes[0]==192 && bytes[1]==168);
    }
    internal static string[] Addresses()
    {
        try {
            // Keeps interfaces that are up and are neither loopback nor tunnel. Those with a real
            // gateway come first, then those whose description lacks "virtual". Only private IPv4
            // addresses are kept, without duplicates.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                .OrderByDescending(n => n.GetIPProperties().GatewayAddresses.Any(g => !g.Address.Equals(IPAddress.Any)))
                .ThenBy(n => n.Description.IndexOf("virtual", StringComparison.OrdinalIgnoreCase) < 0 ? 0 : 1)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses.Select(a => a.Address))
                .Where(PrivateIPv4).Select(a => a.ToString()).Distinct().ToArray();
        }
        catch (NetworkInformationException) { return new string[0]; }
    }
    internal static string ShareAddress(Dictionary<string,object> config,string[] addresses)
    {
        // Returns an empty string when network access is off or no listed address is allowed.
        object enabled; if(!config.TryGetValue("network_enabled",out enabled)||!Convert.ToBoolean(enabled))return "";
        var allowed=((System.Collections.IEnumerable)config["hosts"]).Cast<object>().Select(x=>x.ToString()).ToArray();
        // Follows the order of addresses, not of hosts: if hosts lists only the second address,
        // the URL uses that one with the configured port.
        string address=Array.Find(addresses,x=>Array.Exists(allowed,v=>v==x));return address==null?"":"http://"+address+":"+config["port"];
    }
    internal static string FirewallArguments(string root, int port)
    {
        // Allows inbound TCP on the given port only for caddy.exe and only from the local subnet,
        // on both private and public profiles.
        return "advfirewall firewall add rule name=\"RenraRex Native - LAN\" dir=in action=allow program=\"" +
               Path.Combine(root, "caddy", "caddy.exe") +
               "\" protocol=TCP localport=" + port + " profile=private,public remoteip=localsubnet";
    }
    static int Run(string args)
    {
        using (var process = Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "netsh.exe"), args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true })) {
            // Both streams are drained asynchronously so netsh cannot block on a full output pipe
            // while this waits up to 30 seconds.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(30000)) throw new Exception("Le pare-feu Windows n’a pas répondu.");
            output.Wait(); error.Wait();
            return process.ExitCode;
        }
    }
    internal static void Firewall(string root, string data)
    {
        var config = NativeInstallPolicy.Read(Path.Combine(data, "native.json"));
        // Deletes by name first and ignores the exit code, so a missing rule is not an error and
        // repeated runs do not stack rules.
        Run("advfirewall firewall delete rule name=\"RenraRex Native - LAN\"");
        object enabled;
        if (config.TryGetValue("network_enabled", out enabled) && Convert.ToBoolean(enabled) &&
            Run(FirewallArguments(root, Convert.ToInt32(config["port"]))) != 0)
            throw new Exception("L’accès réseau doit être autorisé dans le pare-feu Windows pour les réseaux privé et public, sur le réseau local uniquement.");
    }
}
