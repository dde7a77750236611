/*
 * Reads a recipe file from disk up to a size ceiling, turns its JSON into a FamilyRecipe, hashes
 * bytes with SHA-256 and writes an RfaReport back as JSON. ReadBytes, Parse and Sha256Hex all work
 * on a plain byte array, so one array can be both parsed and hashed. Problems this code detects
 * are raised as RecipeException.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using SyleBex.Domain.Bim.Rfa.Recipe;

namespace SyleBex.RevitAddin
{
    /// <summary>
    /// Файл рецепта з диска: читання з обмеженням розміру, розбір JSON, хеш і запис звіту.
    /// </summary>
    public static class RecipeFile
    {
        /// <summary>Стеля розміру файла рецепта (4 МБ): більший файл відхиляється без розбору.</summary>
        public const int MaxBytes = 4 * 1024 * 1024;

        /// <summary>
        /// Existence and length are checked through FileInfo before any read, so a 5 MB file is
        /// rejected without being loaded into memory.
        /// </summary>
        public static byte[] ReadBytes(string path)
        {
            var info = new FileInfo(path);
            if (!info.Exists) throw new RecipeException("файла рецепта немає: " + path);
            if (info.Length > MaxBytes)
                throw new RecipeException("файл рецепта завеликий (" + info.Length + " Б) — це не рецепт SyleBex");
            return File.ReadAllBytes(path);
        }

        /// <summary>
        /// JSON → рецепт через DataContractJsonSerializer; помилка серіалізації перетворюється
        /// на <see cref="RecipeException"/>.
        /// </summary>
        public static FamilyRecipe Parse(byte[] json)
        {
            try
            {
                using (var ms = new MemoryStream(json))
                {
                    // A null result from ReadObject, or an object of another type, falls through
                    // the as-cast to the ?? and becomes a RecipeException.
                    return new DataContractJsonSerializer(typeof(FamilyRecipe))
                               .ReadObject(ms) as FamilyRecipe
                           ?? throw new RecipeException("файл рецепта порожній");
                }
            }
            catch (SerializationException e)
            {
                // Only SerializationException is wrapped here; any other exception from the
                // serializer passes out unchanged.
                throw new RecipeException("файл не читається як рецепт SyleBex (JSON): " + e.Message);
            }
        }

        /// <summary>
        /// Each byte becomes two lowercase hex digits in invariant culture, so the 32-byte hash
        /// gives a 64-character string, and a byte of 10 gives "0a".
        /// </summary>
        public static string Sha256Hex(byte[] bytes)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(bytes);
                var sb = new StringBuilder(hash.Length * 2);
                foreach (var b in hash) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Reads the whole file with no MaxBytes check, unlike ReadBytes.
        /// </summary>
        public static string Sha256OfFile(string path) => Sha256Hex(File.ReadAllBytes(path));

        public static void WriteReport(RfaReport report, string path)
        {
            // The report is serialized into memory first, so an exception in WriteObject leaves
            // any existing file at path untouched; WriteAllBytes then replaces it in one call.
            using (var ms = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(RfaReport)).WriteObject(ms, report);
                File.WriteAllBytes(path, ms.ToArray());
            }
        }
    }

    /// <summary>
    /// The only error type this file raises for its own checks: missing, oversized, empty or
    /// unparsable recipe files.
    /// </summary>
    public sealed class RecipeException : Exception
    {
        public RecipeException(string message) : base(message) { }
    }
}
