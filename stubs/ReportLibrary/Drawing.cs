/*
 * Stand-in for the commercial report library's page settings: the paper kind and the page
 * margins that the pairing dialog sets on its report.
 */
namespace DevExpress.Drawing.Printing
{
    public enum DXPaperKind
    {
        Custom
    }
}

namespace DevExpress.Drawing
{
    public class DXMargins
    {
        public DXMargins(int left, int right, int top, int bottom)
        {
            Left = left;
            Right = right;
            Top = top;
            Bottom = bottom;
        }

        public int Left { get; }
        public int Right { get; }
        public int Top { get; }
        public int Bottom { get; }
    }
}
