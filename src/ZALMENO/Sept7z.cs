// Outils internes : prise en charge du format 7z (.7z).
//
// Lit les archives .7z courantes (un ou plusieurs blocs) :
//   methodes : copie, LZMA et LZMA2
//
// N'ecrit pas d'archives 7z.

using System;
using System.IO;
using System.Collections.Generic;
using System.Text;

namespace ZALMENO
{
    /// <summary>
    /// Reads a 7z archive's headers into stream and entry descriptions. It then decodes each block
    /// with the copy, LZMA or LZMA2 method and cuts the decoded bytes into the target files.
    /// </summary>
    internal static class Sept7z
    {
        // ===================================================== commande des outils internes
        public static int Commande(string[] args)
        {
            // args[1] : archive, args[2] : dossier
            if (args.Length < 3) return 2;
            // Exit codes are 2 when the archive or folder argument is missing, 0 after a full
            // extraction, and 1 on any exception.
            try
            {
                Extraire(args[1], args[2]);
                return 0;
            }
            catch (Exception e)
            {
                // The error text is written into the target folder as erreur_7z.txt. If even that
                // fails, the error is dropped and only the code 1 reports it.
                try
                {
                    Directory.CreateDirectory(args[2]);
                    File.WriteAllText(Path.Combine(args[2], "erreur_7z.txt"), e.Message, Encoding.UTF8);
                }
                catch { }
                return 1;
            }
        }

        // ===================================================== extraction

        private static readonly byte[] Signature = { (byte)'7', (byte)'z', 0xBC, 0xAF, 0x27, 0x1C };

        /// <summary>
        /// Steps in order: check the 32-byte start header, then load and verify the next header it
        /// points to. Unwrap that header while it is itself packed, then parse its records into the
        /// main stream description and the entry list, and hand both to Ecrire. The archive stream
        /// stays open throughout because DecoderBloc seeks in it.
        /// </summary>
        public static void Extraire(string archive, string dossier)
        {
            // The folder is made absolute here because Chemin compares every resolved entry path
            // against this exact string.
            dossier = Path.GetFullPath(dossier);
            Directory.CreateDirectory(dossier);
            using (FileStream f = new FileStream(archive, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
            {
                // The start header is 32 bytes: the six signature bytes, two version bytes and a
                // four-byte CRC, followed by the next-header offset, size and CRC read below.
                byte[] entete = Lire(f, 32);
                for (int i = 0; i < 6; i++)
                    if (entete[i] != Signature[i])
                        throw new InvalidDataException("Ce fichier n'est pas une archive 7z.");

                // The offset counts from the end of the 32-byte start header, so 32 is added when
                // seeking.
                long decal = (long)BitConverter.ToUInt64(entete, 12);
                long taille = (long)BitConverter.ToUInt64(entete, 20);
                uint crcEntete = BitConverter.ToUInt32(entete, 28);
                // A zero next-header size means the archive holds no entries, so the created
                // folder is left empty.
                if (taille == 0) return;                                  // archive vide
                // Sizes are capped at 1 GiB so the cast to int and the single allocation below
                // stay in range. The sum check places the whole header inside the file before any
                // byte of it is read.
                if (decal < 0 || taille <= 0 || taille > 1 << 30 || 32L + decal + taille > f.Length)
                    throw new InvalidDataException("Archive 7z incomplète ou abîmée.");

                f.Position = 32 + decal;
                byte[] donnees = Lire(f, (int)taille);
                // The CRC covers the next-header bytes exactly as stored, before any unpacking.
                if (Crc32.Calculer(donnees, 0, donnees.Length) != crcEntete)
                    throw new InvalidDataException("Archive 7z abîmée (en-tête).");

                Lecteur lecture = new Lecteur(donnees);
                int type = lecture.Octet();
                // l'en-tête est souvent lui-même compressé
                while (type == 0x17)
                {
                    // Type 0x17 marks a packed header: its body is a stream description whose
                    // first block decodes to the real header. That header may be packed again,
                    // hence the loop.
                    Flux bout = LireFlux(lecture);
                    if (bout.Blocs.Count == 0) throw new InvalidDataException("Archive 7z abîmée (en-tête compressé).");
                    MemoryStream mem = new MemoryStream();
                    // The header block goes through the same decoding path as file data, with a
                    // memory stream as output; DecoderBloc seeks f to the block's packed data
                    // itself.
                    DecoderBloc(f, bout, 0, mem);
                    Bloc b = bout.Blocs[0];
                    // GetBuffer may be longer than the data, so the CRC is limited to mem.Length.
                    if (b.CrcConnu && Crc32.Calculer(mem.GetBuffer(), 0, (int)mem.Length) != b.Crc)
                        throw new InvalidDataException("Archive 7z abîmée (en-tête compressé).");
                    // ToArray copies exactly Length bytes, so the new reader sees no spare
                    // capacity.
                    lecture = new Lecteur(mem.ToArray());
                    type = lecture.Octet();
                }
                // After unwrapping, only a plain header of type 1 is accepted.
                if (type != 1) throw new InvalidDataException("En-tête 7z inconnu.");

                Flux principal = null;
                List<Entree> entrees = new List<Entree>();
                bool fini = false;
                // Records run until the 0x00 end marker. Each known record is read in full so that
                // the next type byte lines up.
                while (!fini)
                {
                    type = lecture.Octet();
                    switch (type)
                    {
                        case 0x00:
                            fini = true;
                            break;
                        case 0x02:                                         // infos archive, ignorees
                        {
                            // Each archive property is an id followed by a size and that many
                            // bytes. All of them are skipped until id 0.
                            int prop = lecture.Octet();
                            while (prop != 0)
                            {
                                lecture.Sauter(lecture.Nombre());
                                prop = lecture.Octet();
                            }
                            break;
                        }
                        case 0x03:                                         // flux supplementaires, ignores
                            // Additional streams are parsed only to move the reader past them.
                            LireFlux(lecture);
                            break;
                        case 0x04:                                         // flux des fichiers
                            principal = LireFlux(lecture);
                            break;
                        case 0x05:                                         // les fichiers
                            // With no 0x05 record the entry list stays empty and Ecrire writes
                            // nothing.
                            entrees = LireFichiers(lecture);
                            break;
                        default:
                            throw new InvalidDataException("En-tête 7z inconnu (" + type + ").");
                    }
                }

                // principal can still be null here when the archive holds only directories and
                // empty files; Ecrire requires it only when some entry carries data.
                Ecrire(f, principal, entrees, dossier);
            }
        }

        // ===================================================== lecture de l'en-tête

        private class Codeur
        {
            /// <summary>
            /// Coder id bytes as stored; DecoderBloc compares them with the copy, LZMA and LZMA2
            /// ids.
            /// </summary>
            public byte[] Id;
            /// <summary>
            /// Stream counts default to one each. They are read from the header only for coders
            /// flagged as complex.
            /// </summary>
            public int Entrees = 1, Sorties = 1;
            /// <summary>
            /// Null when the coder carries no properties. DecoderBloc needs at least five bytes for
            /// LZMA and one for LZMA2.
            /// </summary>
            public byte[] Proprietes;
        }

        /// <summary>
        /// One packed folder: its coder chain, the unpacked size of every coder output, an optional
        /// CRC over the whole output, and how many files its output is cut into.
        /// </summary>
        private class Bloc
        {
            public List<Codeur> Codeurs = new List<Codeur>();
            public List<long> Tailles = new List<long>();          // une par sortie des codeurs
            public bool CrcConnu;
            public uint Crc;
            /// <summary>
            /// Stays at one file per block when no substream record sets a count; zero means the
            /// block yields no file.
            /// </summary>
            public int Flux = 1;                                   // fichiers dans ce bloc
        }

        /// <summary>
        /// Everything a streams record describes: where packed data begins, the packed size per
        /// stream, the blocks, and each file's size and optional CRC. The three per-file lists are
        /// kept parallel and in block order.
        /// </summary>
        private class Flux
        {
            /// <summary>
            /// Relative to the end of the 32-byte start header, like the next-header offset.
            /// </summary>
            public long DebutPack;
            public List<long> TaillesPack = new List<long>();
            public List<Bloc> Blocs = new List<Bloc>();
            public List<long> TaillesFichiers = new List<long>();
            public List<bool> CrcFichiersConnus = new List<bool>();
            public List<uint> CrcFichiers = new List<uint>();
        }

        /// <summary>
        /// One entry of the file list. Only entries whose SansFlux is false take data from the
        /// streams, matched in list order.
        /// </summary>
        private class Entree
        {
            public string Nom = "";
            public bool SansFlux;                                  // dossier ou fichier vide
            /// <summary>
            /// Meaningful only when SansFlux is true: true for an empty file, false for a
            /// directory.
            /// </summary>
            public bool Vide;
        }

        /// <summary>
        /// Parses a streams record made of optional pack, folder and substream sections, ending at
        /// 0x00, and always returns per-file sizes and CRCs. When no substream section supplied
        /// them, each block counts as one file of its full output size with the block CRC.
        /// </summary>
        private static Flux LireFlux(Lecteur l)
        {
            Flux f = new Flux();
            int morceau;
            bool fini = false;
            while (!fini)
            {
                morceau = l.Octet();
                switch (morceau)
                {
                    case 0x00:
                        fini = true;
                        break;
                    case 0x06:                                         // donnees compressees
                        // The pack stream count is bounded by Compte before it drives the loops
                        // below.
                        f.DebutPack = l.Nombre();
                        int nombre = l.Compte();
                        for (int prop = l.Octet(); prop != 0; prop = l.Octet())
                        {
                            switch (prop)
                            {
                                case 0x09:                             // tailles
                                    // These give the packed length of each stream in order;
                                    // DecoderBloc sums them to locate a block.
                                    for (int i = 0; i < nombre; i++) f.TaillesPack.Add(l.Nombre());
                                    break;
                                case 0x0A:                             // CRC
                                    bool[] connus; uint[] crc;
                                    LireCrc(l, nombre, out connus, out crc);
                                    break;
                                default:
                                    l.Sauter(l.Nombre());
                                    break;
                            }
                        }
                        break;
                    case 0x07:                                         // dossiers compresses
                    {
                        // Blocks must start with the 0x0B folder marker. A nonzero byte after the
                        // count would mean folder data stored elsewhere, which is refused.
                        if (l.Octet() != 0x0B) throw new InvalidDataException("Archive 7z abîmée (blocs).");
                        int nb = l.Compte();
                        if (l.Octet() != 0) throw new InvalidDataException("Archive 7z non prise en charge (blocs externes).");
                        // Coder descriptions come first for every block; their unpack sizes follow
                        // in a separate 0x0C section.
                        for (int i = 0; i < nb; i++) f.Blocs.Add(LireBloc(l));
                        if (l.Octet() != 0x0C) throw new InvalidDataException("Archive 7z abîmée (tailles).");
                        foreach (Bloc b in f.Blocs)
                        {
                            // One size is stored per coder output, so a block with one simple
                            // coder gets exactly one size, which TailleSortie returns.
                            int sorties = 0;
                            foreach (Codeur c in b.Codeurs) sorties += c.Sorties;
                            for (int i = 0; i < sorties; i++) b.Tailles.Add(l.Nombre());
                        }
                        for (int prop = l.Octet(); prop != 0; prop = l.Octet())
                        {
                            if (prop == 0x0A)
                            {
                                bool[] connus; uint[] crc;
                                // Block CRCs are parallel to f.Blocs; a block without a known CRC
                                // keeps CrcConnu false.
                                LireCrc(l, f.Blocs.Count, out connus, out crc);
                                for (int i = 0; i < f.Blocs.Count; i++)
                                {
                                    f.Blocs[i].CrcConnu = connus[i];
                                    f.Blocs[i].Crc = crc[i];
                                }
                            }
                            else l.Sauter(l.Nombre());
                        }
                        break;
                    }
                    case 0x08:                                         // nombre et tailles des fichiers
                    {
                        // Substream section: optional 0x0D counts, optional 0x09 sizes, then
                        // property records such as 0x0A digests until 0x00.
                        int prop = l.Octet();
                        if (prop == 0x0D)
                        {
                            long total = 0;
                            foreach (Bloc b in f.Blocs)
                            {
                                // Without a 0x0D record every block keeps its default of one file.
                                b.Flux = l.Compte();
                                total += b.Flux;
                            }
                            // Each count was already bounded by Compte. The sum may also not
                            // exceed the block count plus eight per remaining header byte, which
                            // rejects totals too large for the bytes that would describe them.
                            if (total > f.Blocs.Count + l.Reste * 8L)
                                throw new InvalidDataException("Archive 7z abîmée (en-tête trop court).");
                            prop = l.Octet();
                        }
                        // Sizes are stored for all but the last file of each block. Without a 0x09
                        // record each block gives one size only.
                        bool taillesLues = prop == 0x09;
                        foreach (Bloc b in f.Blocs)
                        {
                            if (b.Flux == 0) continue;
                            // The last file gets what remains of the block output. For example, a
                            // 1000-byte block cut into three files with stored sizes 200 and 300
                            // gives 200, 300 and 500.
                            long derniere = 0;
                            if (taillesLues)
                            {
                                for (int i = 1; i < b.Flux; i++)
                                {
                                    long t = l.Nombre();
                                    f.TaillesFichiers.Add(t);
                                    derniere += t;
                                }
                            }
                            f.TaillesFichiers.Add(TailleSortie(b) - derniere);
                        }
                        if (taillesLues) prop = l.Octet();
                        int avecCrc = 0;
                        // Digests are stored only for files not already covered by a block CRC,
                        // that is every file except the single file of a block whose CRC is known.
                        // A one-file block with a known CRC plus a three-file block gives avecCrc
                        // = 3.
                        foreach (Bloc b in f.Blocs) if (b.Flux != 1 || !b.CrcConnu) avecCrc += b.Flux;
                        bool[] conn = null; uint[] lesCrc = null;
                        // Only 0x0A is used among the remaining records; the others are skipped by
                        // their size.
                        for (; prop != 0; prop = l.Octet())
                        {
                            if (prop == 0x0A) LireCrc(l, avecCrc, out conn, out lesCrc);
                            else l.Sauter(l.Nombre());
                        }
                        // le CRC des fichiers manquants vient des blocs
                        int lu = 0;
                        // Builds one CRC slot per file in block order. Single-file blocks with a
                        // known CRC take the block CRC; other files take the next digest, indexed
                        // by lu.
                        foreach (Bloc b in f.Blocs)
                        {
                            if (b.Flux == 1 && b.CrcConnu)
                            {
                                f.CrcFichiersConnus.Add(true);
                                f.CrcFichiers.Add(b.Crc);
                            }
                            else
                            {
                                for (int i = 0; i < b.Flux; i++)
                                {
                                    // With no 0x0A record the arrays stay null and these files get
                                    // no known CRC.
                                    f.CrcFichiersConnus.Add(conn != null && conn[lu]);
                                    f.CrcFichiers.Add(lesCrc != null ? lesCrc[lu] : 0);
                                    lu++;
                                }
                            }
                        }
                        break;
                    }
                    default:
                        throw new InvalidDataException("En-tête 7z inconnu (flux " + morceau + ").");
                }
            }

            // Reached when the streams record had no substream section.
            if (f.TaillesFichiers.Count == 0)
            {
                foreach (Bloc b in f.Blocs)
                {
                    f.TaillesFichiers.Add(TailleSortie(b));
                    f.CrcFichiersConnus.Add(b.CrcConnu);
                    f.CrcFichiers.Add(b.Crc);
                }
            }
            return f;
        }

        /// <summary>
        /// Reads one folder's coder list, then steps over its bind pairs and packed-stream indices
        /// without keeping them.
        /// </summary>
        private static Bloc LireBloc(Lecteur l)
        {
            Bloc b = new Bloc();
            int nombre = l.Compte();
            int entrees = 0, sorties = 0;
            for (int i = 0; i < nombre; i++)
            {
                // The low four bits give the id length, 0x10 announces explicit input and output
                // counts, 0x20 announces properties, and 0x80 is refused.
                int flags = l.Octet();
                Codeur c = new Codeur();
                c.Id = l.Octets(flags & 15);
                if ((flags & 0x10) != 0)
                {
                    c.Entrees = l.Compte();
                    c.Sorties = l.Compte();
                }
                if ((flags & 0x20) != 0) c.Proprietes = l.Octets((int)l.Nombre());
                if ((flags & 0x80) != 0)
                    throw new InvalidDataException("Archive 7z non prise en charge (codeurs).");
                entrees += c.Entrees;
                sorties += c.Sorties;
                b.Codeurs.Add(c);
            }
            // A block has one bind pair, two numbers each, per coder output minus one.
            for (int i = 0; i < sorties - 1; i++) { l.Nombre(); l.Nombre(); }
            // Inputs not fed by a bind pair come from packed streams; their indices are stored
            // only when there is more than one.
            int entreesPacks = entrees - (sorties - 1);
            if (entreesPacks > 1) for (int i = 0; i < entreesPacks; i++) l.Nombre();
            return b;
        }

        /// <summary>
        /// The last size read for a block is its final output size, which matches the single-coder
        /// blocks DecoderBloc accepts.
        /// </summary>
        private static long TailleSortie(Bloc b)
        {
            return b.Tailles[b.Tailles.Count - 1];
        }

        /// <summary>
        /// A nonzero first byte means every item has a CRC. Otherwise a bit vector says which do,
        /// and only those get a little-endian 32-bit value.
        /// </summary>
        private static void LireCrc(Lecteur l, int n, out bool[] connus, out uint[] crc)
        {
            connus = l.Octet() != 0 ? Tous(n) : l.Bits(n);
            crc = new uint[n];
            for (int i = 0; i < n; i++) if (connus[i]) crc[i] = l.UInt32();
        }

        /// <summary>
        /// Builds the all-known vector used when the CRC record sets its all-defined byte.
        /// </summary>
        private static bool[] Tous(int n)
        {
            bool[] t = new bool[n];
            for (int i = 0; i < n; i++) t[i] = true;
            return t;
        }

        /// <summary>
        /// Reads the file list: a count, then property records, each with an id and a size, until
        /// id 0. After each record the reader jumps to that record's declared end, so unknown
        /// records are skipped and partly read ones cannot misalign the next.
        /// </summary>
        private static List<Entree> LireFichiers(Lecteur l)
        {
            int n = l.Compte();
            List<Entree> entrees = new List<Entree>();
            for (int i = 0; i < n; i++) entrees.Add(new Entree());
            // Defaults to all false, so without a 0x0E record every entry carries data.
            bool[] sansFlux = new bool[n];
            bool[] fichiersVides = null;
            while (true)
            {
                int prop = l.Octet();
                if (prop == 0) break;
                long taille = l.Nombre();
                // The end position is computed before the body is read so that the jump below
                // lands on the next record whatever was consumed.
                int fin = l.Position + (int)taille;
                switch (prop)
                {
                    case 0x0E:                                         // sans flux : dossiers et fichiers vides
                        sansFlux = l.Bits(n);
                        break;
                    case 0x0F:                                         // fichiers vides
                    {
                        int nv = 0;
                        // The empty file flags cover only entries marked as having no stream, so
                        // their count comes from the 0x0E vector.
                        foreach (bool v in sansFlux) if (v) nv++;
                        // Bit j of this vector belongs to the j-th entry without a stream, not to
                        // the j-th entry overall.
                        fichiersVides = l.Bits(nv);
                        break;
                    }
                    case 0x11:                                         // noms
                        // Names are accepted only when stored inline; a nonzero external flag is
                        // refused.
                        if (l.Octet() != 0) throw new InvalidDataException("Archive 7z non prise en charge (noms externes).");
                        for (int i = 0; i < n; i++)
                        {
                            // Each name is UTF-16 little-endian code units up to a zero unit.
                            // Units are appended one by one, so surrogate pairs pass through as
                            // they are.
                            StringBuilder nom = new StringBuilder();
                            int c;
                            while ((c = l.Octet() | (l.Octet() << 8)) != 0) nom.Append((char)c);
                            entrees[i].Nom = nom.ToString();
                        }
                        break;
                }
                l.Position = fin;                                      // le reste, sans les lire
            }
            // j walks the empty-file vector in step with the stream-less entries. With sansFlux
            // false, true, true, the second and third entries read fichiersVides[0] and [1].
            int j = 0;
            for (int i = 0; i < n; i++)
            {
                entrees[i].SansFlux = sansFlux[i];
                if (sansFlux[i])
                {
                    entrees[i].Vide = fichiersVides != null && fichiersVides[j];
                    j++;
                }
            }
            return entrees;
        }

        /// <summary>
        /// Maps an archive name to a path under the extraction folder. Both slash kinds become the
        /// local separator, leading separators are dropped and invalid path characters become
        /// underscores. The resolved path must be the folder itself or lie inside it, or the entry
        /// is refused.
        /// </summary>
        private static string Chemin(string dossier, string nom)
        {
            string s = nom.Replace('/', '\\').Replace('\\', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
            foreach (char c in Path.GetInvalidPathChars()) s = s.Replace(c, '_');
            string cible = Path.GetFullPath(Path.Combine(dossier, s));
            string racine = cible.TrimEnd(Path.DirectorySeparatorChar);
            // A name resolving to the folder itself, such as an empty name, returns the folder
            // unchanged; comparisons ignore case.
            if (String.Equals(racine, dossier.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                return dossier;
            // The separator appended before the prefix test keeps a sibling folder whose name
            // merely starts with the same text from matching. A name like ../x resolves outside
            // and throws.
            if (!cible.StartsWith(dossier.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Nom de fichier refusé dans l'archive : " + nom);
            return cible;
        }

        // ===================================================== décodage et écriture

        private static void Ecrire(Stream f, Flux flux, List<Entree> entrees, string dossier)
        {
            // dossiers et fichiers vides d'abord
            List<Entree> fichiers = new List<Entree>();
            // Stream-less entries are created first: an empty file with its parent folder when
            // Vide is set, otherwise a directory. Entries with data are kept in order to pair with
            // the stream file sizes.
            foreach (Entree e in entrees)
            {
                if (!e.SansFlux) { fichiers.Add(e); continue; }
                string cible = Chemin(dossier, e.Nom);
                if (e.Vide)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(cible));
                    File.WriteAllBytes(cible, new byte[0]);
                }
                else Directory.CreateDirectory(cible);
            }
            // An archive with no data-carrying entry needs no stream description at all.
            if (fichiers.Count == 0) return;
            // Per-file sizes from the streams record must pair one-to-one, in order, with the
            // entries that carry data.
            if (flux == null || flux.TaillesFichiers.Count != fichiers.Count)
                throw new InvalidDataException("Archive 7z abîmée (fichiers).");

            // lu is the running file index across blocks, so each block takes the next Flux
            // entries from fichiers and from the parallel size and CRC lists.
            int lu = 0;
            for (int bloc = 0; bloc < flux.Blocs.Count; bloc++)
            {
                int nb = flux.Blocs[bloc].Flux;
                if (nb == 0) continue;
                // Each block gets its own splitter. Terminer checks the last file and creates any
                // files not yet reached, and disposal closes an open file if decoding throws.
                using (Repartiteur sortie = new Repartiteur())
                {
                    for (int i = 0; i < nb; i++)
                    {
                        sortie.Ajouter(Chemin(dossier, fichiers[lu].Nom), flux.TaillesFichiers[lu],
                                       flux.CrcFichiersConnus[lu], flux.CrcFichiers[lu]);
                        lu++;
                    }
                    DecoderBloc(f, flux, bloc, sortie);
                    sortie.Terminer();
                }
            }
        }

        /// <summary>
        /// Decodes one block of s straight into sortie, which is a memory stream for a packed
        /// header or a splitter for files. Only a single coder with one input and one output is
        /// handled.
        /// </summary>
        private static void DecoderBloc(Stream f, Flux s, int numero, Stream sortie)
        {
            Bloc b = s.Blocs[numero];
            if (b.Codeurs.Count != 1 || b.Codeurs[0].Entrees != 1 || b.Codeurs[0].Sorties != 1)
                throw new InvalidDataException(
                    "Archive 7z non prise en charge (plusieurs méthodes enchaînées). Installez 7-Zip.");
            // Packed data of block numero starts after the start header, DebutPack and the packed
            // streams of all earlier blocks. For example, DebutPack 0 with pack sizes 500 and 300
            // puts block 2 at offset 832.
            long debut = 32 + s.DebutPack;
            for (int i = 0; i < numero; i++) debut += s.TaillesPack[i];
            long taillePack = s.TaillesPack[numero];
            long taille = TailleSortie(b);

            f.Position = debut;
            // The Entrant limits reads to this block's packed size, so a decoder cannot read into
            // the next block.
            Entrant entree = new Entrant(f, taillePack);
            byte[] id = b.Codeurs[0].Id;
            byte[] props = b.Codeurs[0].Proprietes;

            if (id.Length == 1 && id[0] == 0x00)                       // copie
            {
                byte[] buffer = new byte[65536];
                // Copy method: the output size equals the stored size, and running out of packed
                // bytes first is an error.
                long reste = taille;
                while (reste > 0)
                {
                    int n = entree.Lire(buffer, (int)Math.Min(buffer.Length, reste));
                    if (n <= 0) throw new InvalidDataException("Archive 7z abîmée (données manquantes).");
                    sortie.Write(buffer, 0, n);
                    reste -= n;
                }
            }
            else if (id.Length == 3 && id[0] == 0x03 && id[1] == 0x01 && id[2] == 0x01)   // LZMA
            {
                if (props == null || props.Length < 5) throw new InvalidDataException("Archive 7z abîmée (LZMA).");
                // LZMA properties are one byte for lc, lp and pb, then a little-endian 32-bit
                // dictionary size.
                uint dico = BitConverter.ToUInt32(props, 1);
                Lzma lzma = new Lzma(new Fenetre(dico, sortie, taille));
                lzma.Proprietes(props[0]);
                lzma.Reinitialiser();
                lzma.Plage.Commencer(entree);
                // Decodes exactly the declared output size; no end marker is expected.
                lzma.Decoder(taille);
                // Writes out the bytes still held in the window since its last wrap.
                lzma.Window.Vider();
            }
            else if (id.Length == 1 && id[0] == 0x21)                  // LZMA2
            {
                // The single property byte encodes the dictionary size; values above 40 are
                // refused.
                if (props == null || props.Length < 1 || props[0] > 40)
                    throw new InvalidDataException("Archive 7z abîmée (LZMA2).");
                // Sizes are 2 or 3 times a power of two. For example, 18 gives 2<<20 (2 MiB), 19
                // gives 3<<20 (3 MiB), and 40 means the largest value.
                uint dico = props[0] == 40 ? uint.MaxValue
                    : (uint)((2 | (props[0] & 1)) << (props[0] / 2 + 11));
                // Fenetre caps its allocation, so a huge dictionary still costs at most the output
                // size or 1 GiB.
                Lzma2(entree, new Fenetre(dico, sortie, taille), taille);
            }
            else
                throw new InvalidDataException(
                    "Archive 7z non prise en charge (méthode de compression). Installez 7-Zip.");
        }

        // ===================================================== LZMA2

        private static void Lzma2(Entrant e, Fenetre fen, long tailleOut)
        {
            // One LZMA decoder is shared by all chunks, so state and probabilities carry over
            // unless a chunk asks for a reset.
            Lzma lzma = new Lzma(fen);
            // Records whether a properties byte has been seen; the first LZMA chunk must supply
            // one.
            bool props = false;
            while (true)
            {
                // Control byte: 0 ends the stream, 1 and 2 are stored chunks, and 0x80 and above
                // are LZMA chunks; 3 to 0x7F are refused.
                int c = e.Octet();
                if (c == 0) break;
                if (c == 1 || c == 2)                                  // copie sans compression
                {
                    // Control 1 also resets the dictionary, while control 2 keeps it.
                    if (c == 1) fen.Reinitialiser();
                    // The stored size is a big-endian 16-bit value plus one, so 1 to 65536 bytes.
                    // They are copied through the window so later matches can reach them.
                    int taille = ((e.Octet() << 8) | e.Octet()) + 1;
                    for (int i = 0; i < taille; i++) fen.Mettre((byte)e.Octet());
                    continue;
                }
                if (c < 0x80) throw new InvalidDataException("Archive 7z abîmée (LZMA2).");
                // The five low bits of the control byte plus two more bytes give the unpacked size
                // minus one, up to 2 MiB. The next two bytes give the packed size minus one.
                long taillePacket = ((c & 31) << 16) + (e.Octet() << 8) + e.Octet() + 1;
                int tailleEntree = (e.Octet() << 8) + e.Octet() + 1;
                // Mode 0 continues everything, 1 resets state, 2 also reads new properties and 3
                // also resets the dictionary. For example, control 0xE0 gives mode 3.
                int mode = (c >> 5) & 3;
                if (mode == 3) fen.Reinitialiser();
                if (mode >= 2)
                {
                    lzma.Proprietes(e.Octet());
                    props = true;
                }
                if (!props) throw new InvalidDataException("Archive 7z abîmée (LZMA2).");
                // Reinitialiser fills the literal table that Proprietes allocates, so the props
                // check above guarantees Proprietes ran first.
                if (mode >= 1) lzma.Reinitialiser();
                // The whole packed chunk is read into memory, so its range decoder cannot read
                // beyond the chunk.
                byte[] chunk = new byte[tailleEntree];
                if (e.Lire(chunk, tailleEntree) != tailleEntree)
                    throw new InvalidDataException("Archive 7z abîmée (données manquantes).");
                // Each LZMA chunk starts a fresh range decoder, which consumes its own five init
                // bytes.
                lzma.Plage.Commencer(new Entrant(new MemoryStream(chunk), tailleEntree));
                lzma.Decoder(taillePacket);
            }
            fen.Vider();
        }

        /// <summary>
        /// Reads exactly n bytes, looping over short reads; hitting the end of the stream first is
        /// an error.
        /// </summary>
        private static byte[] Lire(Stream f, int n)
        {
            byte[] b = new byte[n];
            int total = 0;
            while (total < n)
            {
                int lu = f.Read(b, total, n - total);
                if (lu <= 0) throw new InvalidDataException("Archive 7z incomplète.");
                total += lu;
            }
            return b;
        }

        // ===================================================== fenêtre (dictionnaire) LZMA

        private class Fenetre
        {
            /// <summary>
            /// Circular dictionary. Bytes reach the output only when the buffer wraps or when Vider
            /// runs.
            /// </summary>
            private readonly byte[] buf;
            /// <summary>
            /// Next write index in buf.
            /// </summary>
            private int pos;
            /// <summary>
            /// Start of the bytes in buf not yet written to the output.
            /// </summary>
            private int vide;
            /// <summary>
            /// Set once the buffer has wrapped, meaning every slot holds history.
            /// </summary>
            private bool plein;
            private readonly Stream sortie;
            /// <summary>
            /// Bytes put since the last reset. It drives the position-dependent contexts and bounds
            /// match distances.
            /// </summary>
            public long Total;

            public Fenetre(uint dico, Stream sortie, long tailleOut)
            {
                // la fenêtre ne dépasse pas ce qui reste à écrire
                long n = Math.Max(4096, Math.Min(Math.Min(dico, tailleOut), 1L << 30));
                buf = new byte[n];
                this.sortie = sortie;
            }

            /// <summary>
            /// Clears the history count and the wrapped flag so no match can reach earlier data.
            /// pos and unwritten bytes stay, so nothing decoded is lost.
            /// </summary>
            public void Reinitialiser() { Total = 0; plein = false; }

            /// <summary>
            /// When the write index reaches the end, the unwritten bytes from vide to the end are
            /// flushed and writing restarts at the front.
            /// </summary>
            public void Mettre(byte b)
            {
                buf[pos++] = b;
                Total++;
                if (pos == buf.Length)
                {
                    sortie.Write(buf, vide, pos - vide);
                    pos = 0; vide = 0; plein = true;
                }
            }

            /// <summary>
            /// Distance 1 is the most recent byte. With pos 0 after a wrap, p becomes buf.Length -
            /// 1.
            /// </summary>
            public byte Lire(uint dist)
            {
                long p = pos - dist;
                if (p < 0) p += buf.Length;
                return buf[p];
            }

            /// <summary>
            /// A distance is valid only if it reaches no further than the bytes held and the bytes
            /// decoded since the last reset.
            /// </summary>
            public bool Distance(uint dist)
            {
                return dist <= (plein ? buf.Length : pos) && dist <= Total;
            }

            /// <summary>
            /// Copies byte by byte through Mettre, so a match longer than its distance repeats
            /// freshly written bytes. For example, distance 1 and length 4 after "a" gives "aaaa".
            /// </summary>
            public void Copier(uint dist, int longueur)
            {
                long p = pos - dist;
                if (p < 0) p += buf.Length;
                while (longueur-- > 0)
                {
                    byte b = buf[p++];
                    if (p == buf.Length) p = 0;
                    Mettre(b);
                }
            }

            /// <summary>
            /// Writes the unwritten bytes without moving pos, so history stays for later matches.
            /// </summary>
            public void Vider()
            {
                if (pos > vide) sortie.Write(buf, vide, pos - vide);
                vide = pos;
            }
        }

        // ===================================================== entrée, repartition des fichiers

        private class Repartiteur : Stream
        {
            // Le decodeur ecrit le dossier comme un seul flot : les fichiers y sont
            // ranges l'un apres l'autre. Ce flot les decoupe et ecrit chacun
            // dans son fichier.

            private class Cible
            {
                public string Chemin;
                public long Taille;
                public bool CrcConnu;
                public uint Crc;
            }

            /// <summary>
            /// Files of the current block in stream order. index points at the file being written
            /// and is -1 before the first.
            /// </summary>
            private readonly List<Cible> cibles = new List<Cible>();
            private int index = -1;
            private FileStream courant;
            /// <summary>
            /// Bytes still expected for the current file.
            /// </summary>
            private long reste;
            /// <summary>
            /// Running CRC of the current file, finished with Crc32.Fin when the file closes.
            /// </summary>
            private uint crc;

            public void Ajouter(string chemin, long taille, bool crcConnu, uint crc)
            {
                Cible c = new Cible();
                c.Chemin = chemin; c.Taille = taille; c.CrcConnu = crcConnu; c.Crc = crc;
                cibles.Add(c);
            }

            /// <summary>
            /// Closes the current file and opens the next. Zero-size files are created and closed
            /// at once, so the loop stops at the first file expecting data or after the last.
            /// </summary>
            private void Suivant()
            {
                Fermer();
                while (index + 1 < cibles.Count)
                {
                    index++;
                    Cible c = cibles[index];
                    Directory.CreateDirectory(Path.GetDirectoryName(c.Chemin));
                    courant = new FileStream(c.Chemin, FileMode.Create, FileAccess.Write, FileShare.None, 65536);
                    reste = c.Taille;
                    crc = Crc32.Debut;
                    if (reste > 0) return;
                    // un fichier vide de plus
                    Fermer();
                }
            }

            /// <summary>
            /// The CRC is checked after the file is closed, so a mismatch leaves the written file
            /// on disk and stops extraction with an error.
            /// </summary>
            private void Fermer()
            {
                if (courant == null) return;
                courant.Dispose(); courant = null;
                Cible c = cibles[index];
                if (c.CrcConnu && Crc32.Fin(crc) != c.Crc)
                    throw new InvalidDataException("Fichier abîmé dans l'archive (CRC) : " + Path.GetFileName(c.Chemin));
            }

            /// <summary>
            /// Splits each write at file boundaries. For example, files of 3 and 5 bytes receiving
            /// one 8-byte write get 3 then 5, and the second file opens when reste reaches zero.
            /// </summary>
            public override void Write(byte[] buffer, int offset, int count)
            {
                while (count > 0)
                {
                    if (courant == null || reste == 0) Suivant();
                    // Data arriving after the last file is full means the block is larger than its
                    // listed files.
                    if (courant == null) throw new InvalidDataException("Archive 7z abîmée (trop de données).");
                    int n = (int)Math.Min(reste, count);
                    courant.Write(buffer, offset, n);
                    crc = Crc32.Ajouter(crc, buffer, offset, n);
                    reste -= n; offset += n; count -= n;
                }
            }

            /// <summary>
            /// Called after the block decodes. The current file must be complete; files not yet
            /// reached are then opened through Suivant, and the last one opened is closed and
            /// checked.
            /// </summary>
            public void Terminer()
            {
                if (courant != null && reste != 0) throw new InvalidDataException("Archive 7z abîmée (données manquantes).");
                Fermer();
                while (index + 1 < cibles.Count) Suivant();
                Fermer();
            }

            /// <summary>
            /// Closes an open file without the CRC check, for the case where decoding failed.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (courant != null) { courant.Dispose(); courant = null; }
                base.Dispose(disposing);
            }

            public override bool CanRead { get { return false; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return true; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override void Flush() { }
            public override int Read(byte[] b, int o, int c) { throw new NotSupportedException(); }
            public override long Seek(long o, SeekOrigin s) { throw new NotSupportedException(); }
            public override void SetLength(long v) { throw new NotSupportedException(); }
        }

        // ===================================================== source d'un flux codé

        private class Entrant
        {
            // Une tranche du flux des donnees codees, limitee a la taille attendue.
            private readonly Stream s;
            /// <summary>
            /// Data is pulled from the underlying stream in pieces of up to 64 KiB.
            /// </summary>
            private readonly byte[] buf = new byte[65536];
            /// <summary>
            /// Bytes of the slice not yet taken from the underlying stream.
            /// </summary>
            private long reste;
            /// <summary>
            /// i is the next unread index in buf, and n is the count of valid bytes there.
            /// </summary>
            private int i, n;

            public Entrant(Stream s, long taille) { this.s = s; reste = taille; }

            /// <summary>
            /// Refills the buffer when it is empty. Reaching the slice limit or the stream end is
            /// an error, so a decoder never reads past its slice.
            /// </summary>
            public int Octet()
            {
                if (i == n)
                {
                    int prochain = (int)Math.Min(buf.Length, reste);
                    if (prochain <= 0) throw new InvalidDataException("Archive 7z abîmée (fin inattendue).");
                    n = s.Read(buf, 0, prochain);
                    if (n <= 0) throw new InvalidDataException("Archive 7z abîmée (fin inattendue).");
                    reste -= n; i = 0;
                }
                return buf[i++];
            }

            /// <summary>
            /// Drains buffered bytes first, then reads directly into dest. Unlike Octet, it returns
            /// a short count instead of throwing, and callers compare it with what they asked for.
            /// </summary>
            public int Lire(byte[] dest, int count)
            {
                int total = 0;
                while (total < count)
                {
                    if (i < n)
                    {
                        int k = Math.Min(n - i, count - total);
                        Buffer.BlockCopy(buf, i, dest, total, k);
                        i += k; total += k;
                        continue;
                    }
                    int demande = (int)Math.Min(count - total, reste);
                    if (demande <= 0) break;
                    int lu = s.Read(dest, total, demande);
                    if (lu <= 0) break;
                    reste -= lu;
                    total += lu;
                }
                return total;
            }
        }

        // ===================================================== décodage LZMA

        private class Plage
        {
            /// <summary>
            /// State of the range decoder; code stays below range while decoding.
            /// </summary>
            private uint range, code;
            private Entrant e;

            /// <summary>
            /// There are five init bytes: a zero byte, then four big-endian bytes loaded into code.
            /// </summary>
            public void Commencer(Entrant entree)
            {
                e = entree;
                range = 0xFFFFFFFF; code = 0;
                if (e.Octet() != 0) throw new InvalidDataException("Archive 7z abîmée (LZMA).");
                for (int i = 0; i < 4; i++) code = (code << 8) | (uint)e.Octet();
                if (code == range) throw new InvalidDataException("Archive 7z abîmée (LZMA).");
            }

            /// <summary>
            /// Decodes one bit using an 11-bit probability of zero: the bound splits range in that
            /// proportion. The probability then moves 1/32 of the way toward the decoded bit; prob
            /// 1024 becomes 1056 after a 0 and 992 after a 1.
            /// </summary>
            public int Bit(ushort[] p, int i)
            {
                uint prob = p[i];
                uint bornes = (range >> 11) * prob;
                int bit;
                if (code < bornes)
                {
                    range = bornes;
                    p[i] = (ushort)(prob + ((2048 - prob) >> 5));
                    bit = 0;
                }
                else
                {
                    range -= bornes; code -= bornes;
                    p[i] = (ushort)(prob - (prob >> 5));
                    bit = 1;
                }
                // Keeps range at least 2^24 by shifting in one more input byte.
                if (range < (1 << 24)) { range <<= 8; code = (code << 8) | (uint)e.Octet(); }
                return bit;
            }

            /// <summary>
            /// Decodes n equally likely bits without a model. t is all ones when code went below
            /// zero, in which case that step is undone and the bit is 0; otherwise the bit is 1.
            /// </summary>
            public uint Directs(int n)
            {
                uint r = 0;
                for (; n > 0; n--)
                {
                    range >>= 1;
                    code -= range;
                    uint t = 0 - (code >> 31);
                    code += range & t;
                    if (code == range) throw new InvalidDataException("Archive 7z abîmée (LZMA).");
                    r = (r << 1) + (t + 1);
                    if (range < (1 << 24)) { range <<= 8; code = (code << 8) | (uint)e.Octet(); }
                }
                return r;
            }

            /// <summary>
            /// Reads bits most significant first down a binary tree rooted at base_ + 1. m carries
            /// a leading 1 that is removed at the end, so 3 bits give 0 to 7.
            /// </summary>
            public int Arbre(ushort[] p, int base_, int bits)
            {
                int m = 1;
                for (int i = 0; i < bits; i++) m = (m << 1) | Bit(p, base_ + m);
                return m - (1 << bits);
            }

            /// <summary>
            /// Same tree walk, but the bits are assembled least significant first; used for the low
            /// bits of distances and for alignment.
            /// </summary>
            public int ArbreInverse(ushort[] p, int base_, int bits)
            {
                int m = 1, sym = 0;
                for (int i = 0; i < bits; i++)
                {
                    int bit = Bit(p, base_ + m);
                    m <<= 1; m += bit;
                    sym |= bit << i;
                }
                return sym;
            }
        }

        private class Longueur
        {
            /// <summary>
            /// Layout of p: two choice bits, then 16 low trees of 8 probabilities, 16 middle trees
            /// of 8, then one shared high tree of 256.
            /// </summary>
            private const int Bas = 2, Milieu = 2 + 128, Haut = 2 + 128 + 128;
            private readonly ushort[] p = new ushort[2 + 256 + 256];

            public void Init()
            {
                for (int i = 0; i < p.Length; i++) p[i] = 1024;
            }

            /// <summary>
            /// Lengths 0 to 7 come from a low tree chosen by posState, 8 to 15 from a middle tree,
            /// and 16 to 271 from the shared 8-bit tree. Callers add 2, giving match lengths 2 to
            /// 273.
            /// </summary>
            public int Decoder(Plage r, int posState)
            {
                if (r.Bit(p, 0) == 0) return r.Arbre(p, Bas + posState * 8, 3);
                if (r.Bit(p, 1) == 0) return 8 + r.Arbre(p, Milieu + posState * 8, 3);
                return 16 + r.Arbre(p, Haut, 8);
            }
        }

        private class Lzma
        {
            public readonly Plage Plage = new Plage();
            public readonly Fenetre Window;
            private int lc, lp, pb;
            private ushort[] litteraux;
            /// <summary>
            /// The last four match distances, stored minus one; calls into Fenetre add 1.
            /// </summary>
            private uint rep0, rep1, rep2, rep3;
            /// <summary>
            /// State 0 to 11 sums up recent literals and matches. Below 7, the previous item was a
            /// literal.
            /// </summary>
            private int etat;
            /// <summary>
            /// Probabilities indexed by state times 16 plus posState.
            /// </summary>
            private readonly ushort[] estMatch = new ushort[12 * 16];
            private readonly ushort[] estRep = new ushort[12];
            private readonly ushort[] estRepG0 = new ushort[12];
            private readonly ushort[] estRepG1 = new ushort[12];
            private readonly ushort[] estRepG2 = new ushort[12];
            private readonly ushort[] estRep0Long = new ushort[12 * 16];
            private readonly ushort[] posSlot = new ushort[4 * 64];
            private readonly ushort[] posDecodeurs = new ushort[1 + 114];
            private readonly ushort[] alignement = new ushort[16];
            private readonly Longueur longueur = new Longueur(), longueurRep = new Longueur();

            public Lzma(Fenetre f) { Window = f; }

            /// <summary>
            /// The byte is (pb * 5 + lp) * 9 + lc. For example, 93 gives lc 3, lp 0 and pb 2, with
            /// a literal table of 0x300 &lt;&lt; 3 = 6144 probabilities. The table is reallocated
            /// here, so Reinitialiser must follow.
            /// </summary>
            public void Proprietes(int d)
            {
                if (d >= 9 * 5 * 5) throw new InvalidDataException("Archive 7z abîmée (LZMA).");
                lc = d % 9; d /= 9;
                lp = d % 5; pb = d / 5;
                litteraux = new ushort[0x300 << (lc + lp)];
            }

            /// <summary>
            /// Sets every probability back to half (1024 of 2048) and clears the repeat distances
            /// and the state.
            /// </summary>
            public void Reinitialiser()
            {
                for (int i = 0; i < litteraux.Length; i++) litteraux[i] = 1024;
                foreach (ushort[] t in new[] { estMatch, estRep, estRepG0, estRepG1, estRepG2,
                    estRep0Long, posSlot, posDecodeurs, alignement })
                    for (int i = 0; i < t.Length; i++) t[i] = 1024;
                longueur.Init(); longueurRep.Init();
                rep0 = rep1 = rep2 = rep3 = 0;
                etat = 0;
            }

            private void Litteral()
            {
                // The previous byte counts as zero at the start of a stream.
                uint octetPrec = Window.Total > 0 ? Window.Lire(1) : 0u;
                // Picks one of 2^(lc+lp) subtables of 0x300 from the low lp bits of the position
                // and the high lc bits of the previous byte. With lc 3, lp 0 and previous byte
                // 0xA5, the subtable is 5, starting at 3840.
                int sous = (int)(((Window.Total & ((1 << lp) - 1)) << lc) + (octetPrec >> (8 - lc)));
                int debut = 0x300 * sous;
                int symbole = 1;
                // After a match, the byte at distance rep0 guides decoding through two extra
                // probability sets while the decoded bits agree with it. After the first
                // difference, the plain tree finishes the byte.
                if (etat >= 7)
                {
                    uint matche = Window.Lire(rep0 + 1);
                    do
                    {
                        int bitM = (int)(matche >> 7) & 1;
                        matche <<= 1;
                        int bit = Plage.Bit(litteraux, debut + ((1 + bitM) << 8) + symbole);
                        symbole = (symbole << 1) | bit;
                        if (bitM != bit) break;
                    } while (symbole < 0x100);
                }
                while (symbole < 0x100)
                    symbole = (symbole << 1) | Plage.Bit(litteraux, debut + symbole);
                Window.Mettre((byte)(symbole - 0x100));
            }

            /// <summary>
            /// The slot comes from one of four 6-bit trees, chosen by length: 0, 1, 2, or 3 and
            /// above. Slots 0 to 3 are the distance itself; higher slots give a base value plus
            /// extra bits.
            /// </summary>
            private uint Distance(int len)
            {
                int etatLongueur = len > 3 ? 3 : len;
                int slot = Plage.Arbre(posSlot, etatLongueur << 6, 6);
                if (slot < 4) return (uint)slot;
                int bits = (slot >> 1) - 1;
                // For example, slot 9 gives bits 3 and base (2|1) << 3 = 24, plus 3 reverse-tree
                // bits read from posDecodeurs at offset 24 - 9.
                uint d = (uint)((2 | (slot & 1)) << bits);
                if (slot < 14)
                    d += (uint)Plage.ArbreInverse(posDecodeurs, (int)d - slot, bits);
                else
                {
                    // From slot 14 up, all but the low four extra bits are direct bits, and the
                    // low four come from the alignment tree. Slot 20 gives 1024 plus 5 direct bits
                    // shifted left by 4, plus 4 aligned bits.
                    d += Plage.Directs(bits - 4) << 4;
                    d += (uint)Plage.ArbreInverse(alignement, 0, 4);
                }
                return d;
            }

            /// <summary>
            /// reste counts the output bytes still due for this call; decoding stops exactly when
            /// it reaches zero.
            /// </summary>
            public void Decoder(long reste)
            {
                int masquePos = (1 << pb) - 1;
                while (reste > 0)
                {
                    // posState is the low pb bits of the output position.
                    int posState = (int)(Window.Total & masquePos);
                    if (Plage.Bit(estMatch, (etat << 4) + posState) == 0)
                    {
                        Litteral();
                        // State after a literal: 7 becomes 4, 10 becomes 4, and 2 becomes 0.
                        etat = etat < 4 ? 0 : etat < 10 ? etat - 3 : etat - 6;
                        reste--;
                        continue;
                    }
                    uint dist;
                    int len;
                    if (Plage.Bit(estRep, etat) != 0)
                    {
                        // A repeat match needs at least one decoded byte since the last reset.
                        if (Window.Total == 0) throw new InvalidDataException("Archive 7z abîmée (LZMA).");
                        // estRepG0 equal to 0 selects rep0. Then estRep0Long equal to 0 means a
                        // single byte at that distance.
                        if (Plage.Bit(estRepG0, etat) == 0)
                        {
                            if (Plage.Bit(estRep0Long, (etat << 4) + posState) == 0)
                            {
                                // un seul octet, copie a la distance rep0
                                etat = etat < 7 ? 9 : 11;
                                Window.Mettre(Window.Lire(rep0 + 1));
                                reste--;
                                continue;
                            }
                        }
                        else
                        {
                            // Takes rep1, rep2 or rep3, moves the chosen distance to the front and
                            // shifts the others back.
                            if (Plage.Bit(estRepG1, etat) == 0) dist = rep1;
                            else
                            {
                                if (Plage.Bit(estRepG2, etat) == 0) dist = rep2;
                                else { dist = rep3; rep3 = rep2; }
                                rep2 = rep1;
                            }
                            rep1 = rep0; rep0 = dist;
                        }
                        len = longueurRep.Decoder(Plage, posState);
                        etat = etat < 7 ? 8 : 11;
                    }
                    else
                    {
                        // New match: distances shift back, and rep0 receives the newly decoded
                        // distance.
                        rep3 = rep2; rep2 = rep1; rep1 = rep0;
                        len = longueur.Decoder(Plage, posState);
                        etat = etat < 7 ? 7 : 10;
                        rep0 = Distance(len);
                        // A distance of all ones is the LZMA end marker; here the block size is
                        // known, so the marker is refused.
                        if (rep0 == 0xFFFFFFFF) throw new InvalidDataException("Archive 7z abîmée (fin LZMA inattendue).");
                        if (!Window.Distance(rep0 + 1)) throw new InvalidDataException("Archive 7z abîmée (LZMA, distance).");
                    }
                    len += 2;
                    // A match may not produce more bytes than are still due.
                    if (len > reste) throw new InvalidDataException("Archive 7z abîmée (LZMA, longueur).");
                    Window.Copier(rep0 + 1, len);
                    reste -= len;
                }
            }
        }

        // ===================================================== lecture en mémoire

        private class Lecteur
        {
            private readonly byte[] d;
            /// <summary>
            /// Read position, also set directly by LireFichiers to jump over records.
            /// </summary>
            public int Position;

            public Lecteur(byte[] d) { this.d = d; }

            public int Reste { get { return d.Length - Position; } }

            /// <summary>
            /// Reads a number and refuses any value above eight per remaining byte, since every
            /// list it counts needs at least one bit per item. This ties allocation sizes to the
            /// header size.
            /// </summary>
            public int Compte()
            {
                long n = Nombre();
                if (n < 0 || n > int.MaxValue || n > (d.Length - Position) * 8L)
                    throw new InvalidDataException("Archive 7z abîmée (en-tête trop court).");
                return (int)n;
            }

            public int Octet()
            {
                if (Position >= d.Length) throw new InvalidDataException("Archive 7z abîmée (en-tête trop court).");
                return d[Position++];
            }

            public byte[] Octets(int n)
            {
                if (n < 0 || Position + n > d.Length)
                    throw new InvalidDataException("Archive 7z abîmée (en-tête trop court).");
                byte[] r = new byte[n];
                Buffer.BlockCopy(d, Position, r, 0, n);
                Position += n;
                return r;
            }

            public void Sauter(long n)
            {
                if (n < 0 || Position + n > d.Length)
                    throw new InvalidDataException("Archive 7z abîmée (en-tête trop court).");
                Position += (int)n;
            }

            public uint UInt32()
            {
                return (uint)(Octet() | (Octet() << 8) | (Octet() << 16) | (Octet() << 24));
            }

            /// <summary>
            /// 7z variable-length number: each leading 1 bit of the first byte adds one
            /// little-endian byte, and the bits after the first 0 become the top part. For example,
            /// 0x85 0x12 gives 0x12 | 5 &lt;&lt; 8 = 0x512, and 0xFF plus eight bytes gives a full
            /// 64-bit value.
            /// </summary>
            public long Nombre()
            {
                int premier = Octet();
                int masque = 0x80;
                long v = 0;
                for (int i = 0; i < 8; i++)
                {
                    if ((premier & masque) == 0)
                    {
                        long haut = premier & (masque - 1);
                        v |= haut << (8 * i);
                        break;
                    }
                    v |= (long)Octet() << (8 * i);
                    masque >>= 1;
                }
                return v;
            }

            /// <summary>
            /// Bits are read most significant first in each byte. For example, n 3 with byte 0xA0
            /// gives true, false, true.
            /// </summary>
            public bool[] Bits(int n)
            {
                if (n < 0 || (n + 7L) / 8 > d.Length - Position)
                    throw new InvalidDataException("Archive 7z abîmée (en-tête trop court).");
                bool[] r = new bool[n];
                int b = 0, masque = 0;
                for (int i = 0; i < n; i++)
                {
                    if (masque == 0) { b = Octet(); masque = 0x80; }
                    r[i] = (b & masque) != 0;
                    masque >>= 1;
                }
                return r;
            }
        }

        // ===================================================== CRC-32 (celui de zip)

        private static class Crc32
        {
            private static readonly uint[] table = Table();

            /// <summary>
            /// Builds the 256-entry lookup table by running each byte value through eight
            /// shift-and-xor steps.
            /// </summary>
            private static uint[] Table()
            {
                uint[] t = new uint[256];
                for (uint i = 0; i < 256; i++)
                {
                    uint c = i;
                    for (int j = 0; j < 8; j++)
                        c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                    t[i] = c;
                }
                return t;
            }

            /// <summary>
            /// Start value of the register and final xor mask.
            /// </summary>
            public const uint Debut = 0xFFFFFFFF;

            /// <summary>
            /// Feeds bytes without the final xor, so data can arrive in pieces, as Repartiteur
            /// sends it.
            /// </summary>
            public static uint Ajouter(uint crc, byte[] b, int o, int n)
            {
                for (int i = 0; i < n; i++) crc = table[(crc ^ b[o + i]) & 0xFF] ^ (crc >> 8);
                return crc;
            }

            /// <summary>
            /// Fin(Ajouter(Debut, ...)) gives the finished CRC-32 of the bytes fed in.
            /// </summary>
            public static uint Fin(uint crc) { return crc ^ Debut; }

            public static uint Calculer(byte[] b, int o, int n) { return Fin(Ajouter(Debut, b, o, n)); }
        }
    }
}
