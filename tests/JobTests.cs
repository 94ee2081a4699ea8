/*
 * Runs the built program as its own process against a services file written for each test, and
 * judges it by the files it writes or changes. The self-test must write a report of settings and
 * services plus two icons, whose lower-right area is sampled for green and red. The demo-menu runs
 * click one item and either wait for exit or poll the services file.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using Xunit;

namespace DsiTray.Tests
{
    /// <summary>The built program run as a process under the display that xvfb-run gives.</summary>
    public class JobTests : Sandbox
    {
        [Fact]
        public void SelfTestWritesSettingsServicesAndIcons()
        {
            WriteServices("DSI_app Running Automatic", "postgresql-x64-15 Stopped Automatic");
            string report = Path.Combine(Dir, "report.txt");
            Process p = Launch(null, "--selftest", report);
            Assert.True(p.WaitForExit(60000));
            Assert.Equal(0, p.ExitCode);
            // The logs path sits under Dir because Sandbox points DSI_UPDATE_ROOT there, and the
            // services are listed with title, core flag and state text.
            Assert.Equal(new[] {
                "web=http://127.0.0.1:8089/", "logs=" + Path.Combine(Dir, "logs"), "version=",
                "DSI_app | Веб-интерфейс | core=True | работает",
                "postgresql-x64-15 | База данных PostgreSQL | core=True | остановлена" }, File.ReadAllLines(report));
            // Samples the pixel at three quarters of each side, for example (24, 24) in a 32 px
            // icon.
            using (var ok = new Bitmap(report + ".ok.png"))
                Assert.Equal(TrayApp.Green.ToArgb(), ok.GetPixel(ok.Width * 3 / 4, ok.Height * 3 / 4).ToArgb());
            using (var bad = new Bitmap(report + ".bad.png"))
                Assert.Equal(TrayApp.Red.ToArgb(), bad.GetPixel(bad.Width * 3 / 4, bad.Height * 3 / 4).ToArgb());
        }

        [Fact]
        public void DemoMenuExitEndsTheProgram()
        {
            WriteServices("DSI_app Running Automatic", "postgresql-x64-15 Running Automatic");
            Process p = Launch("Выход", "--demo-menu", "--no-copy");
            Assert.True(p.WaitForExit(60000));
            Assert.Equal(0, p.ExitCode);
        }

        [Fact]
        public void DemoMenuStartAllRunsTheHelper()
        {
            // The Manual service is expected to stay stopped, since starting all only brings up
            // automatic services.
            WriteServices("DSI_app Stopped Automatic", "DSI_ANPR Stopped Manual", "postgresql-x64-15 Stopped Automatic");
            Process p = Launch("Запустить все службы", "--demo-menu", "--no-copy");
            try
            {
                // Waits up to 60 s for DSI_app, which starts last. The process is killed whether
                // or not the wait succeeds, so it never outlives the test.
                DateTime end = DateTime.Now.AddSeconds(60);
                while (Status("DSI_app") != "Running" && DateTime.Now < end) Thread.Sleep(250);
            }
            finally { p.Kill(); }
            Assert.Equal("Running", Status("DSI_app"));
            Assert.Equal("Running", Status("postgresql-x64-15"));
            Assert.Equal("Stopped", Status("DSI_ANPR"));
        }
    }
}
