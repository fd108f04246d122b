/*
 * Tests catalog loading and the package state that Gestionnaire derives from the catalog, the disk
 * and NVDA add-ons. Each test starts from an empty root, publishes a catalog on a Depot, and
 * checks Ordre, Catalogue, HorsLigne, Resoudre, EtatDe, MisesAJour or the state file. Expected
 * messages are built through Localizer.Translate, so the assertions hold in French, English or
 * Spanish. The last test checks Paquet's language fallbacks directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

namespace ZALMENO.Tests
{
    public class CatalogueTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets an empty root and no
        /// add-ons.
        /// </summary>
        public CatalogueTests() { Banc.Vider(); }

        [Fact]
        public async Task ChargerCatalogue_lit_le_depot_puis_sa_copie_hors_ligne()
        {
            // The UTC kind makes ToLocalTime below convert from the exact time that was set on the
            // file.
            var date = new DateTime(2024, 3, 5, 10, 20, 30, DateTimeKind.Utc);
            Gestionnaire g;
            using (var depot = new Depot())
            {
                // Package "b" has no Nom or Version. The test expects its Nom to fall back to its
                // Id, and its Version to be the zip's Last-Modified time shown in local time.
                File.SetLastWriteTimeUtc(depot.Ecrire("b.zip", Banc.Zip("b.txt", "b")), date);
                depot.Catalogue(new
                {
                    Paquets = new object[]
                    {
                        new { Id = "c", Nom = "Jeu C", Version = "3" },
                        new { Id = "b", Url = "b.zip" },
                        new { Id = "a", Nom = "Jeu A", Version = "1" },
                    }
                });
                g = await depot.Charger();
                Assert.False(g.HorsLigne);
                // After a successful load, the downloaded catalog is expected to be saved byte for
                // byte as the offline copy.
                Assert.Equal(File.ReadAllText(Path.Combine(depot.Dossier, "catalogue.json")), File.ReadAllText(Config.FichierCatalogue));
            }
            // Ordre keeps the catalog's order (c, b, a), not an order sorted by id.
            Assert.Equal(new[] { "c", "b", "a" }, g.Ordre.Select(p => p.Id));
            Assert.Equal("b", g.Catalogue["b"].Nom);
            Assert.Equal(date.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss"), g.Catalogue["b"].Version);

            // Le serveur arrêté : la copie sauvegardée sert.
            await g.ChargerCatalogue();
            // The depot was disposed when its using block ended, so this load cannot reach the
            // server and must fall back to the saved copy.
            Assert.True(g.HorsLigne);
            Assert.Equal(new[] { "c", "b", "a" }, g.Ordre.Select(p => p.Id));

            // Sans copie, l'erreur du réseau arrive à l'appelant.
            File.Delete(Config.FichierCatalogue);
            // With neither server nor copy, the WebException itself is expected to reach the
            // caller, not be wrapped.
            await Assert.ThrowsAsync<WebException>(() => g.ChargerCatalogue());
        }

        [Fact]
        public async Task Un_catalogue_sans_paquets_est_refuse()
        {
            using (var depot = new Depot())
            {
                // This JSON has a Lanceur field but no Paquets array, which must be refused at
                // load time.
                depot.Catalogue(new { Lanceur = "ZalbeLio.exe" });
                var e = await Assert.ThrowsAnyAsync<Exception>(() => depot.Charger());
                // ThrowsAnyAsync accepts any exception type; only the localized message is fixed.
                Assert.Equal(Localizer.Translate("Le catalogue est vide ou mal formé.", "The catalog is empty or malformed.", "El catálogo está vacío o mal formado."), e.Message);
            }
        }

        [Fact]
        public async Task Resoudre_met_chaque_dependance_devant_une_fois_et_refuse_cycles_et_inconnues()
        {
            using (var depot = new Depot())
            {
                // The graph is: jeu1 needs moteur and commun, moteur needs commun, jeu2 needs
                // commun, x and y need each other, and z needs an id that is not in the catalog.
                depot.Catalogue(new
                {
                    Paquets = new object[]
                    {
                        new { Id = "jeu1", Dependances = new[] { "moteur", "commun" } },
                        new { Id = "jeu2", Dependances = new[] { "commun" } },
                        new { Id = "moteur", Dependances = new[] { "commun" } },
                        new { Id = "commun" },
                        new { Id = "x", Dependances = new[] { "y" } },
                        new { Id = "y", Dependances = new[] { "x" } },
                        new { Id = "z", Dependances = new[] { "absent" } },
                    }
                });
                Gestionnaire g = await depot.Charger();
                // Trace: jeu1 puts commun, then moteur (whose commun is already placed), then
                // itself. jeu2 then adds only itself, because commun appears once. The result is
                // commun, moteur, jeu1, jeu2.
                Assert.Equal(new[] { "commun", "moteur", "jeu1", "jeu2" },
                    g.Resoudre(new[] { g.Catalogue["jeu1"], g.Catalogue["jeu2"] }).Select(p => p.Id));

                var cycle = Assert.ThrowsAny<Exception>(() => g.Resoudre(new[] { g.Catalogue["x"] }));
                // Only the start of the message is checked, since it goes on to name the packages
                // in the cycle.
                Assert.StartsWith(Localizer.Translate("Dépendance circulaire autour de ", "Circular dependency around ", "Dependencia circular en torno a "), cycle.Message);
                var inconnue = Assert.ThrowsAny<Exception>(() => g.Resoudre(new[] { g.Catalogue["z"] }));
                // The missing dependency's id must appear in the message.
                Assert.Contains("absent", inconnue.Message);
            }
        }

        [Fact]
        public async Task EtatDe_et_MisesAJour_suivent_le_fichier_d_etat()
        {
            // A package folder plus an entry in the state file is what makes a package count as
            // installed here. "absent" gets neither.
            foreach (string d in new[] { "ajour", "vieux", "jeu", "moteur" })
                Directory.CreateDirectory(Path.Combine(Config.DossierPaquets, d));
            // The installed versions are: ajour 2 (current), vieux 1 (behind 2), jeu 5 (current),
            // and moteur 1 (behind its catalog version 2).
            File.WriteAllText(Config.FichierEtat, new JavaScriptSerializer().Serialize(new Dictionary<string, string>
            {
                { "ajour", "2" }, { "vieux", "1" }, { "jeu", "5" }, { "moteur", "1" }
            }));
            using (var depot = new Depot())
            {
                depot.Catalogue(new
                {
                    Paquets = new object[]
                    {
                        new { Id = "absent", Version = "1" },
                        new { Id = "ajour", Version = "2" },
                        new { Id = "vieux", Version = "2" },
                        new { Id = "jeu", Version = "5", Dependances = new[] { "moteur" } },
                        new { Id = "moteur", Version = "2", Type = "dependance" },
                    }
                });
                Gestionnaire g = await depot.Charger();
                string maj = Localizer.Translate("installé, mise à jour disponible", "installed, update available", "instalado, actualización disponible");
                Assert.Equal(Localizer.Translate("non installé", "not installed", "no instalado"), g.EtatDe(g.Catalogue["absent"]));
                Assert.Equal(Localizer.Translate("installé, version du ", "installed, version of ", "instalado, versión del ") + "2", g.EtatDe(g.Catalogue["ajour"]));
                Assert.Equal(maj, g.EtatDe(g.Catalogue["vieux"]));
                // Le jeu est à jour mais sa dépendance ne l'est pas.
                Assert.Equal(maj, g.EtatDe(g.Catalogue["jeu"]));
                // An uninstalled package never reports an update, whatever its version.
                Assert.True(g.MiseAJourDisponible(g.Catalogue["jeu"]));
                Assert.False(g.MiseAJourDisponible(g.Catalogue["absent"]));
                // Only packages whose own version lags are listed, in Ordre's order. jeu is left
                // out even though its dependency moteur lags.
                Assert.Equal(new[] { "vieux", "moteur" }, g.MisesAJour(g.Ordre).Select(p => p.Id));
            }
        }

        [Fact]
        public async Task Les_installations_deja_sur_le_disque_et_les_extensions_NVDA_sont_reprises()
        {
            // The folder holds the package's Executable but has no entry in the state file. The
            // test expects it to be adopted with the version "ancienne".
            Directory.CreateDirectory(Path.Combine(Config.DossierPaquets, "vieux"));
            File.WriteAllText(Path.Combine(Config.DossierPaquets, "vieux", "vieux.exe"), "");
            Extension("ajour", "2.1");
            Extension("ancienne", "1.0");
            // An add-on folder suffixed ".pendingInstall" is expected to count for the add-on
            // "attente". A pendingRemove file marks "retiree" as being removed.
            Extension("attente.pendingInstall", "2.0");
            Extension("retiree", "2.0");
            File.WriteAllText(Path.Combine(Banc.Extensions, "retiree", "pendingRemove"), "");
            using (var depot = new Depot())
            {
                depot.Catalogue(new
                {
                    Paquets = new object[]
                    {
                        new { Id = "vieux", Version = "9", Executable = "vieux.exe" },
                        new { Id = "absent", Version = "9", Executable = "absent.exe" },
                        new { Id = "p1", Version = "v5", ExtensionNvda = "ajour", VersionNvda = "2.0" },
                        new { Id = "p2", Version = "v5", ExtensionNvda = "ancienne", VersionNvda = "2.0" },
                        new { Id = "p3", Version = "v7", ExtensionNvda = "attente", VersionNvda = "2.0" },
                        new { Id = "p4", Version = "v5", ExtensionNvda = "retiree", VersionNvda = "2.0" },
                    }
                });
                await depot.Charger();
            }
            // Expected: p1 (add-on 2.1 against VersionNvda 2.0) takes the catalog version v5. p2
            // (1.0) is marked "ancienne". p3, pending install, takes v7. p4, pending removal, and
            // "absent", with no executable on disk, get no entry.
            Assert.Equal(new Dictionary<string, string>
            {
                { "vieux", "ancienne" }, { "p1", "v5" }, { "p2", "ancienne" }, { "p3", "v7" }
            }, Banc.Etat());
        }

        /// <summary>
        /// For example, Extension("ajour", "2.1") writes "name = ajour" and then version = "2.1" in
        /// quotes to manifest.ini.
        /// </summary>
        private static void Extension(string dossier, string version)
        {
            string d = Path.Combine(Banc.Extensions, dossier);
            Directory.CreateDirectory(d);
            File.WriteAllText(Path.Combine(d, "manifest.ini"), "name = " + dossier + "\nversion = \"" + version + "\"\n");
        }

        [Fact]
        public void Les_textes_se_replient_selon_la_langue()
        {
            // The expected values are chosen from the process language as reported by Localizer,
            // so the test holds in any UI language.
            bool fr = Localizer.IsFrench, es = Localizer.IsSpanish;
            // Arguments are in French, English, Spanish order. With a non-French, non-Spanish
            // language, the English text is returned.
            Assert.Equal(fr ? "f" : es ? "e" : "texte sans table", Localizer.Translate("f", "texte sans table", "e"));
            // Sans texte espagnol, l'espagnol prend l'anglais.
            Assert.Equal(fr ? "f" : "texte sans table", Localizer.Translate("f", "texte sans table"));

            // NomEn and Description are empty on purpose. The "en" entry of Nouveautes is only
            // whitespace.
            var p = new Paquet
            {
                Nom = "Nom", NomEn = "", NomEs = "Nombre",
                Description = "", DescriptionEn = "Description en",
                Nouveautes = new Dictionary<string, string> { { "fr", " Nouveau \n" }, { "en", "  " }, { "es", "Nuevo" } }
            };
            // Le français reste le français, même vide ; ailleurs l'anglais vide laisse le français.
            Assert.Equal(es ? "Nombre" : "Nom", p.NomAffiche);
            // In French the empty Description is shown as is. In other languages DescriptionEn is
            // used.
            Assert.Equal(fr ? "" : "Description en", p.DescriptionAffichee);
            // Une nouveauté vide compte comme absente ; les textes sont rognés.
            Assert.Equal(es ? "Nuevo" : "Nouveau", p.NouveautesAffichees);
            // A Paquet with no Nouveautes gives an empty string rather than failing.
            Assert.Equal("", new Paquet().NouveautesAffichees);
        }
    }
}
