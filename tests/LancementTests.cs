/*
 * Runs Gestionnaire end to end against a Depot test repository. Each test writes packages and a
 * catalogue into the depot, loads a Gestionnaire from it, then checks launching, the BizHawk
 * carry-over and the launcher update by reading the files that the launched test executable and
 * the manager leave on disk. The constructor calls Banc.Vider before every test, and Dispose
 * releases that test's own depot afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ZALMENO.Tests
{
    public class LancementTests : IDisposable
    {
        private readonly Depot depot = new Depot();
        /// <summary>
        /// Gathers every message raised through Gestionnaire.Journal, but only once PreparerBizHawk
        /// has subscribed it.
        /// </summary>
        private readonly List<string> journal = new List<string>();

        public LancementTests() { Banc.Vider(); }

        public void Dispose() { depot.Dispose(); }

        private static string Dossier(string nom) { return Path.Combine(Config.DossierPaquets, nom); }

        /// <summary>
        /// Polls every 100 ms for at most 300 tries, about 30 seconds, because the launched process
        /// writes its log on its own schedule. The extra 200 ms lets it finish writing before the
        /// read. If the file never appears, ReadAllText throws and the test fails.
        /// </summary>
        private static string Attendre(string fichier)
        {
            for (int i = 0; i < 300 && !File.Exists(fichier); i++) Thread.Sleep(100);
            Thread.Sleep(200);
            return File.ReadAllText(fichier);
        }

        [Fact]
        public async Task Lancer_demarre_l_executable_dans_son_dossier()
        {
            depot.Ecrire("jeu.zip", Banc.ZipJeu("Jeu.exe"));
            depot.Catalogue(new
            {
                Paquets = new object[]
                {
                    new { Id = "jeu", Version = "1", Url = "jeu.zip", Executable = "Jeu.exe" },
                    new { Id = "ext", Nom = "Extension", Version = "1", Executable = "ext.nvda-addon", ExtensionNvda = "ext" },
                }
            });
            Gestionnaire g = await depot.Charger();
            await g.Installer(new[] { g.Catalogue["jeu"] });

            g.Lancer(g.Catalogue["jeu"]);
            // The expected log is the arguments (none here), then " | ", then the working
            // directory. This is the same form as "--reprise-bizhawk | " in the BizHawk test, so
            // the line checks both that there are no arguments and that the package folder is the
            // working directory.
            Assert.Equal(" | " + Dossier("jeu"), Attendre(Path.Combine(Dossier("jeu"), "jeu.log")).TrimEnd());

            // The NVDA extension package has no Url and is never installed, yet launching it must
            // throw with its Nom followed by the translated already-up-to-date message.
            var e = Assert.ThrowsAny<Exception>(() => g.Lancer(g.Catalogue["ext"]));
            Assert.Equal("Extension" + Localizer.Translate(" est déjà installé et à jour dans NVDA.", " is already installed and up to date in NVDA.", " ya está instalado y actualizado en NVDA."), e.Message);
        }

        /// <summary>
        /// Builds an old BizHawk setup: a save under games/jeu, a shortcut in Config.DossierMenu
        /// whose text names EmuHawk.exe, and the given state file. It also writes a catalogue in
        /// which "jeu" takes its save from BizHawk/games/jeu, alongside the extra package autre.
        /// The returned manager already forwards its Journal into journal.
        /// </summary>
        private async Task<Gestionnaire> PreparerBizHawk(object autre, string etat)
        {
            Directory.CreateDirectory(Path.Combine(Dossier("BizHawk"), "games", "jeu"));
            File.WriteAllText(Path.Combine(Dossier("BizHawk"), "games", "jeu", "partie.sav"), "niveau 4");
            Directory.CreateDirectory(Config.DossierMenu);
            string lnk = Path.Combine(Config.DossierMenu, "BizHawk.lnk");
            File.WriteAllText(lnk, "TargetPath=" + Path.Combine(Dossier("BizHawk"), "EmuHawk.exe"));
            File.WriteAllText(Config.FichierEtat, etat);
            depot.Ecrire("jeu.zip", Banc.ZipJeu("Jeu.exe"));
            depot.Catalogue(new { Paquets = new[] { new { Id = "jeu", Version = "1", Url = "jeu.zip", Executable = "Jeu.exe", RepriseBizHawk = "BizHawk/games/jeu" }, autre } });
            Gestionnaire g = await depot.Charger();
            g.Journal += journal.Add;
            return g;
        }

        [Fact]
        public async Task La_reprise_BizHawk_lance_le_jeu_puis_retire_BizHawk()
        {
            // "outil" has no Url and no dependency, so once "jeu" is carried over nothing keeps
            // BizHawk.
            Gestionnaire g = await PreparerBizHawk(new { Id = "outil", Version = "1" }, "{\"bizhawk\":\"ancienne\"}");
            // Installer fait la reprise après l'installation.
            string bilan = await g.Installer(new[] { g.Catalogue["jeu"] });

            Assert.Contains("--reprise-bizhawk | " + Dossier("jeu"), File.ReadAllText(Path.Combine(Dossier("jeu"), "jeu.log")));
            // The save lands directly in the jeu folder, not under a games/jeu subfolder.
            Assert.Equal("niveau 4", File.ReadAllText(Path.Combine(Dossier("jeu"), "partie.sav")));
            Assert.False(Directory.Exists(Dossier("BizHawk")));
            Assert.False(File.Exists(Path.Combine(Config.DossierMenu, "BizHawk.lnk")));
            Assert.False(Banc.Etat().ContainsKey("bizhawk"));
            Assert.Contains(Localizer.Translate("Ancienne version (BizHawk) : reprise, puis supprimée.", "Previous version (BizHawk): carried over, then removed.", "Versión anterior (BizHawk): recuperada y eliminada."), bilan);
        }

        [Fact]
        public async Task BizHawk_reste_tant_qu_un_jeu_n_est_pas_repris_ou_qu_un_paquet_en_depend()
        {
            // "orphelin" is a game folder that no catalogue package claims, which is one more
            // reason to keep BizHawk.
            Directory.CreateDirectory(Path.Combine(Dossier("BizHawk"), "games", "orphelin"));
            // Le catalogue peut écrire la dépendance avec d'autres majuscules.
            Gestionnaire g = await PreparerBizHawk(new { Id = "vieux", Nom = "Vieux jeu", Version = "1", Url = "jeu.zip", Dependances = new[] { "BizHawk" } },
                "{\"bizhawk\":\"ancienne\",\"vieux\":\"1\"}");

            // Calls ReprendreBizHawk directly without installing jeu, and the state lists only
            // bizhawk and vieux.
            await g.ReprendreBizHawk(new StringBuilder());

            // Le jeu non installé n'est pas lancé.
            Assert.False(File.Exists(Path.Combine(Dossier("jeu"), "jeu.log")));
            Assert.True(Directory.Exists(Dossier("BizHawk")));
            Assert.True(File.Exists(Path.Combine(Config.DossierMenu, "BizHawk.lnk")));
            Assert.True(Banc.Etat().ContainsKey("bizhawk"));
            // Exactly one journal line may mention BizHawk, and it must name all three reasons:
            // the uninstalled jeu, the orphan folder, and the dependent package by its Nom.
            string garde = Assert.Single(journal, l => l.Contains("BizHawk"));
            foreach (string nom in new[] { "jeu", "orphelin", "Vieux jeu" }) Assert.Contains(nom, garde);
        }

        [Fact]
        public async Task Le_lanceur_est_mis_a_jour_quand_celui_du_depot_est_plus_recent()
        {
            // The depot launcher is stamped at this UTC time; the local copy is then set a few
            // minutes older to probe the threshold.
            var date = new DateTime(2026, 1, 10, 12, 0, 0, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(depot.Ecrire("ZalbeLio.exe", Encoding.UTF8.GetBytes("nouveau lanceur")), date);
            depot.Catalogue(new { Lanceur = "ZalbeLio.exe", Paquets = new object[0] });
            Gestionnaire g = await depot.Charger();

            string exe = Path.Combine(Config.Racine, "actuel.exe");
            File.WriteAllText(exe, "lanceur");
            File.SetLastWriteTimeUtc(exe, date.AddMinutes(-3));
            // Three minutes older counts as out of date but one minute older does not, so the
            // comparison tolerates a gap somewhere between those two.
            Assert.True(g.LanceurAMettreAJour(exe));
            File.SetLastWriteTimeUtc(exe, date.AddMinutes(-1));
            Assert.False(g.LanceurAMettreAJour(exe));

            // Downloads to a side file ending in ".new" rather than over the exe path itself.
            await g.TelechargerLanceur(exe + ".new");
            Assert.Equal("nouveau lanceur", File.ReadAllText(exe + ".new"));
        }
    }
}
