/*
 * Describes catalogue entries and chooses the text shown for each one in the current interface
 * language. Paquet holds a package's identity, download, install and per-language fields. Its
 * computed properties read Localizer.Langue and Localizer.IsFrench each time they are accessed, so
 * they follow a language change without reloading the catalogue. CatalogueJson groups the list of
 * packages with two further catalogue-level values.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Web.Script.Serialization;
using System.Windows.Forms;


namespace ZALMENO {
    public class Paquet {
        public string Id { get; set; }
        public string Nom { get; set; }
        public string Type { get; set; }
        public string Version { get; set; }
        public string Description { get; set; }
        public string Url { get; set; }
        public string Sha256 { get; set; }
        public string Executable { get; set; }
        public string Dossier { get; set; }
        public List<string> AnciensDossiers { get; set; }
        public string RepriseBizHawk { get; set; }
        public List<string> Dependances { get; set; }
        public string NomEn { get; set; }
        public string DescriptionEn { get; set; }
        public string NomEs { get; set; }
        public string DescriptionEs { get; set; }
        public string NomDe { get; set; }
        public string DescriptionDe { get; set; }
        public string NomIt { get; set; }
        public string DescriptionIt { get; set; }
        public string NomPt { get; set; }
        public string DescriptionPt { get; set; }
        public string NomZh { get; set; }
        public string DescriptionZh { get; set; }
        public string NomJa { get; set; }
        public string DescriptionJa { get; set; }
        public string NomKo { get; set; }
        public string DescriptionKo { get; set; }
        public string NomVi { get; set; }
        public string DescriptionVi { get; set; }
        public string NomTh { get; set; }
        public string DescriptionTh { get; set; }
        public List<string> Langues { get; set; }
        /// <summary>
        /// Tries the current language first, then "en" (except in French), then "fr". Blank or
        /// whitespace-only entries are skipped and the result is trimmed. For example, with
        /// language "de" and only "fr" filled, the French text is returned. A null dictionary or no
        /// usable entry gives "".
        /// </summary>
        public string NouveautesAffichees {
            get {
                if (Nouveautes == null) { return ""; }
                string t;
                if (Nouveautes.TryGetValue(Localizer.Langue, out t) && !string.IsNullOrWhiteSpace(t)) { return t.Trim(); }
                if (!Localizer.IsFrench && Nouveautes.TryGetValue("en", out t) && !string.IsNullOrWhiteSpace(t)) { return t.Trim(); }
                if (Nouveautes.TryGetValue("fr", out t) && !string.IsNullOrWhiteSpace(t)) { return t.Trim(); }
                return "";
            }
        }
        /// <summary>
        /// A null or empty Langues list means the package is offered in every language. Otherwise
        /// the current language code must appear in the list, compared with the list's default
        /// string equality.
        /// </summary>
        public bool ProposeDansLaLangue {
            get { return Langues == null || Langues.Count == 0 || Langues.Contains(Localizer.Langue); }
        }
        public string NomAffiche {
            get { return Choisir(Nom, NomEn, DansLaLangue(NomEs, NomDe, NomIt, NomPt, NomZh, NomJa, NomKo, NomVi, NomTh)); }
        }
        public string DescriptionAffichee {
            get { return Choisir(Description, DescriptionEn, DansLaLangue(DescriptionEs, DescriptionDe, DescriptionIt, DescriptionPt, DescriptionZh, DescriptionJa, DescriptionKo, DescriptionVi, DescriptionTh)); }
        }
        /// <summary>
        /// Returns the argument that matches the current language code. "fr", "en" and any other
        /// code give null, which makes Choisir fall back to English or French.
        /// </summary>
        static string DansLaLangue(string es, string de, string it, string pt, string zh, string ja, string ko, string vi, string th) {
            switch (Localizer.Langue) {
            case "es": return es;
            case "de": return de;
            case "it": return it;
            case "pt": return pt;
            case "zh": return zh;
            case "ja": return ja;
            case "ko": return ko;
            case "vi": return vi;
            case "th": return th;
            default: return null;
            }
        }
        /// <summary>
        /// In French the fr value is returned as is, even when empty. Otherwise a non-empty
        /// language-specific value wins, then a non-empty English one, then French. For example,
        /// with language "ja", an empty NomJa and NomEn "Reader", the result is "Reader".
        /// </summary>
        static string Choisir(string fr, string en, string autre) {
            if (Localizer.IsFrench) { return fr; }
            if (!string.IsNullOrEmpty(autre)) { return autre; }
            return string.IsNullOrEmpty(en) ? fr : en;
        }
        public Dictionary<string, string> Nouveautes { get; set; }
        public string ExtensionNvda { get; set; }
        public string VersionNvda { get; set; }

        /// <summary>
        /// The comparison ignores case, so "Application" also matches. A null Type makes both this
        /// property and EstDependance false.
        /// </summary>
        public bool EstApplication { get { return string.Equals(Type, "application", StringComparison.OrdinalIgnoreCase); } }
        public bool EstDependance { get { return string.Equals(Type, "dependance", StringComparison.OrdinalIgnoreCase); } }
    }

    public class CatalogueJson {
        public List<Paquet> Paquets { get; set; }
        public List<string> Conserver { get; set; }
        public string Lanceur { get; set; }
    }
}
