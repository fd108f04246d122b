/*
 * Tests installing, reinstalling, updating, moving and uninstalling packages from a local Depot.
 * Publier puts a game zip and a dependency zip in the catalog, marking *.sav files as personal.
 * InstallerPuisJouer installs the game and then writes a saved game. Tests check files under
 * Config.DossierPaquets, the state file, and the shortcut files. Counting "GET /jeu.zip" requests
 * in Depot.Requetes shows whether the whole zip was fetched or only the changed files listed
 * beside it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

namespace ZALMENO.Tests
{
    public class InstallationTests : IDisposable
    {
        private readonly Depot depot = new Depot();

        public InstallationTests() { Banc.Vider(); }

        public void Dispose() { depot.Dispose(); }

        /// <summary>
        /// Shortcut files are named after the package's display name, with a .lnk extension.
        /// </summary>
        private static string Menu(string nom) { return Path.Combine(Config.DossierMenu, nom + ".lnk"); }

        /// <summary>
        /// Path parts are joined under Config.DossierPaquets. For example, Lire("jeu", "jeu.exe")
        /// reads the installed game's executable.
        /// </summary>
        private static string Lire(params string[] chemin)
        {
            return File.ReadAllText(Path.Combine(new[] { Config.DossierPaquets }.Concat(chemin).ToArray()));
        }

        // Un jeu avec sa dépendance, et les fichiers personnels *.sav.
        private void Publier(string versionJeu, byte[] zipJeu, string sha = null)
        {
            // The catalog's Sha256 is the zip's own digest unless the sha argument overrides it.
            // outil.zip is in the catalog but only written by a test that installs the utility.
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
            // All entries of this zip sit under a Jeu-1.0 folder. The expected files land directly
            // in the package folder "jeu", without that folder.
            Publier("1", Banc.Zip("Jeu-1.0/jeu.exe", "exe", "Jeu-1.0/niveaux/n1.txt", "niveau 1"));
            Gestionnaire g = await depot.Charger();
            string bilan = await g.Installer(new[] { g.Catalogue["jeu"] });

            // The returned summary must mention the dependency before the game, matching the order
            // of installation.
            Assert.True(bilan.IndexOf("moteur") < bilan.IndexOf("Le Jeu"), bilan);
            // The dependency installs into its Dossier ("Moteur"), not into a folder named after
            // its id.
            Assert.Equal("moteur", Lire("Moteur", "moteur.txt"));
            Assert.Equal("niveau 1", Lire("jeu", "niveaux", "n1.txt"));
            Assert.Equal(new Dictionary<string, string> { { "moteur", "m1" }, { "jeu", "1" } }, Banc.Etat());
            var raccourci = Banc.Raccourci(Menu("Le Jeu"));
            // The shortcut target is the Executable inside the package folder, and that folder is
            // its working directory.
            Assert.Equal(Path.Combine(Config.DossierPaquets, "jeu", "jeu.exe"), raccourci["TargetPath"]);
            Assert.Equal(Path.Combine(Config.DossierPaquets, "jeu"), raccourci["WorkingDirectory"]);
            Assert.False(File.Exists(Menu("moteur")));
            // The first installation also puts the launcher in place, with shortcuts to it in the
            // menu and on the desktop.
            Assert.True(File.Exists(Config.Lanceur));
            Assert.Equal(Config.Lanceur, Banc.Raccourci(Menu("ZalbeLio"))["TargetPath"]);
            string bureau = Path.Combine(Config.DossierBureau, "ZalbeLio.lnk");
            Assert.Equal(Config.Lanceur, Banc.Raccourci(bureau)["TargetPath"]);

            // Le raccourci du bureau n'est fait qu'à la première installation.
            File.Delete(bureau);
            depot.Ecrire("outil.zip", Banc.Zip("outil.exe", "outil"));
            await g.Installer(new[] { g.Catalogue["outil"] });
            Assert.True(File.Exists(Menu("outil")));
            // The utility gets a menu shortcut, but the deleted desktop shortcut is not recreated
            // on this later installation.
            Assert.False(File.Exists(bureau));
        }

        // Le jeu publié en version 1 et installé, puis une partie sauvegardée (fichier personnel).
        private async Task<Gestionnaire> InstallerPuisJouer(byte[] zipJeu)
        {
            Publier("1", zipJeu);
            Gestionnaire g = await depot.Charger();
            await g.Installer(new[] { g.Catalogue["jeu"] });
            // partie.sav matches the *.sav pattern, so the tests treat it as the player's file.
            File.WriteAllText(Path.Combine(Config.DossierPaquets, "jeu", "partie.sav"), "niveau 9");
            return g;
        }

        [Fact]
        public async Task Reinstaller_retelecharge_et_garde_les_fichiers_personnels()
        {
            // The zip ships its own partie.sav, and the player's copy must win over it even when
            // reinstalling.
            Gestionnaire g = await InstallerPuisJouer(Banc.Zip("jeu.exe", "exe", "partie.sav", "partie neuve"));
            File.WriteAllText(Path.Combine(Config.DossierPaquets, "jeu", "jeu.exe"), "abîmé");

            await g.Installer(new[] { g.Catalogue["jeu"] }, reinstaller: true);

            Assert.Equal("exe", Lire("jeu", "jeu.exe"));
            Assert.Equal("niveau 9", Lire("jeu", "partie.sav"));
            // One GET for the first installation and one for the reinstall: reinstalling downloads
            // again even though the version is unchanged.
            Assert.Equal(2, depot.Requetes.Count(r => r == "GET /jeu.zip"));
        }

        [Fact]
        public async Task Un_zip_abime_est_refuse_sans_rien_inscrire()
        {
            // The override makes the catalog hash differ from the zip's digest.
            Publier("1", Banc.Zip("jeu.exe", "exe"), sha: new string('0', 64));
            Gestionnaire g = await depot.Charger();
            var e = await Assert.ThrowsAnyAsync<Exception>(() => g.Installer(new[] { g.Catalogue["jeu"] }));
            Assert.Equal(Localizer.Translate("Le fichier téléchargé pour ", "The file downloaded for ", "El archivo descargado para ") + "Le Jeu"
                + Localizer.Translate(" est abîmé (empreinte SHA-256 différente). Réessayez plus tard.", " is damaged (different SHA-256 hash). Please try again later.", " está dañado (huella SHA-256 diferente). Inténtelo más tarde."), e.Message);
            // After the refused download, neither memory, nor the state file, nor the disk may
            // show the game as installed.
            Assert.False(g.Installes.ContainsKey("jeu"));
            Assert.False(Banc.Etat().ContainsKey("jeu"));
            Assert.False(Directory.Exists(Path.Combine(Config.DossierPaquets, "jeu")));
        }

        [Fact]
        public async Task Desinstaller_garde_les_fichiers_personnels_et_retire_la_dependance_inutile()
        {
            Gestionnaire g = await InstallerPuisJouer(Banc.Zip("jeu.exe", "exe", "niveaux/n1.txt", "n1"));

            g.Desinstaller(new[] { g.Catalogue["jeu"] });

            string dossier = Path.Combine(Config.DossierPaquets, "jeu");
            // Only the personal file is left in the game folder.
            Assert.Equal(new[] { Path.Combine(dossier, "partie.sav") }, Directory.GetFileSystemEntries(dossier));
            Assert.False(File.Exists(Menu("Le Jeu")));
            // The dependency is removed because no installed package needs it any more.
            Assert.False(Directory.Exists(Path.Combine(Config.DossierPaquets, "Moteur")));
            Assert.Empty(g.Installes);
            Assert.Empty(Banc.Etat());
        }

        // La liste publiée à côté du zip, comme la fabrique le dépôt.
        private void PublierListe(string zip, string[] cheminsEtContenus, long? taille = null)
        {
            // Each file is written under "<zip>.fichiers/" with its size and hash. The listing
            // also records the zip's size and write time (whole seconds since the Unix epoch),
            // which the tests use to decide whether the listing describes the zip now online.
            string f = Path.Combine(depot.Dossier, zip);
            var fichiers = new List<object>();
            for (int i = 0; i < cheminsEtContenus.Length; i += 2)
            {
                byte[] octets = System.Text.Encoding.UTF8.GetBytes(cheminsEtContenus[i + 1]);
                depot.Ecrire(zip + ".fichiers/" + cheminsEtContenus[i], octets);
                fichiers.Add(new { c = cheminsEtContenus[i], t = octets.Length, h = Banc.Sha256(octets) });
            }
            long date = (long)(File.GetLastWriteTimeUtc(f) - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            depot.Ecrire(zip + ".liste", System.Text.Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(
                new { zip_taille = taille ?? new FileInfo(f).Length, zip_date = date, fichiers })));
        }

        [Fact]
        public async Task La_mise_a_jour_legere_ne_prend_que_les_fichiers_changes()
        {
            // grand.dat is unchanged between versions, and the test expects it not to be fetched
            // again.
            string grand = new string('x', 4000);
            Gestionnaire g = await InstallerPuisJouer(Banc.Zip("Jeu/jeu.exe", "exe", "Jeu/grand.dat", grand, "Jeu/partie.sav", "partie neuve"));

            var v2 = new[] { "Jeu/jeu.exe", "exe 2", "Jeu/grand.dat", grand, "Jeu/partie.sav", "partie 2", "Jeu/sons/nouveau.wav", "son" };
            Publier("2", Banc.Zip(v2));
            PublierListe("jeu.zip", v2);
            g = await depot.Charger();
            await g.Installer(new[] { g.Catalogue["jeu"] });

            // Only the changed jeu.exe and the new nouveau.wav are fetched. partie.sav also
            // changed but is personal, so it is neither fetched nor overwritten.
            Assert.Equal(new[] { "GET /jeu.zip.fichiers/Jeu/jeu.exe", "GET /jeu.zip.fichiers/Jeu/sons/nouveau.wav" },
                depot.RequetesDe("GET /jeu.zip.fichiers/"));
            // The only full download is the one from the first installation.
            Assert.Equal(1, depot.Requetes.Count(r => r == "GET /jeu.zip"));
            Assert.Equal("exe 2", Lire("jeu", "jeu.exe"));
            Assert.Equal("son", Lire("jeu", "sons", "nouveau.wav"));
            Assert.Equal("niveau 9", Lire("jeu", "partie.sav"));
            Assert.Equal("2", Banc.Etat()["jeu"]);

            // Une liste qui ne décrit pas le zip en ligne : le zip entier.
            var v3 = new[] { "Jeu/jeu.exe", "exe 3", "Jeu/grand.dat", grand };
            Publier("3", Banc.Zip(v3));
            // A recorded size of 1 cannot match the real zip, so the listing is expected to be
            // ignored and the whole zip downloaded again.
            PublierListe("jeu.zip", v3, taille: 1);
            g = await depot.Charger();
            await g.Installer(new[] { g.Catalogue["jeu"] });
            // One full download for the first installation plus one for version 3.
            Assert.Equal(2, depot.Requetes.Count(r => r == "GET /jeu.zip"));
            Assert.Equal("exe 3", Lire("jeu", "jeu.exe"));
            Assert.Equal("3", Banc.Etat()["jeu"]);
        }

        [Fact]
        public async Task Un_paquet_qui_change_de_dossier_est_demenage_avec_ses_raccourcis()
        {
            depot.Ecrire("jeu.zip", Banc.Zip("jeu.exe", "exe"));
            depot.Catalogue(new { Paquets = new[] { new { Id = "jeu", Version = "1", Url = "jeu.zip", Executable = "jeu.exe", Dossier = "ancien" } } });
            Gestionnaire g = await depot.Charger();
            await g.Installer(new[] { g.Catalogue["jeu"] });

            // The package moves from "ancien" to the nested folder "Jeux/nouveau", and
            // AnciensDossiers names the old folder.
            depot.Catalogue(new { Paquets = new[] { new { Id = "jeu", Version = "1", Url = "jeu.zip", Executable = "jeu.exe", Dossier = "Jeux/nouveau", AnciensDossiers = new[] { "ancien" } } } });
            // Loading the catalog alone, with no Installer call, is expected to move the folder
            // and rewrite the shortcut.
            await depot.Charger();

            string nouveau = Path.Combine(Config.DossierPaquets, "Jeux", "nouveau");
            Assert.False(Directory.Exists(Path.Combine(Config.DossierPaquets, "ancien")));
            Assert.Equal("exe", File.ReadAllText(Path.Combine(nouveau, "jeu.exe")));
            // The package has no Nom, so its shortcut is named after its id.
            var raccourci = Banc.Raccourci(Menu("jeu"));
            Assert.Equal(Path.Combine(nouveau, "jeu.exe"), raccourci["TargetPath"]);
            Assert.Equal(nouveau, raccourci["WorkingDirectory"]);
        }
    }
}
