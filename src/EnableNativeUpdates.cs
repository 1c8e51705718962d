/*
 * Runs a windowed helper that asks the user to confirm, then passes the standard Program Files and
 * ProgramData paths, the verified payload, and service stop/start callbacks to
 * NativeUpdateBootstrap.Apply. The outcome is reported in a message box.
 */
using System;
using System.IO;
using System.ServiceProcess;
using System.Windows.Forms;

class EnableNativeUpdates
{
    /// <summary>
    /// Waits up to 110 seconds for the stop. WaitForStatus throws on timeout, so Apply aborts
    /// before any file is written.
    /// </summary>
    static void Stop()
    {
        using (var service = new ServiceController("RenraRexNative")) {
            service.Refresh();
            if (service.Status != ServiceControllerStatus.Stopped) {
                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(110));
            }
        }
    }

    /// <summary>
    /// Starts the service only if it is fully stopped, then waits up to 30 seconds for it to run.
    /// </summary>
    static void Start()
    {
        using (var service = new ServiceController("RenraRexNative")) {
            service.Refresh();
            if (service.Status == ServiceControllerStatus.Stopped) {
                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            }
        }
    }

    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        try {
            if (MessageBox.Show("Activer les mises à jour intégrées de RenraRex Windows ?\n\nTerminez les saisies en cours. Le serveur sera redémarré. L’entreprise, les documents et la licence seront conservés. Le mode manuel restera activé par défaut.", "RenraRex — Mises à jour Windows", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) return;
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "RenraRex Native");
            string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RenraRex");
            // Payload is evaluated before Apply runs, so a corrupted bundle fails before the
            // service is touched.
            NativeUpdateBootstrap.Apply(root, data, NativeUpdateBootstrap.Payload(), Stop, Start);
            MessageBox.Show("Les mises à jour intégrées sont en place.\n\nAttendez le démarrage de RenraRex, puis ouvrez Paramètres → Mises à jour. Vous pourrez choisir le mode manuel ou programmer les mises à jour. Rechargez la page pour afficher la nouvelle interface.", "RenraRex", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception exception) {
            // Every failure, including a rollback that rethrows, is shown as the exception text
            // plus a fixed warning.
            MessageBox.Show(exception.Message + "\n\nNe supprimez pas les données. Contactez l’assistance si le message persiste.", "RenraRex", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
