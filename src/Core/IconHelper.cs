/*
 * Turns short icon names into Geometry resources, first from the running application's resources
 * and otherwise from the Icons.xaml dictionary in the assembly, caching each answer by name
 * without regard to case.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace DallaTo.Core
{
    /// <summary>Devuelve la geometria de un icono (recursos del XAML) a partir de un nombre tipo "activity", "bolt", "menuGeneral".</summary>
    public static class IconHelper
    {
        private static readonly Dictionary<string, Geometry> Cache = new Dictionary<string, Geometry>(StringComparer.OrdinalIgnoreCase);

        public static Geometry Get(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            Geometry g;
            if (Cache.TryGetValue(name, out g)) return g;

            string key = ToKey(name);
            Geometry geom = null;
            try
            {
                geom = Application.Current != null ? Application.Current.TryFindResource(key) as Geometry : null;
                if (geom == null)
                {
                    var dict = new ResourceDictionary { Source = new Uri("pack://application:,,,/DallaTo;component/Styles/Icons.xaml", UriKind.Absolute) };
                    geom = dict[key] as Geometry;
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Icono no encontrado: " + name + " (" + ex.Message + ")");
            }
            // Failed lookups are cached as null too, so a missing icon is looked up and logged
            // only once per name.
            Cache[name] = geom;
            return geom;
        }

        /// <summary>"menuGeneral" → "IconMenuGeneral"; "bolt" → "IconBolt".</summary>
        public static string ToKey(string name)
        {
            if (string.IsNullOrEmpty(name)) return "IconHelpCircle";
            // A name that already starts with Icon, in any case, is used unchanged as the key.
            if (name.StartsWith("Icon", StringComparison.OrdinalIgnoreCase)) return name;
            var parts = name.Split(new[] { '-', '_', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var sb = new System.Text.StringBuilder("Icon");
            // Only the first letter of each part is uppercased and the rest is kept, so
            // "menu-general" and "menuGeneral" both give "IconMenuGeneral"; a name made only of
            // separators gives just "Icon".
            foreach (var p in parts) sb.Append(char.ToUpperInvariant(p[0])).Append(p.Substring(1));
            return sb.ToString();
        }

        public static Geometry Search { get { return Get("search"); } }
        public static Geometry Settings { get { return Get("settings"); } }
    }
}
