using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace ZALMENO.Tests
{
    public class InstallationTests : IDisposable
    {
        private readonly Depot depot = new Depot();
        private readonly List<string> journal = new List<string>();

        public InstallationTests() { Banc.Vider(); }

        public void Dispose() { depot.Dispose(); }

        private async Task<Gestionnaire> Charger()
        {
            Gestionnaire g = await depot.Charger();
            g.Journal += journal.Add;
            return g;
        }

        private static string Menu(string nom) { return Path.Combine(Config.DossierMenu, nom + ".lnk"); }

        private static string Lire(params string[] chemin)
        {
            return File.ReadAllText(Path.Combine(new[] { Config.DossierPaquets }.Concat(chemin).ToArray()));
        }

        // Un jeu avec sa dépendance, et les fichiers personnels *.sav.
        private void Publier(string versionJeu, byte[] zipJeu, string sha = null)
        {
            depot.Ecrire("jeu.zip", zipJeu);
            depot.Ecrire("moteur.zip", Banc.Zip("moteur.txt", "moteur"));
            depot.Catalogue(new
            {
                Conserver = new[] { "*.sav" },
                Paquets = new object[]
                {
                    new { Id = "jeu", Nom = "Le Jeu", Version = versionJeu, Url = "jeu.zip", Executable = "jeu.exe",
                          Sha256 = sha ?? Banc.Sha256(zipJeu), Dependances = new[] { "moteur" } },
                    new { Id = "moteur", Type = "dependance", Dossier = "Moteur", Version = "m1", Url = "moteur.zip" },
                    new { Id = "outil", Type = "application", Version = "o1", Url = "outil.zip", Executable = "outil.exe" },
                }
            });
        }

        [Fact]
        public async Task Installer_prend_la_dependance_d_abord_et_cree_les_raccourcis()
        {
            Publier("1", Banc.Zip("Jeu-1.0/jeu.exe", "exe", "Jeu-1.0/niveaux/n1.txt", "niveau 1"));
            Gestionnaire g = await Charger();
            string bilan = await g.Installer(new[] { g.Catalogue["jeu"] });

            Assert.True(bilan.IndexOf("moteur") < bilan.IndexOf("Le Jeu"), bilan);
            Assert.Equal("moteur", Lire("Moteur", "moteur.txt"));
            Assert.Equal("niveau 1", Lire("jeu", "niveaux", "n1.txt"));
            Assert.Equal(new Dictionary<string, string> { { "moteur", "m1" }, { "jeu", "1" } }, Banc.Etat());
            var raccourci = Banc.Raccourci(Menu("Le Jeu"));
            Assert.Equal(Path.Combine(Config.DossierPaquets, "jeu", "jeu.exe"), raccourci["TargetPath"]);
            Assert.Equal(Path.Combine(Config.DossierPaquets, "jeu"), raccourci["WorkingDirectory"]);
            Assert.False(File.Exists(Menu("moteur")));
            Assert.True(File.Exists(Config.Lanceur));
            Assert.Equal(Config.Lanceur, Banc.Raccourci(Menu("ZalbeLio"))["TargetPath"]);
            string bureau = Path.Combine(Config.DossierBureau, "ZalbeLio.lnk");
            Assert.Equal(Config.Lanceur, Banc.Raccourci(bureau)["TargetPath"]);

            // Le raccourci du bureau n'est fait qu'à la première installation.
            File.Delete(bureau);
            depot.Ecrire("outil.zip", Banc.Zip("outil.exe", "outil"));
            await g.Installer(new[] { g.Catalogue["outil"] });
            Assert.True(File.Exists(Menu("outil")));
            Assert.False(File.Exists(bureau));
        }

        [Fact]
        public async Task Reinstaller_retelecharge_et_garde_les_fichiers_personnels()
        {
            Publier("1", Banc.Zip("jeu.exe", "exe", "partie.sav", "partie neuve"));
            Gestionnaire g = await Charger();
            await g.Installer(new[] { g.Catalogue["jeu"] });
            File.WriteAllText(Path.Combine(Config.DossierPaquets, "jeu", "partie.sav"), "niveau 9");
            File.WriteAllText(Path.Combine(Config.DossierPaquets, "jeu", "jeu.exe"), "abîmé");

            await g.Installer(new[] { g.Catalogue["jeu"] }, reinstaller: true);

            Assert.Equal("exe", Lire("jeu", "jeu.exe"));
            Assert.Equal("niveau 9", Lire("jeu", "partie.sav"));
            Assert.Equal(2, depot.Requetes.Count(r => r == "GET /jeu.zip"));
        }

        [Fact]
        public async Task Un_zip_abime_est_refuse_sans_rien_inscrire()
        {
            Publier("1", Banc.Zip("jeu.exe", "exe"), sha: new string('0', 64));
            Gestionnaire g = await Charger();
            var e = await Assert.ThrowsAnyAsync<Exception>(() => g.Installer(new[] { g.Catalogue["jeu"] }));
            Assert.Equal(Localizer.Translate("Le fichier téléchargé pour ", "The file downloaded for ", "El archivo descargado para ") + "Le Jeu"
                + Localizer.Translate(" est abîmé (empreinte SHA-256 différente). Réessayez plus tard.", " is damaged (different SHA-256 hash). Please try again later.", " está dañado (huella SHA-256 diferente). Inténtelo más tarde."), e.Message);
            Assert.False(g.Installes.ContainsKey("jeu"));
            Assert.False(Banc.Etat().ContainsKey("jeu"));
            Assert.False(Directory.Exists(Path.Combine(Config.DossierPaquets, "jeu")));
        }

        [Fact]
        public async Task Desinstaller_garde_les_fichiers_personnels_et_retire_la_dependance_inutile()
        {
            Publier("1", Banc.Zip("jeu.exe", "exe", "niveaux/n1.txt", "n1"));
            Gestionnaire g = await Charger();
            await g.Installer(new[] { g.Catalogue["jeu"] });
            File.WriteAllText(Path.Combine(Config.DossierPaquets, "jeu", "partie.sav"), "niveau 9");

            g.Desinstaller(new[] { g.Catalogue["jeu"] });

            string dossier = Path.Combine(Config.DossierPaquets, "jeu");
            Assert.Equal(new[] { Path.Combine(dossier, "partie.sav") }, Directory.GetFileSystemEntries(dossier));
            Assert.False(File.Exists(Menu("Le Jeu")));
            Assert.False(Directory.Exists(Path.Combine(Config.DossierPaquets, "Moteur")));
            Assert.Empty(g.Installes);
            Assert.Empty(Banc.Etat());
        }
    }
}
