using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Win32;

namespace DallaTo.Core
{
    /// <summary>
    /// Acceso al registro con rutas tipo "HKLM\SOFTWARE\..." o "HKCU\...". Siempre la vista de
    /// 64 bits, la misma que usan los servicios que abren las claves por su cuenta.
    /// </summary>
    public static class RegistryUtil
    {
        /// <summary>Separa la colmena del resto de la ruta; acepta HKLM, HKEY_LOCAL_MACHINE y "HKLM:".</summary>
        public static RegistryHive ParseHive(string path, out string subPath)
        {
            string p = (path ?? "").Trim().TrimStart('\\');
            int slash = p.IndexOf('\\');
            string hive = (slash < 0 ? p : p.Substring(0, slash)).TrimEnd(':').ToUpperInvariant();
            subPath = slash < 0 ? "" : p.Substring(slash + 1).Trim('\\');
            switch (hive)
            {
                case "HKLM": case "HKEY_LOCAL_MACHINE": return RegistryHive.LocalMachine;
                case "HKCU": case "HKEY_CURRENT_USER": return RegistryHive.CurrentUser;
                case "HKCR": case "HKEY_CLASSES_ROOT": return RegistryHive.ClassesRoot;
                case "HKU": case "HKEY_USERS": return RegistryHive.Users;
                case "HKCC": case "HKEY_CURRENT_CONFIG": return RegistryHive.CurrentConfig;
                default: throw new ArgumentException("Colmena de registro desconocida: " + path);
            }
        }

        /// <summary>Abre la clave; con create la crea si falta (para escribir).</summary>
        private static RegistryKey OpenKey(string path, bool writable, bool create = false)
        {
            string sub;
            RegistryHive hive = ParseHive(path, out sub);
            var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            if (string.IsNullOrEmpty(sub)) return baseKey;
            using (baseKey)
            {
                return create
                    ? baseKey.CreateSubKey(sub, RegistryKeyPermissionCheck.ReadWriteSubTree)
                    : baseKey.OpenSubKey(sub, writable);
            }
        }

        /// <summary>El valor tal como lo da el registro (int, long, string, string[], byte[]) o null si no existe.</summary>
        public static object ReadValue(string path, string name)
        {
            try
            {
                using (var key = OpenKey(path, false))
                    return key == null ? null : key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            }
            catch (Exception ex)
            {
                Log.Warn("Registro (leer) " + path + "\\" + name + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>Escribe un valor; kind es dword, qword, string, expandstring, multistring o binary (binario en hex).</summary>
        public static bool SetValue(string path, string name, string kind, string value)
        {
            try
            {
                RegistryValueKind k = ParseKind(kind);
                using (var key = OpenKey(path, true, true))
                {
                    if (key == null) return false;
                    key.SetValue(name ?? "", ConvertValue(k, value), k);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn("Registro (escribir) " + path + "\\" + name + ": " + ex.Message);
                return false;
            }
        }

        public static bool DeleteValue(string path, string name)
        {
            try
            {
                using (var key = OpenKey(path, true))
                {
                    if (key != null) key.DeleteValue(name ?? "", false);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn("Registro (borrar) " + path + "\\" + name + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>Foto del valor actual para poder dejarlo como estaba.</summary>
        public static BackupValue Snapshot(string path, string name)
        {
            var b = new BackupValue { Path = path, Name = name };
            try
            {
                using (var key = OpenKey(path, false))
                {
                    object v = key == null ? null : key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    if (v == null) return b;
                    b.Existed = true;
                    RegistryValueKind kind = key.GetValueKind(name);
                    b.Kind = kind.ToString();
                    if (v is string[]) b.MultiValue = ((string[])v).ToList();
                    else if (v is byte[]) b.Binary = Convert.ToBase64String((byte[])v);
                    else b.Value = Convert.ToString(v, CultureInfo.InvariantCulture);
                }
            }
            catch (Exception ex) { Log.Warn("Registro (respaldo) " + path + "\\" + name + ": " + ex.Message); }
            return b;
        }

        /// <summary>Vuelve a escribir el valor respaldado, o borra el valor si antes no existia.</summary>
        public static bool Restore(BackupValue value)
        {
            if (value == null || string.IsNullOrEmpty(value.Path)) return false;
            if (!value.Existed) return DeleteValue(value.Path, value.Name);
            try
            {
                RegistryValueKind kind = ParseKind(value.Kind);
                object data;
                if (value.MultiValue != null) data = value.MultiValue.ToArray();
                else if (!string.IsNullOrEmpty(value.Binary)) data = Convert.FromBase64String(value.Binary);
                else data = ConvertValue(kind, value.Value);
                using (var key = OpenKey(value.Path, true, true))
                    key.SetValue(value.Name ?? "", data, kind);
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn("Registro (restaurar) " + value.Path + "\\" + value.Name + ": " + ex.Message);
                return false;
            }
        }

        private static RegistryValueKind ParseKind(string kind)
        {
            switch ((kind ?? "string").Replace("_", "").ToLowerInvariant())
            {
                case "dword": case "regdword": return RegistryValueKind.DWord;
                case "qword": case "regqword": return RegistryValueKind.QWord;
                case "expandstring": case "regexpandsz": case "expandsz": return RegistryValueKind.ExpandString;
                case "multistring": case "regmultisz": case "multisz": return RegistryValueKind.MultiString;
                case "binary": case "regbinary": return RegistryValueKind.Binary;
                default: return RegistryValueKind.String;
            }
        }

        private static object ConvertValue(RegistryValueKind kind, string value)
        {
            string v = value ?? "";
            switch (kind)
            {
                case RegistryValueKind.DWord: return unchecked((int)ParseNumber(v));
                case RegistryValueKind.QWord: return unchecked((long)ParseNumber(v));
                case RegistryValueKind.MultiString: return v.Split(new[] { "\\0", "\n" }, StringSplitOptions.None);
                case RegistryValueKind.Binary:
                {
                    string hex = new string(v.Where(Uri.IsHexDigit).ToArray());
                    var bytes = new byte[hex.Length / 2];
                    for (int i = 0; i < bytes.Length; i++) bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
                    return bytes;
                }
                default: return v;
            }
        }

        /// <summary>Decimal o hexadecimal con prefijo 0x; admite valores sin signo de 32 y 64 bits.</summary>
        private static ulong ParseNumber(string v)
        {
            v = v.Trim();
            if (v.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                return ulong.Parse(v.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            if (v.StartsWith("-")) return unchecked((ulong)long.Parse(v, CultureInfo.InvariantCulture));
            return ulong.Parse(v, CultureInfo.InvariantCulture);
        }
    }
}
