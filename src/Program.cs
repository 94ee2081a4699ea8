/*
 * Entry point that runs either as a helper or as the tray itself. The first argument picks a
 * helper mode: --svc passes an operation and a target to ServiceOps.Run, --fake-svc only sleeps,
 * and --selftest writes a report. A normal launch copies the executable to LocalAppData and
 * restarts from that copy with --from pointing back to the original. The copy then takes a named
 * mutex and runs TrayApp, and a later launch that finds the same mutex exits with 0.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;

namespace DsiTray
{
    static class Program
    {
        const string MutexName = @"Local\DSI_tray";
        const string CopyName = "dsi_tray_run.exe";

        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length >= 3 && args[0] == "--svc") return ServiceOps.Run(args[1], args[2]);
            if (args.Length >= 2 && args[0] == "--fake-svc")   // тестовый имитатор службы
            {
                // The argument is a number of seconds; int.Parse throws on anything else.
                Thread.Sleep(int.Parse(args[1]) * 1000);
                return 0;
            }
            if (args.Length >= 2 && args[0] == "--selftest") return SelfTest(args[1]);

            // после обновления ждём, пока завершится старый экземпляр
            var waitPid = Arg(args, "--wait-pid");
            if (waitPid != null)
            {
                // Waits at most 15 seconds; a missing process, a bad number or any other error is
                // ignored and startup continues.
                try { Process.GetProcessById(int.Parse(waitPid)).WaitForExit(15000); }
                catch (Exception) { }
            }

            bool demo = HasArg(args, "--demo-menu");
            // The demo menu gets its own mutex name, so a demo tray and a normal tray can run side
            // by side.
            string mutexName = MutexName + (demo ? "_demo" : "");
            Mutex existing;
            // Early exit before any copying; the later new Mutex still checks createdNew for two
            // launches that pass this point together.
            if (Mutex.TryOpenExisting(mutexName, out existing))
            {
                existing.Dispose();
                return 0;
            }

            // из LocalAppData не устаревает, если каталог установки приложения уже заменили
            string self = Application.ExecutablePath;
            string from = Arg(args, "--from");
            // A launch that already carries --from is the copy, so it never copies again; if
            // copying fails, the original runs in place.
            if (from == null && !HasArg(args, "--no-copy"))
            {
                string copy = MakeCopy(self);
                if (copy != null)
                {
                    Process.Start(new ProcessStartInfo(copy, "--from \"" + self + "\"" + (demo ? " --demo-menu" : "")) { UseShellExecute = false });
                    return 0;
                }
            }

            bool first;
            using (var mutex = new Mutex(true, mutexName, out first))
            {
                if (!first) return 0;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new TrayApp(from, demo));
            }
            return 0;
        }

        static string MakeCopy(string self)
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DS-integration");
                Directory.CreateDirectory(dir);
                string copy = Path.Combine(dir, CopyName);
                File.Copy(self, copy, true);
                return copy;
            }
            catch (Exception) { return null; }
        }

        public static string Arg(string[] args, string name)
        {
            // The loop stops one short of the end because a name needs a value after it:
            // {"--from"} alone gives null.
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == name) return args[i + 1];
            return null;
        }

        public static bool HasArg(string[] args, string name)
        {
            return Array.IndexOf(args, name) >= 0;
        }

        // самопроверка --selftest <файл>
        static int SelfTest(string outFile)
        {
            var lines = new List<string>();
            lines.Add("web=" + Settings.WebUrl());
            lines.Add("logs=" + Settings.LogsDir());
            lines.Add("version=" + Settings.Version());
            foreach (var s in Services.Find())
                lines.Add(s.Name + " | " + s.Title + " | core=" + s.Core + " | " + Services.StateText(s));
            File.WriteAllLines(outFile, lines.ToArray(), System.Text.Encoding.UTF8);

            System.Drawing.Icon logo = TrayApp.LoadLogo();
            TrayApp.WithDot(logo, TrayApp.Green).ToBitmap().Save(outFile + ".ok.png");
            TrayApp.WithDot(logo, TrayApp.Red).ToBitmap().Save(outFile + ".bad.png");
            return 0;
        }
    }
}
