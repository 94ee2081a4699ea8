/*
 * Calls Services and ServiceOps in-process against per-test service files and reads the results
 * back from the file. The cases cover which services are listed and how, given a modules file that
 * turns some off. They also check that stopping all spares the database, that starting all
 * staggers its starts, and that a single restart ignores start mode.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace DsiTray.Tests
{
    public class ServiceTests : Sandbox
    {
        [Fact]
        public void FindListsKnownServicesInOrderAndLeavesOutUnlicensed()
        {
            // Spooler is not listed at all, and DSI_ANPR is dropped because the modules file sets
            // it false. The order does not follow the file, and the unknown DSI_extra comes last,
            // titled by its own name.
            WriteServices("DSI_extra Running Automatic", "postgresql-x64-15 Running Automatic", "DSI_alice Stopped Disabled",
                "DSI_ANPR Running Automatic", "DSI_app Stopped Manual", "Spooler Running Automatic");
            Directory.CreateDirectory(Path.Combine(Dir, "bin"));
            File.WriteAllText(Path.Combine(Dir, "bin", "tray_modules.json"), "{\"modules\": {\"DSI_ANPR\": false, \"DSI_app\": true}}");

            var found = Services.Find();
            Assert.Equal(new[] { "DSI_app", "DSI_alice", "postgresql-x64-15", "DSI_extra" }, found.Select(s => s.Name));
            Assert.Equal(new[] { "Веб-интерфейс", "Алиса", "База данных PostgreSQL", "DSI_extra" }, found.Select(s => s.Title));
            Assert.Equal(new[] { true, false, true, false }, found.Select(s => s.Core));
            Assert.Equal(new[] { "остановлена", "отключена", "работает", "работает" }, found.Select(Services.StateText));
        }

        [Fact]
        public void StopAllKeepsTheDatabaseRunning()
        {
            WriteServices("DSI_app Running Automatic", "DSI_handler Running Automatic", "DSI_ANPR Running Manual",
                "postgresql-x64-15 Running Automatic");
            Assert.Equal(0, ServiceOps.Run("stop", "all"));
            Assert.Equal(new[] { "Stopped", "Stopped", "Stopped", "Running" },
                new[] { "DSI_app", "DSI_handler", "DSI_ANPR", "postgresql-x64-15" }.Select(Status));
        }

        [Fact]
        public async Task StartAllStartsAutomaticServicesDatabaseAndReceiverFirst()
        {
            WriteServices("DSI_app Stopped Automatic", "DSI_handler Stopped Automatic", "DSI_ANPR Stopped Manual",
                "postgresql-x64-15 Stopped Automatic");
            Task<int> run = Task.Run(() => ServiceOps.Run("start", "all"));
            // ServiceOps pauses 5 s after it starts the event receiver.
            Thread.Sleep(2500);
            Assert.Equal(new[] { "Running", "Running", "Stopped" },
                new[] { "postgresql-x64-15", "DSI_handler", "DSI_app" }.Select(Status));
            Assert.Equal(0, await run);
            Assert.Equal("Running", Status("DSI_app"));
            Assert.Equal("Stopped", Status("DSI_ANPR"));
        }

        [Fact]
        public void RestartOfOneServiceStartsItWhateverItsStartMode()
        {
            WriteServices("DSI_ANPR Stopped Manual", "DSI_app Running Automatic");
            // DSI_ANPR is stopped and Manual, yet a restart must leave it running.
            Assert.Equal(0, ServiceOps.Run("restart", "DSI_ANPR"));
            Assert.Equal("Running", Status("DSI_ANPR"));
        }
    }
}
