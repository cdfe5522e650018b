/*
 * Encrypts and decrypts values with AES, where each instance fixes the key, mode, sizes and
 * padding once so that Criar builds matching ciphers for both directions. Encrypt draws a fresh IV
 * for every message and puts it in front of the cipher text. Decrypt splits the IV off again, and
 * Decrypt<T> turns the text back into the value.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace galnevex.Services.Encryption
{
    /// <summary>
    /// AES with a key derived from a shared secret (SHA-256 of its text). A message is the base64
    /// of a random IV followed by the cipher text of its UTF-8 (a value that is not text: its JSON).
    /// </summary>
    public class AESEncryption
    {
        readonly byte[] chave;
        readonly CipherMode modo;
        readonly int tamanhoChave;
        readonly int tamanhoBloco;
        readonly PaddingMode enchimento;

        public AESEncryption(string segredo, CipherMode modo, int tamanhoChave, int tamanhoBloco, PaddingMode enchimento)
        {
            if (string.IsNullOrEmpty(segredo)) throw new ArgumentException("Chave em falta.");
            // The key is the first tamanhoChave/8 bytes of the 32-byte hash, so a key size of 128
            // keeps 16 bytes and a key size of 256 keeps all 32.
            using (var sha = SHA256.Create())
                chave = sha.ComputeHash(Encoding.UTF8.GetBytes(segredo)).Take(tamanhoChave / 8).ToArray();
            this.modo = modo;
            this.tamanhoChave = tamanhoChave;
            this.tamanhoBloco = tamanhoBloco;
            this.enchimento = enchimento;
        }

        Aes Criar(byte[] iv)
        {
            var aes = Aes.Create();
            aes.KeySize = tamanhoChave;
            aes.BlockSize = tamanhoBloco;
            aes.Mode = modo;
            aes.Padding = enchimento;
            aes.Key = chave;
            aes.IV = iv;
            return aes;
        }

        public string Encrypt<T>(T valor)
        {
            var texto = valor as string ?? JsonConvert.SerializeObject(valor);
            // The IV is one block long: with a block size of 128 it is 16 random bytes.
            var iv = new byte[tamanhoBloco / 8];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(iv);
            using (var aes = Criar(iv))
            using (var cifra = aes.CreateEncryptor())
            {
                var dados = Encoding.UTF8.GetBytes(texto);
                return Convert.ToBase64String(iv.Concat(cifra.TransformFinalBlock(dados, 0, dados.Length)).ToArray());
            }
        }

        public string Decrypt(string mensagem)
        {
            var bytes = Convert.FromBase64String(mensagem);
            // The first block-sized bytes are the IV; the cipher text is the rest, read from that
            // offset.
            var iv = bytes.Take(tamanhoBloco / 8).ToArray();
            using (var aes = Criar(iv))
            using (var decifra = aes.CreateDecryptor())
                return Encoding.UTF8.GetString(decifra.TransformFinalBlock(bytes, iv.Length, bytes.Length - iv.Length));
        }

        public T Decrypt<T>(string mensagem)
        {
            var texto = Decrypt(mensagem);
            // Encrypt stores a string as its raw text rather than as JSON, so a string comes back
            // as it is instead of being parsed.
            return typeof(T) == typeof(string) ? (T)(object)texto : JsonConvert.DeserializeObject<T>(texto);
        }
    }
}
