/*
 * Serves as the command-line setup step, taking exactly one action: inspect, prepare or firewall.
 * Inspect exits with 2 when reusable data exists and 0 when there is none. Prepare reuses data and
 * refreshes the firewall rule when a configuration exists. Any failure exits with 10.
 */
using System;
using System.IO;

class NativeSetup
{
    static int Main(string[] args)
    {
        try {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "RenraRex Native");
            string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RenraRex");
            if (args.Length != 1) throw new Exception("Action d’installation manquante.");
            if (args[0] == "inspect") return NativeInstallPolicy.Inspect(root, data) ? 2 : 0;
            if (args[0] == "prepare") { NativeInstallPolicy.Prepare(root, data); if (File.Exists(Path.Combine(data,"native.json"))) NativeNetwork.Firewall(root, data); return 0; }
            if (args[0] == "firewall") { NativeNetwork.Firewall(root, data); return 0; }
            throw new Exception("Action d’installation inconnue.");
        }
        catch (Exception exception) {
            // Only plain Exception messages are printed; other exception types get a generic
            // message.
            Console.WriteLine(exception.GetType() == typeof(Exception) ? exception.Message : "La préparation de l’installation a échoué. Les données existantes sont conservées.");
            return 10;
        }
    }
}
