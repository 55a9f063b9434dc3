/*
 * Writes four fixed text resources (three HTML overlays with transparent backgrounds and a
 * plain-text setup guide) into the "stream" subfolder that GamesStorage returns, and lists the
 * files already there. Generate takes each document from a private method that returns a constant
 * string and hands it to WriteFile, which records the path after each successful write. The caller
 * therefore gets back only the files actually written. ObsInstalled looks for an OBS executable,
 * first at fixed install paths and then through the uninstall registry entry. The only shared
 * value is the folder path, which is fetched again on each access.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Win32;
using DallaTo.Core;

namespace DallaTo.Services.Games
{
    // Genera overlays HTML (camara con nombre, chat, alertas) para usar como fuente de navegador en OBS u otro
    // software de stream, y orienta la configuracion en OBS. Todo son archivos locales: no se sube nada a internet.
    public static class StreamResourcesService
    {
        /// <summary>
        /// Recomputed on every access through GamesStorage.SubDir, so Generate, ListFiles and
        /// OpenFolder all resolve the same subfolder name.
        /// </summary>
        public static string Folder { get { return GamesStorage.SubDir("stream"); } }

        // Recursos generados.
        public static List<string> Generate()
        {
            // If a write throws partway through, the paths written before it stay in this list and
            // the rest are skipped. For example, a failure on chat.html returns just the
            // camara-marco.html path.
            var created = new List<string>();
            string dir = Folder;
            try
            {
                // File.WriteAllText replaces any existing file, so running Generate again resets
                // the overlays and drops any edits the user made to them.
                WriteFile(Path.Combine(dir, "camara-marco.html"), CameraHtml(), ref created);
                WriteFile(Path.Combine(dir, "chat.html"), ChatHtml(), ref created);
                WriteFile(Path.Combine(dir, "alertas.html"), AlertsHtml(), ref created);
                WriteFile(Path.Combine(dir, "LEEME.txt"), Readme(), ref created);
                Log.Info("Stream: recursos generados en " + dir + " (" + created.Count + " archivos).");
            }
            catch (Exception ex)
            {
                // The error is logged and shown as a toast but not rethrown, so the caller only
                // sees a shorter list.
                Log.Error("Stream: generando recursos", ex);
                Ui.ToastError("No se pudieron generar los recursos: " + ex.Message);
            }
            return created;
        }

        private static void WriteFile(string path, string content, ref List<string> created)
        {
            // UTF8Encoding(false) writes without a byte-order mark. The HTML files also declare
            // utf-8 in their meta tag.
            File.WriteAllText(path, content, new UTF8Encoding(false));
            // Added only after the write returns, so every listed path exists on disk.
            created.Add(path);
        }

        // Archivos que ya existen en la carpeta de stream.
        public static List<string> ListFiles()
        {
            var list = new List<string>();
            try
            {
                // Directory.GetFiles returns top-level files only. Any exception, such as a
                // missing folder, leaves the list empty.
                foreach (string f in Directory.GetFiles(Folder)) list.Add(f);
            }
            catch { /* best-effort */ }
            // Sorted on the full path, case-insensitively in the current culture. Every entry
            // shares the same folder, so this effectively orders by file name.
            list.Sort(StringComparer.CurrentCultureIgnoreCase);
            return list;
        }

        /// <summary>
        /// Returns true and sets exe to the first candidate that exists. On false, exe stays null.
        /// </summary>
        public static bool ObsInstalled(out string exe)
        {
            exe = null;
            string[] guesses = new string[]
            {
                @"C:\Program Files\obs-studio\bin\64bit\obs64.exe",
                @"C:\Program Files (x86)\obs-studio\bin\32bit\obs32.exe",
                @"C:\Program Files (x86)\obs-studio\bin\64bit\obs64.exe",
            };
            // Candidates are tried in array order, so the 64-bit build under Program Files wins
            // when several are installed.
            foreach (string g in guesses)
            {
                if (File.Exists(g)) { exe = g; return true; }
            }
            try
            {
                // This is the fallback when no fixed path exists: it reads InstallLocation from
                // the OBS Studio uninstall key. Read errors are swallowed and the method returns
                // false.
                object loc = RegistryUtil.ReadValue(@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\OBS Studio", "InstallLocation");
                if (loc != null)
                {
                    // Under the registry location, only the 64-bit executable is checked.
                    string c = Path.Combine(Convert.ToString(loc), @"bin\64bit\obs64.exe");
                    if (File.Exists(c)) { exe = c; return true; }
                }
            }
            catch { /* best-effort */ }
            return false;
        }

        public static void OpenFolder()
        {
            // A failure here is only logged as a warning. Unlike Generate, no toast is shown.
            try { Ui.OpenFolder(Folder); }
            catch (Exception ex) { Log.Warn("Stream: abriendo carpeta: " + ex.Message); }
        }

        // ---------- HTML embebidos (estilo Obroren: oscuro, violeta #7C5CFF + celeste #22D3EE). Fondo transparente.

        private static string CameraHtml()
        {
            // Camera frame: a 480x270 box placed 48px from the bottom-left corner, with a
            // placeholder name plate for the user to edit. The gradient pseudo-element uses
            // pointer-events:none so it never blocks input.
            return @"<!DOCTYPE html>
<html lang=""es"">
<head>
<meta charset=""utf-8"">
<title>Obroren - Marco de camara</title>
<style>
  html, body { margin:0; padding:0; width:100%; height:100%; background:transparent; overflow:hidden; font-family:Segoe UI, Arial, sans-serif; }
  .marco {
    position:absolute; left:48px; bottom:48px; width:480px; height:270px;
    border-radius:18px; border:3px solid #7C5CFF;
    box-shadow:0 0 0 1px rgba(255,255,255,.25), 0 0 42px rgba(124,92,255,.55);
    overflow:hidden; background:rgba(8,9,13,.18);
  }
  .marco:after {
    content:''; position:absolute; inset:0;
    background:linear-gradient(135deg, rgba(34,211,238,.18), transparent 45%, rgba(124,92,255,.20));
    pointer-events:none;
  }
  .nombre {
    position:absolute; left:20px; bottom:16px; padding:7px 14px;
    border-radius:10px; background:rgba(8,9,13,.72); border:1px solid rgba(255,255,255,.18);
    color:#F4F6FB; font-size:15px; font-weight:600; letter-spacing:.4px;
  }
  .punto { display:inline-block; width:8px; height:8px; border-radius:50%; background:#F87171; margin-right:8px; vertical-align:middle; }
</style>
</head>
<body>
  <div class=""marco"">
    <div class=""nombre""><span class=""punto""></span>TU NOMBRE AQUI</div>
  </div>
</body>
</html>";
        }

        private static string ChatHtml()
        {
            // Static sample chat with no script, so the messages never change. It is meant to be
            // swapped for a real widget.
            return @"<!DOCTYPE html>
<html lang=""es"">
<head>
<meta charset=""utf-8"">
<title>Obroren - Chat</title>
<style>
  html, body { margin:0; padding:0; width:100%; height:100%; background:transparent; overflow:hidden; font-family:Segoe UI, Arial, sans-serif; }
  .panel {
    position:absolute; right:40px; bottom:40px; width:360px; max-height:420px;
    display:flex; flex-direction:column; gap:8px;
  }
  .titulo { color:#F4F6FB; font-size:14px; font-weight:700; letter-spacing:1.2px; text-transform:uppercase;
            background:rgba(8,9,13,.72); border-radius:10px; padding:9px 13px; border:1px solid rgba(255,255,255,.14); }
  .mensaje { background:rgba(8,9,13,.62); border-radius:10px; padding:9px 12px; border:1px solid rgba(255,255,255,.10);
             display:flex; gap:8px; animation:entrar .28s ease-out; }
  .usuario { color:#22D3EE; font-weight:700; font-size:13px; }
  .texto { color:#E8ECF5; font-size:13px; }
  @keyframes entrar { from { transform:translateX(22px); opacity:0 } to { transform:none; opacity:1 } }
</style>
</head>
<body>
  <div class=""panel"">
    <div class=""titulo"">Chat del stream</div>
    <div class=""mensaje""><span class=""usuario"">ObrorenBot:</span><span class=""texto"">Este overlay es de ejemplo: conectalo a tu bot o reemplazalo por tu widget real.</span></div>
    <div class=""mensaje""><span class=""usuario"">jugador_1:</span><span class=""texto"">Buenas! Que sensibilidad usan?</span></div>
    <div class=""mensaje""><span class=""usuario"">jugador_2:</span><span class=""texto"">Con CS2 a 1.5 y 800 DPI va perfecto.</span></div>
  </div>
</body>
</html>";
        }

        private static string AlertsHtml()
        {
            // The alert loops forever on a 4.2s cycle. It starts invisible, is fully shown from
            // 10% to 82% of the cycle (about 0.42s to 3.44s), and then fades out.
            return @"<!DOCTYPE html>
<html lang=""es"">
<head>
<meta charset=""utf-8"">
<title>Obroren - Alertas</title>
<style>
  html, body { margin:0; padding:0; width:100%; height:100%; background:transparent; overflow:hidden; font-family:Segoe UI, Arial, sans-serif; }
  .centro { position:absolute; inset:0; display:flex; align-items:center; justify-content:center; }
  .alerta {
    opacity:0; padding:22px 40px; border-radius:18px;
    background:linear-gradient(135deg, rgba(124,92,255,.96), rgba(34,211,238,.92));
    color:#fff; text-align:center; box-shadow:0 18px 60px rgba(0,0,0,.45);
    border:1px solid rgba(255,255,255,.35);
    animation:aparecer 4.2s ease-in-out infinite;
  }
  .alerta b { display:block; font-size:15px; letter-spacing:2.4px; text-transform:uppercase; opacity:.9; }
  .alerta span { display:block; font-size:34px; font-weight:800; margin-top:6px; }
  .alerta small { display:block; font-size:13px; margin-top:8px; opacity:.9; }
  @keyframes aparecer {
    0% { opacity:0; transform:scale(.86) translateY(14px); }
    10% { opacity:1; transform:scale(1) translateY(0); }
    82% { opacity:1; transform:scale(1); }
    100% { opacity:0; transform:scale(.96) translateY(-8px); }
  }
</style>
</head>
<body>
  <div class=""centro"">
    <div class=""alerta"">
      <b>Nuevo seguidor</b>
      <span>jugador_1</span>
      <small>Gracias por el apoyo!</small>
    </div>
  </div>
</body>
</html>";
        }

        private static string Readme()
        {
            // Plain-text guide. It suggests a 1920x1080 browser source because the overlays are
            // placed with fixed pixel offsets.
            return
@"OBROREN GAMES - RECURSOS PARA STREAM
=======================================

Estos archivos son overlays HTML para usar como fuente de navegador.
Tienen fondo transparente: se ven bien encima de la captura del juego.

COMO AGREGARLOS EN OBS STUDIO
1. En OBS, en la escena, toca el boton + de ""Fuentes"" y elegi ""Navegador"".
2. Marca la casilla ""Archivo local"" y elegi uno de estos archivos .html.
3. Ancho: 1920   Alto: 1080   (el contenido se posiciona solo).
4. Deja la casilla ""Apagar fuente cuando no es visible"" desactivada para evitar parpadeos.
5. Para el marco de camara: pone tu webcam debajo de esta capa en la escena.

ARCHIVOS
- camara-marco.html : marco violeta para tu camara con placa de nombre.
- chat.html        : panel de chat de ejemplo (reemplazalo por tu widget real).
- alertas.html     : animacion de alerta de ejemplo para seguidores/subs.

CONSEJOS
- Podes editar los colores: buscan #7C5CFF (violeta) y #22D3EE (celeste).
- Si el texto sale borroso, subi la escala del navegador a 1.0 y usa 1920x1080.
- Para TikTok LIVE Studio se agrega igual: fuente de navegador local.
- Usa ""Teclas en pantalla"" de Obroren Games para mostrar tu teclado en el stream.
";
        }
    }
}
