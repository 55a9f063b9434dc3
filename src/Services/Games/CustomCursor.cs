/*
 * Plain data types for a custom mouse cursor. One holds size, fill and outline colours, outline
 * and active flags. The other holds an Arrow string and an optional base size.
 */
using System.Web.Script.Serialization;
using DallaTo.Core;
using Microsoft.Win32;

namespace DallaTo.Services.Games
{
    public class CursorConfig
    {
        public int Size { get; set; } = 32;
        public string Fill { get; set; } = "#FFFFFF";
        public string Outline { get; set; } = "#000000";
        public bool OutlineEnabled { get; set; } = true;
        public bool Active { get; set; }
    }

    public class CursorOriginals
    {
        public string Arrow { get; set; }
        public bool HadBaseSize { get; set; }
        public int BaseSize { get; set; }
    }
}
