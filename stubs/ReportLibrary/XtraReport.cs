/*
 * Stand-in for the commercial report library's report, bands and barcode control. A report is a
 * page of PageWidth by PageHeight pixels; ExportToImage draws every barcode of every band as a QR
 * code, through QRCoder, fitted into the control's size at the page's top-left margin, and saves
 * the page in the given image format.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using DevExpress.Drawing;
using DevExpress.Drawing.Printing;
using DevExpress.XtraPrinting.BarCode;

namespace DevExpress.XtraReports.UI
{
    public class XRControl
    {
        public string Text { get; set; } = string.Empty;
        public float WidthF { get; set; }
        public float HeightF { get; set; }
    }

    public class XRBarCode : XRControl
    {
        public QRCodeGenerator Symbology { get; set; } = new QRCodeGenerator();
        public bool AutoModule { get; set; }
        public bool ShowText { get; set; }
    }

    public class Band
    {
        public List<XRControl> Controls { get; } = new List<XRControl>();
    }

    public class DetailBand : Band
    {
    }

    public class XtraReport : System.ComponentModel.Component
    {
        public List<Band> Bands { get; } = new List<Band>();
        public DXPaperKind PaperKind { get; set; }
        public int PageWidth { get; set; }
        public int PageHeight { get; set; }
        public DXMargins Margins { get; set; } = new DXMargins(0, 0, 0, 0);

        public void ExportToImage(Stream stream, ImageFormat format)
        {
            using (var page = new Bitmap(PageWidth, PageHeight))
            using (var g = Graphics.FromImage(page))
            {
                g.Clear(Color.White);
                foreach (var barCode in Bands.SelectMany(b => b.Controls).OfType<XRBarCode>())
                    DrawQrCode(g, barCode);
                page.Save(stream, format);
            }
        }

        private void DrawQrCode(Graphics g, XRBarCode barCode)
        {
            var level = (QRCoder.QRCodeGenerator.ECCLevel)Enum.Parse(
                typeof(QRCoder.QRCodeGenerator.ECCLevel), barCode.Symbology.ErrorCorrectionLevel.ToString());
            using (var generator = new QRCoder.QRCodeGenerator())
            using (var data = generator.CreateQrCode(barCode.Text ?? string.Empty, level))
            {
                var modules = data.ModuleMatrix;
                // Whole pixels per module keep the modules sharp; the code is centred in the
                // control.
                int size = (int)Math.Min(barCode.WidthF, barCode.HeightF);
                int module = Math.Max(1, size / modules.Count);
                int left = Margins.Left + ((int)barCode.WidthF - module * modules.Count) / 2;
                int top = Margins.Top + ((int)barCode.HeightF - module * modules.Count) / 2;
                for (int y = 0; y < modules.Count; y++)
                    for (int x = 0; x < modules[y].Length; x++)
                        if (modules[y][x])
                            g.FillRectangle(Brushes.Black, left + x * module, top + y * module, module, module);
            }
        }
    }
}
