/*
 * Installs bundled files into the program folder under one rule: either all of them land or the
 * earlier state is put back. Payload reads the embedded manifest and numbered resources and checks
 * each SHA-256 before returning name-to-bytes pairs. Apply validates the company data, refuses
 * while a backup, restore or update is pending, and checks that no target file is locked. It then
 * calls stop, saves the old files both in memory and under a unique recovery folder, writes the
 * new ones, and calls start. Target vets every relative name for both the install root and that
 * recovery folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

class NativeUpdateBootstrap
{
    /// <summary>
    /// Raises the serializer's length limit so larger manifests and status files can still be read.
    /// </summary>
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 8000000 };
    /// <summary>
    /// Maps a '/'-separated relative name to a full path under root, or throws. For example,
    /// "app/main.py" becomes root\app\main.py, while "../x", "/x", "a//b" (empty segments) and
    /// anything holding ':' are rejected before any path is built.
    /// </summary>
    internal static string Target(string root, string relative)
    {
        if (Path.IsPathRooted(relative) || relative.Contains(":") || relative.Split('/').Any(x => x == ".." || x == ""))
            throw new Exception("Chemin de mise à niveau invalide.");
        string file = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        // The trailing separator on the prefix stops a sibling folder whose name merely starts
        // with the root name from passing.
        if (!file.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new Exception("Le chemin sort du dossier du logiciel.");
        // Walks from the file's folder up to the root itself, which also matches this prefix, and
        // rejects any existing folder that is a reparse point. A junction could otherwise redirect
        // writes outside root.
        string cursor = Path.GetDirectoryName(file);
        while (cursor != null && cursor.StartsWith(Path.GetFullPath(root), StringComparison.OrdinalIgnoreCase))
        {
            if (Directory.Exists(cursor) && (File.GetAttributes(cursor) & FileAttributes.ReparsePoint) != 0)
                throw new Exception("Un lien de dossier empêche la mise à niveau sécurisée.");
            cursor = Path.GetDirectoryName(cursor);
        }
        return file;
    }

    // Locks are verified before the first overwrite. The service is stopped and restarted,
    // and the previous files are restored if any copy fails.
    internal static void Apply(string root, string data, Dictionary<string, byte[]> files, Action stop, Action start)
    {
        // Refuses to run unless a native install is already present in root.
        if (!File.Exists(Path.Combine(root, "native-release.json")))
            throw new Exception("L’installation Windows native est introuvable.");
        // Throws when the existing data is inconsistent. A folder with no data at all returns
        // false and does not stop the run.
        NativeInstallPolicy.ValidateData(data);
        string recoveryStatus = Path.Combine(data, "recovery", "status.json");
        if (File.Exists(recoveryStatus)) {
            var status = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(recoveryStatus));
            // A recovery status of "queued" or "running" means a backup or restore job is active,
            // so nothing is touched.
            if (status.TryGetValue("state", out object state) && (state.ToString() == "queued" || state.ToString() == "running"))
                throw new Exception("Une sauvegarde ou restauration est en cours. Attendez sa fin.");
        }
        if (File.Exists(Path.Combine(data, "updates", "maintenance")) ||
            File.Exists(Path.Combine(data, "recovery", "maintenance")) ||
            File.Exists(Path.Combine(data, "updates-private", "transaction.json")))
            throw new Exception("Attendez la fin de la sauvegarde, restauration ou mise à jour en cours.");
        if (File.Exists(Path.Combine(data, "updates-private", "active.json")))
            throw new Exception("Les mises à jour intégrées sont déjà actives. Utilisez Paramètres → Mises à jour.");
        // All lock checks finish before stop is called, so a locked file aborts the run with no
        // file changed. Opening with ReadWrite while sharing only Read fails with IOException if
        // another process holds the file open. The service executable is skipped here; it is only
        // replaced after stop.
        foreach (string name in files.Keys) {
            string target = Target(root, name);
            if (File.Exists(target) && name != "RenraRex-Service.exe") {
                try {
                    using (new FileStream(target, FileMode.Open, FileAccess.ReadWrite, FileShare.Read)) {}
                }
                catch (IOException) {
                    throw new Exception("Fermez les fenêtres RenraRex et Configuration et réseau, puis relancez ce programme. Aucun fichier n’a été modifié.");
                }
            }
        }
        // UTC timestamp plus a 32-hex-digit GUID gives each run its own backup folder.
        string backup = Path.Combine(data, "updates-private", "bootstrap-backups", DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N"));
        var existed = new Dictionary<string, bool>();
        var previous = new Dictionary<string, byte[]>();
        // Called outside the try, so a failing stop throws before anything is saved or written.
        stop.Invoke();
        try {
            foreach (string name in files.Keys) {
                string target = Target(root, name);
                // Records every target's prior state before any overwrite, so the rollback knows
                // whether to rewrite old bytes or delete a newly created file.
                existed[name] = File.Exists(target);
                if (existed[name]) {
                    previous[name] = File.ReadAllBytes(target);
                    string saved = Target(backup, name);
                    Directory.CreateDirectory(Path.GetDirectoryName(saved));
                    File.WriteAllBytes(saved, previous[name]);
                }
            }
            foreach (var item in files) {
                string target = Target(root, item.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.WriteAllBytes(target, item.Value);
            }
            start.Invoke();
        }
        catch {
            stop.Invoke();
            foreach (var item in existed) {
                string target = Target(root, item.Key);
                if (previous.TryGetValue(item.Key, out byte[] old)) File.WriteAllBytes(target, old);
                else if (!item.Value && File.Exists(target)) File.Delete(target);
            }
            start.Invoke();
            throw;
        }
    }

    /// <summary>
    /// Resource "PayloadN" belongs to the Nth manifest entry, so this relies on the manifest
    /// entries being enumerated in the order the resources were numbered.
    /// </summary>
    internal static Dictionary<string, byte[]> Payload()
    {
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        Dictionary<string, object> manifest;
        using (var input = assembly.GetManifestResourceStream("Manifest")) using (var reader = new StreamReader(input))
            manifest = Json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
        var result = new Dictionary<string, byte[]>();
        int index = 0;
        foreach (var item in manifest) {
            byte[] bytes;
            using (var input = assembly.GetManifestResourceStream("Payload" + index++))
            using (var memory = new MemoryStream()) {
                input.CopyTo(memory);
                bytes = memory.ToArray();
            }
            using (var digest = SHA256.Create()) {
                // Hashes are compared as lowercase hex with no dashes: bytes AB 01 become "AB-01",
                // then "ab01".
                string hash = BitConverter.ToString(digest.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
                if (hash != item.Value.ToString()) throw new Exception("Le programme de mise à niveau est corrompu.");
            }
            result.Add(item.Key, bytes);
        }
        return result;
    }
}
