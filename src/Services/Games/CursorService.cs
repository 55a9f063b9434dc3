/*
 * Builds a colored arrow pointer as a 32-bit .cur file and installs it as the Windows Arrow cursor
 * by writing registry values under the user's Cursors key and asking Windows to reload its
 * cursors. Apply snapshots the current Arrow and CursorBaseSize values to a JSON file the first
 * time, clamps the size, draws and saves the cursor, writes the registry, refreshes and saves the
 * config as active. Restore reads that snapshot back and rewrites or deletes each value. If there
 * is no snapshot, Restore deletes both values. GenerateArrowCursor draws the arrow with GDI+ and
 * WriteCur writes it with a hand-built header, pixel rows and mask.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using DallaTo.Core;

namespace DallaTo.Services.Games
{
    // Puntero/cursor personalizado. Windows solo admite cambiar la FORMA del puntero
    // (Cursors\Arrow) y su tamano. El color solo lo admiten los cursores monocromos del
    // sistema (Accesibilidad), no los personalizados: por eso este servicio genera un .cur
    // a color y le da la flecha del puntero al que hemos generado.
    public static class CursorService
    {
        const string ConfigFile = "cursor.json";
        const string OriginalsFile = "cursor-original.json";
        const string CursorsKey = @"HKCU\Control Panel\Cursors";

        /// <summary>
        /// Arguments for SystemParametersInfo in RefreshCursor: reload the system cursors, write
        /// the change to the user profile and broadcast it.
        /// </summary>
        const uint SPI_SETCURSORS = 0x0057;
        const uint SPIF_UPDATEINIFILE = 0x0001;
        const uint SPIF_SENDCHANGE = 0x0002;

        [DllImport("user32.dll", SetLastError = true)]
        static extern bool SystemParametersInfo(uint uiAction, uint uiParam, IntPtr pvParam, uint fWinIni);

        public static string CursorDir
        {
            get { return GamesStorage.SubDir("cursor"); }
        }

        public static CursorConfig LoadConfig() { return GamesStorage.Load<CursorConfig>(ConfigFile) ?? new CursorConfig(); }
        public static void SaveConfig(CursorConfig config) { if (config != null) GamesStorage.Save(ConfigFile, config); }

        /// <summary>
        /// Returns false on a null config, a missing output file or any exception. A failed
        /// registry write only logs a warning and still returns true. Example: Size 200 is clamped
        /// to 160 and written to obroren-arrow-160.cur.
        /// </summary>
        public static bool Apply(CursorConfig config)
        {
            if (config == null) return false;
            try
            {
                // The snapshot is taken before the registry is touched, so it holds the pre-change
                // values. Once the snapshot file exists, later calls leave it alone.
                LoadOriginals(true); // guarda como eran, solo la primera vez
                // This range is tighter than the 16 to 256 that GenerateArrowCursor accepts, so
                // the saved size always matches the drawn bitmap.
                int size = Math.Max(16, Math.Min(160, config.Size));
                // The size is part of the file name, so each size has its own file, and reapplying
                // a size overwrites its file.
                string path = Path.Combine(CursorDir, "obroren-arrow-" + size + ".cur");
                GenerateArrowCursor(path, size, Ui.ColorFromHex(config.Fill, System.Windows.Media.Colors.White),
                    Ui.ColorFromHex(config.Outline, System.Windows.Media.Colors.Black), config.OutlineEnabled);
                if (!File.Exists(path)) { Ui.ToastError("No se pudo generar el archivo del cursor."); return false; }

                bool pathOk = RegistryUtil.SetValue(CursorsKey, "Arrow", "ExpandString", path);
                bool sizeOk = RegistryUtil.SetValue(CursorsKey, "CursorBaseSize", "DWord", size.ToString());
                if (!pathOk || !sizeOk) Log.Warn("Cursor: no se pudieron escribir todos los valores del registro.");

                // Writing the registry alone does not change the live pointer; the refresh makes
                // Windows reload it.
                RefreshCursor();
                // The clamped value is stored back, so the saved config reflects what was applied
                // rather than what was requested.
                config.Size = size;
                config.Active = true;
                SaveConfig(config);
                Log.Info("Cursor: aplicado tamano " + size + " (" + path + ").");
                return true;
            }
            catch (Exception ex) { Log.Error("Cursor: aplicando", ex); return false; }
        }

        /// <summary>
        /// A null config is allowed; then only the registry is restored and nothing is saved.
        /// </summary>
        public static bool Restore(CursorConfig config)
        {
            try
            {
                CursorOriginals orig = GamesStorage.Load<CursorOriginals>(OriginalsFile) ?? new CursorOriginals();
                // An empty Arrow comes from a value that was absent when the snapshot was taken,
                // so the value is deleted instead of being set to an empty path.
                if (string.IsNullOrWhiteSpace(orig.Arrow)) RegistryUtil.DeleteValue(CursorsKey, "Arrow");
                else RegistryUtil.SetValue(CursorsKey, "Arrow", "ExpandString", orig.Arrow);

                // HadBaseSize separates "no value" from a stored size, so an originally absent
                // CursorBaseSize is deleted rather than written as 0.
                if (orig.HadBaseSize) RegistryUtil.SetValue(CursorsKey, "CursorBaseSize", "DWord", orig.BaseSize.ToString());
                else RegistryUtil.DeleteValue(CursorsKey, "CursorBaseSize");

                RefreshCursor();
                if (config != null) { config.Active = false; SaveConfig(config); }
                Log.Info("Cursor: restaurado el puntero original.");
                return true;
            }
            catch (Exception ex) { Log.Error("Cursor: restaurando", ex); return false; }
        }

        /// <summary>
        /// Returns at once if a snapshot file exists, so the first snapshot is kept. Only when
        /// saveIfMissing is true is a new snapshot written. Errors are logged and not thrown, so
        /// Apply goes on.
        /// </summary>
        public static void LoadOriginals(bool saveIfMissing)
        {
            try
            {
                if (File.Exists(GamesStorage.FilePath(OriginalsFile))) return;
                CursorOriginals orig = new CursorOriginals();
                // Convert.ToString(null) gives an empty string, which Restore treats as an absent
                // value.
                orig.Arrow = Convert.ToString(RegistryUtil.ReadValue(CursorsKey, "Arrow"));
                object baseSize = RegistryUtil.ReadValue(CursorsKey, "CursorBaseSize");
                int parsed;
                // A missing or non-numeric value leaves HadBaseSize false.
                if (baseSize != null && int.TryParse(Convert.ToString(baseSize), out parsed))
                {
                    orig.HadBaseSize = true;
                    orig.BaseSize = parsed;
                }
                if (saveIfMissing) GamesStorage.Save(OriginalsFile, orig);
            }
            catch (Exception ex) { Log.Warn("Cursor: guardando originales: " + ex.Message); }
        }

        /// <summary>
        /// Exceptions from the native call are logged and not rethrown.
        /// </summary>
        static void RefreshCursor()
        {
            try { SystemParametersInfo(SPI_SETCURSORS, 0, IntPtr.Zero, SPIF_UPDATEINIFILE | SPIF_SENDCHANGE); }
            catch (Exception ex) { Log.Warn("Cursor: refrescando: " + ex.Message); }
        }

        /// <summary>
        /// The outline is defined on a 32-unit grid with its tip at (2,2). With size 64 the scale
        /// is 2, the tip lands at (4,4) and the lower left corner at (4,48).
        /// </summary>
        static PointF[] ArrowPoints(float scale)
        {
            return new PointF[]
            {
                new PointF(2*scale, 2*scale), new PointF(2*scale, 24*scale), new PointF(8.5f*scale, 18.5f*scale),
                new PointF(12.5f*scale, 29*scale), new PointF(16*scale, 27.5f*scale), new PointF(12*scale, 17.5f*scale),
                new PointF(21*scale, 17.5f*scale)
            };
        }

        static Color ToDrawing(System.Windows.Media.Color c) { return Color.FromArgb(c.A, c.R, c.G, c.B); }

        // Genera un cursor .cur (puntero clasico) de 32 bits con transparencia real.
        // La mascara AND de 1 bit marca como transparentes los pixeles con poco alfa.
        public static void GenerateArrowCursor(string path, int size, System.Windows.Media.Color fill,
            System.Windows.Media.Color outline, bool outlineEnabled)
        {
            // 256 is the largest side the one-byte directory width and height can express, as 0.
            size = Math.Max(16, Math.Min(256, size));
            using (Bitmap bitmap = new Bitmap(size, size, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.Clear(Color.Transparent);
                    PointF[] points = ArrowPoints(size / 32f);
                    using (var brush = new SolidBrush(ToDrawing(fill))) g.FillPolygon(brush, points);
                    if (outlineEnabled)
                    {
                        // The pen grows with the size but is never thinner than 1.2 px: size 36
                        // gives 2, size 160 gives about 8.9.
                        float width = Math.Max(1.2f, size / 18f);
                        using (var pen = new Pen(ToDrawing(outline), width))
                        {
                            pen.LineJoin = LineJoin.Round;
                            // The outline is drawn after the fill and centered on the edges, so
                            // half its width covers the fill.
                            g.DrawPolygon(pen, points);
                        }
                    }
                }
                // The hotspot follows the tip's 2-unit grid position: size 32 gives 2, size 16
                // gives 1, size 160 gives 10.
                int hotspot = Math.Max(1, (int)Math.Round(2 * size / 32.0));
                WriteCur(path, bitmap, hotspot, hotspot);
            }
        }

        /// <summary>
        /// Writes the cursor directory, one directory entry, a BITMAPINFOHEADER, the bottom-up BGRA
        /// pixel rows and then a 1-bit AND mask.
        /// </summary>
        static void WriteCur(string path, Bitmap bitmap, int hotspotX, int hotspotY)
        {
            int w = bitmap.Width, h = bitmap.Height;
            int xorStride = w * 4;
            // Mask rows are padded to 32 bits: width 32 needs 4 bytes and width 33 needs 8.
            int maskStride = ((w + 31) / 32) * 4;
            // For 32x32 this is 40 + 4096 + 128 = 4264 bytes.
            int imageSize = 40 + (xorStride * h) + (maskStride * h);

            using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write))
            using (var bw = new BinaryWriter(fs))
            {
                // ICONDIR
                bw.Write((short)0); bw.Write((short)2); bw.Write((short)1);
                // ICONDIRENTRY
                bw.Write((byte)(w >= 256 ? 0 : w)); bw.Write((byte)(h >= 256 ? 0 : h));
                // Color count and reserved byte, both zero for a true-color image.
                bw.Write((byte)0); bw.Write((byte)0);
                // In a cursor entry the planes and bit-count fields hold the hotspot coordinates.
                bw.Write((short)hotspotX); bw.Write((short)hotspotY);
                bw.Write(imageSize);
                bw.Write(22); // offset = ICONDIR (6) + una entrada (16)

                // BITMAPINFOHEADER (la altura es el doble: XOR + mascara AND)
                bw.Write(40); bw.Write(w); bw.Write(h * 2);
                // One plane and 32 bits per pixel.
                bw.Write((short)1); bw.Write((short)32);
                // Compression 0 means uncompressed RGB; the next field is the size of the pixel
                // data plus the mask.
                bw.Write(0); bw.Write(xorStride * h + maskStride * h);
                // Resolution and palette counts are unused.
                bw.Write(0); bw.Write(0); bw.Write(0); bw.Write(0);

                // Locking as 32bppArgb makes each row exactly w*4 bytes in BGRA order, which
                // matches xorStride.
                BitmapData data = bitmap.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly,
                    PixelFormat.Format32bppArgb);
                try
                {
                    byte[] row = new byte[xorStride];
                    // Bitmaps in a .cur are stored bottom-up, so the last row is written first.
                    for (int y = h - 1; y >= 0; y--)
                    {
                        // Rows are addressed with data.Stride, but only xorStride bytes are copied
                        // from each row.
                        System.Runtime.InteropServices.Marshal.Copy(IntPtr.Add(data.Scan0, data.Stride * y), row, 0, xorStride);
                        bw.Write(row);
                    }
                }
                finally { bitmap.UnlockBits(data); }

                // Zero bits leave a pixel opaque. A set bit marks a pixel whose alpha is under 128
                // as transparent.
                byte[] mask = new byte[maskStride * h];
                for (int y = 0; y < h; y++)
                {
                    // Mask rows are flipped the same way as the pixel rows.
                    int rowIndex = (h - 1 - y) * maskStride;
                    for (int x = 0; x < w; x++)
                    {
                        Color px = bitmap.GetPixel(x, y);
                        // Example: x = 10 sets bit 1 << 5 in byte 1 of the row.
                        if (px.A < 128) mask[rowIndex + (x / 8)] |= (byte)(1 << (7 - (x % 8)));
                    }
                }
                bw.Write(mask);
            }
        }
    }
}
