/*
 * Key and mouse overlay settings: hidden by default, corner 1, scale 1.0, opacity 0.88, mouse
 * shown.
 */
namespace DallaTo.Services.Games
{
    /// <summary>Configuracion del overlay de teclas WASD / mouse.</summary>
    public class KeyOverlayConfig
    {
        public bool Visible { get; set; }
        public int Corner { get; set; } = 1;
        public double Scale { get; set; } = 1.0;
        public double Opacity { get; set; } = 0.88;
        public bool ShowMouse { get; set; } = true;
    }
}
