using System.Security.Cryptography;

namespace ObbeTor.ProofVerifier;

/// <summary>
/// Calcul de l'arbre de Merkle du journal.
///
/// Règles :
///
/// • feuille :   SHA-256( 0x00 ‖ "privovio/journal-leaf/v1" ‖ 0x00 ‖ Le64(32) ‖ empreinte )
///                          └───── étiquette ASCII ─────┘    └─ longueur ─┘
///   Le64 = entier non signé 64 bits encodé en octets de poids faible d'abord (little-endian).
/// • nœud :      SHA-256( 0x01 ‖ gauche ‖ droit )
/// • une plage de taille impaire remonte sa feuille isolée telle quelle,
///   elle n'est jamais dupliquée.
/// </summary>
internal static class Merkle
{
    private const string JournalLeafLabel = "privovio/journal-leaf/v1";

    /// <summary>
    /// Writes the value low byte first into exactly 8 bytes, so 32 becomes 20 00 00 00 00 00 00 00.
    /// </summary>
    private static byte[] Le64(ulong value)
    {
        var bytes = new byte[8];
        for (var i = 0; i < 8; i++)
            bytes[i] = (byte)(value >> (8 * i));
        return bytes;
    }

    private static byte[] Label(string text)
    {
        // étiquette ASCII + 0x00 de fin
        var raw = System.Text.Encoding.ASCII.GetBytes(text);
        return [.. raw, 0x00];
    }

    /// <summary>
    /// Prefixes the byte count, so a 32-byte hash becomes a 40-byte field.
    /// </summary>
    private static byte[] Field(byte[] value) =>
        [.. Le64((ulong)value.Length), .. value];

    private static byte[] Concat(params byte[][] parts)
    {
        var bytes = new byte[parts.Sum(p => p.Length)];
        var at = 0;
        foreach (var part in parts)
        {
            part.CopyTo(bytes, at);
            at += part.Length;
        }
        return bytes;
    }

    /// <summary>Empreinte de feuille attendue pour une empreinte SHA-256 de ligne (32 octets).</summary>
    internal static byte[] JournalLeafHash(string eventHashHex)
    {
        // Non-hex or odd-length input throws FormatException here, and any length other than 32
        // bytes throws ArgumentException below. The verifier turns both into an inconclusive
        // result.
        var raw = Convert.FromHexString(eventHashHex);
        if (raw.Length != SHA256.HashSizeInBytes)
            throw new ArgumentException(
                $"Une empreinte de ligne fait {SHA256.HashSizeInBytes} octets, pas {raw.Length}.",
                nameof(eventHashHex));

        // The preimage is 66 bytes: 1 prefix byte, 24 label bytes plus the terminator, 8 length
        // bytes and 32 hash bytes. The 0x00 prefix keeps leaf hashes apart from node hashes, which
        // start with 0x01.
        return SHA256.HashData(Concat(
            [0x00],
            Label(JournalLeafLabel),
            Field(raw)));
    }

    /// <summary>Remonte un chemin d'inclusion jusqu'à la racine.</summary>
    internal static byte[] RootFromInclusionPath(
        int index,
        byte[] leaf,
        IReadOnlyList<byte[]> path,
        int leafCount)
    {
        if (leafCount <= 0)
            throw new ArgumentOutOfRangeException(nameof(leafCount));
        if (index < 0 || index >= leafCount)
            throw new ArgumentOutOfRangeException(nameof(index),
                $"Position {index} hors d'une plage de {leafCount} enregistrement(s).");

        if (leafCount == 1)
        {
            if (path.Count != 0)
                throw new ArgumentException(
                    "Une plage d'un seul enregistrement n'a pas de chemin.", nameof(path));
            return leaf;
        }

        if (path.Count == 0)
            throw new ArgumentException(
                $"Chemin vide pour une plage de {leafCount} enregistrements.", nameof(path));

        // taille du sous-arbre gauche complet : la plus grande puissance de deux
        // strictement inférieure à la plage
        var k = 1;
        // For example, 2 leaves give k = 1, 4 give k = 2 and 5 give k = 4.
        while (k * 2 < leafCount)
            k *= 2;

        // The path runs from the leaf up, so its last entry is the sibling at the top split. Each
        // level consumes one entry. A path that is too short ends on an empty path with several
        // leaves, one that is too long ends on a single leaf with entries left, and both throw.
        var sibling = path[^1];
        var rest = path.Take(path.Count - 1).ToList();

        // A right side of one leaf returns that leaf unchanged, which is how an odd leaf is
        // promoted. With 5 leaves, index 4 takes a one-entry path and the root is
        // NodeHash(sibling, leaf).
        return index < k
            ? NodeHash(RootFromInclusionPath(index, leaf, rest, k), sibling)
            : NodeHash(sibling, RootFromInclusionPath(index - k, leaf, rest, leafCount - k));
    }

    internal static byte[] NodeHash(byte[] left, byte[] right) =>
        SHA256.HashData(Concat([0x01], left, right));
}
