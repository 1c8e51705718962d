/*
 * Tests of NativeSetup's jobs (inspect, prepare, firewall, the action check) on temporary program
 * and data folders, then the data and network rules they rest on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Xunit;

/// <summary>
/// Helpers shared by both test files. Each folder gets a new GUID name under the temp folder, and
/// none is removed afterwards.
/// </summary>
internal static class Folders
{
    internal static string Make()
    {
        string path = Path.Combine(Path.GetTempPath(), "renrarex-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Creates missing parent folders first, so tests can write nested paths in one call.
    /// </summary>
    internal static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
    }

    /// <summary>A complete, consistent data folder with the given native.json extras and release.</summary>
    internal static string Data(string extra = "", string release = "2026.10.20261208.1")
    {
        // native.json and license/installation.json carry the same installation_id, id1, and
        // PG_VERSION says 16. ValidateDataRefusesInconsistentData breaks each of these in turn.
        string data = Make();
        Write(Path.Combine(data, "native.json"), "{\"port\":8080,\"format\":1,\"db_password\":\"a\",\"redis_password\":\"b\",\"secret_key\":\"c\",\"installation_id\":\"id1\"" + extra + "}");
        Write(Path.Combine(data, "database", "PG_VERSION"), "16\n");
        Write(Path.Combine(data, "baseline-imported"), "");
        Write(Path.Combine(data, "prepared-release.json"), "{\"release\":\"" + release + "\"}");
        Write(Path.Combine(data, "license", "installation.json"), "{\"installation_id\":\"id1\"}");
        return data;
    }
}

public class NativeSetupTests
{
    /// <summary>
    /// Walks four levels up from the test output folder to reach the stubs folder.
    /// </summary>
    static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs"));

    [Fact]
    public void InspectTellsNoDataFromReusableDataAndRefusesAnInstalledProgram()
    {
        string root = Folders.Make();
        // An empty data folder gives false and a complete one gives true. Once native-release.json
        // exists in the program folder, Inspect throws instead, with a message containing "déjà
        // présent".
        Assert.False(NativeInstallPolicy.Inspect(root, Folders.Make()));
        Assert.True(NativeInstallPolicy.Inspect(root, Folders.Data()));
        Folders.Write(Path.Combine(root, "native-release.json"), "{}");
        Assert.Contains("déjà présent", Assert.Throws<Exception>(() => NativeInstallPolicy.Inspect(root, Folders.Data())).Message);
    }

    [Fact]
    public void PrepareWritesConnectionAndStatusOnlyForValidData()
    {
        string root = Folders.Make(), data = Folders.Data();
        NativeInstallPolicy.Prepare(root, data);
        // The URL is localhost with port 8080, the port set in native.json.
        Assert.Equal("{\"url\":\"http://localhost:8080\"}", File.ReadAllText(Path.Combine(root, "connection.json")));
        Assert.Contains("\"state\":\"stopped\"", File.ReadAllText(Path.Combine(data, "service-status.json")));
        string empty = Folders.Make();
        // With an empty data folder, Prepare writes nothing to either folder.
        NativeInstallPolicy.Prepare(root = Folders.Make(), empty);
        Assert.Empty(Directory.GetFileSystemEntries(root));
        Assert.Empty(Directory.GetFileSystemEntries(empty));
    }

    [Fact]
    public void FirewallReplacesTheRuleAndReportsARefusal()
    {
        string rules = Path.Combine(Folders.Make(), "rules");
        // With the stubs folder first on PATH, programs looked up by name are found there before
        // any system copy. Both variables stay set for the rest of the test process.
        Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("NETSH_RULES", rules);
        string root = Folders.Make(), data = Folders.Data(",\"network_enabled\":true");
        NativeNetwork.Firewall(root, data);
        // Two calls still leave a single line, so Firewall replaces the named rule rather than
        // adding a second one.
        NativeNetwork.Firewall(root, data);
        string rule = Assert.Single(File.ReadAllLines(rules));
        Assert.Contains("name=RenraRex Native - LAN", rule);
        Assert.Contains("localport=8080", rule);
        Folders.Write(Path.Combine(data, "native.json"), "{\"port\":8080,\"network_enabled\":false}");
        NativeNetwork.Firewall(root, data);
        // With network_enabled false, the rule is removed and the rules file ends up empty.
        Assert.Empty(File.ReadAllLines(rules));
        Folders.Write(Path.Combine(data, "native.json"), "{\"port\":70000,\"network_enabled\":true}");
        // A port of 70000, above the TCP maximum of 65535, ends in an exception whose message
        // mentions the Windows firewall.
        Assert.Contains("pare-feu Windows", Assert.Throws<Exception>(() => NativeNetwork.Firewall(root, data)).Message);
    }

    [Fact]
    public void MissingOrUnknownActionExitsWithTenAndTheMessage()
    {
        // Main is a non-public static method, so it is reached through reflection, and its int
        // return value is the exit code.
        var main = typeof(NativeSetup).GetMethod("Main", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        var output = new StringWriter();
        // Console output stays redirected for the rest of the process, so both messages are
        // compared in order, with their line endings.
        Console.SetOut(output);
        // Running with no action and running with the unknown action "repair" both return 10.
        Assert.Equal(10, main.Invoke(null, new object[] { new string[0] }));
        Assert.Equal(10, main.Invoke(null, new object[] { new[] { "repair" } }));
        Assert.Equal("Action d’installation manquante." + Environment.NewLine + "Action d’installation inconnue." + Environment.NewLine, output.ToString());
    }

    [Fact]
    public void ValidateDataAcceptsOnlyTheReleaseTheBuiltInUpdaterInstalled()
    {
        string data = Folders.Data(release: "2026.10.12345678.4");
        Folders.Write(Path.Combine(data, "updates-private", "installed.json"), "{\"release\":\"2026.10.12345678.4\"}");
        // active.json's sequence 1234567804 matches the releases/1234567804 folder. Its
        // release.json must name the same release and the engine windows-native-py312-pg16-v1 for
        // the data to be accepted.
        Folders.Write(Path.Combine(data, "updates-private", "active.json"), "{\"sequence\":1234567804}");
        string marker = Path.Combine(data, "updates-private", "releases", "1234567804", "release.json");
        Folders.Write(marker, "{\"release\":\"2026.10.12345678.4\",\"engine\":\"windows-native-py312-pg16-v1\"}");
        Assert.True(NativeInstallPolicy.ValidateData(data));
        // The same release with a different engine is refused as another version.
        Folders.Write(marker, "{\"release\":\"2026.10.12345678.4\",\"engine\":\"other\"}");
        Assert.Contains("autre version", Assert.Throws<Exception>(() => NativeInstallPolicy.ValidateData(data)).Message);
        // Changing only the sequence, to 12345678004, so it no longer matches the
        // releases/1234567804 folder, is refused as well.
        Folders.Write(Path.Combine(data, "updates-private", "active.json"), "{\"sequence\":12345678004}");
        Assert.Contains("autre version", Assert.Throws<Exception>(() => NativeInstallPolicy.ValidateData(data)).Message);
    }

    [Fact]
    public void ValidateDataRefusesInconsistentData()
    {
        string data = Folders.Data();
        // A license identity of id2 against native.json's id1 is refused.
        Folders.Write(Path.Combine(data, "license", "installation.json"), "{\"installation_id\":\"id2\"}");
        Assert.Contains("identité", Assert.Throws<Exception>(() => NativeInstallPolicy.ValidateData(data)).Message);
        data = Folders.Data();
        // A database version of 15, where the data was built for 16, is reported as incompatible.
        Folders.Write(Path.Combine(data, "database", "PG_VERSION"), "15");
        Assert.Contains("incompatible", Assert.Throws<Exception>(() => NativeInstallPolicy.ValidateData(data)).Message);
        // A data folder holding only an empty database folder, with no native.json, is refused as
        // missing its configuration.
        data = Folders.Make();
        Directory.CreateDirectory(Path.Combine(data, "database"));
        Assert.Contains("configuration manque", Assert.Throws<Exception>(() => NativeInstallPolicy.ValidateData(data)).Message);
    }

    [Fact]
    public void ShareAddressFollowsTheAddressesAndIsEmptyWhenNothingIsAllowed()
    {
        var config = new Dictionary<string, object> { { "network_enabled", true }, { "port", 8080 }, { "hosts", new object[] { "192.168.1.9", "10.0.0.2" } } };
        Assert.Equal("http://10.0.0.2:8080", NativeNetwork.ShareAddress(config, new[] { "172.16.0.1", "10.0.0.2", "192.168.1.9" }));
        // No machine address appears in hosts, so the result is empty; with sharing turned off it
        // is empty even for an allowed address.
        Assert.Equal("", NativeNetwork.ShareAddress(config, new[] { "172.16.0.1" }));
        config["network_enabled"] = false;
        Assert.Equal("", NativeNetwork.ShareAddress(config, new[] { "10.0.0.2" }));
    }

    [Fact]
    public void PrivateIPv4KeepsOnlyThePrivateRanges()
    {
        foreach (string address in new[] { "10.1.2.3", "172.16.0.1", "172.31.255.1", "192.168.0.1" })
            Assert.True(NativeNetwork.PrivateIPv4(IPAddress.Parse(address)), address);
        foreach (string address in new[] { "11.0.0.1", "172.15.0.1", "172.32.0.1", "192.169.0.1", "fd00::1" })
            Assert.False(NativeNetwork.PrivateIPv4(IPAddress.Parse(address)), address);
    }
}
