using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// The tests share environment variables, the registry and the services file.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DsiTray.Tests
{
    /// <summary>
    /// A fresh install root and services file for each test, through DSI_UPDATE_ROOT and
    /// DSI_SERVICES, removed afterwards.
    /// </summary>
    public abstract class Sandbox : IDisposable
    {
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "dsi_tray_" + Guid.NewGuid().ToString("N"));
        readonly string services;

        protected Sandbox()
        {
            Directory.CreateDirectory(Dir);
            services = Path.Combine(Dir, "services.txt");
            Environment.SetEnvironmentVariable("DSI_SERVICES", services);
            Environment.SetEnvironmentVariable("DSI_UPDATE_ROOT", Dir);
        }

        public virtual void Dispose()
        {
            Environment.SetEnvironmentVariable("DSI_SERVICES", null);
            Environment.SetEnvironmentVariable("DSI_UPDATE_ROOT", null);
            Directory.Delete(Dir, true);
        }

        protected void WriteServices(params string[] lines) { File.WriteAllLines(services, lines); }

        protected string Status(string name)
        {
            return File.ReadAllLines(services).Select(l => l.Split(' ')).Single(f => f[0] == name)[1];
        }

        /// <summary>Starts the built program as its user does, with DSI_TRAY_DEMO_CLICK set when click is.</summary>
        protected Process Launch(string click, params string[] args)
        {
            var psi = new ProcessStartInfo(typeof(Settings).Assembly.Location, string.Join(" ", args)) { UseShellExecute = false };
            if (click != null) psi.EnvironmentVariables["DSI_TRAY_DEMO_CLICK"] = click;
            return Process.Start(psi);
        }
    }
}
