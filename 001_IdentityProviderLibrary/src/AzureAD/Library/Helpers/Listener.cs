/*
 * Receives the browser redirects of interactive sign-ins on one local HTTP listener shared by all
 * concurrent flows, each identified by its state value. Initialize records the listener URL,
 * starts the listener or reuses a running one, and registers the state. GetContext then blocks
 * until the next request arrives, the timeout passes or the flow is cancelled.
 * StopListenerIfThereIsNoActiveState unregisters a state and stops the listener once none remain.
 * Initialize must run before GetContext, since GetContext uses the listener that Initialize
 * creates.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace AzureAD.Library.Helpers
{
    /// <summary>
    /// Listener URL, HTTP listener and pending states are static, so every instance shares one
    /// listener. It stays open until the last registered state has finished; the states and the
    /// listener change only under a lock on the set of states.
    /// </summary>
    internal class Listener
    {
        private static readonly HashSet<string> ActiveAuthStates = new HashSet<string>();
        private readonly Logger Log;
        private static HttpListener AuthListener;
        private static string ListenerUrl = string.Empty;

        internal Listener(Logger log)
        {
            Log = log;
        }

        internal void Initialize(string listenerUrl, string state)
        {
            // The first URL is kept for the life of the process, even after the listener stops, so
            // every later call must pass the same URL.
            if (string.IsNullOrEmpty(ListenerUrl))
            {
                ListenerUrl = listenerUrl;
            }
            else if(ListenerUrl != listenerUrl)
            {
                throw new ArgumentException("Different listener URLs");
            }

            lock (ActiveAuthStates)
            {
                // The listener is started before the state is added, so a failed start leaves no
                // state registered.
                StartHttpListener();
                ActiveAuthStates.Add(state);
            }
            Log.LogInformation($"Listener [{listenerUrl}] checks for this state: {state}", nameof(Initialize));
        }

        private void StartHttpListener()
        {
            // A stopped listener is replaced with a new instance rather than restarted.
            if (AuthListener == null || !AuthListener.IsListening)
            {
                AuthListener = new HttpListener();
                try
                {
                    // HttpListener throws ArgumentException for a prefix without a trailing slash
                    // or with an unsupported scheme; that failure is reported as
                    // UriFormatException.
                    AuthListener.Prefixes.Add(AddTrailingSlash(ListenerUrl));
                }
                catch (ArgumentException)
                {
                    throw new UriFormatException();
                }
                AuthListener.Start();
                Log.LogInformation($"Started a new listener [{ListenerUrl}]", nameof(StartHttpListener));
            }
            else
            {
                Log.LogInformation($"Reuse an already started listener [{ListenerUrl}]", nameof(StartHttpListener));
            }
        }

        internal void StopListenerIfThereIsNoActiveState(string listenerUrl, string state)
        {
            lock (ActiveAuthStates)
            {
                // Removing a state that was never added changes nothing, but the count check still
                // runs.
                ActiveAuthStates.Remove(state);
                Log.LogInformation("State is finished: " + state, nameof(StopListenerIfThereIsNoActiveState));
                if (ActiveAuthStates.Count == 0)
                {
                    Log.LogInformation($"Listener is stopped: {listenerUrl}", nameof(StopListenerIfThereIsNoActiveState));
                    AuthListener.Stop();
                }
                else
                {
                    Log.LogInformation($"This listener is still waiting for other states: {listenerUrl}", nameof(StopListenerIfThereIsNoActiveState));
                }
            }
        }

        internal HttpListenerContext GetContext(int timeoutInMinutes, string listenerUrl, string state, CancellationToken cancellationToken)
        {
            IAsyncResult asyncResult = AuthListener.BeginGetContext(null, state);

            // WaitAny returns WaitTimeout only when neither the cancellation token nor an incoming
            // request is signalled within the limit; for example, 5 minutes gives 300000 ms.
            if (WaitHandle.WaitAny(new[] { cancellationToken.WaitHandle, asyncResult.AsyncWaitHandle }, timeoutInMinutes * 60 * 1000) == WaitHandle.WaitTimeout)
            {
                StopListenerIfThereIsNoActiveState(listenerUrl, state);
                throw new TimeoutException("Waiting for authentication result has timed out.");
            }

            // Cancellation wins even when a request arrived at the same moment, because both
            // handles may be signalled and the token is checked first.
            if (cancellationToken.IsCancellationRequested)
            {
                StopListenerIfThereIsNoActiveState(listenerUrl, state);
                throw new TaskCanceledException("Waiting for authentication result has been cancelled.");
            }

            // On success the state stays registered, so the caller must later call
            // StopListenerIfThereIsNoActiveState.
            return AuthListener.EndGetContext(asyncResult);
        }

        private string AddTrailingSlash(string url)
        {
            return url.EndsWith("/") ? url : url + "/";
        }
    }
}
