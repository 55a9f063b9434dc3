/*
 * Plain data holders for a GPU tweak feature: a detected GPU summary, a selectable option with its
 * applied state, the outcome of applying changes, and a backup file that groups saved values per
 * vendor. With nullable annotations off, any reference property may be null unless a constructor
 * sets it.
 */
#nullable disable
using System;
using System.Collections.Generic;

namespace DallaTo.Services.Tweaks
{
    public class GpuStatus
    {
        public string GpuName    { get; set; }
        public string Vendor     { get; set; }
        public string VendorLabel{ get; set; }
        public string Driver     { get; set; }
        public string Vram       { get; set; }
        public int    BoardCount { get; set; }
        public bool   IsLaptop   { get; set; }
        public bool   HasNvidia  { get; set; }
        public bool   HasAmd     { get; set; }
        public bool   HasIntel   { get; set; }
    }

    public class GpuOption
    {
        public string Id               { get; set; }
        public string Name             { get; set; }
        public string Description      { get; set; }
        public string Warning          { get; set; }
        public bool   Recommended      { get; set; }
        public bool   RequiresRestart  { get; set; }
        public bool   CanDetect        { get; set; }
        /// <summary>
        /// Nullable, so null is a third state separate from true and false; it stays null unless a
        /// caller sets it.
        /// </summary>
        public bool?  Applied          { get; set; }
    }

    public class GpuApplyResult
    {
        public bool   Ok               { get; set; }
        public string Message          { get; set; }
        public string Detail           { get; set; }
        public int    Changed          { get; set; }
        public bool   RequiresRestart  { get; set; }

        /// <summary>
        /// Only Ok, Message and Detail are set; Changed is left at 0 and RequiresRestart at false,
        /// and Detail is null when not passed.
        /// </summary>
        public static GpuApplyResult Fail(string message, string detail = null)
        {
            return new GpuApplyResult { Ok = false, Message = message, Detail = detail };
        }
    }

    public class GpuBackupFile
    {
        public Dictionary<string, GpuVendorBackup> Vendors { get; set; }

        public GpuBackupFile()
        {
            // Vendor keys match case-insensitively, so "AMD" and "amd" address one entry, and
            // adding both with Add throws.
            Vendors = new Dictionary<string, GpuVendorBackup>(StringComparer.OrdinalIgnoreCase);
        }
    }

    public class GpuVendorBackup
    {
        public string CreatedAt { get; set; }
        public string GpuName   { get; set; }
        public List<Core.BackupValue> Values { get; set; }
        public List<string> PanelOptions { get; set; }

        /// <summary>
        /// Both lists start empty rather than null, so callers can append to a new backup without
        /// first creating them.
        /// </summary>
        public GpuVendorBackup()
        {
            Values = new List<Core.BackupValue>();
            PanelOptions = new List<string>();
        }
    }
}
