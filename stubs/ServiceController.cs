// Stand-in for the Windows service manager where Windows is missing, compiled by DsiTray.csproj
// in place of the framework's System.ServiceProcess. The services live in the text file that the
// environment variable DSI_SERVICES names, one line a service: "name status startmode", such as
// "DSI_app Running Automatic". Every read goes to the file, since the tray and its helper are
// separate processes. With the variable unset or the file missing there are no services.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus { Stopped = 1, StartPending, StopPending, Running, ContinuePending, PausePending, Paused }

    public enum ServiceStartMode { Boot, System, Automatic, Manual, Disabled }

    public class ServiceController : IDisposable
    {
        public ServiceController(string name) { ServiceName = name; }

        public string ServiceName { get; private set; }

        public ServiceControllerStatus Status
        {
            get { return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), Fields()[1], true); }
        }

        public ServiceStartMode StartType
        {
            get { return (ServiceStartMode)Enum.Parse(typeof(ServiceStartMode), Fields()[2], true); }
        }

        public void Start()
        {
            // The manager refuses to start a disabled service.
            if (StartType == ServiceStartMode.Disabled)
                throw new InvalidOperationException("Cannot start service " + ServiceName + ": it is disabled.");
            Write(ServiceControllerStatus.Running);
        }

        public void Stop() { Write(ServiceControllerStatus.Stopped); }

        public void WaitForStatus(ServiceControllerStatus desired, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            while (Status != desired)
            {
                if (DateTime.UtcNow >= end) throw new TimeoutException("Service " + ServiceName + " did not reach " + desired + " in time.");
                Thread.Sleep(250);
            }
        }

        public static ServiceController[] GetServices()
        {
            var list = new List<ServiceController>();
            foreach (string line in Lines())
            {
                string[] f = Split(line);
                if (f != null) list.Add(new ServiceController(f[0]));
            }
            return list.ToArray();
        }

        public void Dispose() { }

        static string Path() { return Environment.GetEnvironmentVariable("DSI_SERVICES"); }

        static string[] Lines()
        {
            string path = Path();
            return string.IsNullOrEmpty(path) || !File.Exists(path) ? new string[0] : File.ReadAllLines(path);
        }

        // Lines other than "name status startmode" are not services.
        static string[] Split(string line)
        {
            string[] f = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            return f.Length == 3 ? f : null;
        }

        bool Mine(string[] f)
        {
            return f != null && string.Equals(f[0], ServiceName, StringComparison.OrdinalIgnoreCase);
        }

        string[] Fields()
        {
            string[] lines = Lines();
            return Split(lines[Find(lines)]);
        }

        int Find(string[] lines)
        {
            for (int i = 0; i < lines.Length; i++)
                if (Mine(Split(lines[i]))) return i;
            throw new InvalidOperationException("Service " + ServiceName + " was not found.");
        }

        void Write(ServiceControllerStatus status)
        {
            string[] lines = Lines();
            int at = Find(lines);
            string[] f = Split(lines[at]);
            lines[at] = f[0] + " " + status + " " + f[2];
            File.WriteAllLines(Path(), lines);
        }
    }
}
