/*
 * Defines the read model that System.Text.Json fills from a proof file: a document holding content
 * metadata, a list of anchors and a list of records. Records point at anchors through the seal id
 * in their inclusion entry. The verifier matches records to anchors through that id, checks each
 * anchor's token against its attested fingerprint, and hashes a supplied file with the content
 * salt.
 */
using System.Text.Json.Serialization;

namespace ObbeTor.ProofVerifier;

/// <summary>
/// Modèle de lecture du dossier de preuve. Le contenu n'y figure jamais en clair : seule son
/// empreinte, et le sel éventuel, y sont portés.
/// </summary>
internal sealed class ProofDocument
{
    [JsonPropertyName("format")] public string? Format { get; init; }
    [JsonPropertyName("proofCaseId")] public string? ProofCaseId { get; init; }
    [JsonPropertyName("publicId")] public string? PublicId { get; init; }
    [JsonPropertyName("subjectType")] public string? SubjectType { get; init; }
    [JsonPropertyName("content")] public ProofContent? Content { get; init; }
    /// <summary>
    /// Both lists default to empty, so the verifier's loops run zero times when the keys are absent
    /// from the JSON.
    /// </summary>
    [JsonPropertyName("anchors")] public List<ProofAnchorEntry> Anchors { get; init; } = [];
    [JsonPropertyName("records")] public List<ProofRecord> Records { get; init; } = [];
}

internal sealed class ProofContent
{
    [JsonPropertyName("algorithm")] public string? Algorithm { get; init; }
    [JsonPropertyName("sha256")] public string? Sha256 { get; init; }
    /// <summary>
    /// Base64 text that the verifier decodes and prepends to the file bytes before hashing. When it
    /// is blank or absent, no salt is used and the digest covers the file alone.
    /// </summary>
    [JsonPropertyName("salt")] public string? SaltBase64 { get; init; }
}

internal sealed class ProofAnchorEntry
{
    [JsonPropertyName("sealId")] public string? SealId { get; init; }
    /// <summary>
    /// The sequence range is used only in report labels and messages, not in any computation.
    /// </summary>
    [JsonPropertyName("fromSequence")] public long FromSequence { get; init; }
    [JsonPropertyName("toSequence")] public long ToSequence { get; init; }
    [JsonPropertyName("algorithm")] public string? Algorithm { get; init; }
    [JsonPropertyName("attestedFingerprint")] public string? AttestedFingerprint { get; init; }

    [JsonPropertyName("provider")] public string? Provider { get; init; }

    /// <summary>
    /// Decides whether an undecodable token is reported as Refuted (true) or Inconclusive (false).
    /// It also decides whether the report warns that timestamping is not independent.
    /// </summary>
    [JsonPropertyName("isQualifiedThirdParty")] public bool IsQualifiedThirdParty { get; init; }
    [JsonPropertyName("tsaTimestamp")] public DateTimeOffset? TsaTimestamp { get; init; }
    [JsonPropertyName("token")] public string? TokenBase64 { get; init; }
}

internal sealed class ProofRecord
{
    [JsonPropertyName("sequence")] public long Sequence { get; init; }
    [JsonPropertyName("occurredAt")] public DateTime? OccurredAt { get; init; }
    [JsonPropertyName("typeCode")] public string? TypeCode { get; init; }
    [JsonPropertyName("hash")] public string? Hash { get; init; }
    [JsonPropertyName("inclusion")] public ProofInclusionEntry? Inclusion { get; init; }
}

internal sealed class ProofInclusionEntry
{
    [JsonPropertyName("sealId")] public string? SealId { get; init; }
    /// <summary>
    /// RootFromInclusionPath requires 0 ≤ LeafIndex &lt; LeafCount and LeafCount &gt; 0;
    /// out-of-range values throw, and the verifier reports that as Inconclusive.
    /// </summary>
    [JsonPropertyName("leafIndex")] public int LeafIndex { get; init; }
    [JsonPropertyName("leafCount")] public int LeafCount { get; init; }
    /// <summary>
    /// Hex siblings ordered from the leaf upward: the last entry is consumed first, as the sibling
    /// at the top split of the range.
    /// </summary>
    [JsonPropertyName("path")] public List<string> Path { get; init; } = [];
}
