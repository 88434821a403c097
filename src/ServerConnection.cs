/*
 * Sends an HTTP request that expects JSON and returns the response body as a string. createRequest
 * sets the headers, then httpRequestAsync writes the body and reads the whole reply; a byte array
 * is sent as JPEG in segments, and any other object is sent as text. The CancellationToken is
 * checked between segments, before awaiting the response and on failure. Cancellation returns
 * null, and other failures are rethrown.
 */
using Microsoft.Phone.Info;
using Microsoft.Xna.Framework.Media;
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace PhotoBeamer {
    public static class ServerConnection {
        /// <summary>
        /// Generic method for sending an HTTP request to a server and waiting for the response
        /// </summary>
        /// <remarks>Microsoft Docs reference: http://msdn.microsoft.com/en-us/library/bb270542(v=vs.95).aspx</remarks>
        /// <returns>The data from the server as a JSON string, or null if the request was cancelled. Caller is responsible for deserializing it into objects</returns>
        public static async Task<string> httpRequestAsync(string url, string method, object data = null, string token = null, string nonce = null, string signature = null, CancellationToken cancellationToken = default(CancellationToken), bool verbose = false) {
            HttpWebRequest rq = createRequest(url, method, data, token, nonce, signature);
            rq.Method = method;
            if (data is byte[]) {
                // prevent .NET from pre-buffering the request body internally before sending it out - this saves both RAM and CPU cycles
                rq.AllowWriteStreamBuffering = false;
            }
            string verboseText = "";
            if (verbose) {
                verboseText += "httpRequestAsync, request: url="+url+", method="+ method+ ", data="+ data+ "\n";
            }

            // ContentLength is set before GetRequestStream because HttpWebRequest does not allow
            // header changes once the body stream has been requested.
            if (data != null) {
                if (data is byte[]) {
                    // both ContentType and ContentLength are usually required, otherwise the request body might not be sent
                    byte[] dataBuffer = (byte[])data;
                    rq.ContentLength = dataBuffer.Length;
                }
                Stream s = await AsyncWrappersWP8.GetRequestStreamAsync(rq);
                if (data is byte[]) {
                    const int MaxSegmentSizeThreshold = 8192;
                    byte[] dataBuffer = (byte[])data;
                    // Writes the buffer in segments of at most 8192 bytes so cancellation can be
                    // noticed between them; a 20000-byte image goes out as 8192, 8192 and 3616
                    // bytes, logged as 8192, 16384 and 20000 sent.
                    for (int offset = 0; offset < dataBuffer.Length; offset += MaxSegmentSizeThreshold) {
                        int remaining = Math.Min(MaxSegmentSizeThreshold, dataBuffer.Length - offset);
                        // A cancelled write is swallowed so the token check below decides what
                        // happens; on cancellation the loop stops with only part of the body sent.
                        try {
                            await s.WriteAsync(dataBuffer, offset, remaining);
                        } catch (TaskCanceledException) { }
                        if (cancellationToken.IsCancellationRequested) {
                            if (verbose) {
                                verboseText += "                  ...transfer cancelled\n";
                            }
                            break;
                        }
                        await s.FlushAsync();
                        if (verbose) {
                            verboseText += "                  sent "+(offset + remaining) + " / "+ dataBuffer.Length+" of image\n";
                        }
                    }
                    s.Close();
                } else {
                    // Any other object is written through its ToString, so callers must pass the
                    // JSON text itself rather than an object to serialize.
                    using (StreamWriter sw = new StreamWriter(s)) {
                        sw.Write(data);
                    }
                }
                s.Close();
            }

            // If cancelled after the body is written, the request is aborted and null is returned
            // without waiting for a response.
            if (cancellationToken.IsCancellationRequested) {
                rq.Abort();
                return null;
            }

            WebResponse rsp = null;
            try {
                rsp = await AsyncWrappersWP8.GetResponseAsync(rq, cancellationToken);
                // A null response is turned into an exception so the catch below handles it, and
                // that path returns null when the token is cancelled.
                if (rsp == null) {
                    throw new Exception("Cancelled while waiting for response");
                }
                string s;
                using (StreamReader sr = new StreamReader(rsp.GetResponseStream())) {
                    s = sr.ReadToEnd();
                }
                if (verbose) {
                    verboseText += "                  response: url=" + url + " data=" + s + "\n";
                }
                return s;
            } catch (Exception e) {
                if (verbose) {
                    verboseText += "                  exception...\n";
                }
                // While cancellation is requested, any failure is reported as null instead of
                // being rethrown.
                if (cancellationToken.IsCancellationRequested) {
                    return null;
                }
                string s = "Exception in httpRequestAsync: url=" + url;
                HttpStatusCode code;
                string description;
                if (WebExceptionHelper.GetStatusAndCodeDescription(e, out code, out description)) {
                    s = s + " HTTP Status: " + code + " HTTP Status Description: " + description;
                }
                s = s + "\n Exception:" + e;
                throw e;
            }
        }

        /// <summary>
        /// Format is PhotoBeamer/&lt;current local time as yyyy.MM.dd.HH.mm.ss&gt;/unknown.unknown
        /// (&lt;device name&gt;, &lt;OS platform&gt;, &lt;OS version&gt;, p0 ) v&lt;app
        /// version&gt;, with the time taken at each call.
        /// </summary>
        private static string useragentString() {
            string s = "PhotoBeamer";
            string appVersion = (Application.Current as App).GetAppVersion();
            DateTime buildTime = DateTime.Now;
            s += "/" + buildTime.ToString("yyyy.MM.dd.HH.mm.ss");
            s += "/" + "unknown.unknown";
            s += " (";
            s += DeviceStatus.DeviceName;
            s += ", " + Environment.OSVersion.Platform;
            s += ", " + Environment.OSVersion.Version;
            s += ", p0";
            s += " )";
            s += " v" + appVersion;
            return s;
        }

        private static HttpWebRequest createRequest(string url, string method, object data, string token, string nonce, string signature) {
            HttpWebRequest rq = (HttpWebRequest)WebRequest.Create(url);
            rq.Method = method;
            rq.Accept = "application/json"; // we require server responses to use json
            // GET requests get no JSON content type; for byte arrays the check below replaces it
            // with image/jpeg, since that check runs last.
            if (!method.Equals("GET")) {
                rq.ContentType = "application/json"; // server will assume json only on POST and PUT
            }
            // The token, nonce and signature headers and the User-Agent are added only when a
            // token is given; nonce and signature are copied as passed.
            if (token != null) {
                rq.Headers["X-Veldaren-Token"] = token;
                rq.Headers["X-Veldaren-Nonce"] = nonce;
                rq.Headers["X-Veldaren-Signature"] = signature;
                rq.Headers["User-Agent"] = useragentString();
            }
            if (data is byte[]) {
                rq.ContentType = "image/jpeg";
            }
            return rq;
        }
    }
}
