/*
 * Asks the GitHub releases API for a repository's latest release and compares its version with the
 * running one. CheckAsync normalizes the repository text with NormalizeRepo and sends one GET
 * request. It reads the tag, page link, notes and date from the JSON reply into an UpdateInfo.
 * Versions are compared by taking the first numeric run from each string with ParseVersion.
 * Failures become a message in UpdateInfo rather than an exception.
 */
using System;
using DallaTo.Core;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace DallaTo.Services.Custom
{
    /// <summary>
    /// Resultado de consultar GitHub por una version nueva. No afecta el optimizador: solo informa.
    /// </summary>
    public class UpdateInfo
    {
        /// <summary>
        /// True only when a release with a usable tag or name was read; HasUpdate is meaningful
        /// only then.
        /// </summary>
        public bool Ok;
        public bool HasUpdate;
        /// <summary>
        /// CheckAsync overwrites this with SystemStatusService.DisplayVersion.
        /// </summary>
        public string LocalVersion = "1.0.0";
        public string LatestVersion;
        public string Url;
        public string Notes;
        public string PublishedAt;
        public string Message;
    }

    public static class UpdateService
    {
        /// <summary>
        /// Consulta la ultima release publicada en GitHub. Acepta repositorio como "usuario/repo"
        /// o como URL https://github.com/usuario/repo. Nunca lanza excepciones: devuelve Ok=false con el motivo.
        /// </summary>
        public static async Task<UpdateInfo> CheckAsync(string repo)
        {
            UpdateInfo info = new UpdateInfo { LocalVersion = SystemStatusService.DisplayVersion };

            string norm = NormalizeRepo(repo);
            if (norm == null)
            {
                info.Message = "Escribi el repositorio como usuario/repositorio (ejemplo: obroren/dallato).";
                return info;
            }

            string api = "https://api.github.com/repos/" + norm + "/releases/latest";
            try
            {
                // Sets the protocol list for the whole process, not only this request; a failure
                // here is ignored and the request still goes ahead.
                try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11; } catch { }

                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(api);
                req.UserAgent = "DallaTo/" + info.LocalVersion;
                req.Accept = "application/vnd.github+json";
                req.Timeout = 9000;
                req.ReadWriteTimeout = 9000;
                req.Method = "GET";

                using (WebResponse resp = await req.GetResponseAsync().ConfigureAwait(false))
                using (Stream stream = resp.GetResponseStream())
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    string json = await reader.ReadToEndAsync().ConfigureAwait(false);
                    // Raises the serializer's length limit to 4 MiB so that long release notes
                    // still parse.
                    JavaScriptSerializer ser = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
                    Dictionary<string, object> data = ser.Deserialize<Dictionary<string, object>>(json);
                    if (data == null)
                    {
                        info.Message = "La respuesta de GitHub no se pudo interpretar.";
                        return info;
                    }

                    info.Ok = true;
                    // Falls back to the release name when the tag is empty; both go through
                    // CleanTag, so "v1.4.0" becomes "1.4.0".
                    info.LatestVersion = CleanTag(GetString(data, "tag_name"));
                    if (string.IsNullOrWhiteSpace(info.LatestVersion))
                        info.LatestVersion = CleanTag(GetString(data, "name"));
                    info.Url = GetString(data, "html_url");
                    info.Notes = GetString(data, "body");
                    info.PublishedAt = GetString(data, "published_at");
                    // Computed before the empty-version check; an empty version parses to null,
                    // which CompareVersions ranks below the local one, so HasUpdate stays false.
                    info.HasUpdate = CompareVersions(info.LatestVersion, info.LocalVersion) > 0;

                    if (string.IsNullOrWhiteSpace(info.LatestVersion))
                    {
                        info.Message = "El repositorio no tiene ninguna release publicada todavia.";
                        // Ok was set above and is reset here so that callers treat a release
                        // without any version as a failure.
                        info.Ok = false;
                        return info;
                    }

                    info.Message = info.HasUpdate
                        ? "Hay una version nueva disponible: v" + info.LatestVersion + "."
                        : "Ya tenes la ultima version publicada (v" + info.LatestVersion + ").";

                    Log.Info("Actualizaciones: " + info.Message);
                    return info;
                }
            }
            catch (WebException wex)
            {
                HttpWebResponse resp = wex.Response as HttpWebResponse;
                // A failure with no HTTP response, such as a connection error, gets code 0 and
                // falls through to the timeout or generic message.
                int code = resp != null ? (int)resp.StatusCode : 0;
                if (code == 404) info.Message = "No se encontro el repositorio o todavia no tiene releases (HTTP 404). Podes cambiar el repositorio abajo.";
                else if (code == 403) info.Message = "GitHub limito las consultas (HTTP 403). Intenta de nuevo en unos minutos.";
                else if (wex.Status == WebExceptionStatus.Timeout) info.Message = "La consulta tardo demasiado. Revisa tu conexion a internet.";
                else info.Message = "No se pudo consultar GitHub (" + wex.Status + "). Revisa tu conexion.";
                Log.Warn("Actualizaciones: " + info.Message);
                return info;
            }
            catch (Exception ex)
            {
                info.Message = "No se pudo consultar las actualizaciones: " + ex.Message;
                Log.Warn("Actualizaciones: " + ex.Message);
                return info;
            }
        }

        /// <summary>
        /// Convierte lo que ingreso el usuario en el formato exigido por la API: rutas-escapadas.
        /// Devuelve null si el repositorio no tiene el formato usuario/repositorio.
        /// </summary>
        public static string NormalizeRepo(string repo)
        {
            string r = (repo ?? "").Trim();
            if (r.Length == 0) return null;

            int host = r.IndexOf("github.com/", StringComparison.OrdinalIgnoreCase);
            // Everything up to and including "github.com/" is cut, then the surrounding slashes
            // and a trailing .git, so a pasted repository URL ending in "a/b.git" becomes "a/b".
            if (host >= 0)
                r = r.Substring(host + "github.com/".Length);
            r = r.Trim('/');
            if (r.EndsWith(".git", StringComparison.OrdinalIgnoreCase))
                r = r.Substring(0, r.Length - 4);

            string[] parts = r.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            // Only the first two segments are kept, so "a/b/tree/x" also becomes "a/b"; a single
            // segment returns null and CheckAsync reports the expected format.
            if (parts.Length < 2) return null;

            // Each segment is percent-escaped so that it can be placed in the API path.
            return Uri.EscapeDataString(parts[0]) + "/" + Uri.EscapeDataString(parts[1]);
        }

        /// <summary>
        /// Compara dos versiones (acepta prefijo "v"). Devuelve >0 si latest es mayor, 0 si son iguales, <0 si local es mayor.
        /// </summary>
        public static int CompareVersions(string latest, string local)
        {
            Version a = ParseVersion(latest);
            Version b = ParseVersion(local);
            // A version that can't be parsed ranks below any parsable one, and two unparsable
            // values compare equal.
            if (a == null && b == null) return 0;
            if (a == null) return -1;
            if (b == null) return 1;
            return a.CompareTo(b);
        }

        private static Version ParseVersion(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            // Takes the first run of digits with up to four dotted parts and ignores any prefix or
            // suffix, so "v2.1-beta" yields "2.1".
            Match m = Regex.Match(text, @"\d+(\.\d+){0,3}");
            if (!m.Success) return null;
            string core = m.Value;
            // Despite its name, dots counts parts; one- and two-part values are padded to three,
            // so "2" becomes 2.0.0 and "2.1" becomes 2.1.0, which matches a local version that
            // DisplayVersion shortened to two parts.
            int dots = core.Split('.').Length;
            if (dots == 1) core += ".0";
            if (dots <= 2) core += ".0";
            Version v;
            return Version.TryParse(core, out v) ? v : null;
        }

        private static string CleanTag(string tag)
        {
            if (string.IsNullOrWhiteSpace(tag)) return "";
            // TrimStart removes every leading v or V, not just one.
            return tag.Trim().TrimStart('v', 'V').Trim();
        }

        private static string GetString(Dictionary<string, object> dict, string key)
        {
            object v;
            // Missing keys and JSON nulls both give an empty string.
            return dict.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : "";
        }
    }
}
