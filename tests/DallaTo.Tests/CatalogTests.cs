/*
 * Checks that the tweak catalog loads from its embedded resource without error. Every category
 * named here must hold tweaks, every tweak's category must be listed, and exactly one tweak
 * carries the "gpu-page" special. It also covers Search filters (text, category, risk,
 * applied/pending) and the three optimize profiles built from catalog entries.
 */
using System.Linq;
using DallaTo.Core;
using DallaTo.Services.Tweaks;
using Xunit;

namespace DallaTo.Tests
{
    [Collection("app")]
    public class CatalogTests
    {
        [Fact]
        public void CatalogLoadsFromTheEmbeddedResourceWithEveryCategoryTheCodeNames()
        {
            var catalog = Catalog.Instance;

            Assert.Null(catalog.LoadError);
            string[] named = { "Rendimiento FPS", "Gráfica (GPU)", "Red y WiFi", "CPU y memoria", "Energía", "Priorizar juegos",
                               "Periféricos", "Segundo plano", "Optimizar Apps", "Privacidad", "Windows", "Almacenamiento" };
            // Renaming or emptying any of these categories in the resource fails this loop.
            foreach (var category in named) Assert.NotEmpty(catalog.InCategory(category));
            Assert.All(catalog.Tweaks, t => Assert.Contains(catalog.Categories, c => c.Name == t.Category));
            Assert.Single(catalog.Tweaks, t => t.Special == "gpu-page");
        }

        [Fact]
        public void SearchFiltersByTextCategoryRiskAndAppliedState()
        {
            var catalog = Catalog.Instance;

            // The upper-case query must still find the tweak, so text matching ignores case.
            Assert.Contains(catalog.Search("ACELERACIÓN del mouse"), t => t.Id == "mouse-acceleration-off");
            // A lower-case category filter matches "Red y WiFi".
            Assert.All(catalog.Search(null, "red y wifi"), t => Assert.Equal("Red y WiFi", t.Category));
            Assert.All(catalog.Search("", "all", "riesgoso"), t => Assert.Equal("riesgoso", t.Risk));
            // "all" for both category and risk means no filter, which returns the full count.
            Assert.Equal(catalog.TotalCount, catalog.Search(null, "all", "all").Count());

            var pending = catalog.Search(null, onlyPending: true);
            AppState.Instance.MarkApplied(catalog.Get("telemetry-min"), null);
            // Exactly one id is expected, so no other test may leave a tweak marked applied. This
            // is why they all call MarkReverted.
            Assert.Equal(new[] { "telemetry-min" }, catalog.Search(null, onlyApplied: true).Select(t => t.Id));
            Assert.DoesNotContain(pending, t => t.Id == "telemetry-min");
            AppState.Instance.MarkReverted("telemetry-min");
        }

        [Fact]
        public void OptimizeProfilesAreSafeNonActionTweaksFromTheCatalog()
        {
            var profiles = OptimizeProfileService.Build();

            // Order is fixed; the checks below rely on index 0 being competitivo and index 2 being
            // notebook.
            Assert.Equal(new[] { "competitivo", "streaming", "notebook" }, profiles.Select(p => p.Key));
            foreach (var p in profiles)
            {
                Assert.NotEmpty(p.Tweaks);
                // The reference equality with Catalog.Get requires profiles to reuse the catalog's
                // own instances, not copies.
                Assert.All(p.Tweaks, t => Assert.True(t.Risk == "seguro" && !t.ActionOnly && Catalog.Instance.Get(t.Id) == t));
            }
            // The notebook profile carries no laptop-warning tweak, while competitivo carries at
            // least one.
            Assert.DoesNotContain(profiles[2].Tweaks, t => t.LaptopWarning);
            Assert.Contains(profiles[0].Tweaks, t => t.LaptopWarning);
        }
    }
}
