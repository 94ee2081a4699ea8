/*
 * Builds the list of DS-integration services on this machine as snapshots of name, display title,
 * main-page flag, status and start mode. Find walks the Known table in its order and maps the
 * postgresql row to the first installed service whose name starts with postgresql. It drops
 * services marked unlicensed, then appends every other DSI_ service, using its own name as the
 * title. StateText turns a snapshot's status into the user-facing Russian word.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;
using System.Text.RegularExpressions;

namespace DsiTray
{
    class Svc
    {
        public string Name;       // имя службы в реестре
        public string Title;      // понятное имя для пользователя
        public bool Core;         // показывается на главной
        public ServiceControllerStatus Status;
        public ServiceStartMode StartMode;
    }

    static class Services
    {
        // службы в порядке запуска/остановки
        static readonly string[,] Known = new string[,] {
            { "DSI_app",        "Веб-интерфейс",            "1" },
            { "DSI_handler",    "Приём событий с терминалов", "1" },
            { "DSI_timetracker","Расчёт рабочего времени",  "1" },
            { "DSI_ANPR",       "Автоконтроль",             "0" },
            { "DSI_watchbot",   "Telegram-бот",             "0" },
            { "DSI_alice",      "Алиса",                    "0" },
            { "postgresql",     "База данных PostgreSQL",   "1" },
        };

        // службы без действующей лицензии (tray_modules.json при запуске)
        static HashSet<string> Unlicensed()
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string f = Path.Combine(Settings.Root(), "bin\\tray_modules.json");
                if (!File.Exists(f)) return set;
                // Picks every "name": false pair by pattern instead of parsing JSON; true entries
                // and anything else are ignored. A missing file or read error gives an empty set,
                // so nothing is hidden.
                foreach (Match m in Regex.Matches(File.ReadAllText(f, System.Text.Encoding.UTF8), "\"([^\"]+)\"\\s*:\\s*false"))
                    set.Add(m.Groups[1].Value);
            }
            catch (Exception) { }
            return set;
        }

        public static List<Svc> Find()
        {
            var all = new Dictionary<string, ServiceController>(StringComparer.OrdinalIgnoreCase);
            ServiceController database = null;
            foreach (ServiceController s in ServiceController.GetServices())
            {
                all[s.ServiceName] = s;
                // Keeps the first match in GetServices order, so only one of several PostgreSQL
                // installs is shown.
                if (database == null && s.ServiceName.StartsWith("postgresql", StringComparison.OrdinalIgnoreCase)) database = s;
            }

            var list = new List<Svc>();
            HashSet<string> unlicensed = Unlicensed();
            for (int i = 0; i < Known.GetLength(0); i++)
            {
                string name = Known[i, 0];
                ServiceController sc;
                if (name == "postgresql")
                    sc = database;                  // имя по умолчанию зависит от версии — берём найденное
                else if (!all.TryGetValue(name, out sc)) continue;
                if (sc == null) continue;
                if (unlicensed.Contains(sc.ServiceName)) continue;
                list.Add(Make(sc, Known[i, 1], Known[i, 2] == "1"));
                // The unlicensed set doubles as a seen set here, so the DSI_ pass below does not
                // list a Known service twice.
                unlicensed.Add(sc.ServiceName);
            }
            foreach (var sc in all.Values)                  // прочие службы DS
                if (sc.ServiceName.StartsWith("DSI_", StringComparison.OrdinalIgnoreCase)
                    && !unlicensed.Contains(sc.ServiceName))
                    list.Add(Make(sc, sc.ServiceName, false));
            // Make has already copied status and start type, so the returned list does not depend
            // on these controllers.
            foreach (var sc in all.Values) sc.Dispose();
            return list;
        }

        static Svc Make(ServiceController sc, string title, bool core)
        {
            var s = new Svc { Name = sc.ServiceName, Title = title, Core = core };
            try { s.Status = sc.Status; s.StartMode = sc.StartType; }
            catch (Exception) { s.Status = ServiceControllerStatus.Stopped; }
            return s;
        }

        public static string StateText(Svc s)
        {
            switch (s.Status)
            {
                case ServiceControllerStatus.Running: return "работает";
                case ServiceControllerStatus.StartPending: return "запускается";
                case ServiceControllerStatus.StopPending: return "останавливается";
                case ServiceControllerStatus.Paused: return "приостановлена";
                // Stopped and the continue- or pause-pending states land here; a Disabled start
                // mode is reported instead of plain stopped.
                default: return s.StartMode == ServiceStartMode.Disabled ? "отключена" : "остановлена";
            }
        }
    }
}
