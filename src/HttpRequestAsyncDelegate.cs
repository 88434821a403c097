/*
 * Describes an awaitable HTTP call that takes URL, method, payload, token, nonce, signature and
 * cancellation, and yields a string.
 */
namespace PhotoBeamer
{
  public delegate System.Threading.Tasks.Task<string> HttpRequestAsyncDelegate(string url, string method, object data, string token, string nonce, string signature, System.Threading.CancellationToken cancellationToken, bool verbose=false);
}
