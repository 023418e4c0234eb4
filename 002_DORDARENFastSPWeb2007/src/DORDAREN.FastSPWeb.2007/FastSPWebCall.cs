/*
 * Turns the queue's asynchronous open-web requests into blocking calls. Each OpenWeb overload
 * hands internalOpenWeb a lambda that enqueues a request by IDs or URLs, optionally for a given
 * user. The request carries a callback that runs the caller's delegate on the opened site and web.
 * The callback records any exception and signals a manual-reset event. The calling thread waits on
 * that event, then rethrows the recorded exception wrapped in an SPException.
 */
using System;
using System.Threading;

using Microsoft.SharePoint;
using DORDAREN.FastSPWeb.Core;

namespace DORDAREN.FastSPWeb
{
    /// <summary>
    /// Runs calls on the FastSPWeb thread queue and waits for them to complete
    /// </summary>
    public class FastSPWebCall
    {
        /// <summary>
        /// The event and exception holder are created per call and shared with the callback through
        /// the closure; openProc must arrange for the event to be set, or WaitOne blocks
        /// indefinitely.
        /// </summary>
        private static void internalOpenWeb(Action<EventWaitHandle, FastSPWebGeneralException> openProc)
        {
            EventWaitHandle eventWaitHandle = new ManualResetEvent(false);
            FastSPWebGeneralException SPWebException = new FastSPWebGeneralException();

            try
            {
                openProc.Invoke(eventWaitHandle, SPWebException);

                // Blocks the caller until the queued callback finishes, whether it succeeded or
                // failed.
                eventWaitHandle.WaitOne();
                // The failure is rethrown here, on the caller's thread, because the callback
                // catches its own exceptions and only stores them.
                if (SPWebException.Get() != null)
                    throw new SPException("FastSPWebCall.OpenWeb Exception", SPWebException.Get());
            }
            finally
            {
                // Closing in finally releases the handle even when the wrapped exception is
                // thrown.
                eventWaitHandle.Close();
            }
        }

        public static void OpenWeb(Guid inSiteID, Guid inWebID, Action<SPSite, SPWeb, string> openProc)
        {
            internalOpenWeb((eventWaitHandle, SPWebException) =>
            {
                FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.QueueOpenWeb(
                inSiteID,
                inWebID,
                (FastWebSite, FastWebweb, FastWebhashCode) =>
                {
                    try
                    {
                        // A null site is turned into the queue's shared open-failure exception, so
                        // it follows the same capture path as errors from openProc.
                        if (FastWebSite == null) throw FastSPWebThreadWorkerQueue.OpenWebException; // the web could not be opened
                        openProc.Invoke(FastWebSite, FastWebweb, FastWebhashCode);
                    }
                    catch (Exception ex)
                    {
                        SPWebException.Set(ex);
                    }
                    finally
                    {
                        // Setting the event in finally releases the waiting caller even when
                        // opening or openProc fails.
                        eventWaitHandle.Set();
                    }
                });
            });
        }

        /// <summary>
        /// Same as the ID overload, but the request is queued for the given user.
        /// </summary>
        public static void OpenWeb(SPUser user, Guid inSiteID, Guid inWebID, Action<SPSite, SPWeb, string> openProc)
        {
            internalOpenWeb((eventWaitHandle, SPWebException) =>
            {
                FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.QueueOpenWeb(
                user,
                inSiteID,
                inWebID,
                (FastWebSite, FastWebweb, FastWebhashCode) =>
                {
                    try
                    {
                        if (FastWebSite == null) throw FastSPWebThreadWorkerQueue.OpenWebException; // the web could not be opened
                        openProc.Invoke(FastWebSite, FastWebweb, FastWebhashCode);
                    }
                    catch (Exception ex)
                    {
                        SPWebException.Set(ex);
                    }
                    finally
                    {
                        eventWaitHandle.Set();
                    }
                });
            });
        }

        /// <summary>
        /// Locates the site and web by URL strings instead of IDs.
        /// </summary>
        public static void OpenWeb(string inSiteUrl, string inWebUrl, Action<SPSite, SPWeb, string> openProc)
        {
            internalOpenWeb((eventWaitHandle, SPWebException) =>
            {
                FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.QueueOpenWeb(
                inSiteUrl,
                inWebUrl,
                (FastWebSite, FastWebweb, FastWebhashCode) =>
                {
                    try
                    {
                        if (FastWebSite == null) throw FastSPWebThreadWorkerQueue.OpenWebException; // the web could not be opened
                        openProc.Invoke(FastWebSite, FastWebweb, FastWebhashCode);
                    }
                    catch (Exception ex)
                    {
                        SPWebException.Set(ex);
                    }
                    finally
                    {
                        eventWaitHandle.Set();
                    }
                });
            });
        }

        /// <summary>
        /// URL variant, queued for the given user.
        /// </summary>
        public static void OpenWeb(SPUser user, string inSiteUrl, string inWebUrl, Action<SPSite, SPWeb, string> openProc)
        {
            internalOpenWeb((eventWaitHandle, SPWebException) =>
            {
                FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.QueueOpenWeb(
                user,
                inSiteUrl,
                inWebUrl,
                (FastWebSite, FastWebweb, FastWebhashCode) =>
                {
                    try
                    {
                        if (FastWebSite == null) throw FastSPWebThreadWorkerQueue.OpenWebException; // the web could not be opened
                        openProc.Invoke(FastWebSite, FastWebweb, FastWebhashCode);
                    }
                    catch (Exception ex)
                    {
                        SPWebException.Set(ex);
                    }
                    finally
                    {
                        eventWaitHandle.Set();
                    }
                });
            });
        }

    }
}
