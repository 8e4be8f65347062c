/*
 * Persists, in one tab-separated text file, which catalog texts were accepted on this machine, and
 * decides from that file which texts must be shown again. The constructor validates the catalog
 * and fixes its distinct document ids. GetUnacceptedTexts and HasAcceptances reread the file
 * through ReadRecords and ParseLine on every call, so nothing is cached. TrySave rewrites the
 * whole file with each document's current version and fingerprint in one language, writing a
 * temporary file first and moving it over the target. A failed save sets a flag that empties the
 * unaccepted list until a later save succeeds, and every read failure degrades to an empty record
 * list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Launcher;
using Launcher.Core;
using Resources;

namespace Auth
{
    /// <summary>
    /// Enregistre, en local uniquement, les textes acceptés avec la version éditoriale et l'empreinte exactes
    /// affichées au joueur. Un fichier par jeu, écrit d'un seul tenant : s'il est absent ou illisible, le
    /// joueur accepte à nouveau — un opt-in local ne peut pas échouer silencieusement au-delà de cette
    /// règle conservatrice.
    ///
    /// Ce stockage n'est pas un système de consentement au sens du formulaire (aucun horodatage serveur,
    /// aucune preuve remise à un tiers) ; c'est la simple persistance utile du fait que cette machine a déjà
    /// été interrogée sur ces versions précises.
    /// </summary>
    public sealed class AcceptanceStore
    {
        /// <summary>Nom de fichier sous le dossier du jeu.</summary>
        public const string FileName = "textes-acceptes.txt";

        /// <summary>
        /// Taille maximale lue. Largement au-dessus du besoin réel (quelques milliers d'octets au plus), pour
        /// qu'aucun fichier corrompu ou malveillant ne puisse provoquer une allocation arbitraire : le
        /// dépassement est traité comme une absence.
        /// </summary>
        public const int MaxFileBytes = 4096;

        private const string HeaderLine = "# Afterlife Horizon Online : les textes acceptés sur ce poste (identifiant, version, empreinte, heure UTC, langue).";

        /// <summary>
        /// Format invariant de l'heure d'acceptation. RFC 3339 en UTC, secondes entières : plus compact que
        /// les « O » des sept fractions, et une seconde reste ample pour un opt-in dont personne ne vérifie
        /// la date.
        /// </summary>
        private const string DateFormat = "yyyy-MM-ddTHH:mm:ssZ";

        private readonly TimeProvider clock;
        /// <summary>
        /// Set by a failed TrySave and cleared by a successful one. Only GetUnacceptedTexts reads
        /// it.
        /// </summary>
        private bool writeFailed;
        private readonly string folder;
        private readonly string filePath;
        private readonly IReadOnlyList<LegalDocument> texts;
        /// <summary>
        /// Holds the distinct catalog ids in first-seen order. Every per-document loop walks this
        /// list rather than texts, so each id is handled once however many language variants it
        /// has.
        /// </summary>
        private readonly IReadOnlyList<string> documents;

        /// <summary>
        /// <paramref name="textes"/> est le catalogue réel affiché : avec sa version du jour et son
        /// empreinte, pas des constantes parallèles ici. <paramref name="horloge"/> fixe l'heure des
        /// tests sans toucher l'horloge système.
        /// </summary>
        public AcceptanceStore(string dossier, IReadOnlyList<LegalDocument> textes, TimeProvider? horloge = null) {
            ArgumentException.ThrowIfNullOrWhiteSpace(dossier);
            ArgumentNullException.ThrowIfNull(textes);
            if (textes.Count == 0) {
                throw new ArgumentException(StringTable.StringSlot899(), nameof(textes));
            }

            List<string> ids = new List<string>();
            foreach (LegalDocument text in textes) {
                if (!ids.Contains(text.Id, StringComparer.Ordinal)) {
                    ids.Add(text.Id);
                }
            }

            foreach (string id in ids) {
                List<LegalDocument> variants = textes.Where(text => string.Equals(text.Id, id, StringComparison.Ordinal)).ToList();
                // All language variants of an id must share one version, so a single stored line
                // per id can be checked against whichever variant it names.
                if (variants.Select(text => text.Version).Distinct(StringComparer.Ordinal).Count() != 1) {
                    throw new ArgumentException(StringTable.StringSlot900() + id + StringTable.StringSlot901(), nameof(textes));
                }

                // Each language may appear only once per id, which makes the first match in
                // FindExact the only match.
                if (variants.Select(text => text.Langue).Distinct(StringComparer.Ordinal).Count() != variants.Count) {
                    throw new ArgumentException(StringTable.StringSlot900() + id + StringTable.StringSlot902(), nameof(textes));
                }

                // Every id needs a variant in the fallback language, which is what lets Find and
                // GetUnacceptedTexts count on the fallback lookup succeeding.
                if (!variants.Exists(text => string.Equals(text.Langue, StringTable.StringSlot819(), StringComparison.Ordinal))) {
                    throw new ArgumentException(StringTable.StringSlot900() + id + StringTable.StringSlot903() + StringTable.StringSlot819() + StringTable.StringSlot904(), nameof(textes));
                }
            }

            folder = dossier;
            filePath = Path.Combine(dossier, StringTable.StringSlot905());
            texts = textes;
            documents = ids;
            // Without an injected clock, acceptance timestamps come from the system time.
            clock = horloge ?? TimeProvider.System;
        }

        /// <summary>Dossier de l'installation courante, catalogue courant, horloge système.</summary>
        public static AcceptanceStore CreateDefault() {
            return new AcceptanceStore(ProfileFolders.CreateForCurrentUser().ChooseExistingFolder(StringTable.StringSlot905()), LegalTextCatalog.Courants, null);
        }

        /// <summary>Dossier du fichier (tests, diagnostic).</summary>
        public string Dossier {
            get {
                return folder;
            }
        }

        /// <summary>Chemin complet du fichier (tests, diagnostic).</summary>
        public string Chemin {
            get {
                return filePath;
            }
        }

        /// <summary>Catalogue de référence de ce magasin.</summary>
        public IReadOnlyList<LegalDocument> Textes {
            get {
                return texts;
            }
        }

        /// <summary>Identifiants de documents présents dans ce catalogue, identité stable partagée avec l'acte signé serveur.</summary>
        public IReadOnlyList<string> Documents {
            get {
                return documents;
            }
        }

        /// <summary>
        /// Document du catalogue dans la langue demandée, sinon dans la langue de repli.
        /// </summary>
        public LegalDocument Find(string id, string language) {
            ArgumentNullException.ThrowIfNull(id);
            // The requested language is tried first, then the fallback. The throw is reached only
            // for an id missing from the catalog, because the constructor guarantees a fallback
            // variant for every known id.
            return FindExact(id, language) ?? FindExact(id, StringTable.StringSlot819()) ?? throw new ArgumentException(StringTable.StringSlot900() + id + StringTable.StringSlot906(), nameof(id));
        }

        /// <summary>Aucun texte ne reste-t-il à accepter à la version affichée ?</summary>
        public bool IsEmpty() {
            // This rereads the file on each call. It also returns true after a failed save,
            // because GetUnacceptedTexts then returns nothing.
            return GetUnacceptedTexts().Count == 0;
        }

        /// <summary>
        /// Textes dont la version ou l'empreinte affichée diffère de l'acceptation stockée (ou qui ne sont
        /// pas encore acceptés), dans la langue de repli. Fichier illisible : tous les textes. Après un
        /// échec d'écriture : aucun.
        /// </summary>
        public IReadOnlyList<LegalDocument> GetUnacceptedTexts() {
            if (writeFailed) {
                return Array.Empty<LegalDocument>();
            }

            IReadOnlyList<AcceptedText> accepted = ReadRecords();
            // An id counts as accepted when any stored line for it matches the displayed version
            // and fingerprint of the variant in that line's language. The result is given in the
            // fallback language. For example, a line saved at version 3 for an id now shown at
            // version 4 leaves that id in the list.
            return Documents.Where(documentId => !accepted.Any(record => IsAcceptedAsShown(record, documentId))).Select(documentId => Find(documentId, StringTable.StringSlot819())).ToList();
        }

        /// <summary>
        /// Au moins un document du catalogue a-t-il déjà une acceptation enregistrée, quelle qu'en soit la version ?
        /// </summary>
        public bool HasAcceptances() {
            IReadOnlyList<AcceptedText> accepted = ReadRecords();
            // Matches on id alone, ignoring version, fingerprint and the write-failure flag. It
            // therefore stays true even when every stored acceptance is outdated.
            return Documents.Any(documentId => accepted.Any(record => string.Equals(record.Id, documentId, StringComparison.Ordinal)));
        }

        /// <summary>Marque ces versions comme acceptées ici. Le fichier est d'abord écrit à côté, puis mis en place.</summary>
        public bool TrySave(string language) {
            ArgumentNullException.ThrowIfNull(language);
            // The time is read once and written on every line, so documents saved together share
            // one acceptance time.
            DateTimeOffset now = clock.GetUtcNow();
            // Every catalog document is saved, each in the requested language or in the fallback
            // when that language has no variant. Earlier lines are not merged, so afterward the
            // file holds exactly this set.
            List<LegalDocument> accepted = Documents.Select(documentId => Find(documentId, language)).ToList();
            StringBuilder builder = new StringBuilder();
            builder.Append(StringTable.StringSlot907()).Append('\n');
            foreach (LegalDocument text in accepted) {
                // The field order of id, version, fingerprint, time and language is what ParseLine
                // expects. The time uses the same format entry that ParseLine parses with, so the
                // two must change together.
                builder.Append(text.Id).Append('\t').Append(text.Version).Append('\t').Append(text.Empreinte).Append('\t')
                    .Append(now.UtcDateTime.ToString(StringTable.StringSlot908(), CultureInfo.InvariantCulture)).Append('\t')
                    .Append(text.Langue).Append('\n');
            }

            // The GUID makes the temporary name unique, so two concurrent saves never write the
            // same temporary file.
            string tempPath = Path.Combine(folder, StringTable.CachedString17() + StringTable.StringSlot905() + StringTable.CachedString17() + Guid.NewGuid().ToString(StringTable.StringSlot909()) + StringTable.StringSlot910());
            try {
                Directory.CreateDirectory(folder);
                File.WriteAllText(tempPath, builder.ToString(), new UTF8Encoding(false));
                // The target is replaced only after the complete content exists in the temporary
                // file, so a failure while writing leaves the previous file in place.
                File.Move(tempPath, filePath, overwrite: true);
                writeFailed = false;
                Logger.Courant.Informer(StringTable.StringSlot911() + string.Join(StringTable.StringSlot878(), accepted.Select(text => text.Id + StringTable.StringAt505() + text.Version + StringTable.CachedString68() + text.Langue + StringTable.StringSlot877())) + StringTable.StringSlot912() + StringTable.StringSlot905() + StringTable.CachedString17());
                return true;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
                writeFailed = true;
                Logger.Courant.Signaler(StringTable.StringSlot913(), exception);
                try {
                    // Removing the temporary file is best effort. An error here is ignored so that
                    // the original failure decides the result.
                    File.Delete(tempPath);
                }
                catch (Exception cleanupException) when (cleanupException is IOException or UnauthorizedAccessException) { }

                return false;
            }
        }

        /// <summary>
        /// Acceptations stockées. Absence, illisibilité ou dépassement de taille : liste vide, donc
        /// fenêtre rouverte — jamais d'exception remontant au lanceur.
        /// Lecture bornée par <see cref="MaxFileBytes"/> : un fichier trop volumineux n'est pas du texte
        /// généré par le lanceur mais un accroc qui consommerait la mémoire ; il est traité comme si le
        /// fichier manquait.
        /// </summary>
        public IReadOnlyList<AcceptedText> ReadRecords() {
            string content;
            // Sharing read, write and delete lets a concurrent save replace the file while it is
            // being read.
            try {
                using FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                // The buffer is one byte larger than the limit. If that extra byte gets filled,
                // the file is known to exceed MaxFileBytes without reading further.
                byte[] buffer = new byte[MaxFileBytes + 1];
                int length = 0;
                // Read may return fewer bytes than requested, so it repeats until the buffer is
                // full or the stream ends.
                while (length < buffer.Length) {
                    int read = stream.Read(buffer, length, buffer.Length - length);
                    if (read <= 0) {
                        break;
                    }

                    length += read;
                }

                // For example, a 4097-byte file fills the buffer and is treated as absent, while a
                // file of exactly 4096 bytes is accepted.
                if (length > MaxFileBytes) {
                    Logger.Courant.Signaler(StringTable.StringSlot905() + StringTable.StringSlot914() + MaxFileBytes + StringTable.StringSlot915(), null);
                    return Array.Empty<AcceptedText>();
                }

                using StreamReader reader = new StreamReader(new MemoryStream(buffer, 0, length, writable: false), Encoding.UTF8);
                content = reader.ReadToEnd();
            }
            catch (Exception missing) when (missing is FileNotFoundException or DirectoryNotFoundException) {
                return Array.Empty<AcceptedText>();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
                Logger.Courant.Signaler(StringTable.StringSlot916(), exception);
                return Array.Empty<AcceptedText>();
            }

            List<AcceptedText> records = new List<AcceptedText>();
            // Lines are split on '\n' with any trailing '\r' removed, so both LF and CRLF files
            // parse. Blank or malformed lines are dropped one at a time without discarding the
            // rest.
            foreach (string line in content.Split('\n')) {
                AcceptedText? record = ParseLine(line.TrimEnd('\r'));
                if (record != null) {
                    records.Add(record);
                }
            }

            return records;
        }

        /// <summary>
        /// Une ligne du fichier : quatre ou cinq champs séparés par TAB, sans le BOM initial éventuel, avec une
        /// validation stricte de l'identifiant (<c>[a-z0-9-]{1,32}</c>) et de la langue
        /// (<c>[a-z]{2,8}</c>). Sans cinquième champ, la langue est celle de repli.
        /// </summary>
        public static AcceptedText? ParseLine(string line) {
            ArgumentNullException.ThrowIfNull(line);
            string[] fields = line.TrimStart('\uFEFF').Split('\t');
            // A line is ignored if it does not have exactly four or five tab-separated fields,
            // which covers empty lines, or if its first field starts with '#'.
            if (fields.Length is not (4 or 5) || fields[0].StartsWith('#')) {
                return null;
            }

            string id = fields[0];
            string version = fields[1];
            string fingerprint = fields[2];
            string acceptedAt = fields[3];
            // Four fields mean the fallback language, which then passes through the same language
            // check as a stored one.
            string language = fields.Length == 5 ? fields[4] : StringTable.StringSlot819();
            // The language must be 2 to 8 lowercase ASCII letters, so any uppercase letter rejects
            // the line.
            if (language.Length is < 2 or > 8 || !language.All(c => c >= 'a' && c <= 'z')) {
                return null;
            }

            if (id.Length is 0 or > 32 || !id.All(c => c >= 'a' && c <= 'z' || c >= '0' && c <= '9' || c == '-')) {
                return null;
            }

            // The version must be 1 to 32 characters with no whitespace.
            if (version.Length is 0 or > 32 || version.Any(char.IsWhiteSpace)) {
                return null;
            }

            // The fingerprint must be exactly 64 ASCII hex digits in either case.
            // IsAcceptedAsShown compares fingerprints ignoring case, so the stored case does not
            // matter.
            if (fingerprint.Length != 64 || !fingerprint.All(char.IsAsciiHexDigit)) {
                return null;
            }

            // The time is parsed with the same format entry that TrySave writes and is read as
            // UTC. A time in any other shape invalidates the whole line.
            if (!DateTimeOffset.TryParseExact(acceptedAt, StringTable.StringSlot908(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTimeOffset when)) {
                return null;
            }

            return new AcceptedText(id, version, fingerprint, when, language);
        }

        private LegalDocument? FindExact(string id, string language) {
            return Textes.FirstOrDefault(text => string.Equals(text.Id, id, StringComparison.Ordinal) && string.Equals(text.Langue, language, StringComparison.Ordinal));
        }

        private bool IsAcceptedAsShown(AcceptedText record, string documentId) {
            if (string.Equals(record.Id, documentId, StringComparison.Ordinal)) {
                // Only the catalog variant in the record's own language is compared, so a record
                // in a language the catalog no longer offers never counts.
                LegalDocument? shown = FindExact(documentId, record.Langue);
                if (shown != null && string.Equals(record.Version, shown.Version, StringComparison.Ordinal)) {
                    return string.Equals(record.Empreinte, shown.Empreinte, StringComparison.OrdinalIgnoreCase);
                }
            }

            return false;
        }
    }
}
