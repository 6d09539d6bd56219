/*
 * Holds the bank details used for payment and the local password checks. Each password is
 * stretched with PBKDF2 (Rfc2898DeriveBytes) and compared as Base64 text. The user's salt and hash
 * live together in the lock file, and two other salt-hash pairs are built in.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace DrateTra
{
    internal class PayInfo
    {
        /// <summary>
        /// The first three fields fill the card under the QR, and Prefix is placed in front of the
        /// machine code in the transfer note.
        /// </summary>
        public string Bank, Account, Holder, Prefix;
    }

    internal static class Password
    {
        private const int Rounds = 20000;
        private const string AdminSalt = "DHJl1XWNT+GsNPReB48SRg==";
        private const string AdminHash = "13VEPQCjA5+hqSFkajQMiDPZvanLWax1r1tSz7SmJsw=";
        private const string MasterSalt = "tMwXPpsJEamAd+0z/SnR4A==";
        private const string MasterHash = "eV0nzo4YtlyNwbklksiZNhe0CsYd+KI56fsmOzt/gm4=";

        public static bool Exists { get { return File.Exists(Paths.LockFile); } }

        private static string Derive(string text, byte[] salt)
        {
            using (Rfc2898DeriveBytes deriver = new Rfc2898DeriveBytes(text, salt, Rounds))
                return Convert.ToBase64String(deriver.GetBytes(32));
        }

        public static bool IsAdmin(string text)
        {
            // An empty password never counts as the admin's.
            return text.Length > 0 && Derive(text, Convert.FromBase64String(AdminSalt)) == AdminHash;
        }

        public static bool IsUser(string text)
        {
            try
            {
                // The lock file holds "salt|hash", both Base64; anything that does not split into
                // exactly two parts fails.
                string[] parts = File.ReadAllText(Paths.LockFile).Trim().Split('|');
                return parts.Length == 2 && Derive(text, Convert.FromBase64String(parts[0])) == parts[1];
            }
            catch (IOException)
            {
                return false;
            }
            catch (FormatException)
            {
                return false;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        public static bool UserOrAdmin(string text)
        {
            return IsUser(text) || IsAdmin(text);
        }

        public static bool IsMaster(string text)
        {
            return text.Length > 0 && Derive(text, Convert.FromBase64String(MasterSalt)) == MasterHash;
        }

        public static void Set(string text)
        {
            // A new random salt on each call, so setting the same password twice stores different
            // text.
            byte[] salt = new byte[16];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
                rng.GetBytes(salt);
            Directory.CreateDirectory(Paths.Root);
            // Creates or overwrites the single lock file, replacing any earlier password.
            File.WriteAllText(Paths.LockFile, Convert.ToBase64String(salt) + "|" + Derive(text, salt));
        }

        public static void Clear()
        {
            if (Exists) File.Delete(Paths.LockFile);
        }
    }
}
