/*
 * Decides whether existing company data in the data folder can be reused, and prepares a reinstall
 * around it. ValidateData is the shared gate: it returns false when there is no data at all,
 * returns true when configuration, database version, release marker and installation identity all
 * agree, and throws otherwise. Inspect and Prepare build on it for the setup tool, and the update
 * bootstrap calls it directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

class NativeInstallPolicy
{
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    internal static Dictionary<string, object> Read(string path)
    {
        // Shares ReadWrite and Delete so a file another process is writing can still be read. The
        // StreamReader detects a byte-order mark if one is present.
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        using (var reader = new StreamReader(stream, Encoding.UTF8, true))
            return Json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
    }

    internal static bool ValidateData(string data)
    {
        string path = Path.Combine(data, "native.json");
        if (!File.Exists(path)) {
            // A missing configuration with database or license folders present counts as an error,
            // not a fresh install.
            if (Directory.Exists(Path.Combine(data, "database")) || Directory.Exists(Path.Combine(data, "license")))
                throw new Exception("Des données sont présentes mais leur configuration manque. Elles sont conservées ; contactez l’assistance.");
            return false;
        }
        var config = Read(path);
        int port = Convert.ToInt32(config["port"]);
        // Port must be between 1024 and 65535, and format must be exactly 1.
        if (port < 1024 || port > 65535 || Convert.ToInt32(config["format"]) != 1)
            throw new Exception("La configuration existante n’est pas compatible. Les données sont conservées.");
        foreach (var item in new[] { "db_password", "redis_password", "secret_key", "installation_id" })
            if (!config.ContainsKey(item) || String.IsNullOrWhiteSpace(config[item].ToString()))
                throw new Exception("La configuration existante est incomplète. Les données sont conservées.");
        string version=Path.Combine(data,"database","PG_VERSION");
        // The database folder must report version 16 and carry the baseline-imported marker.
        if(!File.Exists(version)||File.ReadAllText(version).Trim()!="16"||!File.Exists(Path.Combine(data,"baseline-imported")))
            throw new Exception("Cette préparation de base est incomplète ou incompatible. Les données sont conservées ; contactez l’assistance.");
        string marker = Path.Combine(data, "prepared-release.json");
        string[] releases = { "2026.10.20261208.1", "2026.10.20261209.2", "2026.10.20261210.1", "2026.10.20261210.2", "2026.10.20261210.3","2026.10.20261211.1" };
        // The prepared release must be one of the listed builds or pass UpdatedDataCompatible.
        if (!File.Exists(marker)||(Array.IndexOf(releases,Read(marker)["release"].ToString())<0&&!UpdatedDataCompatible(data,Read(marker)["release"].ToString())))
            throw new Exception("Cette entreprise correspond à une autre version. Les données sont conservées ; contactez l’assistance.");
        string identity=Path.Combine(data,"license","installation.json");
        if(!File.Exists(identity)||Read(identity)["installation_id"].ToString()!=config["installation_id"].ToString())
            throw new Exception("L’identité de l’installation ne correspond pas. Les données sont conservées.");
        return true;
    }
    /// <summary>
    /// Accepts a release installed by the built-in updater. installed.json must name it, and
    /// active.json's sequence must equal the 8-digit field times 100 plus the build. For example,
    /// "2026.10.12345678.4" gives 1234567804. That sequence's release.json must name the same
    /// release and the expected engine.
    /// </summary>
    static bool UpdatedDataCompatible(string data,string release)
    {
        if(!Regex.IsMatch(release,@"^2026\.10\.\d{8}\.\d{1,2}$"))return false;
        string root=Path.Combine(data,"updates-private"),installed=Path.Combine(root,"installed.json"),active=Path.Combine(root,"active.json");
        if(!File.Exists(installed)||!File.Exists(active)||Read(installed)["release"].ToString()!=release)return false;
        long sequence=Convert.ToInt64(Read(active)["sequence"]);string[] parts=release.Split('.');
        if(sequence!=long.Parse(parts[2])*100+long.Parse(parts[3]))return false;
        string marker=Path.Combine(root,"releases",sequence.ToString(),"release.json");
        return File.Exists(marker)&&Read(marker)["release"].ToString()==release&&Read(marker)["engine"].ToString()=="windows-native-py312-pg16-v1";
    }

    /// <summary>
    /// A program already in root is an error. Otherwise the result is whether reusable data exists.
    /// </summary>
    internal static bool Inspect(string root, string data)
    {
        if (File.Exists(Path.Combine(root, "native-release.json")))
            throw new Exception("Le logiciel est déjà présent. Désinstallez uniquement le programme avant de le réinstaller ; conservez les données.");
        return ValidateData(data);
    }

    internal static void Prepare(string root, string data)
    {
        if (ValidateData(data)) {
            // Runs only for validated existing data. It points the program at localhost on the
            // saved port and marks the service stopped, writing UTF-8 without a byte-order mark.
            File.WriteAllText(Path.Combine(root, "connection.json"), Json.Serialize(new { url = "http://localhost:" + Read(Path.Combine(data, "native.json"))["port"] }), new UTF8Encoding(false));
            File.WriteAllText(Path.Combine(data, "service-status.json"), Json.Serialize(new { state = "stopped", message = "Le logiciel est réinstallé. Cliquez sur Démarrer pour retrouver votre entreprise.", progress = 0 }), new UTF8Encoding(false));
        }
    }
}
