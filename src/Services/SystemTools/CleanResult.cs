/*
 * Holds the outcome of a temporary-file cleanup: success flag, bytes freed, category count,
 * messages and a name-to-size map taken afterwards.
 */
using System.Collections.Generic;

namespace DallaTo.Services.SystemTools
{
    // Resultado de un CLEAN (limpieza de archivos temporales).
    public class CleanResult
    {
        public bool Ok { get; set; }
        public long FreedBytes { get; set; }
        public int Categories { get; set; }
        public string Message { get; set; }
        public string Detail { get; set; }
        public Dictionary<string, long> SizesAfter { get; set; }
    }
}
