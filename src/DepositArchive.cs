using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ObbeTor.ProofVerifier;

/// <summary>
/// Rapprochement du <strong>document déposé</strong> à partir de l'archive remise à l'émission.
/// </summary>
/// <remarks>
/// <para>
/// Sur un envoi chiffré de bout en bout, c'est le seul moyen. Le service ne connaît jamais ni
/// la clé ni la phrase secrète : l'empreinte ne peut donc pas être celle du contenu en clair.
/// L'empreinte porte sur le <em>chiffré</em>, et ce chiffré est recalculable hors ligne à partir
/// des octets conservés et de la clé du certificat.
/// </para>
/// <para>
/// L'encodage d'<c>encodeOutputCoreV1</c> (cf. <c>encoding.js</c>) est reproduit ici à
/// l'octet près, y compris la préfixation de longueur — toute divergence avec le serveur
/// donnerait une empreinte fausse, et refuserait donc un document authentique.
/// </para>
/// </remarks>
internal static class DepositArchive
{
    private const string CertificateEntry = "certificat.json";

    /// <summary>Lit le certificat et les unités chiffrées d'une archive de dépôt.</summary>
    internal static bool TryRead(string path, out Certificate? certificate, out List<byte[]> units, out string? error)
    {
        // Désignées d'avance : le compilateur ne l'établit pas au travers d'un `catch` dans une
        // fonction à résultat booléen.
        certificate = null;
        units = [];
        error = null;
        try
        {
            using var zip = ZipFile.OpenRead(path);
            // Matching is on Name, the part after the last slash, so a certificate inside a
            // subfolder is also found. If there are several, the first in archive order wins.
            var entry = zip.Entries.FirstOrDefault(
                e => string.Equals(e.Name, CertificateEntry, StringComparison.OrdinalIgnoreCase));
            if (entry is null)
            {
                error = "L'archive ne contient pas « certificat.json ». Ce n'est pas une archive de dépôt OnlyU.";
                return false;
            }
            using (var stream = entry.Open())
                certificate = JsonSerializer.Deserialize<Certificate>(stream, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
            // Deserialize returns null rather than throwing when the entry holds the JSON literal
            // null.
            if (certificate is null)
            {
                error = "Le certificat de dépôt est illisible.";
                return false;
            }
            // Toutes les entrées hors LISEZMOI.txt, le certificat et les dossiers, dans l'ordre de leur nom.
            foreach (var unit in zip.Entries
                         .Where(e => IsUnit(e.Name))
                         .OrderBy(e => e.Name, StringComparer.Ordinal))
            {
                // Ordinal order puts "page10" before "page2". This order decides which unit
                // becomes units[0], the only one that is re-encrypted.
                using var stream = unit.Open();
                using var buffer = new MemoryStream();
                stream.CopyTo(buffer);
                units.Add(buffer.ToArray());
            }
            return true;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException)
        {
            // Only I/O, malformed zip and JSON errors become a readable failure. Other exception
            // types, such as an access denial, propagate to the caller.
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// <c>LISEZMOI.txt</c> n'entre pas dans l'engagement ; le certificat, non plus, ni une
    /// entrée de dossier, dont le nom est vide.
    /// </summary>
    private static bool IsUnit(string name) =>
        name.Length > 0
        && !string.Equals(name, "LISEZMOI.txt", StringComparison.OrdinalIgnoreCase)
        && !string.Equals(name, CertificateEntry, StringComparison.OrdinalIgnoreCase);

    internal static void Verify(
        ProofDocument document,
        string archivePath,
        string? paraphrase,
        List<CheckResult> results)
    {
        // An unreadable archive counts as inconclusive, never as a refutation, because it says
        // nothing against the proof itself.
        if (!TryRead(archivePath, out var certificate, out var units, out var error))
        {
            results.Add(new CheckResult(Verdict.Inconclusive,
                "Rapprochement du document déposé", error!, CheckKind.Check));
            return;
        }

        // L'archive doit être celle du dépôt dont il est question.
        if (!string.IsNullOrWhiteSpace(certificate!.PublicId)
            && !string.IsNullOrWhiteSpace(document.PublicId)
            && !string.Equals(certificate.PublicId, document.PublicId, StringComparison.Ordinal))
        {
            // The comparison runs only when both sides carry an identifier. If either side lacks
            // one, the check goes on.
            results.Add(new CheckResult(Verdict.Refuted,
                "Rapprochement du document déposé",
                $"Cette archive est celle du dépôt « {certificate.PublicId} », alors que le "
                + $"constat porte sur « {document.PublicId} ». Ce ne sont pas les mêmes envois.",
                CheckKind.Check));
            return;
        }

        var attested = document.Content?.Sha256;
        if (string.IsNullOrWhiteSpace(attested))
        {
            results.Add(new CheckResult(Verdict.Inconclusive,
                "Rapprochement du document déposé",
                "Le constat ne porte aucune empreinte de contenu : il n'y a rien à rapprocher.",
                CheckKind.Check));
            return;
        }

        // Le certificat inscrit au dépôt doit attester le même document que le constat :
        // un écart entre les deux n'est pas une exactitude, c'est un désaccord entre deux
        // piliers de l'envoi — et l'un des deux est faux.
        if (!string.IsNullOrWhiteSpace(certificate.Fingerprint))
        {
            // A mismatch is recorded but does not stop the run, and the re-encryption below still
            // adds its own verdict.
            var same = string.Equals(
                certificate.Fingerprint, attested, StringComparison.OrdinalIgnoreCase);
            results.Add(new CheckResult(
                same ? Verdict.Confirmed : Verdict.Refuted,
                "Concordance du certificat de dépôt",
                same
                    ? "L'empreinte inscrite au certificat de dépôt est celle que le constat atteste : "
                      + "les deux documents parlent du même envoi."
                    : $"Le certificat de dépôt porte l'empreinte {certificate.Fingerprint.ToLowerInvariant()}, "
                      + $"le constat atteste {attested.ToLowerInvariant()}. Les deux ne se rapportent pas "
                      + "au même envoi.",
                CheckKind.Check));
        }

        RecomputeFromBytes(certificate, units, attested, paraphrase, results);
    }

    /// <summary>
    /// Rechiffre les octets conservés et recalcule l'empreinte, à l'octet près comme le serveur.
    /// </summary>
    private static void RecomputeFromBytes(
        Certificate certificate,
        List<byte[]> units,
        string attested,
        string? paraphrase,
        List<CheckResult> results)
    {
        // An archive holding only the certificate and the readme ends up here.
        if (units.Count == 0)
        {
            results.Add(new CheckResult(Verdict.Inconclusive,
                "Rapprochement du document déposé",
                "L'archive ne contient aucun document.", CheckKind.Check));
            return;
        }

        // Sans nonce au certificat, le dépôt a été chiffré page par page : les valeurs de
        // chaque page n'étant pas conservées dans l'archive, on ne peut pas le rechiffrer.
        if (string.IsNullOrWhiteSpace(certificate.Nonce))
        {
            results.Add(new CheckResult(Verdict.Inconclusive,
                "Rapprochement du document déposé",
                "Ce dépôt est un document, chiffré page par page. Les valeurs propres à chaque page "
                + "ne figurent pas dans l'archive, si bien que les octets conservés ne peuvent pas "
                + "être rechiffrés ici. Ce qui précède établit que le constat porte sur ce dépôt ; "
                + "le rattachement des octets eux-mêmes demande une vérification assistée.",
                CheckKind.Check));
            return;
        }

        if (string.IsNullOrWhiteSpace(certificate.Key) || string.IsNullOrWhiteSpace(certificate.Commit))
        {
            results.Add(new CheckResult(Verdict.Inconclusive,
                "Rapprochement du document déposé",
                "Le certificat de dépôt est incomplet : il manque la clé ou l'engagement.",
                CheckKind.Check));
            return;
        }

        // A salt marks a passphrase-protected deposit. An empty passphrase is not null, so it
        // still goes through derivation.
        var needsParaphrase = !string.IsNullOrWhiteSpace(certificate.KeySalt);
        if (needsParaphrase && paraphrase is null)
        {
            results.Add(new CheckResult(Verdict.Inconclusive,
                "Rapprochement du document déposé",
                "Ce dépôt était protégé par une phrase secrète. Elle ne figure pas dans l'archive — "
                + "elle n'a jamais quitté la mémoire de celui qui l'a choisie. Relancez avec "
                + "--paraphrase pour rejouer le chiffrement.",
                CheckKind.Check));
            return;
        }

        try
        {
            // Malformed Base64URL raises FormatException, which the catch below turns into an
            // inconclusive result rather than a refutation.
            var decodedKey = FromBase64Url(certificate.Key!);
            var nonce = FromBase64Url(certificate.Nonce!);
            // Le sel n'existe qu'avec une phrase secrète ; `null` sinon.
            var keySalt = string.IsNullOrWhiteSpace(certificate.KeySalt)
                ? null : FromBase64Url(certificate.KeySalt!);
            var key = EffectiveKey(decodedKey, paraphrase, keySalt);

            // Only the first unit enters the fingerprint, which is why the ordering in TryRead
            // matters.
            var unit = units[0];
            // GCM output is as long as its input. The 16-byte tag buffer must match the tag size
            // given to the constructor, and AesGcm accepts only a 12-byte nonce. A wrong size
            // lands in the catch below.
            var ct = new byte[unit.Length];
            var tag = new byte[16];
            using (var gcm = new AesGcm(key, 16))
                gcm.Encrypt(nonce, unit, ct, tag);

            var commit = FromBase64Url(certificate.Commit!);
            // The layout is a NUL-terminated label, one algorithm byte, then five length-prefixed
            // fields in this fixed order. AlgId is cut to its low 8 bits, so 257 encodes as 1. An
            // absent salt is still written as a zero length, that is, eight zero bytes.
            var fingerprint = SHA256.HashData(Concat(
                Label("onlyu/fingerprint/v1"),
                [(byte)certificate.AlgId],
                Field(ct), Field(nonce), Field(tag), Field(keySalt ?? []), Field(commit)));
            var recomputed = Convert.ToHexString(fingerprint).ToLowerInvariant();

            // Both sides are lowercased, so an attested value in uppercase hex still matches.
            if (!string.Equals(recomputed, attested.ToLowerInvariant(), StringComparison.Ordinal))
            {
                results.Add(new CheckResult(Verdict.Refuted,
                    "Rapprochement du document déposé",
                    "Les octets conservés ne redonnent pas l'empreinte attestée par le constat. "
                    + $"Recalculée : {recomputed} — attestée : {attested.ToLowerInvariant()}. "
                    + "Le document de cette archive n'est pas celui qui a été déposé, "
                    + "ou la phrase secrète fournie n'est pas la bonne.",
                    CheckKind.Check));
                return;
            }

            results.Add(new CheckResult(Verdict.Confirmed,
                "Rapprochement du document déposé",
                "Les octets conservés dans cette archive, rechiffrés avec la clé du certificat, "
                + "redonnent exactement l'empreinte que le constat atteste. Le document que vous "
                + "détenez est bien celui qui a été déposé.",
                CheckKind.Check));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException)
        {
            results.Add(new CheckResult(Verdict.Inconclusive,
                "Rapprochement du document déposé",
                "Le rechiffrement n'a pas pu être mené (" + ex.Message + ").",
                CheckKind.Check));
        }
    }

    // ------------------------------------------------------------------
    // Encodage — encodeOutputCoreV1 (onlyu-zk-guard-browser/encoding.js)
    // ------------------------------------------------------------------

    private static byte[] Le64(ulong value)
    {
        // Little-endian: 300 gives 2C 01 00 00 00 00 00 00.
        var bytes = new byte[8];
        for (var i = 0; i < 8; i++) bytes[i] = (byte)(value >> (8 * i));
        return bytes;
    }

    private static byte[] Label(string text)
    {
        // Encoding.ASCII replaces non-ASCII characters with '?', so the label must stay ASCII to
        // hash the same.
        var ascii = Encoding.ASCII.GetBytes(text);
        var result = new byte[ascii.Length + 1]; // NUL terminal
        // The last byte keeps its zero from allocation, so "ab" becomes 61 62 00.
        Array.Copy(ascii, result, ascii.Length);
        return result;
    }

    /// <summary>
    /// A 16-byte tag becomes 24 bytes: the length 16 as eight little-endian bytes, then the tag
    /// itself.
    /// </summary>
    private static byte[] Field(byte[] value) => Concat(Le64((ulong)value.Length), value);

    private static byte[] Concat(params byte[][] parts)
    {
        var result = new byte[parts.Sum(p => p.Length)];
        var offset = 0;
        foreach (var part in parts)
        {
            part.CopyTo(result, offset);
            offset += part.Length;
        }
        return result;
    }

    /// <summary>
    /// Décodage des chaînes Base64URL du service : <c>-_</c> d'alphabet, pas de remplissage.
    /// </summary>
    private static byte[] FromBase64Url(string value)
    {
        var s = value.Replace('-', '+').Replace('_', '/');
        // This restores the dropped padding: 22 characters get two '=' and 24 get none. A length
        // of 4n+1 cannot be valid and throws FormatException.
        s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
        return Convert.FromBase64String(s);
    }

    /// <summary>
    /// PBKDF2-SHA256 runs over the key bytes followed by the UTF-8 passphrase, with 600,000
    /// iterations and 32 bytes out, giving an AES-256 key. With no salt the raw key is used, and
    /// any passphrase given is ignored.
    /// </summary>
    private static byte[] EffectiveKey(byte[] key, string? paraphrase, byte[]? keySalt) =>
        paraphrase is null || keySalt is null
            ? key
            : Rfc2898DeriveBytes.Pbkdf2(
                Concat(key, Encoding.UTF8.GetBytes(paraphrase)),
                keySalt, 600_000, HashAlgorithmName.SHA256, 32);

    /// <summary>
    /// Properties are bound case-insensitively from JSON. An absent AlgId binds to 0 and absent
    /// strings bind to null.
    /// </summary>
    internal sealed record Certificate(
        string? Format,
        int AlgId,
        string? PublicId,
        string? Key,
        string? Nonce,
        string? KeySalt,
        string? Commit,
        string? Fingerprint,
        string? MerkleRoot,
        int? PageCount);
}
