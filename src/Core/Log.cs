using System;
using System.IO;

namespace DallaTo.Core
{
    /// <summary>Registro de la aplicacion: un archivo por dia en Storage.LogsDir.</summary>
    public static class Log
    {
        private static readonly object Gate = new object();

        public static void Info(string message) { Write("INFO", message); }
        public static void Warn(string message) { Write("WARN", message); }
        public static void Error(string message) { Write("ERROR", message); }
        public static void Error(string message, Exception ex) { Write("ERROR", message + " :: " + ex); }

        private static void Write(string level, string message)
        {
            try
            {
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + message + Environment.NewLine;
                lock (Gate) File.AppendAllText(Path.Combine(Storage.LogsDir, "dallato-" + DateTime.Now.ToString("yyyyMMdd") + ".log"), line);
            }
            catch { }
        }
    }
}
