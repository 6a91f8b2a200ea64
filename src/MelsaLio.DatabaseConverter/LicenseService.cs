using System.Security.Cryptography;
using System.Text;

namespace MelsaLio.DatabaseConverter;

internal static class LicenseService
{
    // The laboratory's public key: a code is its RSA signature (SHA-256, PKCS#1 v1.5) of the conversion ID.
    private const string PublicKey = "<RSAKeyValue><Modulus>sUEDk5VPKt7sJudJK3TeDqVEdRKQ9+7EGYQV8Ticlk/wGuVzBtu2QX2hmNgDM/pePbNKguB1Wty2oDDJZxgQHQ3L5fQJDW3DtK8yS0IKwbMlJtf9d/xXNu91o2CduR+T3mrP6XjLQs8N0y+vqXijvQAQ/p34HBtznHf5+jAdJ+OoJB9X0cqD0ZSzYDSNMxkY9NTYaepH16h95kZzY/ywPdG1RyiErYSAMqAa3IyCM4gSbf3/8CRRX9wBEwczotzjCw53YRNV6gAHsFWtPV6mVM/czz6uN+b2Vo54095og06KnZJfvIPQqip8UVKAqupyTGWPWl6fgz8xjUrHo5LJzQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    private static readonly string ConsumedFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MelsaLio", "codici_utilizzati.txt");

    public static bool Validate(string code, string conversionId, out string reason)
    {
        code = Compact(code);
        reason = code.Length == 0 ? "Inserire il codice di autorizzazione."
            : File.Exists(ConsumedFile) && File.ReadAllLines(ConsumedFile).Contains(Hash(code)) ? "Il codice di autorizzazione è già stato utilizzato."
            : !IsSignatureOf(code, conversionId) ? "Il codice di autorizzazione non è valido per questo ID di conversione."
            : "";
        return reason.Length == 0;
    }

    public static void Consume(string code)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConsumedFile)!);
        File.AppendAllText(ConsumedFile, Hash(Compact(code)) + Environment.NewLine);
    }

    private static bool IsSignatureOf(string code, string conversionId)
    {
        using var rsa = new RSACryptoServiceProvider();
        rsa.FromXmlString(PublicKey);
        try { return rsa.VerifyData(Encoding.UTF8.GetBytes(conversionId), Convert.FromBase64String(code), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1); }
        catch (FormatException) { return false; }
    }

    private static string Compact(string code) => string.Concat(code.Where(c => !char.IsWhiteSpace(c)));

    private static string Hash(string code)
    {
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(code))).Replace("-", "");
    }
}
