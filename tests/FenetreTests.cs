/*
 * Shows the real main window during tests on one long-lived Windows Forms thread. Affichage starts
 * that STA thread, installs a WindowsFormsSynchronizationContext on it, and runs a form-less
 * message loop. Montrer posts window creation to that context and polls the log with a timer until
 * the utilities count appears. It then reads both list boxes by AccessibleName, closes the window,
 * and signals the waiting test thread. The tests check which packages reach each list, and how an
 * existing RetroArch sound settings file is rewritten.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ZALMENO.Tests
{
    /// <summary>
    /// Un seul fil d'interface pour tout le processus : sous Mono, le contexte de
    /// Windows Forms reste lié au premier fil qui l'a créé.
    /// </summary>
    static class Affichage
    {
        /// <summary>
        /// Every window in the test run must be created through this context, not on the xUnit
        /// thread.
        /// </summary>
        public static readonly SynchronizationContext Contexte;

        static Affichage()
        {
            // The static constructor blocks on pret until the thread has created its context, so
            // Contexte is never read as null.
            var pret = new ManualResetEventSlim();
            SynchronizationContext contexte = null;
            var fil = new Thread(() =>
            {
                contexte = new WindowsFormsSynchronizationContext();
                SynchronizationContext.SetSynchronizationContext(contexte);
                pret.Set();
                // Running without a form keeps the message loop alive for the whole process.
                // IsBackground lets the process exit without stopping the loop.
                Application.Run();
            }) { IsBackground = true };
            // Windows Forms needs a single-threaded apartment, and the state must be set before
            // Start.
            fil.SetApartmentState(ApartmentState.STA);
            fil.Start();
            pret.Wait();
            Contexte = contexte;
        }
    }

    // La fenêtre comme Programme la démarre ; il faut un affichage (Xvfb).
    public class FenetreTests : IDisposable
    {
        /// <summary>
        /// Each test gets its own depot, which the xUnit Dispose below closes and deletes.
        /// </summary>
        private readonly Depot depot = new Depot();

        public FenetreTests() { Banc.Vider(); }

        public void Dispose() { depot.Dispose(); }

        private static IEnumerable<Control> Tous(Control c)
        {
            // The walk is recursive and depth-first, with each control listed before its children,
            // so nested list boxes and text boxes are found.
            return c.Controls.Cast<Control>().SelectMany(e => new[] { e }.Concat(Tous(e)));
        }

        /// <summary>Montre la fenêtre, attend la fin de son Shown, rend le texte des deux listes et la ferme.</summary>
        private string[][] Montrer()
        {
            // These locals are written on the window thread and read by the test thread only after
            // fini is set.
            string[][] listes = null;
            Exception erreur = null;
            var fini = new ManualResetEventSlim();
            // Post returns at once. Any exception while building or showing the window is handed
            // back through erreur, instead of being lost on the other thread.
            Affichage.Contexte.Post(_ =>
            {
                try
                {
                    // The Gestionnaire is passed in without a loaded catalog; the window does the
                    // loading itself.
                    var f = new Fenetre(new Gestionnaire(depot.Adresse + "catalogue.json"));
                    var controles = Tous(f).ToList();
                    var journal = controles.OfType<TextBox>().Single(c => c.AccessibleName == Localizer.Translate("Journal", "Log", "Registro"));
                    var minuterie = new System.Windows.Forms.Timer { Interval = 50 };
                    int tours = 0;
                    // Le Shown se termine d'un trait une fois la liste chargée.
                    minuterie.Tick += (s, e) =>
                    {
                        // The timer waits until the log announces the utilities count, or for 600
                        // ticks (about 30 seconds at 50 ms). After that the lists are read anyway.
                        if (!journal.Text.Contains(Localizer.Translate(" utilitaires disponibles.", " utilities available.", " utilidades disponibles.")) && ++tours < 600) return;
                        minuterie.Dispose();
                        // The games list comes first and the utilities list second, each found by
                        // its localized AccessibleName.
                        listes = new[] { Localizer.Translate("Jeux disponibles", "Available games", "Juegos disponibles"), Localizer.Translate("Utilitaires disponibles", "Available utilities", "Utilidades disponibles") }
                            .Select(n => controles.OfType<ListBox>().Single(l => l.AccessibleName == n).Items.Cast<string>().ToArray()).ToArray();
                        f.Close();
                        fini.Set();
                    };
                    // Polling starts only once Shown fires, so the window's own loading runs
                    // before the first check.
                    f.Shown += (s, e) => minuterie.Start();
                    f.Show();
                }
                catch (Exception e) { erreur = e; fini.Set(); }
            }, null);
            // 60 seconds is more than the timer's 30-second limit, so a hang there surfaces as a
            // failed assertion.
            Assert.True(fini.Wait(60000));
            Assert.Null(erreur);
            Assert.NotNull(listes);
            return listes;
        }

        [Fact]
        public void La_liste_montre_jeux_et_utilitaires_sans_dependances()
        {
            Directory.CreateDirectory(Path.Combine(Config.DossierPaquets, "installe"));
            // A folder plus a state-file entry makes "installe" count as installed at version 1.
            File.WriteAllText(Config.FichierEtat, "{\"installe\":\"1\"}");
            // Expected: the dependency is hidden, "ailleurs" (language list "xx" only) is hidden,
            // and "installe" stays visible despite "xx" because it is installed. The application
            // goes to the second list.
            depot.Catalogue(new
            {
                Paquets = new object[]
                {
                    new { Id = "jeu", Nom = "Jeu", Version = "1" },
                    new { Id = "moteur", Nom = "Moteur", Version = "1", Type = "dependance" },
                    new { Id = "ailleurs", Nom = "Ailleurs", Version = "1", Langues = new[] { "xx" } },
                    new { Id = "installe", Nom = "Installé", Version = "1", Langues = new[] { "xx" } },
                    new { Id = "outil", Nom = "Outil", Version = "1", Type = "application" },
                }
            });
            string non = Localizer.Translate("non installé", "not installed", "no instalado");
            string oui = Localizer.Translate("installé, version du ", "installed, version of ", "instalado, versión del ") + "1";

            string[][] listes = Montrer();

            // Each item is the display name, a comma, then the EtatDe text.
            Assert.Equal(new[] { "Jeu, " + non, "Installé, " + oui }, listes[0]);
            Assert.Equal(new[] { "Outil, " + non }, listes[1]);
        }

        [Fact]
        public void Montrer_la_fenetre_complete_les_reglages_du_son_de_RetroArch()
        {
            // An empty but valid Paquets array lets the window finish loading with nothing to
            // list.
            depot.Catalogue(new { Paquets = new object[0] });
            string dossier = Path.Combine(Config.DossierPaquets, "RetroArch");
            Montrer();
            // Showing the window must not create the RetroArch folder when it is absent.
            Assert.False(Directory.Exists(dossier));

            Directory.CreateDirectory(dossier);
            string cfg = Path.Combine(dossier, "pilote_son.cfg");
            File.WriteAllText(cfg, "audio_driver = \"wasapi\"\n# note\nvideo_vsync = \"inconnu\"\ninput_autre = \"1\"\n");
            Montrer();
            // The first line of the rewritten file is not checked. The comment line is gone,
            // audio_driver and input_autre are kept, the unknown vsync value becomes "false", and
            // latency and sample rate lines are added after it.
            Assert.Equal(new[] { "audio_driver = \"wasapi\"", "video_vsync = \"false\"", "audio_latency = \"64\"", "audio_out_rate = \"48000\"", "input_autre = \"1\"" },
                File.ReadAllLines(cfg).Skip(1));
        }
    }
}
