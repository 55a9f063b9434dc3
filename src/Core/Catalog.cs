/*
 * Loads the tweak catalog once from an embedded JSON resource and serves lookups over it. Load
 * builds a new instance and drops entries without an Id. When the file omits them, it derives the
 * category order and the per-category summaries, and it fills a case-insensitive id index. On
 * failure it still returns an instance, empty or partly filled, with LoadError set instead of
 * throwing. Search chains its filters lazily and asks AppState about applied status only when the
 * result is enumerated.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DallaTo.Core
{
    /// <summary>Catalogo de optimizaciones cargado del JSON embebido en el ejecutable.</summary>
    public sealed class Catalog
    {
        private static readonly object Gate = new object();
        private static Catalog _instance;

        public static Catalog Instance
        {
            get
            {
                // Load finishes building the catalog before it is assigned to _instance, so the
                // lock guards a single construction.
                if (_instance == null) lock (Gate) { if (_instance == null) _instance = Load(); }
                return _instance;
            }
        }

        public List<TweakDef> Tweaks { get; private set; }
        public List<string> CategoryOrder { get; private set; }
        public List<CategoryInfo> Categories { get; private set; }
        public Dictionary<string, TweakDef> ById { get; private set; }
        /// <summary>
        /// Null after a successful load; holds the message when the resource is missing, fails to
        /// deserialize, or loading throws.
        /// </summary>
        public string LoadError { get; private set; }

        private Catalog()
        {
            Tweaks = new List<TweakDef>();
            CategoryOrder = new List<string>();
            Categories = new List<CategoryInfo>();
            ById = new Dictionary<string, TweakDef>(StringComparer.OrdinalIgnoreCase);
        }

        private static Catalog Load()
        {
            var c = new Catalog();
            try
            {
                string json = Storage.ReadEmbeddedText("data.tweaks.json");
                if (string.IsNullOrEmpty(json))
                {
                    c.LoadError = "No se encontro el catalogo embebido data/tweaks.json";
                    Log.Error(c.LoadError);
                    return c;
                }
                var file = Storage.Deserialize<CatalogFile>(json);
                if (file == null || file.Tweaks == null)
                {
                    c.LoadError = "El catalogo embebido no se pudo deserializar";
                    Log.Error(c.LoadError);
                    return c;
                }
                // Null entries and entries with an empty Id are dropped here, so every later step
                // can rely on t.Id.
                c.Tweaks = file.Tweaks.Where(t => t != null && !string.IsNullOrEmpty(t.Id)).ToList();
                // Without an order in the file, categories follow first-seen tweak order, with
                // nulls excluded.
                c.CategoryOrder = file.CategoryOrder != null && file.CategoryOrder.Count > 0
                    ? file.CategoryOrder
                    : c.Tweaks.Select(t => t.Category).Where(x => x != null).Distinct().ToList();
                // With duplicate ids the later tweak wins the index, while Tweaks still keeps
                // both.
                foreach (var t in c.Tweaks) c.ById[t.Id] = t;
                // BuildCategories reads Tweaks and CategoryOrder, so it must run after both are
                // assigned above.
                c.Categories = (file.Categories != null && file.Categories.Count > 0)
                    ? file.Categories
                    : c.BuildCategories();

                Log.Info("Catalogo cargado: " + c.Tweaks.Count + " tweaks en " + c.Categories.Count + " categorias.");
            }
            catch (Exception ex)
            {
                c.LoadError = ex.Message;
                Log.Error("Cargando catalogo", ex);
            }
            return c;
        }

        private List<CategoryInfo> BuildCategories()
        {
            var cats = new List<CategoryInfo>();
            foreach (var catName in CategoryOrder)
            {
                // The category match here is exact and case-sensitive, unlike InCategory and
                // Search.
                var items = Tweaks.Where(t => t.Category == catName).ToList();
                var info = new CategoryInfo { Name = catName, Count = items.Count };
                info.Subcategories = items.Select(t => t.Subcategory).Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList();
                cats.Add(info);
            }
            // Categorias fuera del orden definido (al final)
            var extra = Tweaks.Where(t => !CategoryOrder.Contains(t.Category))
                              .GroupBy(t => t.Category);
            foreach (var g in extra)
            {
                var info = new CategoryInfo { Name = g.Key, Count = g.Count() };
                info.Subcategories = g.Select(t => t.Subcategory).Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList();
                cats.Add(info);
            }
            return cats;
        }

        public TweakDef Get(string id)
        {
            // Null or empty ids return null rather than letting the dictionary throw on a null
            // key.
            if (string.IsNullOrEmpty(id)) return null;
            TweakDef t;
            return ById.TryGetValue(id, out t) ? t : null;
        }

        public List<TweakDef> InCategory(string category)
        {
            return Tweaks.Where(t => string.Equals(t.Category, category, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        public int CountByRisk(string risk)
        {
            return Tweaks.Count(t => string.Equals(t.Risk, risk, StringComparison.OrdinalIgnoreCase));
        }

        public IEnumerable<TweakDef> Search(string query, string category = null, string risk = null, bool onlyApplied = false, bool onlyPending = false)
        {
            IEnumerable<TweakDef> q = Tweaks;
            // A null, a blank value or the literal "all" turns off the category or risk filter.
            if (!string.IsNullOrWhiteSpace(category) && category != "all")
                q = q.Where(t => string.Equals(t.Category, category, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(risk) && risk != "all")
                q = q.Where(t => string.Equals(t.Risk, risk, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(query))
            {
                // The needle is trimmed and lowercased, and each of the five fields is lowercased
                // with null read as empty; " Bolt " becomes "bolt" and matches a tweak whose Id
                // contains "BOLT".
                string needle = query.Trim().ToLowerInvariant();
                q = q.Where(t =>
                    (t.Name ?? "").ToLowerInvariant().Contains(needle) ||
                    (t.Description ?? "").ToLowerInvariant().Contains(needle) ||
                    (t.Subcategory ?? "").ToLowerInvariant().Contains(needle) ||
                    (t.Category ?? "").ToLowerInvariant().Contains(needle) ||
                    (t.Id ?? "").ToLowerInvariant().Contains(needle));
            }
            // These filters query AppState each time the returned sequence is enumerated, so
            // results reflect applied status at that moment; passing both flags yields nothing.
            if (onlyApplied) q = q.Where(t => AppState.Instance.IsApplied(t.Id));
            if (onlyPending) q = q.Where(t => !AppState.Instance.IsApplied(t.Id));
            return q;
        }

        public int TotalCount { get { return Tweaks.Count; } }
    }
}
