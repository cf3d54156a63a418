/*
 * Stand-in for the commercial report library's QR symbology: the settings that the pairing
 * dialog sets on its barcode. XtraReport.ExportToImage reads the error-correction level; QRCoder
 * picks the byte mode and the version itself, as Byte and AutoVersion ask.
 */
namespace DevExpress.XtraPrinting.BarCode
{
    public enum QRCodeCompactionMode
    {
        Byte
    }

    public enum QRCodeErrorCorrectionLevel
    {
        L
    }

    public enum QRCodeVersion
    {
        AutoVersion
    }

    public class QRCodeGenerator
    {
        public QRCodeCompactionMode CompactionMode { get; set; }
        public QRCodeErrorCorrectionLevel ErrorCorrectionLevel { get; set; }
        public QRCodeVersion Version { get; set; }
    }
}
