/*
 * Declares ProgramInstallKind, a four-member enumeration with implicit values, so Exe is 0 and Web
 * is 3.
 */
using System.IO.Compression;
using System.Security.Principal;

namespace DallaTo.Services.SystemTools
{
    public enum ProgramInstallKind
    {
        Exe,
        Msi,
        Zip,
        Web
    }
}
