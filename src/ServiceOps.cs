/*
 * Carries out stop, start and restart on one named service or on every listed one ("all"), reached
 * through the --svc launch mode without a window. Restart is a stop pass followed by a start pass
 * over the same target. For "all", the stop pass skips the database, stops the web service first
 * and the event receiver last. The start pass covers only automatic services, with the database
 * first and the receiver right after it. The first failure ends the remaining work, shows a
 * message box and returns 1.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;

namespace DsiTray
{
    // выполнение команд над службами — от имени админа, без окна
    static class ServiceOps
    {
        /// <summary>
        /// Upper bound for each wait on a status change; on timeout WaitForStatus throws, and Run
        /// turns that into its error box.
        /// </summary>
        static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);

        public static int Run(string op, string target)
        {
            try
            {
                bool all = target == "all";
                var names = new List<string>();
                if (all)
                    foreach (var s in Services.Find()) names.Add(s.Name);
                else
                    names.Add(target);

                if (op == "stop" || op == "restart")
                {
                    var order = new List<string>(names);
                    if (all)
                    {
                        // The database keeps running, so a restart of all starts it only if it was
                        // already stopped.
                        order.RemoveAll(n => n.StartsWith("postgresql", StringComparison.OrdinalIgnoreCase));
                        MoveTo(order, "DSI_app", 0);           // веб — первым
                        MoveTo(order, "DSI_handler", order.Count);
                    }
                    foreach (string n in order) Stop(n);
                }
                if (op == "start" || op == "restart")
                {
                    if (all)
                    {
                        var order = new List<string>();
                        foreach (var s in Services.Find())
                            if (s.StartMode == ServiceStartMode.Automatic) order.Add(s.Name);
                        int dbIndex = order.FindIndex(n => n.StartsWith("postgresql", StringComparison.OrdinalIgnoreCase));
                        // Example: automatic list app, handler, timetracker, postgresql gives
                        // dbIndex 3; the database moves to 0, then DSI_handler to 1, giving
                        // postgresql, handler, app, timetracker.
                        if (dbIndex > 0) { string dbName = order[dbIndex]; order.RemoveAt(dbIndex); order.Insert(0, dbName); }
                        MoveTo(order, "DSI_handler", dbIndex < 0 ? 0 : 1);   // сразу после базы данных
                        foreach (string n in order)
                        {
                            Start(n);
                            if (n == "DSI_handler") Thread.Sleep(5000);   // терминалы ждут, когда поднимется приём
                        }
                    }
                    else Start(target);
                }
                return 0;
            }
            catch (Exception e)
            {
                MessageBox.Show("Не удалось выполнить команду для службы " +
                    (target == "all" ? "" : target + " ") + ":\n\n" + e.Message,
                    "DS-integration", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        static void MoveTo(List<string> list, string name, int index)
        {
            int at = list.IndexOf(name);
            if (at < 0) return;
            list.RemoveAt(at);
            // Clamped because the list is one shorter after removal, so asking for index Count
            // puts the name last.
            list.Insert(Math.Min(index, list.Count), name);
        }

        static void Stop(string name)
        {
            using (var sc = new ServiceController(name))
            {
                if (sc.Status == ServiceControllerStatus.Stopped) return;
                if (sc.Status != ServiceControllerStatus.StopPending) sc.Stop();
                sc.WaitForStatus(ServiceControllerStatus.Stopped, Wait);
            }
        }

        static void Start(string name)
        {
            using (var sc = new ServiceController(name))
            {
                if (sc.Status == ServiceControllerStatus.Running) return;
                if (sc.Status == ServiceControllerStatus.StopPending)
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, Wait);
                if (sc.Status != ServiceControllerStatus.StartPending) sc.Start();
                // For every other service, the call blocks until Running or until the 60-second
                // wait expires.
                if (name != "DSI_alice" && name != "DSI_watchbot")      // запуск этих служб не ждём
                    sc.WaitForStatus(ServiceControllerStatus.Running, Wait);
            }
        }
    }
}
