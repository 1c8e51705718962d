/*
 * Tests of EnableNativeUpdates' job, the embedded payload installed by NativeUpdateBootstrap.Apply
 * on temporary folders, then the refusals, the rollback and the path check it rests on.
 */
extern alias updates;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using Bootstrap = updates::NativeUpdateBootstrap;

/// <summary>
/// Each test builds its own program folder with Installed and its own data folder with
/// Folders.Data, both under fresh temporary names, so no test sees another's files.
/// </summary>
public class EnableNativeUpdatesTests
{
    /// <summary>
    /// Makes a program folder that looks installed: the native-release.json marker plus app/main.py
    /// holding "old", the text each test reads back to see whether the old files survived.
    /// </summary>
    static string Installed()
    {
        string root = Folders.Make();
        Folders.Write(Path.Combine(root, "native-release.json"), "{}");
        Folders.Write(Path.Combine(root, "app", "main.py"), "old");
        return root;
    }

    [Fact]
    public void ApplyInstallsTheEmbeddedPayloadWithTheServiceStoppedAndABackup()
    {
        var payload = Bootstrap.Payload();
        // Keys are relative names with forward slashes, and ordinal sorting gives a fixed order
        // for the comparison, with the uppercase service name before "app".
        Assert.Equal(new[] { "RenraRex-Service.exe", "app/main.py" }, payload.Keys.OrderBy(x => x, StringComparer.Ordinal));
        string root = Installed(), data = Folders.Data();
        var calls = new List<string>();
        // Stop and start are passed as delegates, so the test records their order instead of
        // touching a real service.
        Bootstrap.Apply(root, data, payload, () => calls.Add("stop"), () => calls.Add("start"));
        Assert.Equal(new[] { "stop", "start" }, calls);
        foreach (var item in payload)
            Assert.Equal(item.Value, File.ReadAllBytes(Path.Combine(root, item.Key)));
        // Exactly one backup folder must appear under updates-private/bootstrap-backups. It holds
        // app/main.py with the old text but no service executable, because the program folder had
        // none before the update.
        string backup = Assert.Single(Directory.GetDirectories(Path.Combine(data, "updates-private", "bootstrap-backups")));
        Assert.Equal("old", File.ReadAllText(Path.Combine(backup, "app", "main.py")));
        Assert.False(File.Exists(Path.Combine(backup, "RenraRex-Service.exe")));
    }

    [Fact]
    public void ApplyRefusesBeforeStoppingWhileAnotherJobIsPending()
    {
        var files = new Dictionary<string, byte[]> { { "app/main.py", new byte[] { 1 } } };
        // Each case breaks one precondition: no installed marker, an update job already active, a
        // recovery whose state is running, or a maintenance flag.
        var cases = new Action<string, string>[] {
            (root, data) => File.Delete(Path.Combine(root, "native-release.json")),
            (root, data) => Folders.Write(Path.Combine(data, "updates-private", "active.json"), "{}"),
            (root, data) => Folders.Write(Path.Combine(data, "recovery", "status.json"), "{\"state\":\"running\"}"),
            (root, data) => Folders.Write(Path.Combine(data, "updates", "maintenance"), ""),
        };
        foreach (var prepare in cases) {
            string root = Installed(), data = Folders.Data();
            prepare(root, data);
            // The stop delegate throws InvalidOperationException, and Assert.Throws<Exception>
            // matches only that exact type. A refusal that came after stopping would therefore
            // fail the test, which shows Apply refuses before it stops anything.
            Assert.Throws<Exception>(() => Bootstrap.Apply(root, data, files, () => throw new InvalidOperationException("stop"), () => { }));
            Assert.Equal("old", File.ReadAllText(Path.Combine(root, "app", "main.py")));
        }
    }

    [Fact]
    public void ApplyPutsTheOldFilesBackWhenStartFails()
    {
        string root = Installed(), data = Folders.Data();
        var files = new Dictionary<string, byte[]> { { "app/main.py", new byte[] { 1 } }, { "app/new.py", new byte[] { 2 } } };
        var calls = new List<string>();
        // Start fails only when it is the second recorded call, the one right after the first
        // stop. The later start, after the rollback's stop, succeeds.
        Action start = () => { calls.Add("start"); if (calls.Count == 2) throw new TimeoutException("start"); };
        Assert.Throws<TimeoutException>(() => Bootstrap.Apply(root, data, files, () => calls.Add("stop"), start));
        // The expected order is stop, the failing start, a second stop for the rollback, then a
        // start that runs the old files again.
        Assert.Equal(new[] { "stop", "start", "stop", "start" }, calls);
        Assert.Equal("old", File.ReadAllText(Path.Combine(root, "app", "main.py")));
        // The rollback also removes files the payload added, not only the ones it replaced.
        Assert.False(File.Exists(Path.Combine(root, "app", "new.py")));
    }

    [Fact]
    public void ApplyKeepsTheReadErrorAndRestartsWhenTheServiceFileIsStillLocked()
    {
        string root = Installed(), data = Folders.Data(), service = Path.Combine(root, "RenraRex-Service.exe");
        Folders.Write(service, "old");
        var files = new Dictionary<string, byte[]> { { "app/main.py", new byte[] { 1 } }, { "RenraRex-Service.exe", new byte[] { 2 } } };
        var calls = new List<string>();
        // FileShare.None holds the service file open exclusively, so Apply cannot read it, and the
        // IOException reaches the caller unchanged.
        using (new FileStream(service, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Assert.Throws<IOException>(() => Bootstrap.Apply(root, data, files, () => calls.Add("stop"), () => calls.Add("start")));
        // Two stops but only one start, with main.py still old, means the error came before any
        // file was replaced and the service was started once again.
        Assert.Equal(new[] { "stop", "stop", "start" }, calls);
        Assert.Equal("old", File.ReadAllText(Path.Combine(root, "app", "main.py")));
        Assert.Equal("old", File.ReadAllText(service));
    }

    [Fact]
    public void TargetRefusesNamesLeavingTheProgramFolder()
    {
        string root = Folders.Make();
        Assert.Equal(Path.Combine(root, "app", "main.py"), Bootstrap.Target(root, "app/main.py"));
        // A parent step, an empty segment and a drive prefix must each be refused.
        foreach (string name in new[] { "../x", "a//b", "c:x" })
            Assert.Throws<Exception>(() => Bootstrap.Target(root, name));
    }
}
