/*
 * Holds the FPS/ping widget settings. A new instance starts hidden, at opacity 0.85 and corner 1,
 * with every metric turned on.
 */
namespace DallaTo.Services.Games
{
    // Preferencias del widget FPS/ping.
    public class WidgetConfig
    {
        public int Corner { get; set; } = 1;
        public int OffsetX { get; set; }
        public int OffsetY { get; set; }
        public bool Interactive { get; set; }
        public double Opacity { get; set; } = 0.85;
        public bool Visible { get; set; }
        public bool ShowCpu { get; set; } = true;
        public bool ShowGpu { get; set; } = true;
        public bool ShowRam { get; set; } = true;
        public bool ShowFps { get; set; } = true;
        public bool ShowPing { get; set; } = true;
    }
}
