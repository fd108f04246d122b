// Stand-in for the Windows shell's COM object "WScript.Shell" and its shortcut
// object, which Mono can't activate. Microsoft.VisualBasic's CreateObject finds
// this class by its ProgId in the program's folder. It has only the members
// ZalbeLio calls; a shortcut is saved as plain text, one "Name=value" per line.
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace WScriptShell
{
    [ProgId("WScript.Shell")]
    public class Shell
    {
        public Raccourci CreateShortcut(string chemin)
        {
            return new Raccourci(chemin);
        }
    }

    public class Raccourci
    {
        private readonly string chemin;

        public string TargetPath { get; set; } = "";
        public string WorkingDirectory { get; set; } = "";
        public string Description { get; set; } = "";
        public int WindowStyle { get; set; } = 1;

        internal Raccourci(string chemin)
        {
            this.chemin = chemin;
            if (!File.Exists(chemin)) return;
            var valeurs = new Dictionary<string, string>();
            foreach (string ligne in File.ReadAllLines(chemin))
            {
                int egal = ligne.IndexOf('=');
                if (egal > 0) valeurs[ligne.Substring(0, egal)] = ligne.Substring(egal + 1);
            }
            string v;
            if (valeurs.TryGetValue("TargetPath", out v)) TargetPath = v;
            if (valeurs.TryGetValue("WorkingDirectory", out v)) WorkingDirectory = v;
            if (valeurs.TryGetValue("Description", out v)) Description = v;
            int style;
            if (valeurs.TryGetValue("WindowStyle", out v) && int.TryParse(v, out style)) WindowStyle = style;
        }

        public void Save()
        {
            File.WriteAllLines(chemin, new[]
            {
                "TargetPath=" + TargetPath,
                "WorkingDirectory=" + WorkingDirectory,
                "Description=" + Description,
                "WindowStyle=" + WindowStyle
            });
        }
    }
}
