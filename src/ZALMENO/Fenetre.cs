/*
 * Builds and runs the main window: a games list, a utilities list, a description box, action
 * buttons, a progress bar and a log. The Gestionnaire passed in loads the catalogue and installs,
 * updates, uninstalls and starts packages; this form sends its Journal and Progression events to
 * the log and the bar, and calls it from list and button handlers. The field liste records which
 * list the user last worked in, and Selection, MontrerDescription and every action button act on
 * that list. Long operations run between Occupe(true) and Occupe(false), refill both lists with
 * Remplir, and report through Annoncer. When the window is first shown, it loads the catalogue,
 * may replace its own executable, offers pending updates, and adds missing RetroArch sound
 * settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ZALMENO
{
    /// <summary>Fenêtre principale de ZalbeLio.</summary>
    class Fenetre : Form
    {
        /// <summary>
        /// Package manager shared by every handler. The window reads Ordre, Installes and package
        /// states from it each time rather than keeping its own copy of what is installed.
        /// </summary>
        private readonly Gestionnaire g;
        private readonly ListBox listeJeux = new ListBox();
        private readonly ListBox listeUtilitaires = new ListBox();
        private readonly TextBox description = new TextBox();
        private readonly TextBox journal = new TextBox();
        private readonly ProgressBar barre = new ProgressBar();
        /// <summary>
        /// MontrerDescription rewrites the texts of the install, launch and uninstall buttons
        /// whenever the selection changes, so the labels set in the constructor are only the
        /// initial ones.
        /// </summary>
        private readonly Button bInstaller = new Button();
        private readonly Button bDesinstaller = new Button();
        private readonly Button bLancer = new Button();
        private readonly Button bActualiser = new Button();
        private readonly Button bQuitter = new Button();
        private readonly Button bPiloteSon = new Button();

        /// <summary>Liste actuellement affichée (jeux ou utilitaires) — la description suit le choix au clavier.</summary>
        private ListBox liste;
        /// <summary>Listes affichées, dans l'ordre du fichier général.</summary>
        private List<Paquet> jeux = new List<Paquet>();
        /// <summary>
        /// Rebuilt by Remplir together with jeux. Item i of each list box is always package i of
        /// its list, which Selection and MontrerDescription rely on.
        /// </summary>
        private List<Paquet> utilitaires = new List<Paquet>();

        /// <summary>
        /// Returns the package list behind liste, so that liste.SelectedIndex can be used as an
        /// index into it. Any list box other than listeUtilitaires maps to jeux.
        /// </summary>
        private List<Paquet> affiches => liste == listeUtilitaires ? utilitaires : jeux;
        /// <summary>
        /// Running counter that Ajouter and Bouton give out as TabIndex, so tab order follows the
        /// order of creation: the games label gets 0, the games list 1, the utilities label 2, and
        /// so on.
        /// </summary>
        private int ordreTab;
        /// <summary>
        /// True while RemplirListe rewrites items. The SelectedIndexChanged handlers fire during
        /// Clear and the new selection, and they must not switch the active list or redraw the
        /// description in the middle of a refill.
        /// </summary>
        private bool remplissage;
        /// <summary>
        /// List that was active when Occupe(true) ran. Occupe(false) puts it back in liste, so the
        /// operation ends on the list where it began.
        /// </summary>
        private ListBox listeAvantOccupation;

        /// <summary>Ouvre la fenêtre principale, connecte les événements du gestionnaire et charge la liste.</summary>
        /// <param name="g">Gestionnaire des paquets ZALMENO.</param>
        public Fenetre(Gestionnaire g)
        {
            this.g = g;
            Text = "ZalbeLio";
            Font = new System.Drawing.Font("Segoe UI", 11f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(760, 640);
            StartPosition = FormStartPosition.CenterScreen;

            // Single-column table. Each row is added through Ajouter together with its RowStyle,
            // which keeps the rows and their styles paired in order.
            var t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(10) };
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Controls.Add(t);

            // The games list is active from the start, so Selection and MontrerDescription have a
            // list to read before the user touches anything.
            liste = listeJeux;
            // The label has UseMnemonic and comes just before its list in tab order, so its Alt
            // shortcut moves focus to that list. The list's Enter handler then makes it active.
            Ajouter(t, Etiquette(Localizer.Translate("&Jeux. Entrée pour lancer :", "&Games. Enter to launch:", "&Juegos. Intro para iniciar:")), SizeType.AutoSize, 0);
            PreparerListe(listeJeux, Localizer.Translate("Jeux disponibles", "Available games", "Juegos disponibles"));
            // The percentage rows (30, 15 and 55) share the height left after the fixed and
            // auto-sized rows.
            Ajouter(t, listeJeux, SizeType.Percent, 30);

            Ajouter(t, Etiquette(Localizer.Translate("&Utilitaires. Entrée pour lancer :", "U&tilities. Enter to launch:", "Uti&lidades. Intro para iniciar:")), SizeType.AutoSize, 0);
            PreparerListe(listeUtilitaires, Localizer.Translate("Utilitaires disponibles", "Available utilities", "Utilidades disponibles"));
            Ajouter(t, listeUtilitaires, SizeType.Percent, 15);

            Ajouter(t, Etiquette(Localizer.Translate("D&escription :", "D&escription:", "D&escripción:")), SizeType.AutoSize, 0);
            description.Multiline = true;
            description.ReadOnly = true;
            description.ScrollBars = ScrollBars.Vertical;
            description.AccessibleName = Localizer.Translate("Description", "Description", "Descripción");
            description.Dock = DockStyle.Fill;
            Ajouter(t, description, SizeType.Absolute, 80);

            var boutons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true };
            Bouton(boutons, bInstaller, Localizer.Translate("&Installer", "&Install", "&Instalar"), async (s, e) => await InstallerSelection());
            Bouton(boutons, bLancer, Localizer.Translate("&Lancer", "&Launch", "I&niciar"), async (s, e) => await LancerSelection(false));
            Bouton(boutons, bDesinstaller, Localizer.Translate("&Désinstaller", "&Uninstall", "&Desinstalar"), (s, e) => DesinstallerSelection());
            Bouton(boutons, bActualiser, Localizer.Translate("&Actualiser la liste", "&Refresh the list", "Ac&tualizar la lista"), async (s, e) => await Actualiser());
            Bouton(boutons, bPiloteSon, Localizer.Translate("Réglages du &son…", "&Sound settings…", "Ajustes de s&onido…"), (s, e) => ChoisirReglagesSon());
            Bouton(boutons, bQuitter, Localizer.Translate("&Quitter", "&Quit", "&Salir"), (s, e) => Close());
            Ajouter(t, boutons, SizeType.AutoSize, 0);
            // Escape presses Quitter, which closes the form.
            CancelButton = bQuitter;

            barre.Dock = DockStyle.Fill;
            barre.AccessibleName = Localizer.Translate("Progression du téléchargement", "Download progress", "Progreso de la descarga");
            Ajouter(t, barre, SizeType.Absolute, 28);

            Ajouter(t, Etiquette(Localizer.Translate("J&ournal :", "L&og:", "Re&gistro:")), SizeType.AutoSize, 0);
            journal.Multiline = true;
            journal.ReadOnly = true;
            journal.ScrollBars = ScrollBars.Vertical;
            journal.AccessibleName = Localizer.Translate("Journal", "Log", "Registro");
            journal.Dock = DockStyle.Fill;
            Ajouter(t, journal, SizeType.Percent, 55);

            g.Journal += Ecrire;
            // ProgressBar.Value throws outside its 0 to 100 range, so reported values are clamped
            // first: 120 becomes 100 and -5 becomes 0.
            g.Progression += v => barre.Value = Math.Max(0, Math.Min(100, v));
            // Startup order matters. The catalogue loads first, which fills g.Ordre and the lists.
            // The self-update check comes next, and when it returns true the program is
            // restarting, so nothing else runs. Then updates for the whole catalogue are offered,
            // ReprendreBizHawk runs with any error only logged, and missing sound settings are
            // added last.
            Shown += async (s, e) => { await Actualiser(); if (await MettreAJourLanceur()) return; await ProposerMisesAJour(g.MisesAJour(g.Ordre), Localizer.Translate("Des mises à jour sont disponibles", "Updates are available", "Hay actualizaciones disponibles"), true); try { await g.ReprendreBizHawk(new System.Text.StringBuilder()); } catch (Exception ex) { Ecrire(ex.Message); } CompleterReglagesSon(); };
        }

        /// <summary>Propose de télécharger la nouvelle version de ZalbeLio, la met en place puis redémarre. Vrai si ZalbeLio redémarre.</summary>
        private async System.Threading.Tasks.Task<bool> MettreAJourLanceur()
        {
            // The downloaded file and the backup are named by appending ".new" and ".old" to the
            // running executable's full path.
            var lanceurActuel = Application.ExecutablePath;
            if (!g.LanceurAMettreAJour(lanceurActuel)) return false;
            if (MessageBox.Show(this, Localizer.Translate("Une nouvelle version de ZalbeLio est disponible.\n\nLa télécharger maintenant ? ZalbeLio redémarrera ensuite.", "A new version of ZalbeLio is available.\n\nDownload it now? ZalbeLio will then restart.", "Hay una nueva versión de ZalbeLio disponible.\n\n¿Descargarla ahora? ZalbeLio se reiniciará después."), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return false;
            // On success Occupe(false) is never called, because the form closes right after
            // starting the new process.
            Occupe(true);
            Ecrire(Localizer.Translate("Téléchargement de la nouvelle version de ZalbeLio...", "Downloading the new version of ZalbeLio...", "Descargando la nueva versión de ZalbeLio..."));
            SuivreJournal();
            string nouveau = lanceurActuel + ".new", vieux = lanceurActuel + ".old";

            try
            {
                // The download goes to the ".new" file, so the running executable stays untouched
                // until the download has completed.
                await g.TelechargerLanceur(nouveau);
                // File.Move fails if the target exists, so any ".old" left from an earlier update
                // is removed first. The running file is then renamed, not overwritten, and the new
                // file takes its name.
                if (File.Exists(vieux)) File.Delete(vieux);
                File.Move(lanceurActuel, vieux);
                File.Move(nouveau, lanceurActuel);
            }
            catch (Exception e)
            {
                // On failure the partial .new file is removed. If the first move already
                // happened, the launcher takes its name back from .old, so the next start finds it.
                if (File.Exists(nouveau)) File.Delete(nouveau);
                if (!File.Exists(lanceurActuel) && File.Exists(vieux)) File.Move(vieux, lanceurActuel);
                Ecrire(Localizer.Translate("Erreur : ", "Error: ", "Error: ") + e.Message);
                Annoncer(Localizer.Translate("La mise à jour de ZalbeLio a échoué. Vous pouvez continuer avec la version actuelle.\n\n", "The ZalbeLio update failed. You can go on with the current version.\n\n", "La actualización de ZalbeLio ha fallado. Puede seguir con la versión actual.\n\n") + e.Message, MessageBoxIcon.Error);
                // Clears the bar and re-enables the controls so the current version can go on
                // being used.
                barre.Value = 0; Occupe(false);
                return false;
            }

            // GetCommandLineArgs()[0] is the program path, so it is skipped. Every other argument
            // is wrapped in double quotes so that spaces survive: the arguments a b and c become
            // "a b" "c".
            System.Diagnostics.Process.Start(lanceurActuel, string.Join(" ", Environment.GetCommandLineArgs().Skip(1).Select(a => "\"" + a + "\"")));
            // Returning true tells the Shown handler to skip the remaining startup steps while
            // this instance closes.
            Close();
            return true;
        }

        /// <summary>Propose d'installer les mises à jour données. Faux seulement si l'installation acceptée a échoué.</summary>
        private async System.Threading.Tasks.Task<bool> ProposerMisesAJour(List<Paquet> paquets, string intro, bool ouvrirExtensions = true)
        {
            // An empty list and a declined offer both return true, so callers stop only when an
            // install they agreed to has failed.
            if (paquets.Count == 0) return true;
            var noms = string.Join(", ", paquets.Select(p => p.NomAffiche));
            // The colon spacing follows the language: " : " in French and ": " otherwise.
            if (MessageBox.Show(this, intro + (Localizer.IsFrench ? " : " : ": ") + noms + Localizer.Translate(".\n\nLes installer maintenant ?", ".\n\nInstall them now?", ".\n\n¿Instalarlas ahora?"), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return true;
            return await InstallerPaquets(paquets, Localizer.Translate("Mise à jour terminée.", "Update complete.", "Actualización terminada."), ouvrirExtensions: ouvrirExtensions);
        }

        /// <summary>Ajoute l'étiquette et les raccourcis d'une liste.</summary>
        private void PreparerListe(ListBox l, string nom)
        {
            l.AccessibleName = nom;
            l.Dock = DockStyle.Fill;
            // Lets the list fill its docked row exactly, instead of shrinking its height to a
            // whole number of items.
            l.IntegralHeight = false;
            // Alt is held when focus arrives through the label's mnemonic, so that makes this list
            // active. Plain Tab entry leaves liste unchanged until the selection moves.
            l.Enter += (s, e) => { if ((Control.ModifierKeys & Keys.Alt) != 0) Activer(l); };
            l.MouseDown += (s, e) => Activer(l);
            // A selection change while the list has focus makes it the active list. A change made
            // in code while it is unfocused only refreshes the description, and only if this list
            // is already the active one. Changes during a refill are ignored.
            l.SelectedIndexChanged += (s, e) => { if (!remplissage) { if (l.Focused) Activer(l); else if (l == liste) MontrerDescription(); } };
            // Enter launches with confirmation (demander is true) if the package is not installed.
            // SuppressKeyPress keeps the key from being processed any further by the list box.
            l.KeyDown += async (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Activer(l); await LancerSelection(true); } };
        }

        /// <summary>
        /// Called before any launch or install that starts from this list, so that Selection reads
        /// the list the user is actually in.
        /// </summary>
        private void Activer(ListBox l)
        {
            liste = l;
            MontrerDescription();
        }

        /// <summary>
        /// The top margin of 8 separates each labelled section from the control above it.
        /// </summary>
        private static Label Etiquette(string texte) => new Label { Text = texte, AutoSize = true, UseMnemonic = true, Margin = new Padding(3, 8, 3, 2) };

        private void Ajouter(TableLayoutPanel t, Control c, SizeType type, float taille)
        {
            // Labels also take a TabIndex, so each label sits directly before the control it
            // names.
            c.TabIndex = ordreTab++;
            t.RowStyles.Add(new RowStyle(type, taille));
            t.Controls.Add(c);
        }

        private void Bouton(FlowLayoutPanel f, Button b, string texte, EventHandler clic)
        {
            b.Text = texte; b.AutoSize = true; b.TabIndex = ordreTab++;
            b.Click += clic;
            f.Controls.Add(b);
        }

        private void Ecrire(string texte)
        {
            // AppendText also moves the caret to the end and scrolls the log there.
            journal.AppendText(texte + Environment.NewLine);
        }

        /// <summary>Remet le focus à l'action en cours dans le journal (terminé ou en cours) pour que le lecteur d'écran l'annonce.</summary>
        private void SuivreJournal()
        {
            // Called before a long operation starts, so that the lines logged during it appear
            // where focus already is.
            journal.Focus();
            journal.SelectionStart = journal.TextLength;
            journal.ScrollToCaret();
        }

        private void Occupe(bool oui)
        {
            // The active list is saved on entry and restored on exit. Calling Occupe(false)
            // without a prior Occupe(true) leaves liste alone.
            if (oui) listeAvantOccupation = liste; else if (listeAvantOccupation != null) liste = listeAvantOccupation;
            // Quitter and the sound settings button stay enabled while busy. Only the two lists
            // and the four package action buttons are disabled.
            foreach (var c in new Control[] { listeJeux, listeUtilitaires, bInstaller, bLancer, bDesinstaller, bActualiser }) c.Enabled = !oui;
            UseWaitCursor = oui;
        }

        /// <summary>Montre le message dans une boîte de dialogue que le lecteur d'écran lit dès l'ouverture.</summary>
        private void Annoncer(string texte, MessageBoxIcon icone)
        {
            // A small custom dialog instead of MessageBox: the text sits in a focused read-only
            // text box, so it can be read line by line and selected.
            var boite = new Form
            {
                Text = Text,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false,
                ClientSize = new System.Drawing.Size(560, 300),
                Padding = new Padding(12)
            };
            var zone = new TextBox
            {
                Multiline = true, ReadOnly = true, WordWrap = true,
                ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, TabIndex = 0,
                BackColor = System.Drawing.SystemColors.Window,
                Text = texte.Replace("\r\n", "\n").Replace("\n", "\r\n"),
                AccessibleName = icone == MessageBoxIcon.Error ? Localizer.Translate("Erreur", "Error", "Error") : Localizer.Translate("Message", "Message", "Mensaje")
            };
            // The text box is added first and the button last, so the button docks to the bottom
            // and the filled text box takes the remaining space.
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom, Height = 36, TabIndex = 1 };
            // Enter inside the text box closes the dialog with OK, just as Enter and Escape do
            // through AcceptButton and CancelButton.
            zone.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; boite.DialogResult = DialogResult.OK; boite.Close(); } };
            boite.Controls.Add(zone);
            boite.Controls.Add(ok);
            boite.AcceptButton = ok;
            boite.CancelButton = ok;
            // Focus goes to the text with the caret at its start, so reading begins at the first
            // line.
            boite.Shown += (s, e) => { zone.Focus(); zone.Select(0, 0); };
            if (icone == MessageBoxIcon.Error) System.Media.SystemSounds.Hand.Play(); else System.Media.SystemSounds.Asterisk.Play();
            // The dialog is modal to this window, and the using block disposes it once it closes.
            using (boite) boite.ShowDialog(this);
        }

        /// <summary>Remplit la liste depuis le catalogue chargé par le gestionnaire.</summary>
        private void Remplir()
        {
            // Dependencies are never listed. Other packages appear if they are offered in the
            // current language or already installed, so an installed package can still be launched
            // or uninstalled. Catalogue order (g.Ordre) is kept.
            var restants = g.Ordre.Where(p => !p.EstDependance && (p.ProposeDansLaLangue || g.Installes.ContainsKey(p.Id))).ToList();
            utilitaires = restants.Where(p => p.EstApplication).ToList();
            jeux = restants.Where(p => !p.EstApplication).ToList();
            RemplirListe(listeJeux, jeux);
            RemplirListe(listeUtilitaires, utilitaires);
            // Runs after both lists are refilled, so the description and button labels match the
            // new states.
            MontrerDescription();
        }

        private void RemplirListe(ListBox l, List<Paquet> paquets)
        {
            // The position is kept by index, not by package. The old index is clamped to the new
            // length: index 5 in a list that now has 3 items becomes 2, and -1 (nothing selected)
            // becomes 0.
            var rang = l.SelectedIndex;
            remplissage = true;
            try
            {
                l.Items.Clear();
                // Each item reads as "name, state", with the state text taken from g.EtatDe.
                foreach (var p in paquets) l.Items.Add($"{p.NomAffiche}, {g.EtatDe(p)}");
                if (paquets.Count > 0) l.SelectedIndex = Math.Max(0, Math.Min(rang, paquets.Count - 1));
            }
            finally
            {
                // Reset in finally, so a failure while filling the list cannot leave selection
                // events silenced.
                remplissage = false;
            }
        }

        /// <summary>Affiche dans la zone la description du paquet actuellement choisi dans la liste.</summary>
        private void MontrerDescription()
        {
            int i = liste.SelectedIndex;
            // A missing or out-of-range index gives null. The description is then cleared and the
            // buttons go back to their generic labels.
            var p = i >= 0 && i < affiches.Count ? affiches[i] : null;
            description.Text = p?.DescriptionAffichee ?? "";
            // Doubling & makes a package name containing "&" show literally. Only the & in the
            // translated prefix remains a keyboard shortcut.
            string nom = p?.NomAffiche.Replace("&", "&&") ?? "";
            bLancer.Text = p == null ? Localizer.Translate("&Lancer", "&Launch", "I&niciar")
                : g.Installes.ContainsKey(p.Id) ? Localizer.Translate("&Lancer ", "&Launch ", "I&niciar ") + nom
                : Localizer.Translate("Installer et &lancer ", "Install and &launch ", "Instalar e i&niciar ") + nom;
            bool installe = p != null && g.Installes.ContainsKey(p.Id);
            // Three labels for three states (Install when not installed, Update when g reports an
            // update, Reinstall otherwise). They match the three branches of InstallerSelection.
            bInstaller.Text = p == null ? Localizer.Translate("&Installer", "&Install", "&Instalar")
                : !installe ? Localizer.Translate("&Installer ", "&Install ", "&Instalar ") + nom
                : AMettreAJour(p) ? Localizer.Translate("&Mettre à jour ", "&Update ", "Act&ualizar ") + nom
                : Localizer.Translate("Ré&installer ", "Re&install ", "&Reinstalar ") + nom;
            // Uninstall is hidden unless the selected package is installed.
            bDesinstaller.Visible = installe;
            bDesinstaller.Text = Localizer.Translate("&Désinstaller ", "&Uninstall ", "&Desinstalar ") + nom;
        }

        private bool AMettreAJour(Paquet p) => g.MiseAJourDisponible(p);

        /// <summary>Alt+I correspond au bouton Installer, y compris depuis la zone de description.</summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == (Keys.I | Keys.Alt) && bInstaller.Enabled) { bInstaller.PerformClick(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>Paquet sélectionné dans la liste visible, ou null.</summary>
        private Paquet Selection()
        {
            int i = liste.SelectedIndex;
            return i >= 0 && i < affiches.Count ? affiches[i] : null;
        }

        /// <summary>Recharge la liste (et prévient si hors ligne).</summary>
        private async System.Threading.Tasks.Task Actualiser()
        {
            // If loading throws, the lists keep their previous contents and the error is both
            // logged and announced.
            Occupe(true);
            Ecrire(Localizer.Translate("Chargement de la liste des jeux...", "Loading the game list...", "Cargando la lista de juegos..."));
            try
            {
                await g.ChargerCatalogue();
                Remplir();
                // When g reports offline, the lists are still filled from what it loaded, and an
                // explanatory line replaces the package counts.
                if (g.HorsLigne)
                    Ecrire(Localizer.Translate("Pas de connexion internet : vos jeux installés restent jouables, les mises à jour seront vérifiées plus tard.", "No internet connection: your installed games can still be played, updates will be checked later.", "Sin conexión a internet: sus juegos instalados se pueden seguir jugando, las actualizaciones se comprobarán más tarde."));
                else
                    Ecrire(jeux.Count + Localizer.Translate(" jeux et ", " games and ", " juegos y ") + utilitaires.Count + Localizer.Translate(" utilitaires disponibles.", " utilities available.", " utilidades disponibles."));
            }
            catch (Exception e)
            {
                Ecrire(Localizer.Translate("Erreur : ", "Error: ", "Error: ") + e.Message);
                Annoncer(Localizer.Translate("Impossible de récupérer la liste des jeux. Vérifiez votre connexion internet.\n\n", "Unable to get the game list. Please check your internet connection.\n\n", "No se puede obtener la lista de juegos. Compruebe su conexión a internet.\n\n") + e.Message, MessageBoxIcon.Error);
            }
            Occupe(false);
            // Focus comes after Occupe(false), because a disabled list cannot take focus.
            liste.Focus();
        }

        /// <summary>Installe, met à jour ou réinstalle le paquet sélectionné.</summary>
        private async System.Threading.Tasks.Task InstallerSelection()
        {
            var p = Selection();
            if (p == null) return;
            // The branch is chosen from the state at click time, in the same order as the install
            // button's label. Only the reinstall branch passes reinstaller: true.
            if (!g.Installes.ContainsKey(p.Id))
            {
                if (!await InstallerPaquets(new List<Paquet> { p }, Localizer.Translate("Installation terminée.", "Installation complete.", "Instalación terminada."))) return;
            }
            else if (AMettreAJour(p))
            {
                if (!await InstallerPaquets(new List<Paquet> { p }, Localizer.Translate("Mise à jour terminée.", "Update complete.", "Actualización terminada."))) return;
            }
            else
            {
                if (!await InstallerPaquets(new List<Paquet> { p }, Localizer.Translate("Réinstallation terminée.", "Reinstallation complete.", "Reinstalación terminada."), reinstaller: true)) return;
            }
        }

        /// <summary>Installe une liste de paquets dans l'ordre, en lisant le bilan dans le journal s'il y a un problème. Vrai si tout s'est bien passé (le journal donne le détail).</summary>
        private async System.Threading.Tasks.Task<bool> InstallerPaquets(List<Paquet> paquets, string fin, bool reinstaller = false, bool ouvrirExtensions = true)
        {
            // Shared by install, update, reinstall and install-before-launch. Both the success and
            // failure paths refill the lists, so their labels show whatever state g reports
            // afterwards.
            bool reussi = true;
            Occupe(true);
            SuivreJournal();
            try
            {
                string rappel = await g.Installer(paquets, reinstaller);
                Remplir();
                string nouveautes = g.DernieresNouveautes;
                // With news text X the message reads "What's new", a blank line, X, a blank line,
                // then fin, a blank line and rappel. When DernieresNouveautes is empty, only fin
                // and rappel remain.
                Annoncer((nouveautes != "" ? Localizer.Translate("Nouveautés", "What's new", "Novedades") + "\n\n" + nouveautes + "\n\n" : "") + fin + "\n\n" + rappel, MessageBoxIcon.Information);
                // Add-ons are opened only after the completion message has been shown and closed.
                if (ouvrirExtensions) OuvrirExtensionsNvda(paquets);
            }
            catch (Exception e)
            {
                reussi = false;
                Ecrire(Localizer.Translate("Erreur : ", "Error: ", "Error: ") + e.Message);
                Remplir();
                Annoncer(Localizer.Translate("L'installation a échoué.\n\n", "The installation failed.\n\n", "La instalación ha fallado.\n\n") + e.Message, MessageBoxIcon.Error);
            }
            // Runs on both paths: the bar is cleared, controls are re-enabled and focus returns to
            // the active list.
            barre.Value = 0;
            Occupe(false);
            liste.Focus();
            return reussi;
        }

        /// <summary>Après une installation ou une mise à jour : lance les extensions NVDA concernées pour qu'elles s'installent dans NVDA (confirmation de NVDA, puis redémarrage automatique).</summary>
        private void OuvrirExtensionsNvda(List<Paquet> paquets)
        {
            foreach (var p in paquets)
            {
                // Skips packages with no executable, those whose executable does not end in
                // ".nvda-addon" (case ignored), and those g does not list as installed after the
                // operation.
                if (string.IsNullOrEmpty(p.Executable) || !p.Executable.EndsWith(".nvda-addon", StringComparison.OrdinalIgnoreCase) || !g.Installes.ContainsKey(p.Id)) continue;
                Annoncer(p.NomAffiche + Localizer.Translate(" va maintenant s'installer dans NVDA. Confirmez dans la fenêtre de NVDA ; NVDA redémarrera ensuite avec la nouvelle version.", " will now be installed in NVDA. Confirm in the NVDA window; NVDA will then restart with the new version.", " se va a instalar ahora en NVDA. Confirme en la ventana de NVDA; NVDA se reiniciará después con la nueva versión."), MessageBoxIcon.Information);
                // A failure to open one add-on is announced and the loop goes on to the next
                // package.
                try { g.Lancer(p); } catch (Exception e) { Annoncer(Localizer.Translate("Impossible de lancer ", "Unable to start ", "No se puede iniciar ") + p.NomAffiche + ".\n\n" + e.Message, MessageBoxIcon.Error); }
            }
        }

        // ---- Réglages du son de RetroArch (pilote audio, synchronisation, réserve, fréquence) ----

        private class ReglageSon
        {
            /// <summary>
            /// Cle is the key written to the settings file. Valeurs and Noms are parallel arrays:
            /// the stored value and its label share the same index. Defaut is an index into both.
            /// </summary>
            public string Cle, Titre;
            public string[] Valeurs, Noms;
            public int Defaut;
        }

        /// <summary>
        /// A new array is built on each call, so titles and labels follow the current language.
        /// Array order sets the order of groups in the dialog and of lines in the file. All four
        /// defaults are index 0, the recommended choices.
        /// </summary>
        private static ReglageSon[] ReglagesSon() => new[]
        {
            new ReglageSon { Cle = "audio_driver", Defaut = 0, Titre = Localizer.Translate("Pilote son", "Audio driver", "Controlador de sonido"),
                Valeurs = new[] { "xaudio", "wasapi", "dsound" },
                Noms = new[] { Localizer.Translate("XAudio2 (conseillé, comme BizHawk)", "XAudio2 (recommended, like BizHawk)", "XAudio2 (recomendado, como BizHawk)"), Localizer.Translate("WASAPI (pilote direct de Windows)", "WASAPI (direct Windows driver)", "WASAPI (controlador directo de Windows)"), Localizer.Translate("DirectSound (ancien pilote)", "DirectSound (old driver)", "DirectSound (controlador antiguo)") } },
            new ReglageSon { Cle = "video_vsync", Defaut = 0, Titre = Localizer.Translate("Synchronisation du jeu", "Game synchronization", "Sincronización del juego"),
                Valeurs = new[] { "false", "true" },
                Noms = new[] { Localizer.Translate("Sur le son (conseillé : jamais de son haché)", "On the sound (recommended: sound never choppy)", "Con el sonido (recomendado: el sonido nunca se corta)"), Localizer.Translate("Sur l'écran (image plus fluide, pour un PC puissant)", "On the screen (smoother picture, for a powerful PC)", "Con la pantalla (imagen más fluida, para un PC potente)") } },
            new ReglageSon { Cle = "audio_latency", Defaut = 0, Titre = Localizer.Translate("Réserve de son", "Sound buffer", "Reserva de sonido"),
                Valeurs = new[] { "64", "96", "128" },
                Noms = new[] { Localizer.Translate("64 millisecondes (son le plus réactif)", "64 milliseconds (most responsive sound)", "64 milisegundos (sonido más reactivo)"), Localizer.Translate("96 millisecondes", "96 milliseconds", "96 milisegundos"), Localizer.Translate("128 millisecondes (pour un PC lent ou si le son grésille)", "128 milliseconds (for a slow PC or if the sound crackles)", "128 milisegundos (para un PC lento o si el sonido chisporrotea)") } },
            new ReglageSon { Cle = "audio_out_rate", Defaut = 0, Titre = Localizer.Translate("Fréquence du son", "Sound frequency", "Frecuencia del sonido"),
                Valeurs = new[] { "48000", "44100" },
                Noms = new[] { Localizer.Translate("48 000 Hz", "48,000 Hz", "48.000 Hz"), Localizer.Translate("44 100 Hz (comme BizHawk)", "44,100 Hz (like BizHawk)", "44.100 Hz (como BizHawk)") } },
        };

        /// <summary>
        /// The settings file sits in the RetroArch folder under the packages directory. Both
        /// reading and writing use this path.
        /// </summary>
        private static string FichierReglagesSon() => Path.Combine(Config.DossierPaquets, "RetroArch", "pilote_son.cfg");

        /// <summary>Lit les choix actuels (valeur par défaut si absente ou non prévue).</summary>
        private static int[] ReglagesSonActuels(ReglageSon[] reglages)
        {
            var valeurs = new Dictionary<string, string>();
            try
            {
                foreach (var ligne in File.ReadAllLines(FichierReglagesSon()))
                {
                    // Accepts lines of the form key = "value", with optional spaces. Lines without
                    // a quoted value are ignored. For audio_latency = "96", the key is
                    // audio_latency and the value is 96. If a key appears twice, the later line
                    // wins.
                    var m = System.Text.RegularExpressions.Regex.Match(ligne, "^\\s*(\\w+)\\s*=\\s*\"([^\"]*)\"");
                    if (m.Success) valeurs[m.Groups[1].Value] = m.Groups[2].Value;
                }
            }
            catch { /* fichier absent : valeurs par défaut */ }
            var choix = new int[reglages.Length];
            for (int i = 0; i < reglages.Length; i++)
            {
                // A value that is not in Valeurs falls back to Defaut: audio_latency = "256" gives
                // IndexOf -1 and therefore index 0 ("64"). An absent key does the same.
                string v; int idx = valeurs.TryGetValue(reglages[i].Cle, out v) ? Array.IndexOf(reglages[i].Valeurs, v) : -1;
                choix[i] = idx >= 0 ? idx : reglages[i].Defaut;
            }
            return choix;
        }

        private static void EcrireReglagesSon(ReglageSon[] reglages, int[] choix)
        {
            // Writes a header, then one line per setting in ReglagesSon order. choix must have one
            // valid index per setting.
            var sb = new System.Text.StringBuilder("# Réglages du son de RetroArch pour les jeux ZALMENO (ZalbeLio, bouton « Réglages du son »)\n");
            for (int i = 0; i < reglages.Length; i++) sb.Append(reglages[i].Cle + " = \"" + reglages[i].Valeurs[choix[i]] + "\"\n");
            try
            {
                // Conserver les autres lignes éventuelles du fichier (réglages avancés manuels).
                foreach (var ligne in File.ReadAllLines(FichierReglagesSon()))
                {
                    // Lines for other keys are kept, trimmed. Lines for the four managed keys are
                    // dropped because they were written above. Comments and blank lines, including
                    // the previous header, are dropped, so the header is never repeated.
                    var m = System.Text.RegularExpressions.Regex.Match(ligne, "^\\s*(\\w+)\\s*=");
                    if (m.Success && !Array.Exists(reglages, r => r.Cle == m.Groups[1].Value)) sb.Append(ligne.Trim() + "\n");
                }
            }
            catch { }
            // The file is written as UTF-8 without a byte order mark. The header's accented
            // characters are stored as UTF-8.
            File.WriteAllText(FichierReglagesSon(), sb.ToString(), new System.Text.UTF8Encoding(false));
        }

        /// <summary>Ajoute au fichier, si besoin, les réglages apparus après une mise à jour (les anciens fichiers sans eux).</summary>
        private void CompleterReglagesSon()
        {
            try
            {
                string cfg = FichierReglagesSon();
                if (!Directory.Exists(Path.GetDirectoryName(cfg))) return; // RetroArch pas encore installé
                string texte = File.Exists(cfg) ? File.ReadAllText(cfg) : "";
                var reglages = ReglagesSon();
                bool manque = false;
                // The pattern is multiline, so ^ matches at the start of every line. If any key is
                // missing, the whole file is rewritten with the current choices. For example, a
                // file holding only audio_driver = "wasapi" keeps wasapi and gains the three
                // defaults.
                foreach (var r in reglages) if (!System.Text.RegularExpressions.Regex.IsMatch(texte, "(?m)^\\s*" + r.Cle + "\\s*=")) manque = true;
                if (manque) EcrireReglagesSon(reglages, ReglagesSonActuels(reglages));
            }
            catch (Exception e) { Ecrire(e.Message); }
        }

        private void ChoisirReglagesSon()
        {
            // The settings file lives in the RetroArch folder, so without that folder there is
            // nowhere to write it.
            if (!Directory.Exists(Path.Combine(Config.DossierPaquets, "RetroArch")))
            {
                Annoncer(Localizer.Translate("RetroArch n'est pas encore installé : installez d'abord un jeu.", "RetroArch is not installed yet: install a game first.", "RetroArch aún no está instalado: instale primero un juego."), MessageBoxIcon.Information);
                return;
            }
            var reglages = ReglagesSon();
            var actuels = ReglagesSonActuels(reglages);
            var boite = new Form { Text = Localizer.Translate("Réglages du son", "Sound settings", "Ajustes de sonido"), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(12) };
            var panneau = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
            panneau.Controls.Add(new Label { AutoSize = true, MaximumSize = new System.Drawing.Size(560, 0), Text = Localizer.Translate("Réglages utilisés par tous les jeux. Si le son est haché, grésille ou sature, gardez les choix conseillés ou essayez-en un autre, puis relancez le jeu.", "Settings used by every game. If the sound is choppy, crackles or distorts, keep the recommended choices or try another one, then restart the game.", "Ajustes que usan todos los juegos. Si el sonido se corta, chisporrotea o satura, mantenga las opciones recomendadas o pruebe otra y vuelva a iniciar el juego.") });
            // boutons[i][j] matches reglages[i].Valeurs[j]. Each setting's radio buttons share
            // their own panel, so checking one option does not clear the options of other
            // settings.
            var boutons = new RadioButton[reglages.Length][];
            for (int i = 0; i < reglages.Length; i++)
            {
                var cadre = new GroupBox { Text = reglages[i].Titre, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(8) };
                var panneauZone = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Dock = DockStyle.Fill };
                boutons[i] = new RadioButton[reglages[i].Valeurs.Length];
                for (int j = 0; j < boutons[i].Length; j++)
                {
                    // The current value for each setting starts checked.
                    boutons[i][j] = new RadioButton { Text = reglages[i].Noms[j], AutoSize = true, Checked = j == actuels[i] };
                    panneauZone.Controls.Add(boutons[i][j]);
                }
                cadre.Controls.Add(panneauZone);
                panneau.Controls.Add(cadre);
            }
            var rangee = new FlowLayoutPanel { AutoSize = true };
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true };
            var conseille = new Button { Text = Localizer.Translate("Choix &conseillés", "&Recommended choices", "Opciones &recomendadas"), AutoSize = true };
            // Checks the default option of every setting and moves focus to the first group, so
            // the change is heard.
            conseille.Click += (s, e) => { for (int i = 0; i < reglages.Length; i++) boutons[i][reglages[i].Defaut].Checked = true; boutons[0][reglages[0].Defaut].Focus(); };
            var annuler = new Button { Text = Localizer.Translate("Annuler", "Cancel", "Cancelar"), DialogResult = DialogResult.Cancel, AutoSize = true };
            rangee.Controls.Add(ok); rangee.Controls.Add(conseille); rangee.Controls.Add(annuler);
            panneau.Controls.Add(rangee);
            boite.Controls.Add(panneau);
            boite.AcceptButton = ok; boite.CancelButton = annuler;
            // Focus lands on the checked option of the first setting rather than on the intro
            // label.
            boite.Shown += (s, e) => { foreach (var b in boutons[0]) if (b.Checked) b.Focus(); };
            // Cancel or closing the window leaves the file untouched.
            if (boite.ShowDialog(this) != DialogResult.OK) { boite.Dispose(); return; }
            int[] choix = new int[reglages.Length];
            var resume = new List<string>();
            for (int i = 0; i < reglages.Length; i++)
            {
                // If no option in a group is checked, FindIndex gives -1, which becomes index 0.
                choix[i] = Math.Max(0, Array.FindIndex(boutons[i], b => b.Checked));
                resume.Add(reglages[i].Titre + Localizer.Translate(" : ", ": ", ": ") + reglages[i].Noms[choix[i]]);
            }
            // The dialog is disposed only after the checked states have been read.
            boite.Dispose();
            try
            {
                // A write failure is announced, and the settings-saved line is not logged.
                EcrireReglagesSon(reglages, choix);
                Ecrire(Localizer.Translate("Réglages du son enregistrés. ", "Sound settings saved. ", "Ajustes de sonido guardados. ") + string.Join(" ; ", resume) + ".");
            }
            catch (Exception e) { Annoncer(e.Message, MessageBoxIcon.Error); }
        }

        /// <summary>Supprime le paquet sélectionné (sauvegardes et réglages conservés).</summary>
        private void DesinstallerSelection()
        {
            var p = Selection();
            // Does nothing if nothing is selected or the package is not installed, matching the
            // hidden uninstall button.
            if (p == null || !g.Installes.ContainsKey(p.Id)) return;
            if (MessageBox.Show(this, Localizer.Translate("Désinstaller ", "Uninstall ", "¿Desinstalar ") + p.NomAffiche + Localizer.Translate(" ?\n\nVos sauvegardes et réglages seront conservés.", "?\n\nYour saves and settings will be kept.", "?\n\nSus partidas guardadas y ajustes se conservarán."), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try
            {
                // Runs synchronously without Occupe. The text returned by g is appended to the
                // completion message.
                string bilan = g.Desinstaller(new[] { p });
                Remplir();
                Annoncer(Localizer.Translate("Désinstallation terminée.\n\n", "Uninstallation complete.\n\n", "Desinstalación terminada.\n\n") + bilan, MessageBoxIcon.Information);
            }
            catch (Exception e)
            {
                Ecrire(Localizer.Translate("Erreur : ", "Error: ", "Error: ") + e.Message);
                Annoncer(Localizer.Translate("La désinstallation a échoué. Fermez le jeu s'il est ouvert, puis réessayez.\n\n", "The uninstallation failed. Close the game if it is open, then try again.\n\n", "La desinstalación ha fallado. Cierre el juego si está abierto y vuelva a intentarlo.\n\n") + e.Message, MessageBoxIcon.Error);
            }
            liste.Focus();
        }

        /// <summary>Installe (si besoin) le paquet sélectionné, propose une mise à jour s'il y en a une, puis le lance et ferme ZalbeLio.</summary>
        private async System.Threading.Tasks.Task LancerSelection(bool demander)
        {
            // demander is true from the Enter key and false from the button, whose label already
            // says "Install and launch" when the package is not installed.
            var p = Selection();
            if (p == null) return;
            if (!g.Installes.ContainsKey(p.Id))
            {
                if (demander && MessageBox.Show(this, p.NomAffiche + Localizer.Translate(" n'est pas installé.\n\nVoulez-vous télécharger et installer ", " is not installed.\n\nDo you want to download and install ", " no está instalado.\n\n¿Desea descargar e instalar ") + p.NomAffiche + Localizer.Translate(" ?", "?", "?"), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
                // ouvrirExtensions is false because the launch below opens the package itself.
                if (!await InstallerPaquets(new List<Paquet> { p }, Localizer.Translate("Installation terminée. ", "Installation complete. ", "Instalación terminada. ") + p.NomAffiche + Localizer.Translate(" va se lancer.", " will now start.", " se va a iniciar."), ouvrirExtensions: false))
                    return;
            }
            if (string.IsNullOrEmpty(p.Executable)) { Annoncer(p.NomAffiche + Localizer.Translate(" ne se lance pas depuis l'installeur.", " cannot be started from the installer.", " no se puede iniciar desde el instalador."), MessageBoxIcon.Information); return; }

            List<Paquet> misesAJour;
            // Asks g for updates to this package and to what Resoudre returns along with it. If
            // that throws, no updates are offered and the launch goes ahead.
            try { misesAJour = g.MisesAJour(g.Resoudre(new[] { p })); }
            catch { misesAJour = new List<Paquet>(); }
            // Declining the update still launches. Only an accepted update that fails stops here.
            if (!await ProposerMisesAJour(misesAJour, Localizer.Translate("Une mise à jour est disponible pour ", "An update is available for ", "Hay una actualización disponible para ") + p.NomAffiche, ouvrirExtensions: false)) return;

            // For a package with ExtensionNvda set, a missing executable file in its folder stops
            // the launch and shows this message instead.
            if (!string.IsNullOrEmpty(p.ExtensionNvda) && !File.Exists(Path.Combine(Gestionnaire.DossierDe(p), p.Executable)))
            {
                Annoncer(p.NomAffiche + Localizer.Translate(" est déjà installé et à jour dans NVDA. Pour le réinstaller quand même, utilisez le bouton Réinstaller.", " is already installed and up to date in NVDA. To install it again anyway, use the Reinstall button.", " ya está instalado y actualizado en NVDA. Para volver a instalarlo de todos modos, use el botón Reinstalar."), MessageBoxIcon.Information);
                return;
            }

            try { g.Lancer(p); }
            catch (Exception e) { Annoncer(Localizer.Translate("Impossible de lancer ", "Unable to start ", "No se puede iniciar ") + p.NomAffiche + ".\n\n" + e.Message, MessageBoxIcon.Error); return; }
            // ZalbeLio closes only after a successful start, and stays open on error.
            Close();
        }
    }
}
