/*
 * Builds the pairing dialog's content once, from the constructor. It reads a remote-access flag
 * and a store code from a pairing-manager singleton, and a port from company settings, finding
 * both types by name through reflection. It then picks the machine's IPv4 address. If remote
 * access is off or no store code exists, it shows the disabled panel. Otherwise it builds the
 * pairing URL, renders it as a QR PNG through a one-band report, and shows it. _pairingUrl is the
 * only state the copy button shares with that load step.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace OpticalPlugin.View
{
    /// <summary>
    /// Displays the mobile optical pairing QR code for the active store.
    /// </summary>
    public partial class OpticalPairingDialog : Window
    {
        /// <summary>
        /// Stays empty when the disabled branch returns early, or when a failure happens before the
        /// URL is built, so the copy handler then has nothing to copy.
        /// </summary>
        private string _pairingUrl = string.Empty;

        public OpticalPairingDialog()
        {
            InitializeComponent();
            // Must run after InitializeComponent, because it writes to the named elements that the
            // XAML creates.
            LoadPairingInfo();
        }

        private void LoadPairingInfo()
        {
            // Any exception from building the URL or rendering the QR lands in the catch below.
            // Text and visibility set before the failure stay as they were.
            try
            {
                string storeCode = null;
                bool remoteAccessEnabled = false;

                // Get store code and remote access from ServerPairingManager (Reflection)
                try
                {
                    // Tries the assembly-qualified name first, then scans every loaded assembly
                    // with throwOnError false, so a missing type gives null instead of an
                    // exception. Any reflection failure is swallowed, which leaves
                    // remoteAccessEnabled false and storeCode null and so forces the disabled
                    // branch.
                    var mgrType = Type.GetType("InventoryPlus.Services.Rest.Security.ServerPairingManager, InventoryPlus")
                                  ?? AppDomain.CurrentDomain.GetAssemblies()
                                      .Select(a => a.GetType("InventoryPlus.Services.Rest.Security.ServerPairingManager", false))
                                      .FirstOrDefault(t => t != null);
                                  
                    if (mgrType != null)
                    {
                        var instanceProp = mgrType.GetProperty("Instance");
                        // Instance is read as a static property, hence the null target.
                        var instance = instanceProp?.GetValue(null);
                        if (instance != null)
                        {
                            var remoteAccessProp = mgrType.GetProperty("RemoteAccessEnabled");
                            var remoteAccessValue = remoteAccessProp?.GetValue(instance);
                            // Only a boxed bool is accepted; null or any other type keeps the
                            // default false.
                            if (remoteAccessValue is bool enabled)
                                remoteAccessEnabled = enabled;

                            var getStoreCode = mgrType.GetMethod("GetStoreCode");
                            // The as cast turns a non-string result into null, which later counts
                            // as no store code.
                            storeCode = getStoreCode?.Invoke(instance, null) as string;
                        }
                    }
                }
                catch { }

                // Get port from InventoryPlus CompanySettings (Reflection)
                int port = 9090;
                // Same two-step type lookup. The port stays 9090 unless a positive int Port is
                // found; for example, Port 0 or a long-typed value keeps 9090.
                try
                {
                    var globalPropType = Type.GetType("Business.Data.Common.GlobalProperty, Business")
                                         ?? AppDomain.CurrentDomain.GetAssemblies()
                                             .Select(a => a.GetType("Business.Data.Common.GlobalProperty", false))
                                             .FirstOrDefault(t => t != null);
                                         
                    if (globalPropType != null)
                    {
                        var instanceProp = globalPropType.GetProperty("Instance");
                        var globalPropInstance = instanceProp?.GetValue(null);
                        
                        // Uses the runtime type of the instance rather than globalPropType, so a
                        // CompanySettings property declared on a derived type is still found.
                        var companySettingsProp = globalPropInstance?.GetType().GetProperty("CompanySettings");
                        var companySettings = companySettingsProp?.GetValue(globalPropInstance);
                        
                        if (companySettings != null)
                        {
                            var portProp = companySettings.GetType().GetProperty("Port");
                            var portValue = portProp?.GetValue(companySettings);
                            if (portValue is int val && val > 0)
                                port = val;
                        }
                    }
                }
                catch { }

                // The LAN endpoint is filled before the branch below, so it is shown even when
                // pairing is disabled.
                string localIp = GetLocalIpAddress();
                TxtLanEndpoint.Text = $"LAN: {localIp}:{port}";

                // Both conditions must hold for a QR to be shown; a whitespace-only store code
                // counts as missing.
                if (!remoteAccessEnabled || string.IsNullOrWhiteSpace(storeCode))
                {
                    TxtStoreCode.Text = "Store: Disabled";
                    PnlQrContainer.Visibility = Visibility.Collapsed;
                    PnlUrl.Visibility = Visibility.Collapsed;
                    BtnCopyUrl.IsEnabled = false;
                    PnlStoreCodeDisabled.Visibility = Visibility.Visible;
                    // Returns before _pairingUrl is assigned, so the URL stays empty for the copy
                    // handler.
                    return;
                }

                // In the URL built next, only the store code is escaped with EscapeDataString; for
                // example, "A B" becomes "A%20B". The IP and port are inserted as they are.
                TxtStoreCode.Text = $"Store: {storeCode}";

                // Build the optical handshake URL
                _pairingUrl = $"https://pos.pairing.example/#/s/{Uri.EscapeDataString(storeCode)}?mode=optical&lan={localIp}:{port}";
                TxtUrl.Text = _pairingUrl;

                // Generate locally using DevExpress ExportToImage (offline, instant)
                var barCode = new DevExpress.XtraReports.UI.XRBarCode
                {
                    Symbology = new DevExpress.XtraPrinting.BarCode.QRCodeGenerator
                    {
                        CompactionMode = DevExpress.XtraPrinting.BarCode.QRCodeCompactionMode.Byte,
                        ErrorCorrectionLevel = DevExpress.XtraPrinting.BarCode.QRCodeErrorCorrectionLevel.L,
                        Version = DevExpress.XtraPrinting.BarCode.QRCodeVersion.AutoVersion
                    },
                    AutoModule = true,
                    ShowText = false
                };
                // The QR uses byte compaction, error-correction level L and auto version, so the
                // symbol grows with URL length. AutoModule lets the module size adapt to the 220
                // by 220 control.
                barCode.Text = _pairingUrl;
                barCode.WidthF = 220f;
                barCode.HeightF = 220f;

                // The barcode is hosted in a single detail band so ExportToImage can render it.
                // The page is sized to the control and has zero margins, so the image holds only
                // the code. The report, with its band and barcode, is disposed when this block
                // ends.
                using var report = new DevExpress.XtraReports.UI.XtraReport();
                report.Bands.Add(new DevExpress.XtraReports.UI.DetailBand());
                report.Bands[0].Controls.Add(barCode);
                report.PaperKind = DevExpress.Drawing.Printing.DXPaperKind.Custom;
                report.PageWidth = 220;
                report.PageHeight = 220;
                report.Margins = new DevExpress.Drawing.DXMargins(0, 0, 0, 0);

                using (var stream = new MemoryStream())
                {
                    // The stream position must be reset to 0 after the export writes the PNG;
                    // otherwise BitmapImage would read from the end of the stream.
                    report.ExportToImage(stream, System.Drawing.Imaging.ImageFormat.Png);
                    stream.Position = 0;
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    // OnLoad makes EndInit read the whole stream at once, so disposing it at the
                    // end of the using block is fine. Freeze then makes the bitmap immutable.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.StreamSource = stream;
                    bmp.EndInit();
                    bmp.Freeze();
                    ImgQrCode.Source = bmp;
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is shown, and it replaces any URL already written to
                // TxtUrl.
                TxtUrl.Text = "Unable to generate pairing QR: " + ex.Message;
            }
        }

        private static string GetLocalIpAddress()
        {
            try
            {
                var host = Dns.GetHostEntry(Dns.GetHostName());
                foreach (var ip in host.AddressList)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip))
                        return ip.ToString();
                }
            }
            catch { }
            return "127.0.0.1";
        }

        private void BtnCopyUrl_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(_pairingUrl))
            {
                System.Windows.Clipboard.SetText(_pairingUrl);
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Esc also reaches this handler, because the Close button is marked IsCancel.
            this.Close();
        }

    }
}
