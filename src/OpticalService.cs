/*
 * Adds an optical-shop module to the host through MEF, exported as an IVisualPlugin. On
 * construction, OpticalService makes itself the static Instance and hands its event delegate to
 * the DBHelper singleton. It then tries to find a database path through reflection and starts a
 * TrayIconManager. The tray manager runs a Windows Forms message loop on its own STA thread and
 * passes menu actions to the WPF dispatcher it captured when it was built. Requests to open sales
 * for an estimate go through TriggerOpenSalesForEstimation, which builds a dynamic payload and
 * raises RaisePluginEvent, or DBHelper's stored handler when the event has no subscribers.
 */
using InventoryPlusPlugIn;
using OpticalPlugin.Helper;
using OpticalPlugin.View;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;

namespace OpticalPlugin
{
    [Export(typeof(IVisualPlugin))]
    public class OpticalService : INotifyPropertyChanged, IVisualPlugin, IDisposable
    {
        /// <summary>
        /// Set by the constructor, so the most recently constructed service wins; the static
        /// trigger and the tray menu reach the service only through this.
        /// </summary>
        public static OpticalService Instance { get; private set; }

        private string _connection;
        /// <summary>
        /// The raw value is kept even when empty, but DBHelper is updated only for a non-empty one.
        /// For "Data Source=shop.db;Version=3;" DBHelper gets the full string as its connection
        /// string and "shop.db" as its path.
        /// </summary>
        public string Connection
        {
            get => _connection;
            set
            {
                _connection = value;
                if (!string.IsNullOrEmpty(value))
                {
                    DBHelper.Instance._ConnectionString = value;
                    string path = ExtractFilePath(value);
                    DBHelper.Instance.DBCompanyNamePath = !string.IsNullOrEmpty(path) ? path : value;
                }
                // Assigning the event copies the delegate as it stands at this moment, and
                // handlers subscribed later are not in the copy; repeating the assignment on every
                // set refreshes DBHelper's copy.
                DBHelper.Instance.EstimationTrigerParentMethodhandler = this.RaisePluginEvent;
            }
        }

        public string ImagePath { get; set; }

        private byte[] _imageBytes;

        /// <summary>
        /// Loads an embedded resource from this assembly.
        /// </summary>
        private static byte[] LoadEmbeddedResourceBytes(string resourceName)
        {
            // Any failure, including a missing resource, yields null rather than an exception.
            try
            {
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                using var stream = asm.GetManifestResourceStream(resourceName);
                if (stream == null) return null;
                using var ms = new System.IO.MemoryStream();
                stream.CopyTo(ms);
                return ms.ToArray();
            }
            catch { return null; }
        }

        /// <summary>
        /// Loaded on first read and cached; a null result is not cached, so each later read tries
        /// the resource again.
        /// </summary>
        public byte[] image => _imageBytes ?? (_imageBytes = LoadEmbeddedResourceBytes("OpticalPlugin.Images.Optical32x32.png"));

        /// <summary>
        /// A new list is built on every read, so callers can change their copy without affecting
        /// the plugin.
        /// </summary>
        public List<PluginType> Extention => new List<PluginType> {
            PluginType.BusinessChartView,
            PluginType.DashBoard
        };

        public object param { get; set; }

        public int Permission => 3;

        public event PropertyChangedEventHandler PropertyChanged;

        public event EventHandler<PluginEventArgs> RaisePluginEvent;

        public string Name { get; set; } = "Optical Shop";

        private TrayIconManager _trayManager;

        /// <summary>
        /// Instance is set before anything that can throw, so the static trigger and the tray menu
        /// work even if later setup fails. Errors are only traced, so the host still receives a
        /// usable plugin object.
        /// </summary>
        public OpticalService()
        {
            Instance = this;
            Name = "Optical Shop";

            try
            {
                DBHelper.Instance.EstimationTrigerParentMethodhandler = this.RaisePluginEvent;
                EnsureConnectionString();

                // Launch taskbar system tray notification area icon
                _trayManager = new TrayIconManager();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError($"OpticalService init error: {ex.Message}");
            }
        }

        /// <summary>
        /// Static helper — callable from any code without needing a service instance.
        /// Raises RaisePluginEvent asking the host to open sales for an estimation.
        /// </summary>
        /// <param name="billNo">Estimation bill number to import.</param>
        /// <param name="locationId">Branch / location id.</param>
        /// <param name="optometristHint">Prescribing optometrist name.</param>
        /// <param name="billDate">Optional bill date.</param>
        /// <param name="onClosed">Optional callback passed to the host.</param>
        public static void TriggerOpenSalesForEstimation(
            string                    billNo,
            long                      locationId,
            string                    optometristHint,
            DateTime?                 billDate  = null,
            Action                    onClosed  = null)
        {
            // An ExpandoObject lets the host read the members dynamically by name; the optometrist
            // name travels in the WaiterHint member.
            dynamic p = new System.Dynamic.ExpandoObject();
            p.Action           = "OpenSalesForEstimation";
            p.BillNo           = billNo;
            p.BillDate         = billDate;
            p.LocationId       = locationId;
            p.WaiterHint       = optometristHint;
            p.OnClosed         = onClosed;

            var args = new InventoryPlusPlugIn.PluginEventArgs
            {
                pluginType = InventoryPlusPlugIn.PluginType.BusinessChartView,
                param      = p
            };

            // The live event of the current service is preferred; the copy stored in DBHelper is
            // used when there is no service or the event has no subscribers. If both are null,
            // nothing is raised and no error occurs, and the sender is null whenever Instance is
            // null.
            var handler = Instance?.RaisePluginEvent
                       ?? DBHelper.Instance?.EstimationTrigerParentMethodhandler;

            handler?.Invoke(Instance, args);
        }

        public void Proc()
        {
        }

        /// <summary>
        /// Only the tray icon is torn down; Instance still points at this service afterwards.
        /// </summary>
        public void Dispose()
        {
            _trayManager?.Dispose();
            _trayManager = null;
        }

        /// <summary>
        /// The connection lookup is retried on every view request, because it may have found
        /// nothing at construction time. The dashboard binds to this service.
        /// </summary>
        public object GetView()
        {
            EnsureConnectionString();
            return new OpticalConfigDashboard { DataContext = this };
        }

        public object GetView(object paramIn)
        {
            // param is stored before the view is built so that the view can read it.
            this.param = paramIn;
            return GetView();
        }

        /// <summary>
        /// Only "RefreshJobs", in any letter case, is acted on: raising a change for Name makes
        /// bindings to Name read it again. A payload without an Action member throws inside the
        /// dynamic call and is only traced.
        /// </summary>
        public void Func(dynamic paramIn)
        {
            if (paramIn == null) return;
            try
            {
                string action = paramIn.Action?.ToString();
                if (string.Equals(action, "RefreshJobs", StringComparison.OrdinalIgnoreCase))
                {
                    RaisePropertyChanged("Name");
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError($"OpticalService.Func error: {ex.Message}");
            }
        }

        private void EnsureConnectionString()
        {
            // Runs only when DBHelper has no connection string yet, so a value already supplied
            // through Connection is never overwritten.
            if (!string.IsNullOrEmpty(DBHelper.Instance._ConnectionString)) return;

            try
            {
                // The host type is looked up by its assembly-qualified name; each null-conditional
                // step stops the chain if the type or a property is absent, which leaves DBHelper
                // unchanged.
                var gpType = Type.GetType("Business.Data.Common.GlobalProperty, Business.Data");
                var inst = gpType?.GetProperty("Instance")?.GetValue(null);
                string path = inst?.GetType().GetProperty("DBCompanyNamePath")?.GetValue(inst) as string;
                if (!string.IsNullOrWhiteSpace(path))
                {
                    DBHelper.Instance.DBCompanyNamePath = path;
                    DBHelper.Instance._ConnectionString = $"Data Source={path};Version=3;";
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns empty only for blank input. Input that cannot be parsed, or has no Data Source
        /// key, comes back unchanged: "shop.db" has no '=', so parsing throws and "shop.db" is
        /// returned.
        /// </summary>
        private static string ExtractFilePath(string connectionString)
        {
            if (string.IsNullOrWhiteSpace(connectionString)) return string.Empty;
            try
            {
                var builder = new System.Data.Common.DbConnectionStringBuilder { ConnectionString = connectionString };
                if (builder.TryGetValue("Data Source", out object val) && val != null)
                    return val.ToString();
            }
            catch { }
            return connectionString;
        }

        private void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Keeps one live tray icon per process; building a new manager disposes of the previous one.
    /// </summary>
    public class TrayIconManager : IDisposable
    {
        public static TrayIconManager Instance { get; private set; }
        
        /// <summary>
        /// Guards the swap of Instance when two managers are constructed at the same time.
        /// </summary>
        private static readonly object _trayLock = new object();

        private System.Windows.Forms.NotifyIcon _notifyIcon;
        private System.Windows.Forms.ContextMenuStrip _contextMenu;
        private System.Threading.Thread _trayThread;
        /// <summary>
        /// The tray thread's Windows Forms context; Dispose hands its teardown to that thread.
        /// </summary>
        private System.Threading.SynchronizationContext _trayContext;
        private System.Drawing.Icon _currentCustomIcon;
        private bool _disposed;
        /// <summary>
        /// Captured on the constructing thread: this is the WPF application's dispatcher when one
        /// exists, otherwise the constructing thread's own. All window work is sent here, because
        /// the tray thread cannot own WPF windows.
        /// </summary>
        private readonly System.Windows.Threading.Dispatcher _wpfDispatcher;
        /// <summary>
        /// Touched only on the dispatcher thread; it keeps a single pairing dialog open at a time.
        /// </summary>
        private View.OpticalPairingDialog _activePairingWindow;

        /// <summary>
        /// Frees the native icon handle that Bitmap.GetHicon creates, which the managed Icon does
        /// not own.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern bool DestroyIcon(IntPtr handle);

        public TrayIconManager()
        {
            lock (_trayLock)
            {
                // The previous manager is disposed so two tray icons are never shown together;
                // errors from it are ignored.
                if (Instance != null && !Instance._disposed)
                {
                    try { Instance.Dispose(); } catch { }
                }
                Instance = this;
            }

            // Hides and releases the icon when the process ends; the handler also keeps this
            // manager reachable for the life of the process.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Dispose();
            _wpfDispatcher = System.Windows.Application.Current?.Dispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher;

            // A background thread does not keep the process alive; STA is needed for Windows Forms
            // menus and the notify icon.
            _trayThread = new System.Threading.Thread(RunTrayLoop) { IsBackground = true };
            _trayThread.SetApartmentState(System.Threading.ApartmentState.STA);
            _trayThread.Start();
        }

        private void RunTrayLoop()
        {
            try
            {
                // The menu and icon are created on the tray thread, which owns them and receives
                // their click events.
                _contextMenu = new System.Windows.Forms.ContextMenuStrip();
                _trayContext = new System.Windows.Forms.WindowsFormsSynchronizationContext();
                
                // Open Optical Configuration
                _contextMenu.Items.Add("⚙ Optical Configuration", null, (s, e) => OpenConfigurationDashboard());

                // Connect POS Pairing
                _contextMenu.Items.Add("📱 Connect Optical POS (Show QR Code)", null, (s, e) => ShowPairingWindow());

                // Open User Manual
                _contextMenu.Items.Add("📖 Open User Manual", null, (s, e) => OpenUserManual());

                _contextMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());

                // Refresh Dashboard
                _contextMenu.Items.Add("Refresh Dashboard", null, (s, e) => 
                {
                    // Goes through the static service; nothing happens if no service has been
                    // constructed.
                    OpticalService.Instance?.Func(new { Action = "RefreshJobs" });
                });

                _notifyIcon = new System.Windows.Forms.NotifyIcon
                {
                    Text = "InventoryPlus Optical Shop",
                    ContextMenuStrip = _contextMenu,
                    Icon = LoadTrayIcon(),
                    Visible = true
                };

                _notifyIcon.DoubleClick += (s, e) => OpenConfigurationDashboard();

                // Running the loop with no form keeps this thread pumping messages for the icon
                // and menu until ExitThread is called on it. Any exception ends the thread
                // silently.
                System.Windows.Forms.Application.Run();
            }
            catch { }
        }

        /// <summary>
        /// Called from the tray thread; BeginInvoke queues the work on the WPF thread and returns
        /// at once. The host window's frame named "_mainFrame" is used when it can be found;
        /// otherwise the dashboard opens in a separate window. In both cases the dashboard is
        /// created without a DataContext, unlike in GetView.
        /// </summary>
        public void OpenConfigurationDashboard()
        {
            if (_wpfDispatcher == null) return;
            _wpfDispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    var mainWindow = System.Windows.Application.Current?.MainWindow;
                    if (mainWindow != null)
                    {
                        // A minimized main window is restored first so that the navigation can be
                        // seen.
                        if (mainWindow.WindowState == System.Windows.WindowState.Minimized) mainWindow.WindowState = System.Windows.WindowState.Normal;
                        mainWindow.Activate(); mainWindow.Focus();

                        var mainFrame = mainWindow.FindName("_mainFrame") as System.Windows.Controls.Frame;
                        if (mainFrame != null && mainFrame.NavigationService != null)
                        {
                            mainFrame.NavigationService.Navigate(new View.OpticalConfigDashboard());
                            return;
                        }
                    }

                    var dashWin = new System.Windows.Window
                    {
                        Title = "Optical Shop Configuration",
                        Content = new View.OpticalConfigDashboard(),
                        Width = 1120, Height = 720,
                        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen
                    };
                    dashWin.Show();
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceError($"Optical OpenConfigurationDashboard error: {ex.Message}");
                }
            }));
        }

        public void ShowPairingWindow()
        {
            if (_wpfDispatcher == null) return;
            _wpfDispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // A dialog that is still loaded is brought to the front instead of opening a
                    // second one.
                    if (_activePairingWindow != null && _activePairingWindow.IsLoaded)
                    {
                        _activePairingWindow.Activate();
                        return;
                    }

                    _activePairingWindow = new View.OpticalPairingDialog();
                    // Clearing the field on close lets the next request build a fresh dialog.
                    _activePairingWindow.Closed += (s, e) => _activePairingWindow = null;
                    _activePairingWindow.Show();
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceError($"Optical ShowPairingWindow error: {ex.Message}");
                }
            }));
        }

        /// <summary>
        /// Looks for the manual next to the plugin DLL and falls back to the application base
        /// directory; when the file is absent nothing happens. Shell execution opens it with the
        /// default handler for HTML files.
        /// </summary>
        public static void OpenUserManual()
        {
            try
            {
                string dllDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? AppDomain.CurrentDomain.BaseDirectory;
                string manualPath = System.IO.Path.Combine(dllDir, "Optical_UserManual.html");
                if (System.IO.File.Exists(manualPath))
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(manualPath) { UseShellExecute = true });
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError($"Optical OpenUserManual error: {ex.Message}");
            }
        }

        /// <summary>
        /// The embedded PNG is converted to an icon handle and cloned, so the managed Icon owns its
        /// own copy before the temporary handle is destroyed. The clone is kept for disposal; the
        /// system fallback icon is never stored and so is not disposed.
        /// </summary>
        private System.Drawing.Icon LoadTrayIcon()
        {
            try
            {
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                using var stream = asm.GetManifestResourceStream("OpticalPlugin.Images.Optical32x32.png");
                if (stream != null)
                {
                    using var bitmap = new System.Drawing.Bitmap(stream);
                    IntPtr hicon = bitmap.GetHicon();
                    _currentCustomIcon = (System.Drawing.Icon)System.Drawing.Icon.FromHandle(hicon).Clone();
                    DestroyIcon(hicon);
                    return _currentCustomIcon;
                }
            }
            catch { }
            return System.Drawing.SystemIcons.Application;
        }

        public void Dispose()
        {
            // The flag makes repeated calls, such as from ProcessExit after an explicit Dispose,
            // do nothing.
            if (_disposed) return;
            // The icon, the menu and the message loop belong to the tray thread, so a call from
            // any other thread waits there for the teardown; ExitThread then ends that loop.
            if (_trayContext != null && System.Threading.Thread.CurrentThread != _trayThread)
            {
                try { _trayContext.Send(_ => Dispose(), null); return; } catch { }
            }
            _disposed = true;

            try
            {
                if (_notifyIcon != null)
                {
                    // Hiding the icon before disposing of it removes it from the notification
                    // area.
                    _notifyIcon.Visible = false;
                    _notifyIcon.Dispose();
                    _notifyIcon = null;
                }
                _currentCustomIcon?.Dispose();
                _currentCustomIcon = null;
                _contextMenu?.Dispose();
                System.Windows.Forms.Application.ExitThread();
            }
            catch { }
        }
    }
}
