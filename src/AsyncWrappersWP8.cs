/*
 * Turns Begin/End-style web request calls and wait handles into awaitable Task-returning extension
 * methods. Each method builds a TaskCompletionSource and completes it from the callback. An
 * exception thrown by an End call becomes a faulted task instead of escaping on the callback
 * thread. TaskEx is a Task subclass that only passes its action on to the base constructor.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace PhotoBeamer
{
  public static class AsyncWrappersWP8
  {

    public static Task<Stream> GetRequestStreamAsync(this WebRequest request)
    {
      var tcs = new TaskCompletionSource<Stream>();
      request.BeginGetRequestStream(ar =>
      {
        try
        {
          tcs.TrySetResult(request.EndGetRequestStream(ar));
        }
        catch (Exception exc) { tcs.TrySetException(exc); }
      }, request);
      return tcs.Task;
    }

    static void cancelResult(object s)
    {
      var tcs = (TaskCompletionSource<WebResponse>)s;
      // Cancellation completes the task with a null response, not a cancelled task, so awaiting
      // code must check for null. If the real response has already arrived, TrySetResult does
      // nothing.
      tcs.TrySetResult(null);
    }
    public static Task<WebResponse> GetResponseAsync(this WebRequest request, CancellationToken token)
    {
      var tcs = new TaskCompletionSource<WebResponse>();
      // The token only decides the task's result; the underlying BeginGetResponse request keeps
      // running.
      token.Register(cancelResult, tcs);
      request.BeginGetResponse(ar =>
      {
        try
        {
          tcs.TrySetResult(request.EndGetResponse(ar));
        }
        catch (Exception exc) { tcs.TrySetException(exc); }
      }, request);
      return tcs.Task;
    }

    /// <summary>
    /// Completes with true once the handle is signalled, or with false after the time-out in
    /// milliseconds, without blocking a thread while waiting.
    /// </summary>
    public static Task<bool> WaitOneAsync(this WaitHandle handle, int millisecondsTimeout)
    {
      var tcs = new TaskCompletionSource<bool>();
      RegisteredWaitHandle registration = ThreadPool.RegisterWaitForSingleObject(handle,
        (state, timedOut) => tcs.TrySetResult(!timedOut), null, millisecondsTimeout, true);
      // Releases the thread-pool wait once the task finishes, whether it was signalled or timed
      // out.
      tcs.Task.ContinueWith(t => registration.Unregister(null));
      return tcs.Task;
    }
  }
}

namespace System.Threading.Tasks
{
  public class TaskEx : Task
  {
    public TaskEx(Action a) : base(a) { }
  }
}
