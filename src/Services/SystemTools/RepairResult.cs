/*
 * Carries the outcome of a repair run: success and cancellation flags, separate DISM and SFC exit
 * codes, a message and elapsed seconds.
 */
namespace DallaTo.Services.SystemTools
{
    // Resultado de un REPAIR (DISM + SFC).
    public class RepairResult
    {
        public bool Ok { get; set; }
        public bool Cancelled { get; set; }
        public int DismExitCode { get; set; }
        public int SfcExitCode { get; set; }
        public string Message { get; set; }
        public int ElapsedSeconds { get; set; }
    }
}
