/*
 * Builds the PEM public key that StandaloneLicenseProvider uses to verify license signatures. It
 * assembles the key once, at type initialisation, from stored fragments.
 */
namespace MelneVex.Licensing.Crypto;

public static class EmbeddedPublicKey
{
    // Fragments are stored XOR-obfuscated so the raw public key bytes do not appear
    // verbatim in the MelneVex.Licensing assembly. The deobfuscation is deterministic.
    private static readonly (int order, byte mask, string base64)[] Fragments =
    {
        (5, (byte)0x81, "ZJRuM1cP2aIow2A4Jpyu3g=="),
        (0, (byte)0x79, "SSBJan9+U/8xt0R7eH9x"),
        (1, (byte)0xCC, "5kqEAvHPzcvPjszIu4Tc"),
        (3, (byte)0xD1, "687lhsCIKC4PvhNgCSxO"),
        (2, (byte)0x3B, "fi2baqQqQ2luXecCRf0J"),
        (4, (byte)0xAA, "RjWFrY9lL/dxwXZtezQF"),
    };

    private static string BuildPem()
    {
        var bytes = new System.Collections.Generic.List<byte>();
        // Fragments are joined by their order value, not by array position. Each is base64-decoded
        // and every byte XORed with that fragment's own mask before being appended.
        foreach (var (_, mask, fragment) in Fragments.OrderBy(f => f.order))
        {
            var raw = Convert.FromBase64String(fragment);
            for (var i = 0; i < raw.Length; i++)
                raw[i] ^= mask;
            bytes.AddRange(raw);
        }

        // The joined bytes are re-encoded as line-broken base64 inside PEM markers, the text form
        // ECDsa.ImportFromPem reads.
        return "-----BEGIN PUBLIC KEY-----\n"
             + Convert.ToBase64String(bytes.ToArray(), Base64FormattingOptions.InsertLineBreaks)
             + "\n-----END PUBLIC KEY-----";
    }

    /// <summary>
    /// Computed once by the static initialiser and shared by every provider instance.
    /// </summary>
    public static string PublicKeyPem { get; } = BuildPem();
}
