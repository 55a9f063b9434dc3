/*
 * Plain data classes for the gaming features: crosshair presets, aim modes, per-game sensitivity
 * entries, console commands and background apps. Each holds only auto-properties, with no
 * behaviour or validation.
 */
using System.Diagnostics;
using DallaTo.Core;
using Microsoft.Win32;

namespace DallaTo.Services.Games
{
    public class CrosshairPreset
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public CrosshairShape Shape { get; set; }
        public double Size { get; set; }
        public double Thickness { get; set; }
        public double Gap { get; set; }
        public bool Dot { get; set; }
    }

    public class AimModeInfo
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Icon { get; set; }
    }

    public class SensGame
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public double Yaw { get; set; }
        public int Decimals { get; set; }
        public string Suffix { get; set; }
        public bool Aprox { get; set; }
    }

    public class Cs2Command
    {
        public string Cmd { get; set; }
        public string Description { get; set; }
        public string Group { get; set; }
    }

    /// <summary>
    /// Pairs a process name with a display name.
    /// </summary>
    public class BackgroundApp
    {
        public string Process { get; set; }
        public string Name { get; set; }
    }
}
