/*
 * Resolves a "games" folder under the app data directory and reads and writes JSON files inside it
 * through Storage. Dir and SubDir try to create their folder on every access, so callers can use
 * the returned path directly. Load falls back to a new T when the file is missing, when reading
 * yields null, or when it throws. Save reports failure as false instead of throwing.
 */
using System;
using System.IO;
using DallaTo.Core;

namespace DallaTo.Services.Games
{
    /// <summary>Carpeta "games" bajo AppData para lo de juegos.</summary>
    public static class GamesStorage
    {
        public static string Dir
        {
            get
            {
                string d = Path.Combine(Storage.AppDataDir, "games");
                // CreateDirectory does nothing when the folder already exists. Errors are
                // swallowed, so the path is returned even if the folder could not be made.
                try { Directory.CreateDirectory(d); } catch { }
                return d;
            }
        }

        public static string FilePath(string fileName)
        {
            return Path.Combine(Dir, fileName);
        }

        public static string SubDir(string name)
        {
            string d = Path.Combine(Dir, name);
            try { Directory.CreateDirectory(d); } catch { }
            return d;
        }

        public static T Load<T>(string fileName) where T : class, new()
        {
            try
            {
                string path = FilePath(fileName);
                if (!File.Exists(path)) return new T();
                T res = Storage.ReadJson<T>(path);
                // A null result from ReadJson becomes a new T, so callers never get null back.
                return res ?? new T();
            }
            catch (Exception ex)
            {
                // Only the exception path logs; a missing file quietly returns defaults.
                Log.Warn("Games: no se pudo leer " + fileName + ": " + ex.Message);
                return new T();
            }
        }

        public static bool Save(string fileName, object data)
        {
            try
            {
                return Storage.WriteJson(FilePath(fileName), data);
            }
            catch (Exception ex)
            {
                Log.Warn("Games: no se pudo guardar " + fileName + ": " + ex.Message);
                return false;
            }
        }
    }
}
