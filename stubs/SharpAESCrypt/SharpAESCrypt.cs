// Stand-in for SharpAESCrypt (AES Crypt file decryption), which can't be had here.
// The files that MelmeRen asks it to open hide the maker's own library, so this stand-in
// decodes nothing: Decrypt always fails, as the caller's catch expects.
using System.Security.Cryptography;

namespace SharpAESCrypt
{
    public class SharpAESCrypt
    {
        /// <summary>
        /// Always throws; no output file is written.
        /// </summary>
        public static void Decrypt(string password, string inputFile, string outputFile)
        {
            throw new CryptographicException("The SharpAESCrypt stand-in decrypts nothing: " + inputFile + " was not decrypted.");
        }
    }
}
