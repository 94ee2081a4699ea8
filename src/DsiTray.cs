/*
 * Shows a notification-area icon that polls a set of Windows services every three seconds, colours
 * the icon by whether the core services are running, and offers a context menu to start, stop or
 * restart them. Service commands relaunch this same executable elevated with "--svc op target".
 * While that process runs, the affected services are marked pending and all commands are disabled,
 * and its exit clears that state and refreshes. The menu is rebuilt from scratch on every opening,
 * while a 400 ms live timer only repaints existing items and closes the menu once another process
 * has held the foreground for over 600 ms. A 30-second watch relaunches the watched file when it
 * changes. Theme supplies light or dark colours, chosen by an environment variable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Windows.Forms;

namespace DsiTray {
    internal class TrayApp : ApplicationContext {
        /// <summary>
        /// Green and Red colour the tray icon's dot; Gray marks the state where no services were
        /// found.
        /// </summary>
        public static readonly Color Green = Theme.Hex("#00a884");
        public static readonly Color Red = Theme.Hex("#ef4444");
        private static readonly Color Gray = Theme.Hex("#718096");
        /// <summary>
        /// Keys must match the op strings passed to Command, which indexes both maps directly, so
        /// an unknown op would throw KeyNotFoundException. OpNames gives a row's pending label;
        /// AllNames gives the header text during an all-services command.
        /// </summary>
        private static readonly Dictionary<string, string> OpNames = new Dictionary<string, string>{ { "start", "запуск" }, { "stop", "остановка" }, { "restart", "перезапуск" } };
        private static readonly Dictionary<string, string> AllNames = new Dictionary<string, string>{ { "start", "Запуск всех служб" }, { "stop", "Остановка всех служб" }, { "restart", "Перезапуск всех служб" } };

        private readonly NotifyIcon icon;
        private readonly ContextMenuStrip menu;
        /// <summary>
        /// Replaced wholesale by each successful Refresh; it stays empty until Services.Find first
        /// succeeds.
        /// </summary>
        private List<Svc> services = new List<Svc>();
        /// <summary>
        /// Status seen by the previous Refresh, keyed by service name, so a Running-to-Stopped
        /// transition can be detected.
        /// </summary>
        private readonly Dictionary<string, ServiceControllerStatus> lastStatus = new Dictionary<string, ServiceControllerStatus>();
        private readonly System.Windows.Forms.Timer poll;
        private readonly System.Windows.Forms.Timer watch;
        private readonly string original;
        private readonly DateTime originalStamp;
        /// <summary>
        /// Stop balloons are suppressed until this time: 90 s after a command starts, then 15 s
        /// after it exits.
        /// </summary>
        private DateTime quietUntil = DateTime.MinValue;
        private readonly Icon iconOk, iconBad, iconNone;
        /// <summary>
        /// Keyed by service name and rebuilt by BuildMenu, so ApplyState can update the items
        /// already in the menu.
        /// </summary>
        private readonly Dictionary<string, Row> rows = new Dictionary<string, Row>();
        private readonly List<ToolStripMenuItem> allItems = new List<ToolStripMenuItem>();
        /// <summary>
        /// Items whose click should leave the menu open; KeepOpen reads the result through
        /// keepOpen.
        /// </summary>
        private readonly HashSet<ToolStripItem> commandItems = new HashSet<ToolStripItem>();
        /// <summary>
        /// Number of command processes still running; any nonzero value disables every command and
        /// suppresses balloons.
        /// </summary>
        private int busy;
        /// <summary>
        /// Service name to pending label for services affected by a running command.
        /// </summary>
        private readonly Dictionary<string, string> pending = new Dictionary<string, string>();
        private string pendingAll;
        private HeaderItem header;
        private readonly System.Windows.Forms.Timer live;
        /// <summary>
        /// Drives the 1-to-3 dot animation and a Refresh on every second live tick, i.e. every 800
        /// ms.
        /// </summary>
        private int liveTick = 0;
        /// <summary>
        /// While now is before this, focus loss does not close the menu; Command sets it to
        /// MaxValue, then to 1.5 s ahead.
        /// </summary>
        private DateTime holdUntil = DateTime.MinValue;
        /// <summary>
        /// When another process was first seen in the foreground; MaxValue means it has not been
        /// seen.
        /// </summary>
        private DateTime notForeground = DateTime.MaxValue;
        private bool keepOpen = false;
        private readonly bool demo;
        private Theme theme;
        private MenuRenderer renderer;

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);

        /// <summary>
        /// A service's top-level menu item plus its three command sub-items.
        /// </summary>
        private class Row {
            public ToolStripMenuItem Item, Start, Stop, Restart;
        }

        /// <summary>
        /// A null original disables file watching; if the file is missing, originalStamp stays at
        /// its default.
        /// </summary>
        public TrayApp(string original, bool demoMenu) {
            this.original = original;
            demo = demoMenu;
            if (original != null && File.Exists(original)) originalStamp = File.GetLastWriteTimeUtc(original);
            Icon baseIcon = LoadLogo();
            iconOk = WithDot(baseIcon, Green);
            iconBad = WithDot(baseIcon, Red);
            iconNone = WithDot(baseIcon, Gray);

            menu = new ContextMenuStrip();
            menu.ShowImageMargin = true;
            menu.Font = new Font("Segoe UI", 9f);
            // Refreshing and then rebuilding on every opening makes the menu reflect the current
            // service list and theme.
            menu.Opening += delegate(object s, System.ComponentModel.CancelEventArgs e) { Refresh(); BuildMenu(); e.Cancel = false; };
            // Resetting notForeground keeps a stale timestamp from closing the newly opened menu.
            menu.Opened += delegate { MenuRenderer.Round(menu); notForeground = DateTime.MaxValue; live.Start(); };
            menu.Closed += delegate { live.Stop(); };
            // Records whether the clicked item is a command, so KeepOpen can cancel the close that
            // the click causes.
            menu.ItemClicked += delegate(object s, ToolStripItemClickedEventArgs e) { keepOpen = commandItems.Contains(e.ClickedItem); };
            menu.Closing += KeepOpen;
            live = new System.Windows.Forms.Timer { Interval = 400 };
            live.Tick += delegate { LiveTick(); };
            icon = new NotifyIcon();
            icon.Icon = iconNone;
            icon.Text = "DS-integration";
            icon.ContextMenuStrip = menu;
            icon.Visible = true;
            // Calls NotifyIcon's non-public ShowContextMenu through reflection, so a left click
            // shows the same menu as a right click. If the method is not found, a left click does
            // nothing.
            icon.MouseUp += delegate(object s, MouseEventArgs e) {
                if (e.Button == MouseButtons.Left) {
                    MethodInfo mi = typeof(NotifyIcon).GetMethod("ShowContextMenu", BindingFlags.Instance | BindingFlags.NonPublic);
                    if (mi != null) mi.Invoke(icon, null);
                }
            };
            icon.DoubleClick += delegate { OpenWeb(""); };

            // Polls regardless of whether the menu is open, so the icon and balloons stay current.
            poll = new System.Windows.Forms.Timer { Interval = 3000 };
            poll.Tick += delegate { Refresh(); };
            poll.Start();
            watch = new System.Windows.Forms.Timer { Interval = 30000 };
            watch.Tick += delegate { WatchOriginal(); };
            if (original != null) watch.Start();
            Refresh();
            // After 1.5 s, shows the menu offset from the centre of the primary working area and
            // opens the first submenu. It then clicks the top-level item whose text equals
            // DSI_TRAY_DEMO_CLICK, if that variable is set.
            if (demoMenu) {
                System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 1500 };
                t.Tick += delegate {
                    t.Stop();
                    Rectangle area = Screen.PrimaryScreen.WorkingArea;
                    menu.Show(new Point(area.Left + area.Width / 2 - 150, area.Top + area.Height / 2 - 250));
                    foreach (ToolStripItem item in menu.Items) {
                        ToolStripMenuItem mi = item as ToolStripMenuItem;
                        if (mi != null && mi.HasDropDownItems) { mi.Select(); mi.ShowDropDown(); break; }
                    }
                    string click = Environment.GetEnvironmentVariable("DSI_TRAY_DEMO_CLICK");
                    if (click != null) {
                        foreach (ToolStripItem item in menu.Items) {
                            if (item.Text == click) { item.PerformClick(); break; }
                        }
                    }
                };
                t.Start();
            }
        }

        /// <summary>
        /// Loads the embedded "disys.ico" at the system small-icon size, and falls back to the
        /// stock application icon if the resource is absent.
        /// </summary>
        public static Icon LoadLogo() {
            Size size = SystemInformation.SmallIconSize;
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("disys.ico")) {
                if (stream != null) return new Icon(stream, size);
            }
            return SystemIcons.Application;
        }

        /// <summary>
        /// Draws the logo and then a dot that fills the lower-right quarter: a white disc with a
        /// coloured disc inset by the rim width. At 16 px, d = 8 and ring = 1, so the white disc is
        /// 8x8 at (8,8) and the coloured disc is 6x6 at (9,9).
        /// </summary>
        public static Icon WithDot(Icon logo, Color color) {
            Size size = SystemInformation.SmallIconSize;
            using (Bitmap bmp = new Bitmap(size.Width, size.Height)) {
                using (Graphics g = Graphics.FromImage(bmp)) {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    g.DrawIcon(logo, new Rectangle(0, 0, size.Width, size.Height));
                    float d = size.Width * 0.5f;
                    float ring = Math.Max(1f, size.Width / 16f);
                    RectangleF rect = new RectangleF(size.Width - d, size.Height - d, d, d);
                    using (SolidBrush rim = new SolidBrush(Color.White)) g.FillEllipse(rim, rect);
                    rect.Inflate(-ring, -ring);
                    using (SolidBrush brush = new SolidBrush(color)) g.FillEllipse(brush, rect);
                }
                return Icon.FromHandle(bmp.GetHicon());
            }
        }

        /// <summary>
        /// A centred disc half the icon width, used as a menu item image. The caller owns the
        /// bitmap, which BuildMenu and ApplyState dispose when they replace it.
        /// </summary>
        private static Bitmap Dot(Color color) {
            int size = SystemInformation.SmallIconSize.Width;
            Bitmap bmp = new Bitmap(size, size);
            using (Graphics g = Graphics.FromImage(bmp)) {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                float d = size * 0.5f;
                using (SolidBrush brush = new SolidBrush(color)) g.FillEllipse(brush, (size - d) / 2f, (size - d) / 2f, d, d);
            }
            return bmp;
        }

        /// <summary>
        /// text selects the darker text variant of a colour. Any status other than running or
        /// pending counts as a failure, unless the service is disabled, in which case it is muted.
        /// This relies on theme, which BuildMenu sets before ApplyState can run.
        /// </summary>
        private Color StatusColor(Svc s, bool text) {
            switch (s.Status) {
                case ServiceControllerStatus.Running: return text ? theme.SuccessText : theme.Success;
                case ServiceControllerStatus.StartPending:
                case ServiceControllerStatus.StopPending: return text ? theme.WarningText : theme.Warning;
                default: return s.StartMode == ServiceStartMode.Disabled ? theme.Muted : (text ? theme.DangerText : theme.Danger);
            }
        }

        private void Refresh() {
            // If the lookup throws, the previous list, icon and tooltip stay as they were.
            try { services = Services.Find(); } catch (Exception) { return; }
            List<string> down = new List<string>();
            foreach (Svc s in services) {
                if (s.Core && s.Status != ServiceControllerStatus.Running) down.Add(s.Title);
                ServiceControllerStatus before;
                // Fires only for a core service seen Running on the previous poll and Stopped now,
                // outside the quiet window and with no command in flight. A service's first
                // observation has no earlier status, so it never triggers a balloon.
                if (s.Core && lastStatus.TryGetValue(s.Name, out before) && before == ServiceControllerStatus.Running && s.Status == ServiceControllerStatus.Stopped && DateTime.Now > quietUntil && busy == 0)
                    icon.ShowBalloonTip(8000, "DS-integration", "Остановилась служба «" + s.Title + "»", ToolTipIcon.Warning);
                lastStatus[s.Name] = s.Status;
            }
            // An empty list gets the gray icon and skips the healthy and failing cases.
            if (services.Count == 0) { icon.Icon = iconNone; SetTip("DS-integration: службы не найдены"); return; }
            if (down.Count == 0) { icon.Icon = iconOk; SetTip("DS-integration: все службы работают"); } else {
                icon.Icon = iconBad;
                SetTip("DS-integration: не работает " + string.Join(", ", down.ToArray()));
            }
        }

        // Подсказка иконки ограничена 63 символами.
        private void SetTip(string text) {
            // Keeps the result within 63 characters: a 70-character text becomes its first 60
            // characters plus "...".
            icon.Text = text.Length > 63 ? text.Substring(0, 60) + "..." : text;
        }

        private void BuildMenu() {
            // Disposes the dot images of the old top-level items before clearing them.
            foreach (ToolStripItem item in menu.Items) if (item.Image != null) item.Image.Dispose();
            menu.Items.Clear();
            rows.Clear();
            allItems.Clear();
            commandItems.Clear();
            theme = Theme.Current();
            renderer = new MenuRenderer(theme);
            menu.Renderer = renderer;
            header = new HeaderItem(theme, Settings.Version());
            menu.Items.Add(header);

            Update update = Update.Available();
            if (update != null) menu.Items.Add(new ToolStripMenuItem("Доступна версия " + update.Ver + " · " + update.BuildNo, Dot(theme.Accent), delegate { OpenWeb("license"); }) { Tag = "accent", ToolTipText = "Обновить - в веб-интерфейсе, страница «Лицензия»" });

            ToolStripMenuItem open = new ToolStripMenuItem("Открыть веб-интерфейс", null, delegate { OpenWeb(""); });
            open.Font = new Font(menu.Font, FontStyle.Bold);
            open.Tag = "primary";
            menu.Items.Add(open);
            menu.Items.Add(new ToolStripSeparator());

            // Each row's delegates capture their own loop variable s, since C# foreach gives a
            // fresh variable per iteration.
            foreach (Svc s in services) {
                Row r = new Row();
                r.Item = new ToolStripMenuItem(s.Title);
                Style(r.Item.DropDown);
                r.Start = Cmd("Запустить", delegate { Command("start", s.Name, null); });
                r.Stop = Cmd("Остановить", delegate {
                    // Only core services ask for confirmation; StopWarning supplies the
                    // consequence for that service.
                    string warn = s.Core ? "Остановить службу «" + s.Title + "»?\n\nПока она остановлена, " + StopWarning(s.Name) : null;
                    Command("stop", s.Name, warn);
                });
                r.Restart = Cmd("Перезапустить", delegate { Command("restart", s.Name, null); });
                r.Item.DropDownItems.Add(r.Start);
                r.Item.DropDownItems.Add(r.Stop);
                r.Item.DropDownItems.Add(r.Restart);
                r.Item.DropDownItems.Add(new ToolStripSeparator());
                // A disabled informational line showing the Windows service name.
                r.Item.DropDownItems.Add(new ToolStripMenuItem("Служба Windows: " + s.Name) { Enabled = false });
                rows[s.Name] = r;
                menu.Items.Add(r.Item);
            }
            menu.Items.Add(new ToolStripSeparator());
            allItems.Add(Cmd("Перезапустить все службы", delegate { Command("restart", "all", null); }));
            allItems.Add(Cmd("Запустить все службы", delegate { Command("start", "all", null); }));
            ToolStripMenuItem stopAll = Cmd("Остановить все службы", delegate {
                Command("stop", "all", "Остановить все службы DS-integration?\n\nПока они остановлены, проходы не записываются, веб-интерфейс не открывается, уведомления не отправляются. База данных продолжит работать.");
            });
            stopAll.Tag = "danger";
            allItems.Add(stopAll);
            foreach (ToolStripMenuItem item in allItems) menu.Items.Add(item);
            menu.Items.Add(new ToolStripSeparator());

            menu.Items.Add(new ToolStripMenuItem("Папка журналов", null, delegate { OpenLogs(); }));
            menu.Items.Add(new ToolStripMenuItem("Выход", null, delegate { ExitThread(); }));
            // The primary item gets 4 px of vertical padding; every other menu item and sub-item
            // gets 1 px.
            foreach (ToolStripItem item in menu.Items) {
                ToolStripMenuItem mi = item as ToolStripMenuItem;
                if (mi == null) continue;
                mi.Padding = mi == open ? new Padding(0, 4, 0, 4) : new Padding(0, 1, 0, 1);
                foreach (ToolStripItem sub in mi.DropDownItems) {
                    if (sub is ToolStripMenuItem) sub.Padding = new Padding(0, 1, 0, 1);
                }
            }
            // Fills in the status dots, colours, header text and enabled states that the items
            // above were built without.
            ApplyState();
        }

        /// <summary>
        /// Registers the item as a command, so clicking it keeps the menu open.
        /// </summary>
        private ToolStripMenuItem Cmd(string text, Action action) {
            ToolStripMenuItem item = new ToolStripMenuItem(text, null, delegate { action(); });
            commandItems.Add(item);
            return item;
        }

        // Быстрый слой: меняются только пункты, уже стоящие в меню.
        private void ApplyState() {
            // Returns until the menu has been built at least once.
            if (header == null) return;
            // Cycles ".", "..", "..." as liveTick goes 0, 1, 2, then repeats from 3.
            string dots = new string('.', 1 + liveTick % 3);
            List<string> down = new List<string>();
            foreach (Svc s in services) {
                if (s.Core && s.Status != ServiceControllerStatus.Running) down.Add(s.Title);
            }
            // Precedence: an all-services command, then any pending command, then no services,
            // then all healthy, then the list of core services that are down.
            if (pendingAll != null) header.SetState(pendingAll + dots, theme.WarningText);
            else if (pending.Count > 0) header.SetState("Выполняется команда" + dots, theme.WarningText);
            else if (services.Count == 0) header.SetState("Службы не найдены", theme.Muted);
            else if (down.Count == 0) header.SetState("Все службы работают", theme.SuccessText);
            else header.SetState("Не работает: " + string.Join(", ", down.ToArray()), theme.DangerText);
            foreach (Svc s in services) {
                Row r;
                if (!rows.TryGetValue(s.Name, out r)) continue;
                string pendingOp;
                bool pendingMine = pending.TryGetValue(s.Name, out pendingOp);
                bool moving = s.Status == ServiceControllerStatus.StartPending || s.Status == ServiceControllerStatus.StopPending;
                // The row's status text is the pending label for a command of ours, otherwise the
                // service state, animated while the service is starting or stopping.
                r.Item.AccessibleDescription = pendingMine ? pendingOp + dots : Services.StateText(s) + (moving ? dots : "");
                // Tag carries the status text colour.
                r.Item.Tag = pendingMine ? theme.WarningText : StatusColor(s, true);
                // The previous dot is disposed only after the new one is in place.
                Image old = r.Item.Image;
                r.Item.Image = Dot(pendingMine ? theme.Warning : StatusColor(s, false));
                if (old != null) old.Dispose();
                bool running = s.Status == ServiceControllerStatus.Running;
                bool stopped = s.Status == ServiceControllerStatus.Stopped;
                bool idle = !pendingMine && busy == 0;
                // Start needs Stopped and a start mode other than Disabled; Stop and Restart need
                // Running. Pending states, a pending command of ours, or any busy command disable
                // all three.
                r.Start.Enabled = stopped && s.StartMode != ServiceStartMode.Disabled && idle;
                r.Stop.Enabled = running && idle;
                r.Restart.Enabled = running && idle;
                // An open submenu is repainted explicitly so its state updates live.
                if (r.Item.DropDown.Visible) r.Item.DropDown.Invalidate();
            }
            // The all-services commands are enabled together, only when services exist and no
            // command is running.
            foreach (ToolStripMenuItem item in allItems) item.Enabled = services.Count > 0 && busy == 0;
            menu.Invalidate();
        }

        /// <summary>
        /// Runs every 400 ms while the menu is open: it animates, refreshes every other tick, and
        /// decides whether to auto-close.
        /// </summary>
        private void LiveTick() {
            liveTick++;
            if (liveTick % 2 == 0) Refresh();
            ApplyState();
            // There is no auto-close in demo mode, while commands are pending, or during a hold.
            if (demo || pending.Count > 0 || DateTime.Now < holdUntil) { notForeground = DateTime.MaxValue; return; }
            uint pid;
            GetWindowThreadProcessId(GetForegroundWindow(), out pid);
            // Focus still belonging to this process, for example a submenu or dialog, resets the
            // timer.
            if ((int)pid == Process.GetCurrentProcess().Id) { notForeground = DateTime.MaxValue; return; }
            // The first foreign tick only records the time. With 400 ms ticks, the tick at 400 ms
            // is not past 600, so the close happens at 800 ms.
            if (notForeground == DateTime.MaxValue) { notForeground = DateTime.Now; return; }
            if ((DateTime.Now - notForeground).TotalMilliseconds > 600) menu.Close(ToolStripDropDownCloseReason.AppFocusChange);
        }

        /// <summary>
        /// Cancels the close caused by clicking a command item, and a focus-change close during a
        /// hold; all other closes proceed.
        /// </summary>
        private void KeepOpen(object sender, ToolStripDropDownClosingEventArgs e) {
            if (e.CloseReason == ToolStripDropDownCloseReason.ItemClicked && keepOpen) e.Cancel = true;
            else if (e.CloseReason == ToolStripDropDownCloseReason.AppFocusChange && DateTime.Now < holdUntil) e.Cancel = true;
        }

        /// <summary>
        /// Submenus get the same renderer, font, rounding and keep-open handling as the top menu,
        /// using the renderer that BuildMenu has just created.
        /// </summary>
        private void Style(ToolStripDropDown dd) {
            dd.Renderer = renderer;
            dd.Font = menu.Font;
            dd.Opened += delegate { MenuRenderer.Round(dd); };
            dd.ItemClicked += delegate(object s, ToolStripItemClickedEventArgs e) { keepOpen = commandItems.Contains(e.ClickedItem); };
            dd.Closing += KeepOpen;
        }

        /// <summary>
        /// Completes the confirmation sentence for a given service name; any name not listed gets
        /// the database message.
        /// </summary>
        private static string StopWarning(string name) {
            switch (name) {
                case "DSI_app": return "веб-интерфейс не открывается.";
                case "DSI_handler": return "проходы с терминалов не записываются.";
                case "DSI_timetracker": return "рабочее время не рассчитывается.";
                default: return "программа не работает: службы не могут обратиться к базе данных.";
            }
        }

        /// <summary>
        /// holdUntil is MaxValue while the confirmation box or elevation prompt holds focus, so the
        /// menu is not auto-closed. The finally block gives focus back to the menu and holds it for
        /// 1.5 s more, even on early return.
        /// </summary>
        private void Command(string op, string target, string confirm) {
            holdUntil = DateTime.MaxValue;
            try {
                // Defaults to No; any answer other than Yes aborts.
                if (confirm != null && MessageBox.Show(confirm, "DS-integration", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                string fake = Environment.GetEnvironmentVariable("DSI_TRAY_FAKE");
                // When DSI_TRAY_FAKE is set, the child gets "--fake-svc" with that value and no
                // elevation, instead of "--svc op target".
                ProcessStartInfo psi = new ProcessStartInfo(Application.ExecutablePath, fake != null ? "--fake-svc " + fake : "--svc " + op + " " + target);
                psi.UseShellExecute = true;
                if (fake == null) psi.Verb = "runas";
                Process p;
                // Declining the elevation prompt raises Win32Exception, and nothing is marked
                // pending.
                try { p = Process.Start(psi); } catch (System.ComponentModel.Win32Exception) { return; }
                if (p == null) return;
                List<string> names = new List<string>();
                // For stop and restart, services whose names start with "postgresql" are skipped;
                // for start, only Automatic services are included. Only the listed services show
                // as pending.
                if (target == "all") {
                    pendingAll = AllNames[op];
                    foreach (Svc s in services) {
                        if (s.Name.StartsWith("postgresql", StringComparison.OrdinalIgnoreCase) && op != "start") continue;
                        if (op == "start" && s.StartMode != ServiceStartMode.Automatic) continue;
                        names.Add(s.Name);
                    }
                } else names.Add(target);
                foreach (string name in names) pending[name] = OpNames[op];
                busy++;
                quietUntil = DateTime.Now.AddSeconds(90);
                p.EnableRaisingEvents = true;
                // Exited is raised off the UI thread, so BeginInvoke on the menu moves the cleanup
                // onto it. The cleanup undoes busy and pending, then sets a shorter 15 s quiet
                // window.
                p.Exited += delegate {
                    menu.BeginInvoke((MethodInvoker)delegate {
                        busy--;
                        foreach (string name in names) pending.Remove(name);
                        if (target == "all") pendingAll = null;
                        quietUntil = DateTime.Now.AddSeconds(15);
                        Refresh();
                        ApplyState();
                    });
                };
                Refresh();
                ApplyState();
            } finally {
                if (menu.Visible) SetForegroundWindow(menu.Handle);
                holdUntil = DateTime.Now.AddSeconds(1.5);
            }
        }

        /// <summary>
        /// Appends page to the base URL; a failure is shown in a message box rather than thrown.
        /// </summary>
        private void OpenWeb(string page) {
            try { Process.Start(Settings.WebUrl() + page); } catch (Exception ex) { MessageBox.Show("Не удалось открыть браузер: " + ex.Message, "DS-integration"); }
        }

        private void OpenLogs() {
            // Does nothing when the directory does not exist.
            string dir = Settings.LogsDir();
            if (Directory.Exists(dir)) Process.Start("explorer.exe", "\"" + dir + "\"");
        }

        /// <summary>
        /// Exits if the watched file has gone, and returns if its write time is unchanged. Opening
        /// it with FileShare.None fails while another process still holds it; the catch swallows
        /// that, so the next 30 s tick retries. Otherwise it starts the file with "--wait-pid" and
        /// this process id, then exits.
        /// </summary>
        private void WatchOriginal() {
            try {
                if (!File.Exists(original)) { ExitThread(); return; }
                if (File.GetLastWriteTimeUtc(original) == originalStamp) return;
                using (File.Open(original, FileMode.Open, FileAccess.Read, FileShare.None)) {
                }
                Process.Start(new ProcessStartInfo(original, "--wait-pid " + Process.GetCurrentProcess().Id) { UseShellExecute = false });
                ExitThread();
            } catch (Exception) {
            }
        }

        /// <summary>
        /// Hides and disposes the icon so it does not linger in the notification area after exit.
        /// </summary>
        protected override void ExitThreadCore() {
            poll.Stop();
            watch.Stop();
            icon.Visible = false;
            icon.Dispose();
            base.ExitThreadCore();
        }
    }

    internal class Theme {
        public Color Bg, Hover, Text, Muted, Border, Accent, AccentHover, OnAccent, Success, Warning, Danger, SuccessText, WarningText, DangerText;

        public static Color Hex(string h) {
            return ColorTranslator.FromHtml(h);
        }

        /// <summary>
        /// Dark colours only when DSI_TRAY_THEME is exactly "dark"; every call returns a new
        /// instance.
        /// </summary>
        public static Theme Current() {
            bool dark = Environment.GetEnvironmentVariable("DSI_TRAY_THEME") == "dark";
            if (dark) return new Theme { Bg = Hex("#171d26"), Hover = Hex("#222b38"), Text = Hex("#e6edf3"), Muted = Hex("#8b949e"), Border = Hex("#2d3643"), Accent = Hex("#3b82f6"), AccentHover = Hex("#2563eb"), OnAccent = Hex("#ffffff"), Success = Hex("#3fb950"), Warning = Hex("#d29922"), Danger = Hex("#f85149"), SuccessText = Hex("#56d364"), WarningText = Hex("#e3b341"), DangerText = Hex("#ff7b72") };
            return new Theme { Bg = Hex("#ffffff"), Hover = Hex("#edf1f5"), Text = Hex("#2d3748"), Muted = Hex("#718096"), Border = Hex("#e2e8f0"), Accent = Hex("#3b82f6"), AccentHover = Hex("#2563eb"), OnAccent = Hex("#ffffff"), Success = Hex("#00a884"), Warning = Hex("#f59e0b"), Danger = Hex("#ef4444"), SuccessText = Hex("#047857"), WarningText = Hex("#b45309"), DangerText = Hex("#b91c1c") };
        }
    }
}
