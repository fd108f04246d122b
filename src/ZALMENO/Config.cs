using System;
using System.IO;

namespace ZALMENO
{
    /// <summary>Paramètres communs au lanceur et à l'installateur.</summary>
    internal static class Config
    {
        /// <summary>URL du catalogue des jeux.</summary>
        public const string CatalogueUrl = "https://depot.example/partage/ZalbeLio/catalogue.json";

        /// <summary>Tout est installé dans la racine ci-dessous, y compris le lanceur.</summary>
        public static string Racine
        {
            get
            {
                // The override is read once when the class is first used, so changing the variable
                // afterwards has no effect; an empty value counts as unset.
                if (!string.IsNullOrEmpty(Surcharge)) return Surcharge;
                return @"C:\ZalbeLio";
            }
        }

        /// <summary>Paquets téléchargés.</summary>
        public static string DossierPaquets
        {
            // Packages share the root with the state file, the catalogue copy and the launcher, so
            // a package named like one of those would land on it.
            get { return Racine; }
        }

        /// <summary>Liste des jeux installés.</summary>
        public static string FichierEtat
        {
            get { return Path.Combine(Racine, "installes.json"); }
        }

        /// <summary>Emplacement du lanceur dans la racine.</summary>
        public static string Lanceur
        {
            get { return Path.Combine(Racine, "ZalbeLio.exe"); }
        }

        /// <summary>Copie locale du catalogue.</summary>
        public static string FichierCatalogue
        {
            get { return Path.Combine(Racine, "catalogue.json"); }
        }

        /// <summary>Dossier des raccourcis (bureau).</summary>
        public static string DossierBureau
        {
            get
            {
                // Test shortcuts go under the override root, so a test run leaves the real desktop
                // untouched.
                if (!string.IsNullOrEmpty(Surcharge)) return Path.Combine(Surcharge, "raccourcis", "Bureau");
                return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            }
        }

        /// <summary>Idem pour le menu Démarrer.</summary>
        public static string DossierMenu
        {
            get
            {
                // Unlike the real Start menu path, the override path gets no NomMenu subfolder.
                if (!string.IsNullOrEmpty(Surcharge)) return Path.Combine(Surcharge, "raccourcis", "Menu");
                // Programs is the current user's Start menu, not the all-users one.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), NomMenu);
            }
        }

        public const string NomMenu = "ZalbeLio";

        /// <summary>Délai réseau, en millisecondes.</summary>
        public const int DelaiReseauMs = 6000;

        /// <summary>Dossier de substitution, lu une seule fois dans la variable d'environnement.</summary>
        private static readonly string Surcharge = Environment.GetEnvironmentVariable("ZALMENO_DOSSIER");
    }
}
