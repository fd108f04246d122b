// Stand-in for a game of the ZALMENO depot, which can't be had here: the depot's
// game packages hold it as their Executable. Each start appends one line, its
// arguments and its working folder, to jeu.log in its own folder. With
// --reprise-bizhawk it carries over what the old BizHawk version kept for it
// (BizHawk/games/<its folder name>, beside its own folder), without overwriting
// its own files, then writes reprise_bizhawk_faite.txt, which the launcher waits for.
using System;
using System.IO;

static class Jeu
{
    static void Main(string[] args)
    {
        string dossier = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        File.AppendAllText(Path.Combine(dossier, "jeu.log"),
            string.Join(" ", args) + " | " + Environment.CurrentDirectory + Environment.NewLine);
        if (Array.IndexOf(args, "--reprise-bizhawk") < 0) return;
        string anciens = Path.Combine(Path.GetDirectoryName(dossier), "BizHawk", "games", Path.GetFileName(dossier));
        if (Directory.Exists(anciens)) Reprendre(anciens, dossier);
        File.WriteAllText(Path.Combine(dossier, "reprise_bizhawk_faite.txt"), DateTime.Now.ToString("s"));
    }

    static void Reprendre(string source, string dest)
    {
        Directory.CreateDirectory(dest);
        foreach (string f in Directory.GetFiles(source))
        {
            string cible = Path.Combine(dest, Path.GetFileName(f));
            if (!File.Exists(cible)) File.Copy(f, cible);
        }
        foreach (string d in Directory.GetDirectories(source))
            Reprendre(d, Path.Combine(dest, Path.GetFileName(d)));
    }
}
