using System.Drawing;

namespace Zalnetra.PlaneAlignmentCheck
{
    // The windows scale their margins by Control.DeviceDpi, which Mono's Windows Forms lacks (it came
    // with .NET Framework 4.7); the display's DPI as the window's graphics report it stands in.
    internal sealed partial class PlaneAlignmentWindow
    {
        private new int DeviceDpi { get { using (Graphics graphics = CreateGraphics()) return (int)graphics.DpiX; } }
    }

    internal sealed partial class InspectionResultsWindow
    {
        private new int DeviceDpi { get { using (Graphics graphics = CreateGraphics()) return (int)graphics.DpiX; } }
    }
}
