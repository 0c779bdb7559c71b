/*
 * Runs every check on a parsed proof document and returns the results in the order the checks ran,
 * each with a verdict. Run stops after a single Inconclusive line if the format string does not
 * match. Otherwise it checks anchor tokens, then record inclusion paths against the anchors'
 * attested fingerprints, then either the deposit archive or the content file, and finally appends
 * Scope lines stating what was not checked. Missing or unreadable values give Inconclusive.
 * Refuted is kept for computed values that contradict the document, plus tokens that fail to
 * decode while their anchor claims a qualified third party. Read parses JSON into the model and
 * reports failures through an out string.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;

namespace ObbeTor.ProofVerifier;

/// <summary>
/// Inconclusive means the check could not be carried out, not that it failed.
/// </summary>
internal enum Verdict { Confirmed, Refuted, Inconclusive }

internal enum CheckKind
{
    /// <summary>Un contrôle, qui a abouti ou non.</summary>
    Check,

    /// <summary>Une ligne de la trajectoire qui ne porte sur aucun contrôle.</summary>
    Scope
}

/// <summary>
/// Kind defaults to Check; ReportWhatIsNotVerified passes Scope for lines that describe coverage
/// rather than an outcome.
/// </summary>
internal sealed record CheckResult(
    Verdict Verdict,
    string Label,
    string Detail,
    CheckKind Kind = CheckKind.Check);

internal static class Verifier
{
    /// <param name="contentFilePath">Le contenu est hors dossier par construction ; il n'est requis que si le dossier annonce une empreinte de contenu à confronter.</param>
    /// <param name="depositArchivePath">Archive de dépôt (.zip), si fournie : seul cet expéditeur sait rejoindre ses lignes à un contenu.</param>
    /// <param name="paraphrase">Paraphrase de l'archive ; nulle, elle est demandée à l'exécution.</param>
    internal static List<CheckResult> Run(
        ProofDocument document,
        string? contentFilePath,
        string? depositArchivePath = null,
        string? paraphrase = null)
    {
        var results = new List<CheckResult>();

        // Ordinal comparison, so the match is exact and case-sensitive; a missing Format also
        // lands here.
        if (!string.Equals(document.Format, "privovio-proof/v1", StringComparison.Ordinal))
        {
            results.Add(new CheckResult(Verdict.Inconclusive, "Format du dossier",
                $"Format « {document.Format ?? "(absent)"} » inconnu de cette version de l'outil. " +
                "Aucun contrôle n'est mené : mieux vaut ne rien conclure que juger un document dont on ne connaît pas la structure."));
            return results;
        }

        // The inclusion check takes AttestedFingerprint as given, so its Confirmed only carries
        // weight alongside a Confirmed token line for the same anchor.
        VerifyTokens(document, results);
        VerifyInclusions(document, results);

        // When an archive is given, contentFilePath is ignored entirely.
        if (depositArchivePath is not null)
            DepositArchive.Verify(document, depositArchivePath, paraphrase, results);
        else
            VerifyContent(document, contentFilePath, results);
        // Scope lines are appended after every check, whatever the verdicts were.
        ReportWhatIsNotVerified(document, results);
        return results;
    }

    private static void VerifyTokens(ProofDocument document, List<CheckResult> results)
    {
        foreach (var anchor in document.Anchors)
        {
            // The label is built from the sequence range, so two anchors covering the same range
            // produce identical labels.
            var subject = $"Jeton de l'ancrage {anchor.FromSequence}–{anchor.ToSequence}";

            if (string.IsNullOrWhiteSpace(anchor.TokenBase64))
            {
                results.Add(new CheckResult(Verdict.Inconclusive, subject,
                    "Le jeton n'est pas joint au dossier. Son existence ne peut pas être contrôlée ici — " +
                    "cela ne signifie pas qu'il est absent ou faux."));
                continue;
            }

            if (string.IsNullOrWhiteSpace(anchor.AttestedFingerprint))
            {
                results.Add(new CheckResult(Verdict.Inconclusive, subject,
                    "Le dossier ne dit pas quelle empreinte ce jeton est censé attester."));
                continue;
            }

            byte[] tokenBytes, expectedMessageHash;
            // Both decodings share one try, so a malformed value in either field yields a single
            // Inconclusive line.
            try
            {
                tokenBytes = Convert.FromBase64String(anchor.TokenBase64);
                expectedMessageHash = Convert.FromHexString(anchor.AttestedFingerprint);
            }
            catch (FormatException ex)
            {
                results.Add(new CheckResult(Verdict.Inconclusive, subject,
                    $"Valeurs illisibles dans le dossier ({ex.Message})."));
                continue;
            }

            if (!Rfc3161TimestampToken.TryDecode(tokenBytes, out var token, out _) || token is null)
            {
                if (!anchor.IsQualifiedThirdParty)
                    // Ni jeton ni signature de l'autorité, par conception : aucun contrôle n'est mené.
                    // Le dire en Inconclusive et non en Refuted : un service qui sait très bien
                    // que son ancrage ne vaut pas preuve ne doit pas s'entendre accuser de fausseté.
                    results.Add(new CheckResult(Verdict.Inconclusive, subject,
                        $"Le jeton joint n'est pas au format RFC 3161 et provient de « {anchor.Provider} », " +
                        "qui n'est pas un tiers indépendant. Cet outil ne sait pas le contrôler ; de toute " +
                        "façon un tel ancrage n'établit pas l'antériorité auprès d'un tiers."));
                else
                    results.Add(new CheckResult(Verdict.Refuted, subject,
                        $"L'ancrage se présente comme émanant de l'autorité « {anchor.Provider} », " +
                        "mais les octets joints ne forment pas un jeton d'horodatage RFC 3161 décodable."));
                continue;
            }

            // The message imprint sealed inside the token. FixedTimeEquals returns false for
            // arrays of different lengths, so an attested fingerprint that is not 32 bytes ends up
            // Refuted here.
            var sealedHash = token.TokenInfo.GetMessageHash().ToArray();
            if (!CryptographicOperations.FixedTimeEquals(sealedHash, expectedMessageHash))
            {
                results.Add(new CheckResult(Verdict.Refuted, subject,
                    $"Le jeton est valide mais il scelle une AUTRE empreinte que celle du dossier. " +
                    $"Scellée : {Convert.ToHexString(sealedHash).ToLowerInvariant()} — " +
                    $"annoncée : {anchor.AttestedFingerprint.ToLowerInvariant()}."));
                continue;
            }

            bool signatureValid;
            try
            {
                // Checks the authority's signature over the token for this SHA-256 hash; the
                // signer certificate returned in the out parameter is discarded.
                signatureValid = token.VerifySignatureForHash(
                    expectedMessageHash, HashAlgorithmName.SHA256, out _);
            }
            catch (CryptographicException ex)
            {
                results.Add(new CheckResult(Verdict.Inconclusive, subject,
                    $"La signature n'a pas pu être évaluée ({ex.Message})."));
                continue;
            }

            if (!signatureValid)
            {
                results.Add(new CheckResult(Verdict.Refuted, subject,
                    "La signature de l'autorité sur ce jeton est invalide."));
                continue;
            }

            // A valid token from a non-qualified provider is still Confirmed; the warning appears
            // only in the detail text.
            var authority = anchor.IsQualifiedThirdParty
                ? $"autorité « {anchor.Provider} »"
                : $"⚠ émis par « {anchor.Provider} », qui n'est PAS un tiers indépendant — " +
                  "l'antériorité n'est pas opposable";

            // The "u" format gives the universal sortable form of the token's own timestamp.
            results.Add(new CheckResult(Verdict.Confirmed, subject,
                $"Jeton authentique, scellant bien l'empreinte annoncée, daté du " +
                $"{token.TokenInfo.Timestamp:u} ({authority})."));
        }
    }

    private static void VerifyInclusions(ProofDocument document, List<CheckResult> results)
    {
        foreach (var record in document.Records)
        {
            var subject = $"Rattachement de l'enregistrement #{record.Sequence}";

            if (record.Inclusion is null)
            {
                results.Add(new CheckResult(Verdict.Inconclusive, subject,
                    "Le dossier ne porte pas de chemin de rattachement pour cet enregistrement. " +
                    "Son appartenance à la plage ancrée ne peut pas être recalculée ici."));
                continue;
            }

            if (string.IsNullOrWhiteSpace(record.Hash))
            {
                results.Add(new CheckResult(Verdict.Inconclusive, subject,
                    "L'empreinte de l'enregistrement manque."));
                continue;
            }

            // Matching is case-insensitive and the first anchor wins when seal ids repeat. A null
            // SealId on the inclusion matches an anchor whose SealId is also null.
            var anchor = document.Anchors.FirstOrDefault(a =>
                string.Equals(a.SealId, record.Inclusion.SealId, StringComparison.OrdinalIgnoreCase));
            // An anchor that is found but has no AttestedFingerprint is handled as if it were
            // missing.
            if (anchor?.AttestedFingerprint is null)
            {
                results.Add(new CheckResult(Verdict.Inconclusive, subject,
                    "L'ancrage désigné par ce chemin ne figure pas dans le dossier."));
                continue;
            }

            // Le contrôle porte sur l'empreinte du DOSSIER, pas sur la ligne vivante : recalculer
            // l'empreinte depuis le champ payload reviendrait à demander au service de revalider
            // sa propre chaîne. C'est le chemin qui est vérifié : cette empreinte, remontée avec
            // ces empreintes sœurs à cette position, donne l'arbre signé.
            byte[] computed;
            try
            {
                // JournalLeafHash throws FormatException for bad hex and ArgumentException when
                // the decoded length is not 32 bytes. The path length must fit the position
                // exactly: with 5 leaves, index 2 recurses through ranges 4, 2 and 1 and needs
                // three siblings, while index 4 goes straight to a range of 1 and needs one. A
                // shorter or longer path throws ArgumentException.
                var leaf = Merkle.JournalLeafHash(record.Hash);
                var path = record.Inclusion.Path.Select(Convert.FromHexString).ToList();
                computed = Merkle.RootFromInclusionPath(
                    record.Inclusion.LeafIndex, leaf, path, record.Inclusion.LeafCount);
            }
            catch (Exception ex) when (ex is ArgumentException or FormatException)
            {
                results.Add(new CheckResult(Verdict.Inconclusive, subject,
                    $"Le chemin fourni n'est pas exploitable ({ex.Message})."));
                continue;
            }

            // Both sides are lowered before the ordinal comparison, so hex case in the document
            // does not matter.
            var computedHex = Convert.ToHexString(computed).ToLowerInvariant();
            if (!string.Equals(computedHex, anchor.AttestedFingerprint.ToLowerInvariant(), StringComparison.Ordinal))
            {
                results.Add(new CheckResult(Verdict.Refuted, subject,
                    $"Le chemin ne remonte pas à l'empreinte attestée par le jeton. " +
                    $"Recalculé : {computedHex} — attesté : {anchor.AttestedFingerprint.ToLowerInvariant()}."));
                continue;
            }

            results.Add(new CheckResult(Verdict.Confirmed, subject,
                $"L'enregistrement appartient bien à la plage {anchor.FromSequence}–{anchor.ToSequence}, " +
                $"dont l'empreinte est attestée par le jeton (position {record.Inclusion.LeafIndex} " +
                $"sur {record.Inclusion.LeafCount}, {record.Inclusion.Path.Count} empreinte(s) sœur(s))."));
        }
    }

    private static void VerifyContent(ProofDocument document, string? contentFilePath, List<CheckResult> results)
    {
        // A null path adds no content line at all, unlike the cases below.
        if (contentFilePath is null) return; // visiteur sans accès au contenu : rien à opposer

        // Le dossier porte-t-il l'empreinte du contenu ? Sans elle, rien à confronter :
        // c'est exactement le cas d'un service qui n'a jamais eu accès au contenu en clair.
        if (document.Content?.Sha256 is null)
        {
            results.Add(new CheckResult(Verdict.Inconclusive, "Empreinte du contenu",
                "Le dossier ne porte aucune empreinte de contenu — c'est le cas lorsque le service " +
                "n'a jamais eu accès au contenu en clair. Si vous êtes l'expéditeur, utilisez " +
                "--archive avec votre archive de dépôt."));
            return;
        }

        if (!File.Exists(contentFilePath))
        {
            results.Add(new CheckResult(Verdict.Inconclusive, "Empreinte du contenu",
                $"Fichier introuvable : {contentFilePath}"));
            return;
        }

        byte[] salt;
        try
        {
            // A blank salt becomes an empty array, so the digest is SHA-256 of the file bytes
            // alone.
            salt = string.IsNullOrWhiteSpace(document.Content.SaltBase64)
                ? []
                : Convert.FromBase64String(document.Content.SaltBase64);
        }
        catch (FormatException ex)
        {
            results.Add(new CheckResult(Verdict.Inconclusive, "Empreinte du contenu",
                $"Valeurs illisibles dans le dossier ({ex.Message})."));
            return;
        }
        // The whole file is read into memory and hashed as salt followed by content, matching how
        // the document's digest is expected to be built.
        var computed = Convert.ToHexString(SHA256.HashData([.. salt, .. File.ReadAllBytes(contentFilePath)]))
            .ToLowerInvariant();

        // The comparison is case-insensitive on hex only because both sides are lowered first.
        if (!string.Equals(computed, document.Content.Sha256.ToLowerInvariant(), StringComparison.Ordinal))
        {
            results.Add(new CheckResult(Verdict.Refuted, "Empreinte du contenu",
                $"Le fichier fourni ne correspond pas à l'empreinte du dossier. " +
                $"Calculée : {computed} — attendue : {document.Content.Sha256.ToLowerInvariant()}."));
            return;
        }

        results.Add(new CheckResult(Verdict.Confirmed, "Empreinte du contenu",
            "Le fichier fourni correspond exactement à celui que le dossier désigne."));
    }

    /// <summary>
    /// Le rapport dit toujours ce qu'il n'a PAS contrôlé — un « tout vert » muet
    /// donnerait une confiance que le dossier ne justifie pas. Deux lignes par défaut :
    /// le calcul des empreintes de ligne et, seulement si aucun ancrage ne vient d'un tiers,
    /// l'indépendance de l'horodatage.
    /// </summary>
    private static void ReportWhatIsNotVerified(ProofDocument document, List<CheckResult> results)
    {
        // This line is added unconditionally, including when every other check was confirmed.
        results.Add(new CheckResult(Verdict.Inconclusive, "Recalcul des empreintes de ligne",
            "Le dossier ne porte pas les champs d'entrée du calcul (il en faudrait quatorze par " +
            "enregistrement, il en publie quatre). Les empreintes ne peuvent donc pas être " +
            "recalculées à partir de ce document, et l'enchaînement des enregistrements entre eux " +
            "n'est pas contrôlé ici.",
            CheckKind.Scope));

        // The Count guard matters because All returns true on an empty list; without it, a
        // document with no anchors would receive this warning.
        if (document.Anchors.Count > 0 && document.Anchors.All(a => !a.IsQualifiedThirdParty))
        {
            results.Add(new CheckResult(Verdict.Inconclusive, "Indépendance de l'horodatage",
                "Aucun ancrage de ce dossier n'émane d'un tiers indépendant : les enregistrements sont " +
                "horodatés par les moyens de l'émetteur. Leur cohérence est vérifiable, leur " +
                "antériorité ne l'est pas auprès d'un tiers.",
                CheckKind.Scope));
        }
    }

    /// <summary>
    /// Returns null with a message for I/O, access and JSON errors; other exceptions propagate to
    /// the caller.
    /// </summary>
    internal static ProofDocument? Read(string path, out string? error)
    {
        error = null;
        try
        {
            // Property names are matched case-insensitively, so JSON keys differing in case from
            // the attribute names still bind.
            var document = System.Text.Json.JsonSerializer.Deserialize<ProofDocument>(
                File.ReadAllText(path),
                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            // A file whose JSON is the literal null deserializes to null without throwing, so that
            // case needs its own message.
            if (document is null)
                error = "Le fichier ne contient aucun dossier exploitable.";

            return document;
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            error = ex.Message;
            return null;
        }
    }
}
