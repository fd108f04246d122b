/*
 * Runs Sept7z.Commande as a command line on prepared archives in donnees/7z and checks its exit
 * codes. A success gives 0 with output identical to donnees/7z/source. Damaged, non-7z or escaping
 * archives give 1 with a message in erreur_7z.txt inside the output folder, and missing arguments
 * give 2. Each test has its own temporary output folder, which Dispose deletes together with the
 * corrupted copy.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ZALMENO.Tests
{
    // Les archives de donnees/7z ont été faites avec 7z (p7zip-full) depuis
    // donnees/7z/source, plus un dossier vide « dossier_vide ».
    public class Sept7zTests : IDisposable
    {
        private static readonly string Donnees = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "donnees", "7z");
        /// <summary>
        /// A new GUID-named folder per test instance, so no run reuses an earlier output.
        /// </summary>
        private readonly string sortie = Path.Combine(Path.GetTempPath(), "zalbelio-7z-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(sortie)) Directory.Delete(sortie, true);
            // File.Delete ignores a missing file, so this also works for tests that never wrote
            // the corrupted copy.
            File.Delete(sortie + ".7z");
        }

        private int Extraire(string archive)
        {
            return Sept7z.Commande(new[] { "--extraire-7z", archive, sortie });
        }

        private string Erreur() { return File.ReadAllText(Path.Combine(sortie, "erreur_7z.txt")); }

        [Theory]
        [InlineData("lzma.7z")]
        [InlineData("lzma2.7z")]
        [InlineData("copie.7z")]
        [InlineData("blocs.7z")]
        public void Commande_extrait_l_archive_a_l_identique(string archive)
        {
            Assert.Equal(0, Extraire(Path.Combine(Donnees, archive)));
            string source = Path.Combine(Donnees, "source");
            // Relative paths keep their leading separator, so source + f and sortie + f rebuild
            // full paths below. The query is lazy and is enumerated again for the byte comparison.
            var attendus = Directory.GetFiles(source, "*", SearchOption.AllDirectories).Select(f => f.Substring(source.Length)).OrderBy(f => f);
            Assert.Equal(attendus, Directory.GetFiles(sortie, "*", SearchOption.AllDirectories).Select(f => f.Substring(sortie.Length)).OrderBy(f => f));
            foreach (string f in attendus)
                Assert.Equal(File.ReadAllBytes(source + f), File.ReadAllBytes(sortie + f));
            // A file-only listing cannot see an empty folder, so its recreation is checked
            // separately.
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(sortie, "dossier_vide")));
        }

        [Fact]
        public void Une_archive_abimee_ou_qui_n_en_est_pas_une_donne_1_et_son_erreur()
        {
            byte[] octets = File.ReadAllBytes(Path.Combine(Donnees, "copie.7z"));
            // Flips every bit of one byte inside the archive; extraction must fail with a CRC
            // message.
            octets[40] ^= 0xFF;
            string abimee = sortie + ".7z";
            File.WriteAllBytes(abimee, octets);
            Assert.Equal(1, Extraire(abimee));
            Assert.Contains("(CRC)", Erreur());

            // A plain text file from the source tree serves as input that is not an archive.
            Assert.Equal(1, Extraire(Path.Combine(Donnees, "source", "a.txt")));
            Assert.Equal("Ce fichier n'est pas une archive 7z.", Erreur());
        }

        [Fact]
        public void Il_manque_des_arguments_donne_2()
        {
            // Only two arguments with no output folder, so the code is 2 and no error file is
            // read.
            Assert.Equal(2, Sept7z.Commande(new[] { "--extraire-7z", "a.7z" }));
        }

        [Fact]
        public void Un_nom_qui_sort_du_dossier_est_refuse()
        {
            // sortie.7z holds an entry named ../x.txt. It must be refused, and nothing may be
            // written in the parent of the output folder.
            Assert.Equal(1, Extraire(Path.Combine(Donnees, "sortie.7z")));
            Assert.Equal("Nom de fichier refusé dans l'archive : ../x.txt", Erreur());
            Assert.False(File.Exists(Path.Combine(sortie, "..", "x.txt")));
        }
    }
}
