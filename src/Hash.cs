/*
 * Produces lowercase hexadecimal SHA-256 digests, either for a whole file or for a hash already
 * computed elsewhere.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MagoInstalador
{
    static class Hash
    {
        public static string DoArquivo(string caminho)
        {
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(caminho))
                return Hex(sha.ComputeHash(fs));
        }

        public static string Hex(byte[] b)
        {
            var sb = new StringBuilder(b.Length * 2);
            // The format "x2" writes two lowercase digits per byte, so 32 bytes become 64
            // characters.
            foreach (var x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }
    }
}
