/*
 * Stand-in for the Windows Service Control Manager, compiled in place of System.ServiceProcess when
 * the build is not on Windows. Each service's state is one word in a file under the user's local
 * application data folder, services/<name>; a service with no file yet counts as running. Stop and
 * Start change the state at once.
 */
using System;
using System.IO;
using System.Threading;

namespace System.ServiceProcess
{
    internal enum ServiceControllerStatus { Stopped = 1, Running = 4 }

    internal class ServiceController : IDisposable
    {
        readonly string file;
        internal ServiceControllerStatus Status { get; private set; }

        internal ServiceController(string name)
        {
            file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "services", name);
            Refresh();
        }

        internal void Refresh()
        {
            Status = File.Exists(file) && File.ReadAllText(file).Trim() == "Stopped" ? ServiceControllerStatus.Stopped : ServiceControllerStatus.Running;
        }

        void Write(ServiceControllerStatus status)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, status.ToString());
        }

        internal void Stop() { Write(ServiceControllerStatus.Stopped); }

        internal void Start() { Write(ServiceControllerStatus.Running); }

        internal void WaitForStatus(ServiceControllerStatus status, TimeSpan timeout)
        {
            for (DateTime end = DateTime.UtcNow + timeout; ; Thread.Sleep(100)) {
                Refresh();
                if (Status == status) return;
                if (DateTime.UtcNow > end) throw new TimeoutException("Le service n’a pas atteint l’état " + status + ".");
            }
        }

        public void Dispose() { }
    }
}
