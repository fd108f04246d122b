/*
 * Builds the shared fixtures for the tests. On first use, Banc points ZALMENO_DOSSIER and
 * XDG_CONFIG_HOME at a temporary folder named after the process id, and Vider empties it again
 * before each test. Its other helpers build zips in memory, compute SHA-256 digests, and parse the
 * shortcut and state files that the code under test writes. Depot serves a fresh temporary folder
 * over HTTP on loopback from a background task. It records every request as "METHOD /path", so
 * tests can count downloads, and it is torn down by Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

// Config.Racine est lu une fois par processus : tous les tests partagent la
// même racine, l'un après l'autre.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ZALMENO.Tests
{
    /// <summary>La racine des tests (ZALMENO_DOSSIER) et le dossier de NVDA (XDG_CONFIG_HOME).</summary>
    static class Banc
    {
        /// <summary>
        /// Every test class constructor calls Vider, so this static constructor runs before any
        /// test body reads these fields or touches Config.
        /// </summary>
        public static readonly string Racine;
        public static readonly string Extensions;

        /// <summary>
        /// The variables are set on the process environment, so any later read of them in this
        /// process sees the temporary folders.
        /// </summary>
        static Banc()
        {
            // The process id keeps separate test runs on one machine from sharing or deleting each
            // other's folders.
            string tmp = Path.Combine(Path.GetTempPath(), "zalbelio-tests-" + Process.GetCurrentProcess().Id);
            Racine = Path.Combine(tmp, "racine");
            Environment.SetEnvironmentVariable("ZALMENO_DOSSIER", Racine);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(tmp, "config"));
            // Add-on folders written here by CatalogueTests.Extension are under the config folder
            // that XDG_CONFIG_HOME now names.
            Extensions = Path.Combine(tmp, "config", "nvda", "addons");
        }

        /// <summary>Une racine vide, sans extension NVDA. À appeler avant tout usage de Config.</summary>
        public static void Vider()
        {
            // Both trees are deleted recursively, but only Racine is recreated, so the add-on
            // folder exists only once a test writes an add-on.
            foreach (string d in new[] { Racine, Extensions })
                if (Directory.Exists(d)) Directory.Delete(d, true);
            Directory.CreateDirectory(Racine);
        }

        /// <summary>
        /// BitConverter gives "AB-CD-…", and removing the dashes leaves 64 upper-case hex
        /// characters for a 32-byte digest, the form used for the catalog's Sha256 and the
        /// listing's h fields.
        /// </summary>
        public static string Sha256(byte[] octets)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(octets)).Replace("-", "");
        }

        /// <summary>
        /// Arguments come in pairs: an entry path, then its text. For example, Zip("Jeu/jeu.exe",
        /// "exe") gives one entry, Jeu/jeu.exe, containing "exe".
        /// </summary>
        public static byte[] Zip(params string[] cheminsEtContenus)
        {
            var mem = new MemoryStream();
            // The archive is disposed before ToArray so its central directory is written out, and
            // leaveOpen keeps the MemoryStream usable afterwards.
            using (var zip = new ZipArchive(mem, ZipArchiveMode.Create, true))
                for (int i = 0; i < cheminsEtContenus.Length; i += 2)
                    using (var w = new StreamWriter(zip.CreateEntry(cheminsEtContenus[i]).Open()))
                        w.Write(cheminsEtContenus[i + 1]);
            return mem.ToArray();
        }

        /// <summary>Le zip d'un jeu dont l'exécutable est le jeu de remplacement (stubs/jeu).</summary>
        public static byte[] ZipJeu(string executable)
        {
            // The single entry is named after the executable argument and holds the jeu.exe found
            // in the test assembly's folder.
            var mem = new MemoryStream();
            using (var zip = new ZipArchive(mem, ZipArchiveMode.Create, true))
                zip.CreateEntryFromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "jeu.exe"), executable);
            return mem.ToArray();
        }

        /// <summary>Les champs "Nom=valeur" d'un raccourci écrit par le remplaçant de WScript.Shell.</summary>
        public static Dictionary<string, string> Raccourci(string lnk)
        {
            // Splitting into at most two parts keeps any '=' that appears inside a value, such as
            // in a path.
            return File.ReadAllLines(lnk).Select(l => l.Split(new[] { '=' }, 2))
                .ToDictionary(c => c[0], c => c[1]);
        }

        public static Dictionary<string, string> Etat()
        {
            // The state file is a JSON object mapping each package id to its installed version
            // string.
            return new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(Config.FichierEtat));
        }
    }

    /// <summary>Un dépôt servi en HTTP sur 127.0.0.1 (GET et HEAD, avec Last-Modified), qui note les requêtes.</summary>
    sealed class Depot : IDisposable
    {
        /// <summary>
        /// The GUID makes each depot's folder unique, so tests never see files published by another
        /// depot.
        /// </summary>
        public readonly string Dossier = Path.Combine(Path.GetTempPath(), "zalbelio-depot-" + Guid.NewGuid().ToString("N"));
        public readonly string Adresse;
        public readonly List<string> Requetes = new List<string>();
        private readonly HttpListener ecoute = new HttpListener();

        public Depot()
        {
            Directory.CreateDirectory(Dossier);
            // Binding port 0 lets the system choose a free loopback port. The listener is stopped
            // so that HttpListener can take that port under the resulting prefix.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Adresse = "http://127.0.0.1:" + port + "/";
            ecoute.Prefixes.Add(Adresse);
            ecoute.Start();
            // The serving loop runs unawaited for the life of the depot and ends only when the
            // listener is closed.
            Task.Run(Servir);
        }

        private async Task Servir()
        {
            while (true)
            {
                HttpListenerContext c;
                // Closing the listener in Dispose makes GetContextAsync throw, which is how the
                // loop exits.
                try { c = await ecoute.GetContextAsync(); } catch { return; }
                // The path is unescaped before it is logged and mapped to disk, so entries read
                // like "GET /jeu.zip.fichiers/Jeu/jeu.exe".
                string chemin = Uri.UnescapeDataString(c.Request.Url.AbsolutePath);
                // The list is filled on the server task while tests read it, and RequetesDe takes
                // the same lock.
                lock (Requetes) Requetes.Add(c.Request.HttpMethod + " " + chemin);
                // The leading slash is trimmed so Path.Combine does not treat the request path as
                // rooted and drop Dossier.
                string f = Path.Combine(Dossier, chemin.TrimStart('/'));
                if (!File.Exists(f)) { c.Response.StatusCode = 404; c.Response.Close(); continue; }
                byte[] octets = File.ReadAllBytes(f);
                // Last-Modified is the file's write time in RFC 1123 form, so a test that sets the
                // time of a zip controls this header.
                c.Response.AddHeader("Last-Modified", File.GetLastWriteTimeUtc(f).ToString("R"));
                c.Response.ContentLength64 = octets.Length;
                // A HEAD request gets the same status, Content-Length and Last-Modified as a GET,
                // but no body.
                if (c.Request.HttpMethod != "HEAD") c.Response.OutputStream.Write(octets, 0, octets.Length);
                c.Response.Close();
            }
        }

        /// <summary>
        /// Missing parent folders are created, so nested names under "x.zip.fichiers/" work. The
        /// full path is returned so callers can set its timestamp.
        /// </summary>
        public string Ecrire(string nom, byte[] octets)
        {
            string f = Path.Combine(Dossier, nom);
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            File.WriteAllBytes(f, octets);
            return f;
        }

        /// <summary>
        /// Any object, usually anonymous, is serialized with JavaScriptSerializer and served as
        /// /catalogue.json.
        /// </summary>
        public void Catalogue(object catalogue)
        {
            Ecrire("catalogue.json", Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(catalogue)));
        }

        /// <summary>Un Gestionnaire sur ce dépôt, catalogue chargé, comme Fenetre le prend.</summary>
        public async Task<Gestionnaire> Charger()
        {
            // The Gestionnaire is pointed at this depot's catalog URL, and ChargerCatalogue is
            // awaited before it is handed back.
            var g = new Gestionnaire(Adresse + "catalogue.json");
            await g.ChargerCatalogue();
            return g;
        }

        public List<string> RequetesDe(string prefixe)
        {
            // A snapshot is copied under the lock, so later requests don't change the returned
            // list.
            lock (Requetes) return Requetes.Where(r => r.StartsWith(prefixe)).ToList();
        }

        public void Dispose()
        {
            // A failure while closing is ignored so that the temporary folder is still deleted.
            try { ecoute.Close(); } catch { }
            Directory.Delete(Dossier, true);
        }
    }
}
