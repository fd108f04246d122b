using System;
using System.IO;
using System.Windows.Forms;

namespace ZALMENO
{
    static class Programme
    {
        [STAThread]
        static void Main(string[] args)
        {
            // Checked before TLS setup and the window, so an extraction run opens no window and
            // its result becomes the process exit code.
            if (args.Length > 0 && args[0] == "--extraire-7z")
            {
                Environment.Exit(Sept7z.Commande(args));
                return;
            }

            // Sans cette ligne le .NET n'utilise que TLS 1.0 et le
            // serveur ZALMENO refuse la connexion : tout le 7-Zip serait
            // rattrape par le repli WinRAR (imposer au joueur), le
            // portail et le depot seraient injoignables.
            System.Net.ServicePointManager.SecurityProtocol |=
                System.Net.SecurityProtocolType.Tls12;

            // Any failure, such as a locked file, is swallowed so startup always continues.
            try { File.Delete(Application.ExecutablePath + ".old"); } catch { }
            Application.EnableVisualStyles();
            // Must run before any window is created, otherwise Windows Forms throws
            // InvalidOperationException.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Fenetre(new Gestionnaire(AdresseCatalogue(args))));
        }

        /// <summary>
        /// Adresse du catalogue : argument en ligne de commande
        /// (essais), sinon le fichier portable catalogue_url.txt, sinon
        /// le catalogue reel (invariant du portable : l'adresse est
        /// figee dans le programme, jamais saisie par le joueur).
        /// </summary>
        private static string AdresseCatalogue(string[] args)
        {
            // Une adresse passee en premier argument : essais locaux
            // (python -m http.server) ou catalogue de test.
            if (args.Length > 0)
                return args[0];

            // Looked up next to the executable, not in the working directory, so a shortcut
            // started elsewhere still finds it.
            string fichier = Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory, "catalogue_url.txt");
            if (File.Exists(fichier))
            {
                string adresse = File.ReadAllText(fichier).Trim();
                // An empty or whitespace-only file falls through to the built-in address.
                if (adresse.Length > 0)
                    return adresse;
            }
            return Config.CatalogueUrl;
        }
    }
}
