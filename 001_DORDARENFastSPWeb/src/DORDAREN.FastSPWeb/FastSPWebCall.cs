/*
 * Runs caller code against a SharePoint site and web that a global worker queue opens, and blocks
 * the calling thread until that code has finished. Each open method hands internalOpenWeb a lambda
 * that queues an open request. The queued callback runs openProc, stores any exception in a shared
 * holder, and signals a ManualResetEvent in finally. internalOpenWeb waits for that signal and
 * then rethrows any stored exception on the caller's thread, wrapped in an SPException.
 * StatusForAction checks a queued update: it throws the exception recorded for it, or reports
 * whether the update is still waiting in the item-update queue.
 */
using System;
using System.Threading;
using Microsoft.SharePoint;
using DORDAREN.FastSPWeb.ValueObjects;
using System.Collections.Generic;
using DORDAREN.FastSPWeb.Core;
using System.Linq;
#pragma warning disable 1591

namespace DORDAREN.FastSPWeb {

    public class FastSPWebCall {

        /// <summary>
        /// Opens the site and web by ID through the elevated queue path, and returns only after
        /// openProc has run or failed on the worker.
        /// </summary>
        public static void OpenElevatedWeb(Guid inSiteID, Guid inWebID, Action<SPSite, SPWeb, string> openProc) {
            FastSPWebCall.internalOpenWeb(
                (EventWaitHandle eventWaitHandle,FastSPWebGeneralException SPWebException) => {
                    FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.QueueOpenElevatedWeb(inSiteID, inWebID, (FastWebSite, FastWebweb, FastWebhashCode) => {
                        try {
                            // A null site means the queue could not open the web, so the shared
                            // OpenWebException goes to the caller through the exception holder.
                            if (FastWebSite == null) throw FastSPWebThreadWorkerQueue.OpenWebException; // the web could not be opened
                            openProc(FastWebSite, FastWebweb, FastWebhashCode);
                        } catch (Exception ex) {
                            // The exception is stored instead of being left on the worker thread,
                            // so internalOpenWeb can rethrow it to the waiting caller.
                            SPWebException.Set(ex);
                        } finally {
                            // This has to run in finally, because internalOpenWeb waits with no
                            // timeout and would block forever if the event were never set.
                            eventWaitHandle.Set();
                        }
                    });
                });
        }

        /// <summary>
        /// This is the same flow, but the queue opens the web with the given user token, and
        /// UserUniqueID identifies that user.
        /// </summary>
        internal static void OpenWeb(string UserUniqueID, SPUserToken UserToken, Guid inSiteID, Guid inWebID, Action<SPSite, SPWeb, string> openProc) {
            FastSPWebCall.internalOpenWeb(
                (EventWaitHandle eventWaitHandle, FastSPWebGeneralException SPWebException) => {
                    FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.QueueOpenWeb(UserUniqueID, UserToken, inSiteID, inWebID, (FastWebSite, FastWebweb, FastWebhashCode) => {
                        try {
                            if (FastWebSite == null) throw FastSPWebThreadWorkerQueue.OpenWebException; // the web could not be opened
                            openProc(FastWebSite, FastWebweb, FastWebhashCode);
                        } catch (Exception ex) {
                            SPWebException.Set(ex);
                        } finally {
                            eventWaitHandle.Set();
                        }
                    });
                });
        }

        /// <summary>
        /// This is the same flow, but the web is opened as the given SPUser, by site and web ID.
        /// </summary>
        public static void OpenWeb(SPUser user, Guid inSiteID, Guid inWebID, Action<SPSite, SPWeb, string> openProc) {
            FastSPWebCall.internalOpenWeb(
                (EventWaitHandle eventWaitHandle, FastSPWebGeneralException SPWebException) => {
                    FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.QueueOpenWeb(user, inSiteID, inWebID, (FastWebSite, FastWebweb, FastWebhashCode) => {
                        try {
                            if (FastWebSite == null) throw FastSPWebThreadWorkerQueue.OpenWebException; // the web could not be opened
                            openProc(FastWebSite, FastWebweb, FastWebhashCode);
                        } catch (Exception ex) {
                            SPWebException.Set(ex);
                        } finally {
                            eventWaitHandle.Set();
                        }
                    });
                });
        }

        /// <summary>
        /// This is the elevated flow, but it finds the site and web by URL instead of by ID.
        /// </summary>
        public static void OpenElevatedWeb(string inSiteUrl, string inWebUrl, Action<SPSite, SPWeb, string> openProc) {
            internalOpenWeb((EventWaitHandle eventWaitHandle, FastSPWebGeneralException SPWebException) => {
                FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.QueueOpenElevatedWeb(inSiteUrl, inWebUrl, (FastWebSite, FastWebweb, FastWebhashCode) => {
                    try {
                        if (FastWebSite == null) throw FastSPWebThreadWorkerQueue.OpenWebException; // the web could not be opened
                        openProc(FastWebSite, FastWebweb, FastWebhashCode);
                    } catch (Exception ex) {
                        SPWebException.Set(ex);
                    } finally {
                        eventWaitHandle.Set();
                    }
                });
            });
        }

        /// <summary>
        /// This opens the web by URL as the given SPUser.
        /// </summary>
        public static void OpenWeb(SPUser user, string inSiteUrl, string inWebUrl, Action<SPSite, SPWeb, string> openProc) {
            FastSPWebCall.internalOpenWeb(
                (EventWaitHandle eventWaitHandle, FastSPWebGeneralException SPWebException) => {
                    FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.QueueOpenWeb(user, inSiteUrl, inWebUrl, (FastWebSite, FastWebweb, FastWebhashCode) => {
                        try {
                            if (FastWebSite == null) throw FastSPWebThreadWorkerQueue.OpenWebException; // the web could not be opened
                            openProc(FastWebSite, FastWebweb, FastWebhashCode);
                        } catch (Exception ex) {
                            SPWebException.Set(ex);
                        } finally {
                            eventWaitHandle.Set();
                        }
                    });
                });
        }

        /// <summary>
        /// Returns true while the action is still in the item-update task queue, and false once it
        /// has left or was never queued. If an exception was recorded for the ID, it throws,
        /// wrapping only the first entry of ActionExceptionList.
        /// </summary>
        public static bool StatusForAction(Guid ActionID) {
            bool bResult;
            IFastSPUpdateException SPUpdateException;

            bResult = false;
            SPUpdateException = null;

            //Is it in our Exception Collection?  Then throw it
            if (FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.UpdateExceptionDictionary.TryGetValue(ActionID, out SPUpdateException))
                throw new SPException("FastUpdate Exception", SPUpdateException.ActionExceptionList[0]);

            // The scan holds the lock on taskQ so that Any does not enumerate the queue while
            // other code that locks the same object changes it.
            lock (FastSPWebThreadWorkerQueue.GlobalSPItemUpdateThreadWorkerQueue.taskQ) {
                bResult = FastSPWebThreadWorkerQueue.GlobalSPItemUpdateThreadWorkerQueue.taskQ.Any(a => a.ActionID == ActionID);
            }

            return bResult;
        }

        /// <summary>
        /// Returns false at the first ID that is no longer pending, so true means every ID is still
        /// queued. An empty list gives true, and an exception from any ID passes up to the caller.
        /// </summary>
        public static bool StatusForAction(List<Guid> ActionIDList) {
            foreach (Guid item in ActionIDList)
                if (!FastSPWebCall.StatusForAction(item))
                    return false;

            return true;
        }

        private static void internalOpenWeb(Action<EventWaitHandle, FastSPWebGeneralException> openProc) {
            EventWaitHandle EWH;

            // The event starts unsignaled and stays signaled once it is set, so WaitOne still
            // returns if the callback finished before the wait began.
            EWH = new ManualResetEvent(false);
            FastSPWebGeneralException SPWebException = new FastSPWebGeneralException();

            try {
                openProc(EWH, SPWebException);
                // This blocks with no timeout until the queued callback's finally sets the event.
                EWH.WaitOne();

                if (SPWebException.Get() != null)
                    throw new SPException("FastSPWebCall.OpenWeb Exception", SPWebException.Get());
            }
            finally {
                // The handle is closed even if queuing the request throws before the wait.
                EWH.Close();
            }
        }
    }
}
