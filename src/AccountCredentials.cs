using System;
using System.IO.IsolatedStorage;
using System.Security.Cryptography;
using System.Text;

using SimpleJson;

namespace PhotoBeamer
{
    /// <summary>
    /// The image server account of this device: its id, the token that names it in requests, the
    /// secret that signs them, and the key that encrypts uploaded images.
    /// </summary>
    public class AccountCredentials
    {
        private static readonly string STORAGE_KEY = "ACCOUNT_CREDENTIALS";

        public string AccountID { get; private set; }
        public string Token { get; private set; }
        public string Secret { get; private set; }
        public byte[] EncryptedImageSecret { get; private set; }

        /// <summary>
        /// Reads the account as the server answers it: {"id": …, "token": …, "secret": …}.
        /// </summary>
        public AccountCredentials(string accountJson)
            : this((JsonObject)SimpleJson.SimpleJson.DeserializeObject(accountJson))
        {
        }

        private AccountCredentials(JsonObject json)
        {
            this.AccountID = Convert.ToString(json["id"]);
            this.Token = (string)json["token"];
            this.Secret = (string)json["secret"];
        }

        /// <summary>
        /// A new random AES-128 key; screens granted the session get it to decrypt the images.
        /// </summary>
        public void GenerateNewImageEncryptionSecret()
        {
            byte[] secret = new byte[16];
            RandomNumberGenerator.Fill(secret);
            this.EncryptedImageSecret = secret;
        }

        /// <summary>
        /// A fresh random string for each request, so that a signed request can't be replayed.
        /// </summary>
        public string GenerateNonce()
        {
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Base64 of the HMAC-SHA256 of url + nonce, keyed with the account's secret.
        /// </summary>
        public string GenerateSignatureFromString(string url, string nonce)
        {
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(this.Secret)))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(url + nonce)));
            }
        }

        /// <summary>
        /// Keeps the account in the app's settings and saves them at once.
        /// </summary>
        public void SaveToStorage()
        {
            JsonObject json = new JsonObject();
            json.Add("id", this.AccountID);
            json.Add("token", this.Token);
            json.Add("secret", this.Secret);
            json.Add("imageSecret", this.EncryptedImageSecret != null ? Convert.ToBase64String(this.EncryptedImageSecret) : null);
            IsolatedStorageSettings.ApplicationSettings[STORAGE_KEY] = json.ToString();
            IsolatedStorageSettings.ApplicationSettings.Save();
        }

        /// <summary>
        /// The stored account, or null when there is none.
        /// </summary>
        public static AccountCredentials GetFromStorage()
        {
            string stored;
            if (!IsolatedStorageSettings.ApplicationSettings.TryGetValue<string>(STORAGE_KEY, out stored))
            {
                return null;
            }
            JsonObject json = (JsonObject)SimpleJson.SimpleJson.DeserializeObject(stored);
            AccountCredentials credentials = new AccountCredentials(json);
            string imageSecret = (string)json["imageSecret"];
            if (imageSecret != null)
            {
                credentials.EncryptedImageSecret = Convert.FromBase64String(imageSecret);
            }
            return credentials;
        }

        public static void DeleteFromStorage()
        {
            IsolatedStorageSettings.ApplicationSettings.Remove(STORAGE_KEY);
            IsolatedStorageSettings.ApplicationSettings.Save();
        }
    }
}
