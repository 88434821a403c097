/*
 * Wraps the image-sharing server's REST API. Each public call builds a path under the account,
 * signs the full URL with a fresh nonce from the account credentials, and sends it through
 * ServerConnection.httpRequestAsync with the token, nonce and signature. The image flow depends on
 * call order: GetSyncDataAsync copies server IDs onto ImageItem objects the server already knows
 * by checksum, CreateImagesAsync registers the items still lacking an ID, and UploadImageAsync
 * then requires a non-empty ID per image. Moments group image IDs, and sessions link a moment to
 * client session IDs, optionally passing the image secret. Private helpers hand-build JSON arrays
 * and parse replies keyed by checksum.
 */
using SimpleJson;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Threading;
using System.Threading.Tasks;
using System.Threading;

namespace PhotoBeamer
{
    public class ImageServerAPI : IImageServerAPI
    {
        private static string GET_API_DEFINITIONS = "api/";

        private static string GET_VERSION_INFO = "versions/";

        /// <summary>
        /// Read once when the class is first used, and the environment variable overrides the
        /// default. Every request URL and every signed string is this value followed by a relative
        /// path, so the value must end with a slash.
        /// </summary>
        private static string ROOT_URL = Environment.GetEnvironmentVariable("PHOTOBEAMER_IMAGE_SERVER") ?? "https://www.image-share.example/";


        /// <summary>
        /// Returns the raw response body without parsing it, for the path api/versions/ followed by
        /// the given app version.
        /// </summary>
        public async Task<String> GetVersionInfoAsync(string appVersion)
        {
            return await ServerConnection.httpRequestAsync(ROOT_URL + GET_API_DEFINITIONS + GET_VERSION_INFO + appVersion, "GET");
        }

        /// <summary>
        /// Sent without a token or signature, and the body is returned as-is for the caller to
        /// interpret.
        /// </summary>
        public async Task<String> SetupConnectionAsync()
        {
            return await ServerConnection.httpRequestAsync(ROOT_URL + GET_API_DEFINITIONS, "GET");

        }

        ////////////////////////////////
        ///
        // account
        ///
        ///////////////////////////////

        /// <summary>
        /// This function is used to create a new account. It will
        /// - Create an account at the server.
        /// - Create the credentials for this account. This includes the token needed for
        ///   authentication. The token is needed for all requests towards the server.
        ///   It will also generate the secret used for image encryption.
        /// - The credentials will then be stored on the device.
        /// </summary>
        public async Task<AccountCredentials> GetAccountAsync(String api_definition)
        {
            // Sent unsigned with an empty JSON object as the body, because no credentials exist
            // yet, and the response text goes straight to the AccountCredentials constructor.
            String response =  await ServerConnection.httpRequestAsync(ROOT_URL + "api/accounts", "POST", new JsonObject().ToString());
            AccountCredentials creds = new AccountCredentials(response);
            // The secret is generated before SaveToStorage, so the stored credentials already
            // include it.
            creds.GenerateNewImageEncryptionSecret();
            creds.SaveToStorage();
            return creds;                       
        }

        /// <summary>
        /// The server-side delete runs only when stored credentials exist. If that request throws,
        /// the exception propagates and DeleteFromStorage is skipped, so local credentials remain.
        /// </summary>
        public async Task DeleteAccountAsync()
        {
            AccountCredentials credentials = AccountCredentials.GetFromStorage();
            if (credentials != null)
            {
                String token = credentials.Token;
                String nonce = credentials.GenerateNonce();
                String signature = credentials.GenerateSignatureFromString(ROOT_URL + "api/accounts/" + credentials.AccountID, nonce);
                await ServerConnection.httpRequestAsync(ROOT_URL + "api/accounts/" + credentials.AccountID, "DELETE", null, token, nonce, signature);
            }
            AccountCredentials.DeleteFromStorage();
        }

        ////////////////////////////////
        ///
        // Moments
        ///
        ///////////////////////////////


        public async Task<String> CreateMomentAsync(AccountCredentials accountCredentials)
        {
            // The cast to String[] picks the array overload, so the moment is created with a null
            // imageIds value.
            return await CreateMomentAsync(accountCredentials, (String[])null);
        }

        public async Task<String> CreateMomentAsync(AccountCredentials accountCredentials, List<ImageItem> imageItems)
        { 
            // A null list becomes a null array, which gives the same request as the overload
            // without images.
            String[] imageIds = ImageListToIdStringArray(imageItems);
            return await CreateMomentAsync(accountCredentials, imageIds);
        }

        
        public async Task<String> CreateMomentAsync(AccountCredentials accountCredentials, String[] imageIds)
        {
            String url = "api/accounts/" + accountCredentials.AccountID + "/moments";
            // The signature covers ROOT_URL plus the relative path together with the nonce. Any
            // change to the URL must be made before this line, or the signature will not match
            // what is sent.
            String nonce = accountCredentials.GenerateNonce();
            String signature = accountCredentials.GenerateSignatureFromString(ROOT_URL + url, nonce);
            JsonObject jsonObject = new JsonObject();
            // The moment name is always the literal "(empty)"; only the image IDs vary.
            jsonObject.Add("name", "(empty)");
            jsonObject.Add("imageIds", imageIds);
            var response = await ServerConnection.httpRequestAsync(ROOT_URL + url, "POST", jsonObject.ToString(), accountCredentials.Token, nonce, signature);
            // The reply must be a JSON object, and its "id" field is returned as the moment ID.
            // Any other shape makes the cast throw.
            JsonObject json = (JsonObject)SimpleJson.SimpleJson.DeserializeObject(response);
            return (string)json["id"];
        }

        /// <summary>
        /// Copies IDs in list order, so items that have no ID yet appear as null entries in the
        /// array.
        /// </summary>
        private String[] ImageListToIdStringArray(List<ImageItem> imageItems)
        {
            if (imageItems == null) return null;
            String[] imageIds = new String[imageItems.Count];
            int i = 0;
            foreach (ImageItem imageItem in imageItems)
            {
                imageIds[i++] = imageItem.ID;
            }
            return imageIds;
        }

        public async Task AddImagesToMomentAsync(AccountCredentials accountCredentials, String momentId, List<ImageItem> imageItems)
        {
            String url = "api/accounts/" + accountCredentials.AccountID + "/moments/" + momentId + "/images";
            String nonce = accountCredentials.GenerateNonce();
            String signature = accountCredentials.GenerateSignatureFromString(ROOT_URL + url, nonce);
            String[] imageIds = ImageListToIdStringArray(imageItems);
            // Unlike moment creation, the body here is a bare JSON array of IDs, serialized by
            // SimpleJson.
            await ServerConnection.httpRequestAsync(ROOT_URL + url, "POST", SimpleJson.SimpleJson.SerializeObject(imageIds), accountCredentials.Token, nonce, signature);
        }

        public async Task<String> CreateSessionAsync(AccountCredentials accountCredentials, String momentId)
        {
            String url = "api/accounts/" + accountCredentials.AccountID + "/sessions";
            String nonce = accountCredentials.GenerateNonce();
            String signature = accountCredentials.GenerateSignatureFromString(ROOT_URL + url, nonce);
            JsonObject jsonObject = new JsonObject();
            jsonObject.Add("momentId", momentId);
            var response = await ServerConnection.httpRequestAsync(ROOT_URL + url, "POST", jsonObject.ToString(), accountCredentials.Token, nonce, signature);
            JsonObject json = (JsonObject)SimpleJson.SimpleJson.DeserializeObject(response);
            // The session ID comes from the "id" field of the reply object, the same way moment
            // IDs are read.
            return (string)json["id"];
        }

        public async Task GrantSessionAsync(AccountCredentials accountCredentials, String sessionId, String clientId, bool encrypt)
        {
            String url = "api/accounts/" + accountCredentials.AccountID + "/sessions/" + sessionId;
            String nonce = accountCredentials.GenerateNonce();
            String signature = accountCredentials.GenerateSignatureFromString(ROOT_URL + url, nonce);
            // Only one client is granted per call, but the server field is an array.
            String[] clientIds = { clientId };
            JsonObject jsonObject = new JsonObject();
            jsonObject.Add("clientSessionIds", clientIds);
            // BitConverter writes the secret as dash-separated hex. For example, bytes {0x0A,
            // 0xFF} become "0A-FF". The secret is sent only when encrypt is true.
            if (encrypt) jsonObject.Add("imageSecret", BitConverter.ToString(accountCredentials.EncryptedImageSecret));
            await ServerConnection.httpRequestAsync(ROOT_URL + url, "PUT", jsonObject.ToString(), accountCredentials.Token, nonce, signature);
        }

        public async Task<String> RetrieveClientSizeInformationAsync(AccountCredentials accountCredentials, String sessionId)
        {
            String url = "api/accounts/" + accountCredentials.AccountID + "/sessions/" + sessionId;
            String nonce = accountCredentials.GenerateNonce();
            String signature = accountCredentials.GenerateSignatureFromString(ROOT_URL + url, nonce);
            // Signed GET on the session resource. The raw body is returned and the caller parses
            // it.
            return await ServerConnection.httpRequestAsync(ROOT_URL + url, "GET", null, accountCredentials.Token, nonce, signature);
        }

        public async Task DeleteSessionAsync(AccountCredentials accountCredentials, String sessionId)
        {
            String url  = "api/accounts/" + accountCredentials.AccountID + "/sessions/" + sessionId;
            String nonce = accountCredentials.GenerateNonce();
            String signature = accountCredentials.GenerateSignatureFromString(ROOT_URL + url, nonce);
            await ServerConnection.httpRequestAsync(ROOT_URL + url, "DELETE", null, accountCredentials.Token, nonce, signature);
        }

        ////////////////////////////////
        ///
        // image
        ///
        ///////////////////////////////

        public async Task GetSyncDataAsync(AccountCredentials accountCredentials, List<ImageItem> imageList)
        {
            // The body is a JSON array holding the checksum of every item in imageList, whether or
            // not the item already has an ID.
            String url = "api/accounts/" + accountCredentials.AccountID + "/synchronize";
            String nonce = accountCredentials.GenerateNonce();
            String signature = accountCredentials.GenerateSignatureFromString(ROOT_URL + url, nonce);
            var response = await ServerConnection.httpRequestAsync(ROOT_URL + url, "PUT", GenerateSynchronizeData(imageList), accountCredentials.Token, nonce, signature);

            // See if anything in here is already on the server. In that case we
            // give the ID to that image.
            var syncData = ParseSyncData(response);
            // Items whose checksum is absent from the reply keep their current ID and resolution.
            // Items that share a checksum all receive the same server values.
            foreach (ImageItem imageItem in imageList)
            {
                if (syncData.ContainsKey(imageItem.Checksum))
                {
                    imageItem.ID = syncData[imageItem.Checksum][0];
                    // The second element is a resolution string in the form WIDTHxHEIGHT, and
                    // StringToSize turns null into 0x0.
                    imageItem.HighestResolution = StringToSize(syncData[imageItem.Checksum][1]);
                }
            }
        }

        public async Task CreateImagesAsync(AccountCredentials accountCredentials, List<ImageItem> imageList)
        {
            // Create the images in the list
            List<ImageItem> missingIDs = new List<ImageItem>();
            foreach (ImageItem imageItem in imageList)
            {
                // Items with a null ID are collected here; an empty-string ID counts as present.
                if (imageItem.ID == null) missingIDs.Add(imageItem);
            }
            // When every item already has an ID, no request is sent at all.
            if (missingIDs.Count > 0)
            {
                String url = "api/accounts/" + accountCredentials.AccountID + "/images";
                String nonce = accountCredentials.GenerateNonce();
                String signature = accountCredentials.GenerateSignatureFromString(ROOT_URL + url, nonce);
                var response = await ServerConnection.httpRequestAsync(ROOT_URL + url, "POST", GenerateCreateImagesData(missingIDs), accountCredentials.Token, nonce, signature);

                // We now need to parse the response to get ids of the created.
                Dictionary<String, String> imageIds = ParseCreateImageData(response);
                // IDs are matched by checksum across the whole list rather than only missingIDs,
                // so any item with a returned checksum takes the new ID.
                foreach (ImageItem imageItem in imageList)
                {
                    if (imageIds.ContainsKey(imageItem.Checksum))
                    {
                        imageItem.ID = imageIds[imageItem.Checksum];
                    }
                }
            }
         }

        public async Task<UploadResult> UploadImageAsync(AccountCredentials accountCredentials, String ID, Size resolution, byte[] data, CancellationToken cancellationToken, Boolean encrypt = false)
        {
			
			var response = "";
			
            // Checked before encryption or any network call, so an item that was never synced or
            // created fails here immediately.
            if (ID == null || ID.Length == 0) throw new InvalidOperationException(); // Must not happen at all. Crash now.
            // When encrypt is set, the account's EncryptedImageSecret serves as the AES key, and
            // data is replaced by the ciphertext. The size reported in the URL below is therefore
            // the encrypted length.
            if (encrypt) {
                // Create Cipher with key from account credentials
                AesManaged aes = new AesManaged();
                byte[] IV = new byte[16];
                aes.GenerateIV();                
                aes.IV = IV;
                aes.KeySize = 128;
                aes.BlockSize = 128;
                aes.Key = accountCredentials.EncryptedImageSecret;
                // Encrypt bytes
                
                ICryptoTransform encryptor = aes.CreateEncryptor(accountCredentials.EncryptedImageSecret, IV);
                using (MemoryStream ciphertextmemStream = new MemoryStream()) {
                    using (CryptoStream cs = new CryptoStream(ciphertextmemStream, encryptor, CryptoStreamMode.Write)) {
                        cs.Write(data, 0, data.Length);
                        // FlushFinalBlock writes the last padded block. Without it, ToArray would
                        // miss the final bytes.
                        cs.FlushFinalBlock();
                        data = ciphertextmemStream.ToArray();
                    }
                }
                
            }
			try{
					// The query string is part of the signed URL. For example, ID "abc", 1024
					// bytes and an 800x600 resolution give
					// imageIds=abc&type=single&sizes=1024&resolutions=800x600.
					var url = "api/accounts/" + accountCredentials.AccountID + "/images?imageIds=" + ID;
					url += "&type=" + (encrypt ? "single-encrypted" : "single");
					url += "&sizes=" + data.Length;
					url += "&resolutions=" + resolution.Width + "x" + resolution.Height;
					String nonce = accountCredentials.GenerateNonce();
					String signature = accountCredentials.GenerateSignatureFromString(ROOT_URL + url, nonce);
					response = await ServerConnection.httpRequestAsync(ROOT_URL + url, "PUT", data, accountCredentials.Token, nonce, signature, cancellationToken, true);
			} catch (Exception e) {
                HttpStatusCode statusCode;
                String responseString;
                // Only an HTTP 409 Conflict maps to IMAGE_ALREADY_UPLOADED. Every other exception,
                // including one raised by cancellation during the request, is reported as
                // IMAGE_UPLOAD_FAILED.
                if (WebExceptionHelper.GetStatusAndCodeDescription(e, out statusCode, out responseString)) {
                    if (statusCode == HttpStatusCode.Conflict)
                        return UploadResult.IMAGE_ALREADY_UPLOADED; // Image is already uploaded.
                }
                return UploadResult.IMAGE_UPLOAD_FAILED; // Oh well some other error
            }
            // Cancellation is checked after the request returns, so a request that finished can
            // still be reported as interrupted.
            if (cancellationToken.IsCancellationRequested) { return UploadResult.IMAGE_UPLOAD_INTERRUPTED; }

			if (response == null){return UploadResult.IMAGE_UPLOAD_FAILED;}
            return UploadResult.IMAGE_UPLOADED_OK;
        }

        // 
        //
        // Helpers
        //
        //

        private String GenerateSynchronizeData(List<ImageItem> imageList)
        {
            // Builds the array by plain concatenation. For example, checksums "a" and "b" give
            // ["a", "b"], and an empty list gives [].
            String jsonList = "[";
            bool needComma = false;
            foreach (ImageItem imageItem in imageList)
            {
                if (needComma) { jsonList += ", "; } else { needComma = true; };
                jsonList += JsonValue(imageItem.Checksum);
            }
            jsonList += "]";
            return jsonList;
        }

        /// <summary>
        /// Each item becomes an object whose width and height are quoted strings, such as
        /// {"checksum":"c1","width":"640","height":"480"}.
        /// </summary>
        private String GenerateCreateImagesData(List<ImageItem> imageList)
        {
            String jsonList = "[";
            bool needComma = false;
            foreach (ImageItem imageItem in imageList)
            {
                if (needComma) { jsonList += ", "; } else { needComma = true; };
                jsonList += "{";
                jsonList += JsonKeyValue("checksum", imageItem.Checksum) + ",";
                jsonList += JsonKeyValue("width", "" + imageItem.Width) + ",";
                jsonList += JsonKeyValue("height", "" + imageItem.Height);
                jsonList += "}";
            }
            jsonList += "]";
            return jsonList;
        }

        /// <summary>
        /// Wraps the value in double quotes exactly as given.
        /// </summary>
        private String JsonValue(String value)
        {
            return "\"" + value + "\"";
        }
        private String JsonKey(String key)
        {
            return "\"" + key + "\":";
        }
        private String JsonKeyValue(String key, String value)
        {
            return JsonKey(key) + JsonValue(value);
        }

        /// <summary>
        /// Maps each checksum to a pair of values, the image ID and the highestResolution string.
        /// Each entry is turned back into text and deserialized again to obtain a JsonObject. If
        /// the same checksum appears twice, Dictionary.Add throws.
        /// </summary>
        private Dictionary<String, String[]> ParseSyncData(String jsonData)
        {
            Dictionary<String, String[]> items = new Dictionary<String, String[]>();
            List<object> resultList = (List<object>)SimpleJson.SimpleJson.DeserializeObject(jsonData);
            foreach (object entry in resultList)
            {
                String entryString = entry.ToString();
                JsonObject entryObject = (JsonObject)SimpleJson.SimpleJson.DeserializeObject(entryString);
                items.Add((string)entryObject["checksum"], new String[] { (string)entryObject["id"], (string)entryObject["highestResolution"] });
            }
            return items;
        }

        private Dictionary<String, String> ParseCreateImageData(String jsonData)
        {
            Dictionary<String, String> items = new Dictionary<String, String>();
            List<object> resultList = (List<object>)SimpleJson.SimpleJson.DeserializeObject(jsonData);
            foreach (object entry in resultList)
            {
                String entryString = entry.ToString();
                JsonObject entryObject = (JsonObject)SimpleJson.SimpleJson.DeserializeObject(entryString);
                // The create reply names the field "imageId", while the sync reply uses "id". A
                // duplicate checksum throws here as well.
                items.Add((string)entryObject["checksum"], (string)entryObject["imageId"]);
            }
            return items;
        }

        /// <summary>
        /// Splits the string at the first "x". For example, "1920x1080" gives n = 4, w = 1920 and h
        /// = 1080. A string with no "x" gives n = -1, and Substring then throws.
        /// </summary>
        private Size StringToSize(String s)
        {
            if (s != null)
            {
                int n = s.IndexOf("x");
                int w = int.Parse(s.Substring(0, n));
                int h = int.Parse(s.Substring(n + 1));
                return new Size(w, h);
            }
            return new Size(0, 0);
        }
    }
}
