/*
 * Installs, updates, launches and removes game packages listed in a JSON catalog read from a web
 * address or a local file, and keeps the installed versions in a JSON state file. ChargerCatalogue
 * must run before the install, status and uninstall methods, because they read the Catalogue and
 * Ordre it fills; when the network fails it falls back to the saved catalog, then it moves
 * relocated folders and adopts installs already on disk. Installer resolves dependencies
 * depth-first and, for a folder already present, first tries a per-file update driven by a
 * published .liste manifest, falling back to downloading the whole zip and merging it in. Each
 * success is recorded in Installes and written at once by SauverEtat. Files that match the
 * catalog's keep patterns survive updates and uninstalls, and messages and percentages leave only
 * through the Journal and Progression events.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.IO.Compression;

namespace ZALMENO
{
    /// <summary>
    /// Holds one loaded catalog together with the installed-state map; every public method reads
    /// the fields filled by ChargerCatalogue, so nothing useful can be asked before that call
    /// completes.
    /// </summary>
    public class Gestionnaire
    {
        // Présent dans le dossier d'un paquet quand sa reprise BizHawk est
        // faite : le paquet n'a alors plus besoin de BizHawk.
        private const string MarqueReprise = "reprise_bizhawk_faite.txt";
        /// <summary>
        /// Base address against which package zips, their .liste manifests, per-file downloads and
        /// the launcher are resolved with new Uri(base, relative).
        /// </summary>
        public readonly string UrlCatalogue;
        /// <summary>
        /// Keyed by package Id, ignoring case; a later catalog entry with the same Id replaces the
        /// earlier one here, while both stay in Ordre.
        /// </summary>
        public readonly Dictionary<string, Paquet> Catalogue = new Dictionary<string, Paquet>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Catalog entries in their published order; it drives every scan and the order of the
        /// messages.
        /// </summary>
        public readonly List<Paquet> Ordre = new List<Paquet>();
        /// <summary>
        /// Maps a package Id to the version string it was installed with; a value that differs from
        /// the catalog's current Version makes EstAJour false.
        /// </summary>
        public Dictionary<string, string> Installes;
        /// <summary>
        /// Shared by ChargerEtat, SauverEtat and ChargerCatalogue; MettreAJourParFichiers builds
        /// its own serializer with a larger length limit.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();

        /// <summary>
        /// Receives every human-readable status line written through Ecrire.
        /// </summary>
        public event Action<string> Journal;
        /// <summary>
        /// Receives a percentage, either straight from a WebClient or computed from bytes already
        /// copied during a light update.
        /// </summary>
        public event Action<int> Progression;
        /// <summary>
        /// Does nothing when no handler is attached, so the class also works without any interface.
        /// </summary>
        private void Ecrire(string texte) { if (Journal != null) Journal(texte); }

        public Gestionnaire(string urlCatalogue)
        {
            // Only the state is loaded here; the catalog stays empty until ChargerCatalogue is
            // awaited.
            UrlCatalogue = urlCatalogue;
            // Loaded once per instance; later changes are made in memory and saved by SauverEtat.
            Installes = ChargerEtat();
        }

        // ----- Mémoire : nom => version installée (ou "ancienne") -----

        private Dictionary<string, string> ChargerEtat()
        {
            // Case-insensitive, so ids read from the state match Catalogue keys however they are
            // cased.
            var res = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Any failure (unreadable file, malformed JSON, a literal null that makes the copy
            // constructor throw) ends in an empty map, so every package simply appears not
            // installed.
            try
            {
                // On a first run there is no state file, which is not an error.
                if (!File.Exists(Config.FichierEtat)) return res;
                var d = json.Deserialize<Dictionary<string, string>>(File.ReadAllText(Config.FichierEtat, Encoding.UTF8));
                // Copied because the deserializer's dictionary compares keys with case.
                return new Dictionary<string, string>(d, StringComparer.OrdinalIgnoreCase);
            }
            catch { return res; }
        }

        /// <summary>
        /// Called after every change to Installes, so the state on disk follows each finished
        /// install or removal.
        /// </summary>
        private void SauverEtat()
        {
            // The root may not exist yet on the very first install.
            Directory.CreateDirectory(Config.Racine);
            // The whole map is rewritten each time; there is no partial update.
            File.WriteAllText(Config.FichierEtat, json.Serialize(Installes), Encoding.UTF8);
            // Le catalogue téléchargé est gardé comme point de départ de la
            // prochaine fois. Hors ligne il est déjà sur le disque et il serait
            // absurde de le réécrire à l'identique.
            if (texteCatalogue != null && !HorsLigne)
                File.WriteAllText(Config.FichierCatalogue, texteCatalogue, Encoding.UTF8);
        }

        // Vrai quand le catalogue pris est celui du disque : le réseau était
        // coupé et le lancement s'est fait sur le dernier local.
        public bool HorsLigne;

        // Le texte du dernier catalogue téléchargé, pour le sauvegarder.
        private string texteCatalogue;

        // Adresse du lanceur, donnée par le catalogue, et sa date sur le
        // serveur pour savoir s'il a changé depuis la version qui tourne.
        public Uri UrlLanceur;
        /// <summary>
        /// Stays null offline or when the server sends no usable date, which makes
        /// LanceurAMettreAJour return false.
        /// </summary>
        public DateTime? DateLanceur;

        // Motifs des fichiers personnels (sauvegardes, réglages), lus dans le
        // catalogue : une mise à jour ne les écrase pas et une
        // désinstallation les garde.
        private List<Regex> personnels = new List<Regex>();

        // Les nouveautés des paquets mis à jour par la dernière installation.
        public string DernieresNouveautes = "";

        /// <summary>
        /// NoCacheNoStore keeps a cached zip or file from being served instead of the server's
        /// current copy.
        /// </summary>
        private static WebClient NouveauClient()
        {
            return new WebClient
            {
                Encoding = Encoding.UTF8,
                CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore)
            };
        }

        // ----- Catalogue -----

        public async Task ChargerCatalogue()
        {
            // Reset on each call so a reload after the network comes back clears the offline flag.
            HorsLigne = false;
            string texte;
            try
            {
                // A missing local catalog is also raised as WebException by LireTexte, so it
                // reaches the same fallback.
                texte = await LireTexte(new Uri(UrlCatalogue));
                // Kept in memory so SauverEtat can save it even when the root folder did not exist
                // yet.
                texteCatalogue = texte;
                // Written here only when the root already exists; on a first install SauverEtat
                // creates the root and writes it.
                if (Directory.Exists(Config.Racine))
                    File.WriteAllText(Config.FichierCatalogue, texte, Encoding.UTF8);
            }
            catch (WebException)
            {
                // Réseau coupé : le dernier catalogue sauvegardé fait l'affaire.
                if (!File.Exists(Config.FichierCatalogue)) throw;
                // The saved copy is read as it is; it is never compared with the server.
                texte = File.ReadAllText(Config.FichierCatalogue, Encoding.UTF8);
                // Offline, the server dating below is skipped, so unversioned packages keep a null
                // Version.
                HorsLigne = true;
            }
            // A UTF-8 byte order mark at the start of the text would make the JSON parse fail, so
            // it is stripped.
            CatalogueJson catalogue = json.Deserialize<CatalogueJson>(texte.TrimStart('\uFEFF'));
            // A missing packages list is treated like an unreadable catalog and stops the load
            // before the current catalog is cleared.
            if (catalogue == null || catalogue.Paquets == null)
                throw new Exception(Localizer.Translate("Le catalogue est vide ou mal formé.", "The catalog is empty or malformed.", "El catálogo está vacío o mal formado."));
            // Both collections are rebuilt from scratch, so packages dropped from the catalog
            // disappear from them.
            Catalogue.Clear();
            Ordre.Clear();
            foreach (Paquet p in catalogue.Paquets)
            {
                // Entries without an Id cannot be keyed and are skipped.
                if (string.IsNullOrEmpty(p.Id)) continue;
                // An empty list lets Resoudre, MarquerUtiles and ReprendreBizHawk iterate
                // dependencies without null checks.
                if (p.Dependances == null) p.Dependances = new List<string>();
                // Nom is also used for the menu shortcut's file name, so it must not be empty.
                if (string.IsNullOrEmpty(p.Nom)) p.Nom = p.Id;
                Catalogue[p.Id] = p;
                Ordre.Add(p);
            }
            // The keep patterns are compiled once per load; without a Conserver list nothing is
            // treated as personal.
            personnels = (catalogue.Conserver ?? new List<string>()).Select(g => Motif(g)).ToList();
            // The launcher address may be relative to the catalog address.
            UrlLanceur = string.IsNullOrEmpty(catalogue.Lanceur) ? null : new Uri(new Uri(UrlCatalogue), catalogue.Lanceur);
            // Cleared so a launcher date from an earlier load is not reused.
            DateLanceur = null;
            if (!HorsLigne)
            {
                // Only packages whose Version is null or empty are dated, all at once; each one
                // that gets a date is rewritten in place with it as its version string.
                List<Task> taches = Ordre.Where(SansVersion).Select(p => DaterParLeServeur(p)).ToList();
                if (UrlLanceur != null)
                    taches.Add(Task.Run(() => DaterLanceur()));
                // A failure inside one of these tasks that is not a WebException surfaces here and
                // ends the load.
                await Task.WhenAll(taches);
            }
            // The move comes first so that the adoption step below looks in the new folders.
            Demenager();
            // May call SauverEtat, which also saves the freshly downloaded catalog.
            ReprendreAnciennesInstallations();
        }

        // Un paquet dont le catalogue a changé de dossier est déplacé de son
        // ancien dossier vers le nouveau, raccourcis compris.
        private void Demenager()
        {
            // Only packages whose catalog entry lists former folder names are considered.
            foreach (Paquet p in Ordre.Where(p => p.AnciensDossiers != null))
            {
                // The target comes from DossierDe, that is the current Dossier or the Id.
                string dossier = DossierDe(p);
                // An existing target is never overwritten; the old folder is then left where it
                // is.
                if (Directory.Exists(dossier)) continue;
                foreach (string ancien in p.AnciensDossiers)
                {
                    // Former names are relative to DossierPaquets and written with forward
                    // slashes.
                    string chemin = Path.Combine(Config.DossierPaquets, ancien.Replace('/', Path.DirectorySeparatorChar));
                    if (!Directory.Exists(chemin)) continue;
                    try
                    {
                        // Directory.Move needs the parent of the target to exist.
                        Directory.CreateDirectory(Path.GetDirectoryName(dossier));
                        // Fails if a file in the folder is in use, which lands in the catch below.
                        Directory.Move(chemin, dossier);
                        Ecrire(p.NomAffiche + Localizer.Translate(" a été déplacé dans ", " was moved to ", " se ha movido a ") + dossier + ".");
                        // Shortcuts are updated only after the folder has actually moved.
                        RedirigerRaccourcis(chemin, dossier);
                    }
                    catch (Exception ex)
                    {
                        // The failure is only reported; the package stays in its old folder and
                        // the next load tries again.
                        Ecrire(Localizer.Translate("Impossible de déplacer ", "Unable to move ", "No se puede mover ") + p.NomAffiche + Localizer.Translate(" (le jeu est peut-être ouvert) : ", " (the game may be open): ", " (puede que el juego esté abierto): ") + ex.Message);
                    }
                    // Only the first former folder found is handled, whether or not the move
                    // succeeded.
                    break;
                }
            }
        }

        /// <summary>
        /// Rewrites the desktop and menu shortcuts whose target lies inside the moved folder.
        /// </summary>
        private static void RedirigerRaccourcis(string ancien, string nouveau)
        {
            // The trailing separator stops a folder such as C:\P\Jeu from matching a target in
            // C:\P\Jeu2.
            string prefixe = ancien.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Only the top level of both folders is scanned; GetFiles is not recursive here.
            foreach (string dir in new[] { Config.DossierBureau, Config.DossierMenu })
            {
                if (!Directory.Exists(dir)) continue;
                // Shortcuts that cannot be read or saved are skipped silently by the catch below.
                foreach (string lnk in Directory.GetFiles(dir, "*.lnk"))
                {
                    try
                    {
                        object shortcut = OuvrirRaccourci(lnk);
                        Type t = shortcut.GetType();
                        string cible = (string)t.InvokeMember("TargetPath",
                            BindingFlags.GetProperty, null, shortcut, null);
                        // Shortcuts pointing elsewhere are left untouched and not saved.
                        if (!cible.StartsWith(prefixe, StringComparison.OrdinalIgnoreCase)) continue;
                        t.InvokeMember("TargetPath", BindingFlags.SetProperty, null, shortcut,
                            new object[] { Path.Combine(nouveau, cible.Substring(prefixe.Length)) });
                        string travail = (string)t.InvokeMember("WorkingDirectory",
                            BindingFlags.GetProperty, null, shortcut, null);
                        // Compared without a trailing separator, so a working directory equal to
                        // the old folder itself is also redirected.
                        if (travail.StartsWith(ancien, StringComparison.OrdinalIgnoreCase))
                            t.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, shortcut,
                                new object[] { nouveau + travail.Substring(ancien.Length) });
                        // Nothing reaches the .lnk file until Save is called.
                        t.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
                    }
                    catch { }
                }
            }
        }

        // Un paquet sans version dans le catalogue prend pour version la date
        // de son zip sur le serveur.
        private static bool SansVersion(Paquet p) { return string.IsNullOrEmpty(p.Version); }

        /// <summary>
        /// A package without an address keeps a null version.
        /// </summary>
        private async Task DaterParLeServeur(Paquet p)
        {
            if (string.IsNullOrEmpty(p.Url)) return;
            // The zip address is resolved against the catalog address, as in the downloads.
            DateTime? date = await DateDistante(new Uri(new Uri(UrlCatalogue), p.Url));
            // This string is what InstallerUn stores in Installes, so a later change of the
            // server's timestamp makes EstAJour false and offers an update.
            if (date.HasValue)
                p.Version = date.Value.ToString("dd/MM/yyyy HH:mm:ss");
        }

        /// <summary>
        /// Wrapped in Task.Run by ChargerCatalogue and stores its result in DateLanceur for
        /// LanceurAMettreAJour.
        /// </summary>
        private async Task<DateTime?> DaterLanceur()
        {
            DateTime? date = await DateDistante(UrlLanceur);
            DateLanceur = date;
            return date;
        }

        /// <summary>
        /// For a file address the local last-write time is used, for anything else the
        /// Last-Modified of a HEAD request; network errors and timeouts give null.
        /// </summary>
        private static async Task<DateTime?> DateDistante(Uri u)
        {
            try
            {
                // A missing local file gives null rather than an exception.
                if (u.IsFile)
                    return File.Exists(u.LocalPath) ? File.GetLastWriteTime(u.LocalPath) : (DateTime?)null;
                using (HttpWebResponse response = await Requete(u, "HEAD"))
                    return response.LastModified;
            }
            catch (WebException) { return null; }
        }

        // Une requête sans cache, abandonnée si le serveur ne répond pas
        // dans les six secondes.
        private static async Task<HttpWebResponse> Requete(Uri u, string methode)
        {
            // A HEAD request fetches only the headers, a GET the full body.
            var request = (HttpWebRequest)WebRequest.Create(u);
            request.Method = methode;
            request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            // The request starts at once and races against a delay of Config.DelaiReseauMs.
            Task<WebResponse> reponse = request.GetResponseAsync();
            if (await Task.WhenAny(reponse, Task.Delay(Config.DelaiReseauMs)) != reponse)
            {
                // Aborting cancels the pending request so it does not keep running after the
                // timeout.
                request.Abort();
                // Raised as a WebException so that every caller's catch (WebException) handles a
                // timeout like any other network failure.
                throw new WebException(Localizer.Translate("Le serveur ne répond pas.", "The server does not answer.", "El servidor no responde."), WebExceptionStatus.Timeout);
            }
            // An HTTP error status makes this await throw a WebException.
            return (HttpWebResponse)await reponse;
        }

        /// <summary>
        /// Reads a whole text resource, from disk for file addresses and by GET otherwise.
        /// </summary>
        private static async Task<string> LireTexte(Uri u)
        {
            if (u.IsFile)
            {
                // Thrown as WebException so callers treat a missing local catalog or manifest like
                // an unreachable server.
                if (!File.Exists(u.LocalPath))
                    throw new WebException(Localizer.Translate("Catalogue introuvable : ", "Catalog not found: ", "Catálogo no encontrado: ") + u.LocalPath);
                return File.ReadAllText(u.LocalPath, Encoding.UTF8);
            }
            using (HttpWebResponse response = await Requete(u, "GET"))
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return await reader.ReadToEndAsync();
        }

        // Le lanceur en ligne est plus récent que l'exécutable donné.
        public bool LanceurAMettreAJour(string exe)
        {
            // Two minutes of tolerance absorb small clock and copy differences; a server time of
            // 10:05 against an executable written at 10:04 gives no update, since 10:05 is not
            // after 10:06.
            return DateLanceur.HasValue
                && DateLanceur.Value > File.GetLastWriteTime(exe).AddMinutes(2);
        }

        /// <summary>
        /// Needs UrlLanceur from the loaded catalog; the file at dest is overwritten.
        /// </summary>
        public async Task TelechargerLanceur(string dest)
        {
            // Uses the no-cache client so the launcher just dated is the one downloaded.
            using (var wc = NouveauClient())
            {
                wc.DownloadProgressChanged += (s, a) => { if (Progression != null) Progression(a.ProgressPercentage); };
                await wc.DownloadFileTaskAsync(UrlLanceur, dest);
            }
        }

        // ----- Installations faites hors du gestionnaire -----

        // Un paquet déjà présent sur le disque mais absent de la mémoire est
        // repris comme installé, version « ancienne ».
        private void ReprendreAnciennesInstallations()
        {
            // Set by either adoption pass, so the state is saved at most once.
            bool change = false;
            foreach (Paquet p in Ordre)
                if (!Installes.ContainsKey(p.Id)
                    && !string.IsNullOrEmpty(p.Executable)
                    && File.Exists(Path.Combine(DossierDe(p), p.Executable)))
                {
                    // This value differs from the catalog version in practice, so EstAJour reports
                    // the package outdated and the next install refreshes it.
                    Installes[p.Id] = "ancienne";
                    change = true;
                }
            // Runs even when the loop above found nothing.
            if (ReprendreExtensionsNvda()) change = true;
            if (change) SauverEtat();
        }

        /// <summary>
        /// Records add-on packages already present in the screen reader's add-on folder but missing
        /// from the state.
        /// </summary>
        private bool ReprendreExtensionsNvda()
        {
            bool change = false;
            foreach (Paquet p in Ordre)
            {
                // Only add-on packages not yet in Installes are looked at; recorded ones are never
                // re-checked.
                if (string.IsNullOrEmpty(p.ExtensionNvda) || Installes.ContainsKey(p.Id)) continue;
                // Null means neither the staged nor the active copy has a readable version.
                string version = VersionDansNvda(p.ExtensionNvda);
                if (version == null) continue;
                // Counted as current only when the catalog gives a VersionNvda and the found
                // version is equal or newer; a found 2.1 against a catalog 2.0 compares at 1.
                bool aJour = !string.IsNullOrEmpty(p.VersionNvda)
                    && ComparerVersions(version, p.VersionNvda) >= 0;
                // Une extension à jour n'est reprise que si le paquet a une
                // version à inscrire.
                if (aJour && p.Version == null) continue;
                // A current add-on is recorded with the catalog version, so it shows as up to
                // date; an older one is recorded as "ancienne" so an update is offered.
                Installes[p.Id] = aJour ? p.Version : "ancienne";
                // Reported with the version found on disk, not the catalog's.
                Ecrire(p.NomAffiche + Localizer.Translate(" trouvé dans NVDA, version ", " found in NVDA, version ", " encontrado en NVDA, versión ") + version + ".");
                change = true;
            }
            return change;
        }

        // La version inscrite dans le manifest.ini de l'extension, installée
        // ou en attente d'installation. Une extension en attente de retrait
        // ne compte pas.
        public static string VersionDansNvda(string nom)
        {
            // The add-on folder under the roaming application data.
            string addons = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "nvda", "addons");
            // The staged copy is checked first, so a version waiting to be installed wins over the
            // one in use.
            foreach (string dossier in new[] { nom + ".pendingInstall", nom })
            {
                string chemin = Path.Combine(addons, dossier);
                string manifest = Path.Combine(chemin, "manifest.ini");
                // Skipped when there is no manifest, or when a pendingRemove marker shows the
                // add-on is about to be removed.
                if (!File.Exists(manifest) || File.Exists(Path.Combine(chemin, "pendingRemove"))) continue;
                try
                {
                    foreach (string ligne in File.ReadAllLines(manifest, Encoding.UTF8))
                    {
                        // Matches a line such as version = "2.3", quoted or not and in any case,
                        // and the first matching line wins.
                        Match m = Regex.Match(ligne, @"^\s*version\s*=\s*""?([^""]*)""?\s*$", RegexOptions.IgnoreCase);
                        if (m.Success) return m.Groups[1].Value.Trim();
                    }
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            // Also reached when every manifest was unreadable; the errors are swallowed and the
            // next folder is tried.
            return null;
        }

        /// <summary>
        /// Returns a negative number, zero or a positive number in the manner of CompareTo.
        /// </summary>
        private static int ComparerVersions(string a, string b)
        {
            Version va, vb;
            // Version.TryParse accepts two to four numeric parts, so "2.3" and "2.3.1" compare
            // numerically.
            if (Version.TryParse(a, out va) && Version.TryParse(b, out vb))
                return va.CompareTo(vb);
            // Without two parsable versions only equality counts, and anything else counts as
            // older; "2.3-beta" against "2.3" gives -1.
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase) ? 0 : -1;
        }

        // Un motif du catalogue en expression régulière, depuis la racine du
        // paquet : * couvre une partie de nom, **/ des dossiers quelconques,
        // et un motif qui finit par / protège tout un dossier.
        private static Regex Motif(string glob)
        {
            // Backslashes in catalog patterns are read as forward slashes, the separator used by
            // every relative path this class tests.
            string g = glob.Replace('\\', '/');
            // The pattern is anchored at the start, so it always matches from the package root.
            var sb = new StringBuilder("^");
            for (int i = 0; i < g.Length; i++)
            {
                if (g[i] == '*' && i + 2 < g.Length && g[i + 1] == '*' && g[i + 2] == '/')
                {
                    // The loop index skips the two characters already consumed.
                    sb.Append("(.*/)?"); i += 2;
                }
                else if (g[i] == '*')
                {
                    // A single * never crosses a folder separator, and a "**" not followed by "/"
                    // simply becomes two of these.
                    sb.Append("[^/]*");
                }
                else
                {
                    // Every other character is escaped, so dots and brackets in file names match
                    // literally.
                    sb.Append(Regex.Escape(g[i].ToString()));
                }
            }
            // Without the closing anchor a pattern such as "saves/" matches as a prefix, so
            // "saves/slot1.dat" counts as personal.
            if (!g.EndsWith("/")) sb.Append("$");
            // Case is ignored, as Windows file names are.
            return new Regex(sb.ToString(), RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Expects forward slashes and no leading separator, which is how Fusionner, Nettoyer and
        /// MettreAJourParFichiers build their relative paths.
        /// </summary>
        private bool EstPersonnel(string relatif)
        {
            // With no patterns loaded nothing is personal.
            return personnels.Any(r => r.IsMatch(relatif));
        }

        // Le dossier d'un paquet : celui du catalogue, sinon son identifiant.
        public static string DossierDe(Paquet p)
        {
            // A catalog Dossier may contain subfolders written with forward slashes.
            return Path.Combine(Config.DossierPaquets, string.IsNullOrEmpty(p.Dossier) ? p.Id : p.Dossier.Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// Decides whether a recorded package still needs downloading.
        /// </summary>
        public bool EstAJour(Paquet p)
        {
            string installee;
            // A package missing from the state is never up to date.
            if (!Installes.TryGetValue(p.Id, out installee)) return false;
            // A vanished folder means reinstall, except for add-on packages, whose files may live
            // only in the screen reader's add-on folder.
            if (!Directory.Exists(DossierDe(p)) && string.IsNullOrEmpty(p.ExtensionNvda)) return false;
            // A package without a catalog version, for example one that could not be dated
            // offline, counts as up to date once recorded; otherwise the comparison is exact and
            // case-sensitive.
            return p.Version == null || installee == p.Version;
        }

        public List<Paquet> MisesAJour(IEnumerable<Paquet> parmi)
        {
            // Packages that are not installed are never reported, even if they are part of the
            // given set.
            return parmi.Where(p => Installes.ContainsKey(p.Id) && !EstAJour(p)).ToList();
        }

        /// <summary>
        /// True when the package or any installed dependency in its resolved set is outdated, so a
        /// dependency update shows on the game that uses it.
        /// </summary>
        public bool MiseAJourDisponible(Paquet p)
        {
            // An uninstalled package never offers an update.
            if (!Installes.ContainsKey(p.Id)) return false;
            // Resoudre throws on a cycle or an unknown dependency; the catch then judges the
            // package alone.
            try { return MisesAJour(Resoudre(new List<Paquet> { p })).Count > 0; }
            catch { return !EstAJour(p); }
        }

        /// <summary>
        /// Returns the text shown for a package: not installed, update available, or the recorded
        /// version.
        /// </summary>
        public string EtatDe(Paquet p)
        {
            string v;
            if (!Installes.TryGetValue(p.Id, out v)) return Localizer.Translate("non installé", "not installed", "no instalado");
            if (MiseAJourDisponible(p)) return Localizer.Translate("installé, mise à jour disponible", "installed, update available", "instalado, actualización disponible");
            // The recorded value is shown as it is, including "ancienne" for adopted installs.
            return Localizer.Translate("installé, version du ", "installed, version of ", "instalado, versión del ") + v;
        }

        // ----- Dépendances -----

        public List<Paquet> Resoudre(IEnumerable<Paquet> choix)
        {
            // Returns the chosen packages with all their dependencies, each once, dependencies
            // before the packages that need them.
            var res = new List<Paquet>();
            // Shared across all roots, so a package already placed is not added twice.
            var vus = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Each root gets a fresh path set; with A needing B, B needing C and a choice of [A,
            // C], the result is [C, B, A].
            foreach (Paquet p in choix) Visiter(p, res, vus, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
            return res;
        }

        private void Visiter(Paquet p, List<Paquet> res, HashSet<string> vus, HashSet<string> chemin)
        {
            // A fully visited package returns at once, so a shared dependency (A needs B and C,
            // both need D) is not mistaken for a cycle.
            if (vus.Contains(p.Id)) return;
            // The path set holds the ids currently being explored; meeting one again means a loop,
            // and the whole resolution throws.
            if (!chemin.Add(p.Id)) throw new Exception(Localizer.Translate("Dépendance circulaire autour de ", "Circular dependency around ", "Dependencia circular en torno a ") + p.Id + ".");
            foreach (string id in p.Dependances)
            {
                Paquet d;
                // A dependency missing from the catalog stops the whole resolution with an error
                // naming the package that needs it.
                if (!Catalogue.TryGetValue(id, out d)) throw new Exception(p.NomAffiche + Localizer.Translate(" a besoin de « ", " needs \"", " necesita \"") + id + Localizer.Translate(" », qui n'est pas dans le catalogue.", "\", which is not in the catalog.", "\", que no está en el catálogo."));
                Visiter(d, res, vus, chemin);
            }
            // Leaving the path only after the dependencies keeps the cycle check limited to the
            // current chain.
            chemin.Remove(p.Id);
            vus.Add(p.Id);
            // Added after its dependencies, which gives the post-order install sequence.
            res.Add(p);
        }

        // ----- Installation -----

        public async Task<string> Installer(IEnumerable<Paquet> choix, bool reinstaller = false)
        {
            // Réinstaller force le téléchargement des paquets choisis, même
            // s'ils sont à jour.
            HashSet<string> forces = new HashSet<string>(
                reinstaller ? choix.Select(p => p.Id) : Enumerable.Empty<string>(),
                StringComparer.OrdinalIgnoreCase);
            // Includes every dependency, so a new game also pulls its missing libraries.
            var aFaire = Resoudre(choix);
            var bilan = new StringBuilder();
            // Forcing applies only to the packages chosen, never to the dependencies pulled in.
            var aPrendre = aFaire.Where(p => !EstAJour(p) || forces.Contains(p.Id)).ToList();

            // Les nouveautés des paquets déjà installés qui vont être mis à
            // jour.
            var texte = new StringBuilder();
            // Only packages already installed and outdated contribute news; first installs and
            // forced reinstalls of current packages do not.
            foreach (Paquet p in aPrendre.Where(p => Installes.ContainsKey(p.Id) && !EstAJour(p) && p.NouveautesAffichees != ""))
            {
                texte.AppendLine(p.NomAffiche + " :");
                // Lines are split, blanks skipped and leading dashes or spaces removed before a
                // single "- " is added; "  -- fixed sound" becomes "- fixed sound".
                foreach (string s in p.NouveautesAffichees.Replace("\r", "")
                    .Split(new[] { '\n' }))
                    if (s.Trim() != "")
                        texte.AppendLine("- " + s.Trim().TrimStart('-', ' '));
                texte.AppendLine();
            }
            // Replaced on every call, and set before any download, so even an empty or failed
            // install resets it.
            DernieresNouveautes = texte.ToString().TrimEnd();

            // Up-to-date packages are only reported; nothing is downloaded for them.
            foreach (Paquet p in aFaire.Where(p => EstAJour(p) && !forces.Contains(p.Id)))
            {
                Ecrire(p.NomAffiche + Localizer.Translate(" est déjà installé, rien à télécharger.", " is already installed, nothing to download.", " ya está instalado, no hay nada que descargar."));
                bilan.AppendLine(p.NomAffiche + Localizer.Translate(" : déjà à jour.", ": already up to date.", ": ya está actualizado."));
            }
            // Installs one at a time in dependency order; an exception stops the loop and skips
            // the remaining packages and the carry-over step.
            for (int i = 0; i < aPrendre.Count; i++)
            {
                Paquet p = aPrendre[i];
                Ecrire(Localizer.Translate("Téléchargement de ", "Downloading ", "Descargando ") + p.NomAffiche + " (" + (i + 1) + Localizer.Translate(" sur ", " of ", " de ") + aPrendre.Count + ")...");
                // Records the package in the state as soon as it succeeds, so an interruption
                // leaves the earlier installs saved.
                await InstallerUn(p);
                Ecrire(p.NomAffiche + Localizer.Translate(" installé.", " installed.", " instalado."));
                // Reports the catalog version, which is also what was stored in Installes.
                bilan.AppendLine(p.NomAffiche + Localizer.Translate(" : installé, version du ", ": installed, version of ", ": instalado, versión del ") + p.Version + ".");
            }
            // BizHawk n'est supprimé qu'une fois repris dans les jeux qui
            // s'en servaient.
            await ReprendreBizHawk(bilan);
            // One line per package, for display once the whole run is over.
            return bilan.ToString();
        }

        // ----- Le paquet BizHawk disparaît quand plus rien n'en a besoin -----

        public async Task ReprendreBizHawk(StringBuilder bilan)
        {
            // The legacy folder lives directly under DossierPaquets.
            string biz = Path.Combine(Config.DossierPaquets, "BizHawk");
            // Nothing to do once it is gone.
            if (!Directory.Exists(biz)) return;

            // Chaque jeu installé qui reprend des fichiers de BizHawk est lancé
            // avec --reprise-bizhawk, sauf si sa reprise est déjà marquée faite.
            foreach (Paquet p in Ordre.Where(x => !string.IsNullOrEmpty(x.RepriseBizHawk) && Installes.ContainsKey(x.Id)).ToList())
            {
                string dossier = DossierDe(p);
                string rel = p.RepriseBizHawk;
                // RepriseBizHawk is a path relative to DossierPaquets, written with forward
                // slashes.
                string fichiers = Path.Combine(Config.DossierPaquets, rel.Replace('/', Path.DirectorySeparatorChar));
                // A null Executable becomes the folder itself, which fails the File.Exists test
                // below.
                string exe = Path.Combine(dossier, p.Executable ?? "");
                // Skipped when the source is gone, the marker already exists, or the executable is
                // missing.
                if (!Directory.Exists(fichiers)
                    || File.Exists(Path.Combine(dossier, MarqueReprise))
                    || !File.Exists(exe))
                    continue;
                Ecrire(Localizer.Translate("Reprise de l'ancienne version de ", "Carrying over the previous version of ", "Recuperando la versión anterior de ") + p.NomAffiche + "...");
                try
                {
                    // The wait runs off the calling thread, so an interface stays responsive
                    // during a carry-over that can take minutes.
                    await Task.Run(() =>
                    {
                        // Le lanceur du paquet fait la reprise ; au-delà de
                        // dix minutes il est arrêté.
                        var ps = new ProcessStartInfo(exe, "--reprise-bizhawk")
                        {
                            WorkingDirectory = dossier, UseShellExecute = false, CreateNoWindow = true
                        };
                        // Waits at most 600000 ms, that is ten minutes; the package's success is
                        // judged later only by the marker file in its folder.
                        using (Process pr = Process.Start(ps))
                            if (!pr.WaitForExit(600000)) try { pr.Kill(); } catch { }
                    });
                }
                catch (Exception ex) { Ecrire(Localizer.Translate("Erreur : ", "Error: ", "Error: ") + ex.Message); }
            }

            // BizHawk est gardé tant qu'un de ses jeux n'est pas repris, ou
            // qu'un paquet installé en dépend.
            var garder = new List<string>();
            // Each subfolder of games keeps the legacy folder alive unless an installed package
            // names it as its source and has its marker.
            string games = Path.Combine(biz, "games");
            if (Directory.Exists(games))
                foreach (string g in Directory.GetDirectories(games))
                {
                    // Built with forward slashes and compared ignoring case, so the catalog's
                    // RepriseBizHawk must use the same form to match.
                    string rel = "BizHawk/games/" + Path.GetFileName(g);
                    // A subfolder that no catalog package claims is kept as well.
                    var x = Ordre.FirstOrDefault(q => string.Equals(q.RepriseBizHawk, rel, StringComparison.OrdinalIgnoreCase));
                    if (x == null || !Installes.ContainsKey(x.Id)
                        || !File.Exists(Path.Combine(DossierDe(x), MarqueReprise)))
                        garder.Add(Path.GetFileName(g));
                }
            // An installed package that still lists the legacy package among its dependencies also
            // prevents removal.
            foreach (string id in Installes.Keys.ToList())
            {
                Paquet p;
                // Only installed ids still present in the catalog are checked.
                if (Catalogue.TryGetValue(id, out p) && p.Dependances.Contains("bizhawk", StringComparer.OrdinalIgnoreCase))
                    garder.Add(p.NomAffiche);
            }
            // One remaining reason is enough to keep the whole folder, and the message lists every
            // reason found.
            if (garder.Count > 0)
            {
                Ecrire(Localizer.Translate("L'ancienne version (BizHawk) est gardée tant que ces jeux ne sont pas repris : ", "The previous version (BizHawk) is kept until these games are carried over: ", "La versión anterior (BizHawk) se conserva hasta recuperar estos juegos: ")
                    + string.Join(", ", garder) + ".");
                return;
            }

            try
            {
                // Les raccourcis qui pointent dans BizHawk partent avec lui.
                SupprimerRaccourcisVers(biz);
                // The deletion runs off the calling thread; SupprimerDossier may fall back to a
                // shell command.
                await Task.Run(() => SupprimerDossier(biz));
                // The legacy package leaves the state only after its folder is really gone.
                Installes.Remove("bizhawk");
                // Also saves the downloaded catalog, as every SauverEtat call does.
                SauverEtat();
                Ecrire(Localizer.Translate("L'ancienne version (BizHawk) a été reprise dans vos jeux, puis supprimée.", "The previous version (BizHawk) has been carried over into your games, then removed.", "La versión anterior (BizHawk) se ha recuperado en sus juegos y después se ha eliminado."));
                bilan.AppendLine(Localizer.Translate("Ancienne version (BizHawk) : reprise, puis supprimée.", "Previous version (BizHawk): carried over, then removed.", "Versión anterior (BizHawk): recuperada y eliminada."));
            }
            catch (Exception ex) { Ecrire(Localizer.Translate("Impossible de supprimer l'ancienne version (BizHawk) (un jeu est peut-être ouvert) : ", "Unable to remove the previous version (BizHawk) (a game may be open): ", "No se puede eliminar la versión anterior (BizHawk) (puede que un juego esté abierto): ") + ex.Message); }
        }

        /// <summary>
        /// Deletes a folder tree, clearing attributes first because Directory.Delete refuses
        /// read-only files.
        /// </summary>
        private static void SupprimerDossier(string dossier)
        {
            try
            {
                foreach (string f in Directory.GetFiles(dossier, "*", SearchOption.AllDirectories))
                    File.SetAttributes(f, FileAttributes.Normal);
                // Recursive delete of the whole tree once every attribute has been cleared.
                Directory.Delete(dossier, true);
            }
            catch (PathTooLongException)
            {
                // Un chemin de plus de 260 caractères échappe à System.IO.
                using (var pr = Process.Start(new ProcessStartInfo("cmd.exe",
                    "/c rd /s /q \"\\\\?\\" + Path.GetFullPath(dossier) + "\"")
                    { UseShellExecute = false, CreateNoWindow = true }))
                    pr.WaitForExit();
                // The shell command reports nothing, so success is checked by looking for the
                // folder afterwards.
                if (Directory.Exists(dossier)) throw new IOException(dossier);
            }
        }

        /// <summary>
        /// Deletes the desktop and menu shortcuts whose target lies inside the given folder.
        /// </summary>
        private static void SupprimerRaccourcisVers(string dossier)
        {
            // The trailing separator keeps a folder such as C:\P\A from matching targets in
            // C:\P\AB.
            string prefixe = dossier.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (string dir in new[] { Config.DossierBureau, Config.DossierMenu })
            {
                if (!Directory.Exists(dir)) continue;
                // Only the top level of each folder is scanned, and unreadable shortcuts are
                // skipped by the catch below.
                foreach (string lnk in Directory.GetFiles(dir, "*.lnk"))
                {
                    try
                    {
                        object shortcut = OuvrirRaccourci(lnk);
                        string cible = (string)shortcut.GetType().InvokeMember("TargetPath",
                            BindingFlags.GetProperty, null, shortcut, null);
                        if (cible.StartsWith(prefixe, StringComparison.OrdinalIgnoreCase))
                            File.Delete(lnk);
                    }
                    catch { }
                }
            }
        }

        // ----- Mise à jour légère -----

        // Le fichier .liste publié à côté du zip décrit chacun de ses
        // fichiers (chemin, taille, empreinte). S'il correspond bien au zip en
        // ligne, seuls les fichiers changés sont téléchargés, un par un.
        // Faux quand il faut tout télécharger.
        private async Task<bool> MettreAJourParFichiers(Paquet p)
        {
            // The zip address also serves as the base for the manifest and for the per-file
            // downloads under ".fichiers/".
            Uri zipUrl = new Uri(new Uri(UrlCatalogue), p.Url);
            Uri listeUrl = new Uri(zipUrl.AbsoluteUri + ".liste");
            string listeTexte;
            long tailleDistante;
            DateTime dateDistante;
            try
            {
                // A missing manifest or an unreachable server returns false, which means a full
                // download; other exceptions go to InstallerUn, which logs them and also falls
                // back.
                listeTexte = await LireTexte(listeUrl);
                if (zipUrl.IsFile)
                {
                    var fi = new FileInfo(zipUrl.LocalPath);
                    tailleDistante = fi.Length;
                    dateDistante = fi.LastWriteTimeUtc;
                }
                else
                {
                    // Only the headers are fetched, to learn the size and date of the zip online.
                    using (HttpWebResponse response = await Requete(zipUrl, "HEAD"))
                    {
                        tailleDistante = response.ContentLength;
                        // Turned into UTC because the manifest gives its date in Unix seconds.
                        dateDistante = response.LastModified.ToUniversalTime();
                    }
                }
            }
            catch (WebException) { return false; }
            var js = new JavaScriptSerializer();
            // Raised to its maximum so a long file list is not rejected for its length.
            js.MaxJsonLength = int.MaxValue;
            // Expected keys: zip_taille, zip_date and fichiers, whose entries carry c for the
            // path, t for the size, h for the SHA-256 and sometimes z.
            var liste = js.Deserialize<Dictionary<string, object>>(listeTexte);
            // La liste doit décrire le zip en ligne : même taille, même date à
            // deux secondes près.
            long tailleZip = Convert.ToInt64(liste["zip_taille"]);
            // zip_date counts seconds since the Unix epoch in UTC.
            DateTime dateListe = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)
                .AddSeconds(Convert.ToInt64(liste["zip_date"]));
            // A manifest is trusted only for the zip it was built from; a ContentLength of -1,
            // sent when the server gives no length, also fails this test.
            if (tailleZip != tailleDistante
                || Math.Abs((dateListe - dateDistante).TotalSeconds) > 2)
            {
                Ecrire(Localizer.Translate("La liste des fichiers de ", "The file list of ", "La lista de archivos de ") + p.NomAffiche + Localizer.Translate(" ne correspond pas au zip en ligne : téléchargement complet.", " does not match the online zip: full download.", " no corresponde al zip en línea: descarga completa."));
                return false;
            }
            var entrees = new List<Dictionary<string, object>>();
            // Each file entry arrives as a dictionary inside an ArrayList, as this serializer
            // produces for JSON arrays.
            foreach (object x in (ArrayList)liste["fichiers"])
                entrees.Add((Dictionary<string, object>)x);
            // An empty list is treated as unusable.
            if (entrees.Count == 0) return false;
            // Les chemins de la liste gardent la racine du zip : la retirer
            // quand tous les fichiers sont dans un même dossier.
            string racine = "";
            // Only the first path's leading folder is tried as the common root.
            string premier = (string)entrees[0]["c"];
            // A path starting with a slash gives 0 here and no root is removed.
            int sep = premier.IndexOf('/');
            if (sep > 0)
            {
                string r = premier.Substring(0, sep + 1);
                // Compared with case; with "Jeu/a.exe" and "Jeu/data/b.dat" the root becomes
                // "Jeu/", while one more entry "readme.txt" keeps it empty.
                if (entrees.All(e => ((string)e["c"]).StartsWith(r, StringComparison.Ordinal))) racine = r;
            }
            // Local copies are compared inside the package's installed folder.
            string dest = DossierDe(p);
            var aPrendre = new List<Dictionary<string, object>>();
            long total = 0;
            // Un fichier absent est pris ; un fichier personnel présent est
            // gardé ; les autres sont pris si leur taille ou leur empreinte a
            // changé. La comparaison se fait hors du fil de l'interface.
            await Task.Run(() =>
            {
                // Runs inside Task.Run, so reading and hashing every local file does not block the
                // calling thread.
                foreach (Dictionary<string, object> e in entrees)
                {
                    // The common root is removed so paths match the installed layout and the keep
                    // patterns.
                    string rel = ((string)e["c"]).Substring(racine.Length);
                    // Throws for a path leading outside the package folder, which ends the light
                    // update.
                    string local = CheminDans(dest, rel);
                    // A missing file is always taken, even a personal one; a present personal file
                    // is always kept.
                    if (!File.Exists(local)
                        || ((!EstPersonnel(rel))
                            && (new FileInfo(local).Length != Convert.ToInt64(e["t"])
                                || !string.Equals(Sha256De(local), (string)e["h"], StringComparison.OrdinalIgnoreCase))))
                    {
                        aPrendre.Add(e);
                        // Sizes come from the manifest, not from the local files.
                        total += Convert.ToInt64(e["t"]);
                    }
                }
            });
            // Entries carrying a z key are not fetched one by one; one such changed file forces
            // the full download.
            if (aPrendre.Any(e => e.ContainsKey("z")))
            {
                Ecrire(p.NomAffiche + Localizer.Translate(" : un fichier changé n'est disponible que dans le zip, téléchargement complet.", ": a changed file is only available in the zip, full download.", ": un archivo modificado solo está disponible en el zip, descarga completa."));
                return false;
            }
            // Beyond 60 percent of the zip it is judged better to take the zip; with a 50 MB zip,
            // more than 30 MB of changed files means a full download.
            if (total > tailleDistante * 6 / 10)
            {
                Ecrire(p.NomAffiche + Localizer.Translate(" : beaucoup de fichiers ont changé, téléchargement complet.", ": many files have changed, full download.", ": han cambiado muchos archivos, descarga completa."));
                return false;
            }
            // Reports how many files and how many megabytes the light update saves against the
            // full zip.
            Ecrire(p.NomAffiche + Localizer.Translate(" : mise à jour légère, ", ": light update, ", ": actualización ligera, ") + aPrendre.Count + Localizer.Translate(" fichier(s), ", " file(s), ", " archivo(s), ") + Mo(total) + Localizer.Translate(" au lieu de ", " instead of ", " en lugar de ") + Mo(tailleDistante) + ".");
            // Single files are published under the zip's address followed by ".fichiers/".
            string base_ = zipUrl.AbsoluteUri + ".fichiers/";
            // Bytes of the files already replaced, in manifest sizes, used for the progress
            // percentage.
            long fait = 0;
            foreach (Dictionary<string, object> e in aPrendre)
            {
                // The manifest path, root included, is also the path on the server.
                string rel = (string)e["c"];
                // The common root is removed again for the local destination.
                string destFichier = CheminDans(dest, rel.Substring(racine.Length));
                // Creates any folder the package did not have yet.
                Directory.CreateDirectory(Path.GetDirectoryName(destFichier));
                // The download goes to a side file first, so a failed or damaged download never
                // replaces a working file.
                string tmp = destFichier + ".zalmeno_nouveau";
                // Each segment is escaped on its own so the slashes stay separators; "data/my
                // save.dat" becomes "data/my%20save.dat".
                Uri u = new Uri(base_ + String.Join("/", rel.Split('/').Select(Uri.EscapeDataString)));
                // The manifest size drives the progress, even if the server sends a different
                // number of bytes.
                long t = Convert.ToInt64(e["t"]);
                using (var wc = NouveauClient())
                {
                    // Captured per file so the callback adds the current file's bytes to those
                    // already done; with 10 MB in total, 4 MB done and 1 MB received it reports
                    // 50.
                    long debut = fait;
                    wc.DownloadProgressChanged += (s, a) =>
                    {
                        if (Progression != null && total > 0)
                            Progression((int)((debut + a.BytesReceived) * 100 / total));
                    };
                    // A failed download throws, which ends the light update and leads InstallerUn
                    // to a full download.
                    await wc.DownloadFileTaskAsync(u, tmp);
                }
                // The downloaded bytes must match the manifest hash; files replaced before this
                // one stay replaced.
                if (!string.Equals(Sha256De(tmp), (string)e["h"], StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(tmp);
                    throw new Exception(Localizer.Translate("fichier abîmé pendant le téléchargement : ", "file damaged while downloading: ", "archivo dañado durante la descarga: ") + rel.Substring(racine.Length));
                }
                // The old file is cleared of attributes and removed, because File.Move does not
                // overwrite an existing target.
                if (File.Exists(destFichier)) { File.SetAttributes(destFichier, FileAttributes.Normal); File.Delete(destFichier); }
                // Moved only after its hash has been checked.
                File.Move(tmp, destFichier);
                // Advanced by the manifest size, whatever the real length downloaded.
                fait += t;
                // Reports the finished file even if the WebClient sent no final progress event.
                if (Progression != null && total > 0) Progression((int)(fait * 100 / total));
            }
            // Every changed file has been replaced, so the caller records the new version.
            return true;
        }

        // Le chemin complet d'un fichier de la liste, qui doit rester dans
        // le dossier du paquet.
        private static string CheminDans(string dossier, string relatif)
        {
            // The trailing separator makes the prefix test below reject sibling folders that
            // merely share a beginning.
            string baseComplete = Path.GetFullPath(dossier).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // GetFullPath resolves ".." segments before the check.
            string chemin = Path.GetFullPath(Path.Combine(baseComplete, relatif.Replace('/', Path.DirectorySeparatorChar)));
            // With C:\P\Jeu as folder, "../Autre/a" resolves to C:\P\Autre\a, which lacks the
            // prefix and throws.
            if (!chemin.StartsWith(baseComplete, StringComparison.OrdinalIgnoreCase))
                throw new IOException(Localizer.Translate("chemin hors du dossier du paquet : ", "path outside the package folder: ", "ruta fuera de la carpeta del paquete: ") + relatif);
            return chemin;
        }

        /// <summary>
        /// Formats a byte count for the messages.
        /// </summary>
        private static string Mo(long octets)
        {
            // 1048576 bytes make one megabyte; below 10485760 bytes one decimal is shown, so
            // 5242880 gives 5.0 and 20971520 gives 20.
            return (octets / 1048576.0).ToString(octets < 10485760 ? "0.0" : "0") + Localizer.Translate(" Mo", " MB", " MB");
        }

        private async Task InstallerUn(Paquet p)
        {
            // Without an address there is neither a light update nor a full download.
            if (string.IsNullOrEmpty(p.Url))
                throw new Exception(p.NomAffiche + Localizer.Translate(" n'a pas d'adresse de téléchargement.", " has no download address.", " no tiene dirección de descarga."));
            // The package folders' parent must exist before extracting next to it.
            Directory.CreateDirectory(Config.DossierPaquets);
            // Le dossier existe déjà : on ne retélécharge que ce qui a changé.
            // Sinon, ou en cas d'échec, le zip entier.
            if (Installes.ContainsKey(p.Id) && Directory.Exists(DossierDe(p)))
            {
                // Both install paths below end with the same state update, shortcut and launcher
                // steps.
                bool fait = false;
                // Tried only when the package is recorded and its folder exists; any exception is
                // logged and the zip is downloaded instead.
                try { fait = await MettreAJourParFichiers(p); }
                catch (Exception ex)
                {
                    Ecrire(Localizer.Translate("Mise à jour légère impossible (", "Light update impossible (", "Actualización ligera imposible (") + ex.Message + Localizer.Translate(") : téléchargement complet.", "): full download.", "): descarga completa."));
                }
                if (fait)
                {
                    // The new catalog version is recorded only when every changed file has been
                    // replaced.
                    Installes[p.Id] = p.Version;
                    SauverEtat();
                    // Dependency packages never get a menu shortcut.
                    if (!p.EstDependance) CreerRaccourcis(p);
                    // Refreshes the launcher copy and its shortcuts after every package.
                    InstallerLanceur();
                    // The full download below is skipped entirely.
                    return;
                }
            }
            // A fixed name per package in the system temp folder; a leftover from an earlier run
            // is overwritten by the download.
            string zip = Path.Combine(Path.GetTempPath(), "zalmeno_" + p.Id + ".zip");
            using (var wc = NouveauClient())
            {
                // Shows the WebClient's own percentage of the zip.
                wc.DownloadProgressChanged += (s, a) => { if (Progression != null) Progression(a.ProgressPercentage); };
                // The zip is downloaded even for a reinstall; no local file is reused.
                await wc.DownloadFileTaskAsync(new Uri(new Uri(UrlCatalogue), p.Url), zip);
            }
            try
            {
                // Checked only when the catalog gives a hash; the catalog value is trimmed and the
                // hex is compared ignoring case.
                if (!string.IsNullOrEmpty(p.Sha256) && !string.Equals(Sha256De(zip), p.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                    throw new Exception(Localizer.Translate("Le fichier téléchargé pour ", "The file downloaded for ", "El archivo descargado para ") + p.NomAffiche + Localizer.Translate(" est abîmé (empreinte SHA-256 différente). Réessayez plus tard.", " is damaged (different SHA-256 hash). Please try again later.", " está dañado (huella SHA-256 diferente). Inténtelo más tarde."));
                Ecrire(Localizer.Translate("Décompression de ", "Unpacking ", "Descomprimiendo ") + p.NomAffiche + "...");
                // Folder the zip is merged into, created by Fusionner if missing.
                string dest = DossierDe(p);
                // Le zip est décompressé à côté de sa place prévue et seulement
                // ensuite fusionné dedans : le dossier déjà là, et ce qu'il
                // contient de personnel, n'est jamais vidé.
                string tmp = Path.Combine(Config.DossierPaquets, p.Id + ".tmp");
                // Extraction and merge run off the calling thread.
                await Task.Run(() =>
                {
                    // A folder left by an earlier failed run is removed first, because
                    // ExtractToDirectory does not overwrite existing files.
                    if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
                    ZipFile.ExtractToDirectory(zip, tmp);
                    // Certains zips s'entourent d'un dossier inutile : on suit.
                    string racine = tmp;
                    string[] dossiers = Directory.GetDirectories(tmp);
                    // One subfolder and no file at the top level means a wrapping folder, which is
                    // skipped.
                    if (dossiers.Length == 1 && Directory.GetFiles(tmp).Length == 0) racine = dossiers[0];
                    // Les fichiers du dossier en place que le zip ne contient
                    // pas survivent ; ceux du zip écrasent leur version
                    // précédente, sauf les fichiers personnels.
                    Fusionner(racine, dest, "");
                    // If the merge throws, this temporary folder stays and is cleared by the next
                    // attempt.
                    Directory.Delete(tmp, true);
                });
            }
            finally { File.Delete(zip); }
            // Reached only after a verified download and a finished merge, so a failure leaves the
            // previous recorded version unchanged.
            Installes[p.Id] = p.Version;
            SauverEtat();
            // Creates or refreshes the menu shortcut for packages that are not mere dependencies.
            if (!p.EstDependance) CreerRaccourcis(p);
            InstallerLanceur();
        }

        // Copie l'arbre source dans dest. Ce qui est déclaré personnel n'y est
        // pris que s'il n'existe pas encore.
        private void Fusionner(string source, string dest, string relatif)
        {
            // relatif starts empty and gains "folder/" at each level, matching the form the keep
            // patterns expect.
            Directory.CreateDirectory(dest);
            foreach (string f in Directory.GetFiles(source))
            {
                string cible = Path.Combine(dest, Path.GetFileName(f));
                // A personal file present at the destination is kept, while a missing one still
                // gets the zip's default.
                if (File.Exists(cible) && EstPersonnel(relatif + Path.GetFileName(f))) continue;
                // Every other file overwrites its previous copy; files not in the source are never
                // touched.
                File.Copy(f, cible, true);
            }
            // Recurses with the subfolder name appended, so nested files test as "saves/slot.dat".
            foreach (string d in Directory.GetDirectories(source))
                Fusionner(d, Path.Combine(dest, Path.GetFileName(d)), relatif + Path.GetFileName(d) + "/");
        }

        // Efface les fichiers du dossier, en gardant ce qui est déclaré
        // personnel. Vrai s'il reste quelque chose.
        private bool Nettoyer(string dossier, string relatif)
        {
            // True as soon as a personal file is kept anywhere below this folder.
            bool reste = false;
            foreach (string f in Directory.GetFiles(dossier))
            {
                // Kept files are neither deleted nor stripped of their attributes.
                if (EstPersonnel(relatif + Path.GetFileName(f))) { reste = true; continue; }
                // Read-only files would block File.Delete.
                File.SetAttributes(f, FileAttributes.Normal);
                File.Delete(f);
            }
            foreach (string d in Directory.GetDirectories(dossier))
                reste |= Nettoyer(d, relatif + Path.GetFileName(d) + "/");
            // Non-recursive delete, which works only because every file and empty subfolder is
            // already gone.
            if (!reste) Directory.Delete(dossier);
            return reste;
        }

        // ----- Raccourcis -----

        // Copie le gestionnaire à sa place fixe, avec l'adresse du catalogue
        // posée à côté de lui, et crée ses raccourcis : dans le menu, et sur
        // le bureau seulement à la première installation.
        private static void InstallerLanceur()
        {
            // Path of the running executable, copied into the fixed location below when it runs
            // from elsewhere.
            string source = Application.ExecutablePath;
            // Read before the copy, so the desktop shortcut is created only when the fixed copy
            // did not exist yet.
            bool bureau = !File.Exists(Config.Lanceur);
            // When already running from the fixed copy, nothing is copied over itself.
            if (!string.Equals(Path.GetFullPath(source), Path.GetFullPath(Config.Lanceur), StringComparison.OrdinalIgnoreCase))
            {
                // Overwrites an older copy at the fixed place.
                File.Copy(source, Config.Lanceur, true);
                string a = Path.Combine(Path.GetDirectoryName(source), "catalogue_url.txt");
                // The catalog address file travels with the launcher when one sits beside the
                // running copy.
                if (File.Exists(a)) File.Copy(a, Path.Combine(Config.Racine, "catalogue_url.txt"), true);
            }
            // The menu shortcut is rewritten on every call; the desktop one only on the first
            // install.
            foreach (string dir in bureau ? new[] { Config.DossierBureau, Config.DossierMenu } : new[] { Config.DossierMenu })
            {
                Directory.CreateDirectory(dir);
                // Points at the fixed copy with the root folder as working directory.
                CreerRaccourci(Path.Combine(dir, "ZalbeLio.lnk"), Config.Lanceur, Config.Racine, Localizer.Translate("Lancer ou installer les jeux ZalbeLio", "Launch or install ZalbeLio games", "Iniciar o instalar los juegos de ZalbeLio"));
            }
        }

        /// <summary>
        /// Returns the SHA-256 as uppercase hex without dashes; every caller compares it ignoring
        /// case.
        /// </summary>
        private static string Sha256De(string fichier)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream f = File.OpenRead(fichier))
                return BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "");
        }

        // ----- Désinstallation -----

        public string Desinstaller(IEnumerable<Paquet> choix)
        {
            // Chosen packages that are not installed are ignored without a message.
            var bilan = new StringBuilder();
            foreach (Paquet p in choix.Where(p => Installes.ContainsKey(p.Id)))
            {
                // Saves the state after each removal.
                Supprimer(p.Id);
                bilan.AppendLine(p.NomAffiche + Localizer.Translate(" : désinstallé.", ": uninstalled.", ": desinstalado."));
            }
            // Les dépendances qui ne servent plus à rien sont retirées aussi.
            Paquet d;
            // Collects every id reachable from the installed packages that are not dependencies.
            var utiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Enumerated directly because nothing is removed during this loop.
            foreach (string id in Installes.Keys)
                if (Catalogue.TryGetValue(id, out d) && !d.EstDependance) MarquerUtiles(d, utiles);
            // A copy of the keys, because Supprimer removes entries while the loop runs.
            foreach (string id in Installes.Keys.ToList())
                if (Catalogue.TryGetValue(id, out d) && d.EstDependance && !utiles.Contains(id))
                {
                    // With game G needing library L, uninstalling G leaves no installed game
                    // reaching L, so L is removed here.
                    Supprimer(id);
                    bilan.AppendLine(d.NomAffiche + Localizer.Translate(" : retiré, plus aucun jeu ne l'utilise.", ": removed, no game uses it any more.", ": eliminado, ya ningún juego lo utiliza."));
                }
            // Lists both the packages asked for and the unused dependencies removed with them.
            return bilan.ToString();
        }

        /// <summary>
        /// Marks all ids reachable from p's dependencies, dependencies of dependencies included.
        /// </summary>
        private void MarquerUtiles(Paquet p, HashSet<string> utiles)
        {
            Paquet d;
            foreach (string id in p.Dependances)
                if (utiles.Add(id) && Catalogue.TryGetValue(id, out d)) MarquerUtiles(d, utiles);
        }

        /// <summary>
        /// Removes one package's files, its menu shortcut and its state entry.
        /// </summary>
        private void Supprimer(string id)
        {
            Ecrire(Localizer.Translate("Suppression de ", "Removing ", "Eliminando ") + id + "...");
            Paquet p;
            // An id absent from the catalog is only dropped from the state; its files are left
            // untouched.
            if (Catalogue.TryGetValue(id, out p))
            {
                string dossier = DossierDe(p);
                // Personal files, and the folders holding them, stay on disk.
                if (Directory.Exists(dossier) && Nettoyer(dossier, ""))
                    Ecrire(Localizer.Translate("Vos sauvegardes et réglages de ", "Your saves and settings for ", "Sus partidas guardadas y ajustes de ") + p.NomAffiche + Localizer.Translate(" sont conservés dans ", " are kept in ", " se conservan en ") + dossier + ".");
                // Only the menu shortcut is removed; desktop shortcuts are left in place.
                SupprimerRaccourcis(p);
            }
            Installes.Remove(id);
            // Saved after each removal, so an interrupted uninstall keeps what was already done.
            SauverEtat();
        }

        public void Lancer(Paquet p)
        {
            // The executable is looked up in the package folder and started with that folder as
            // working directory.
            string dossier = DossierDe(p);
            // Une extension NVDA sans exécutable dans son dossier n'a rien à
            // lancer : elle tourne déjà dans NVDA.
            if (!string.IsNullOrEmpty(p.ExtensionNvda) && !File.Exists(Path.Combine(dossier, p.Executable ?? "")))
                throw new Exception(p.NomAffiche + Localizer.Translate(" est déjà installé et à jour dans NVDA.", " is already installed and up to date in NVDA.", " ya está instalado y actualizado en NVDA."));
            // The executable path is combined with the package folder, as in CreerRaccourcis.
            var psi = new ProcessStartInfo(Path.Combine(dossier, p.Executable)) { WorkingDirectory = dossier };
            // Un script se lance sans fenêtre de console.
            if (EstScript(p.Executable)) psi.WindowStyle = ProcessWindowStyle.Hidden;
            // The launched process is not waited for.
            Process.Start(psi);
        }

        // ----- Raccourcis de menu de démarrage -----

        private static string NomFichier(Paquet p)
        {
            // Based on Nom, not on NomAffiche, so it stays stable for SupprimerRaccourcis.
            string n = p.Nom;
            // Characters not allowed in file names become spaces; "Jeu: suite" gives "Jeu
            // suite.lnk".
            foreach (char c in Path.GetInvalidFileNameChars()) n = n.Replace(c, ' ');
            return n + ".lnk";
        }

        /// <summary>
        /// Creates the menu shortcut of one installed package.
        /// </summary>
        private static void CreerRaccourcis(Paquet p)
        {
            // A package without an executable, such as a library, gets no shortcut.
            if (string.IsNullOrEmpty(p.Executable)) return;
            string dossier = DossierDe(p);
            Directory.CreateDirectory(Config.DossierMenu);
            // Shares its file name with SupprimerRaccourcis, so the uninstall finds the same
            // shortcut.
            CreerRaccourci(Path.Combine(Config.DossierMenu, NomFichier(p)),
                Path.Combine(dossier, p.Executable), dossier, p.NomAffiche);
        }

        // Les fichiers .bat et .cmd.
        private static bool EstScript(string fichier)
        {
            // The extension is compared in lower case, so ".BAT" also counts.
            string ext = Path.GetExtension(fichier).ToLowerInvariant();
            return ext == ".bat" || ext == ".cmd";
        }

        /// <summary>
        /// Deletes the package's menu shortcut if present; desktop copies are not looked for.
        /// </summary>
        private static void SupprimerRaccourcis(Paquet p)
        {
            string lnk = Path.Combine(Config.DossierMenu, NomFichier(p));
            if (File.Exists(lnk)) File.Delete(lnk);
        }

        /// <summary>
        /// CreateShortcut opens an existing .lnk or prepares a new one in memory; nothing is
        /// written until Save.
        /// </summary>
        private static object OuvrirRaccourci(string lnk)
        {
            // Resolved by its ProgID at run time, so no interop assembly is referenced.
            object shell = Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");
            return shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
        }

        // Via WScript.Shell, par l'interface IDispatch, pour éviter toute
        // dépendance à l'assemblage d'interop.
        private static void CreerRaccourci(string lnk, string cible, string dossierTravail, string description)
        {
            // An existing shortcut at this path is loaded and then overwritten.
            object shortcut = OuvrirRaccourci(lnk);
            Type t = shortcut.GetType();
            // Target, working directory and description are set through late-bound property calls.
            t.InvokeMember("TargetPath", BindingFlags.SetProperty, null, shortcut, new object[] { cible });
            t.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, shortcut, new object[] { dossierTravail });
            t.InvokeMember("Description", BindingFlags.SetProperty, null, shortcut, new object[] { description });
            // Un script s'ouvre en fenêtre réduite.
            if (EstScript(cible)) t.InvokeMember("WindowStyle", BindingFlags.SetProperty, null, shortcut, new object[] { 7 });
            // Writes the .lnk, replacing any file of the same name.
            t.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
        }
    }
}
