using System;
using System.Security.Cryptography;
using System.Text;

namespace ObdavoCommon.Core
{
    public static class CryptoService
    {
        // Clave AES-256 del proyecto: SHA-256 de la frase con la que las herramientas del publicador cifran los manifiestos
        internal static readonly byte[] Key = SHA256.HashData(Encoding.UTF8.GetBytes("ObdavoCommon.LBP1.Manifest"));

        /// <summary>
        /// Descifra un manifiesto .lbp: 16 bytes de IV seguidos del texto cifrado con AES-256-CBC (relleno PKCS7).
        /// </summary>
        public static string DecryptString(byte[] cipherData)
        {
            using var aes = Aes.Create();
            aes.Key = Key;
            return Encoding.UTF8.GetString(aes.DecryptCbc(cipherData.AsSpan(16), cipherData.AsSpan(0, 16)));
        }
    }
}
