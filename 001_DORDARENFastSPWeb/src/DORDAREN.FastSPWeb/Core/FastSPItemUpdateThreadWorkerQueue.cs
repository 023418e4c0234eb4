/*
 * Runs a fixed pool of worker threads that take SharePoint jobs off one shared queue. QueueUpdate
 * and QueueCreateSubWeb add list-item updates and sub-web creations, each returning a fresh action
 * ID, and wake one waiting worker with Monitor.Pulse. Every worker loops in
 * ConsumeSPItemUpdateTasks, dequeuing under the queue lock and dispatching on the task's action; a
 * StopQueue task ends only the thread that takes it. Each job is retried up to UpdateTries times,
 * and a job that fails every try is recorded with its exceptions under its action ID in the global
 * exception dictionary. Create builds the single global instance, whose constructor prepares
 * MaxNumberOfThreads threads but starts only the requested number; StartThreads can start more
 * later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using DORDAREN.FastSPWeb.ValueObjects;
using System.Threading;

namespace DORDAREN.FastSPWeb.Core
{
    /// <summary>
    /// Dispose only queues stop tasks; each worker thread ends by itself once it dequeues one.
    /// </summary>
    internal class FastSPItemUpdateThreadWorkerQueue: IDisposable
    {
        /// <summary>
        /// Threads Array
        /// </summary>
        internal Thread[] workers;

        /// <summary>
        /// How many time to wait for a nee thread
        /// </summary>
        internal long WaitingForThread = 0;
   

        /// <summary>
        /// Number of tries for each queued action
        /// </summary>
        internal int UpdateTries = 10;

        /// <summary>
        /// Maximum number of threads
        /// </summary>
        internal int MaxNumberOfThreads = 255;

        /// <summary>
        /// Actually started threads
        /// </summary>
        internal int StartedThreads = 0;
    

        
     

        /// <summary>
        /// Stops the queue and kills all the threads
        /// </summary>
        internal void StopQueue()
        {
            // Enqueue and pulse happen under the lock the consumers wait on, so a worker cannot
            // miss the signal between checking the queue and starting to wait.
            lock (locker)
            {
                // The stop task has no target; only its Action is read, by whichever worker
                // dequeues it.
                taskQ.Enqueue(new FastSPItemQueueClass()
                {
                    Action = FastUpdateAction.StopQueue,
                    UserUniqueID = null,
                    UserToken = null,
                    SiteGuid = Guid.Empty,
                    WebGuid = Guid.Empty,
                    ListGuid = Guid.Empty,
                    Item = null

                });
                // Pulse wakes at most one waiting worker, matching the single task just added.
                Monitor.Pulse(locker);
            }
           
        }

        /// <summary>
        /// Lock object
        /// </summary>
        private object locker { get { return taskQ; } } // the queue itself, which StatusForAction locks too

        /// <summary>
        /// The queue waiting for free resources
        /// </summary>
        internal Queue<BaseFastSPActionQueue> taskQ = new Queue<BaseFastSPActionQueue>();

        /// <summary>
        /// Queue the listItem update
        /// </summary>
        /// <param name="List">List to Update</param>
        /// <param name="Item">Item to Update</param>
        /// <returns></returns>
        internal Guid QueueUpdate(SPList List, SPItem Item)
        {
            // Site, web and user are read here on the caller's thread while the caller's objects
            // are open; the worker later reopens the web from these GUIDs.
            Guid siteGuid = List.ParentWeb.Site.ID;
            Guid WebGuid = List.ParentWeb.ID;
            SPUser currentUser = List.ParentWeb.CurrentUser;
            // The returned ID is the key under which a failed job is recorded, so the caller can
            // look it up afterwards.
            Guid action = Guid.NewGuid();

            lock (locker)
            {

                // UserToken is left null when the caller is the site's system account, which sends
                // the worker down the elevated path; otherwise the worker reopens the web with the
                // caller's token. UserUniqueID is the login name's hash code as text.
                taskQ.Enqueue(new FastSPItemQueueClass()
                {
                    UserUniqueID = currentUser.LoginName.GetHashCode().ToString(),
                    UserToken = List.ParentWeb.Site.SystemAccount.UserToken.CompareUser(currentUser.UserToken) ? null : currentUser.UserToken,
                    SiteGuid = siteGuid,
                    WebGuid = WebGuid,
                    ListGuid = List.ID,
                    Item = Item,
                    Action = FastUpdateAction.Update,
                    ActionID = action
                });
                Monitor.Pulse(locker);
            }
           
            return action;
        }

        /// <summary>
        /// Update a Item in a separate thread
        /// </summary>
        /// <param name="updateItem"></param>
        internal void UpdateSPItem(FastSPItemQueueClass updateItem)
        {
            // Counts failed tries only; a success leaves the loop through operationSucceeded.
            Int32 currentTry = 0;
            bool operationSucceeded = false;
            List<Exception> _exceptionsList = new List<Exception>();
            // The try limit is read from the global item queue, not from this instance; with the
            // default of 10, a job that fails every time is attempted 10 times.
            while (!operationSucceeded && currentTry < FastSPWebThreadWorkerQueue.GlobalSPItemUpdateThreadWorkerQueue.UpdateTries)
            {

                try
                {


                    // A null token means the request came from the system account (see
                    // QueueUpdate), so the web is opened elevated.
                    if (updateItem.UserToken == null)
                    {
                        FastSPWebCall.OpenElevatedWeb(updateItem.SiteGuid, updateItem.WebGuid, (_site, _web, hashCode) =>
                        {
                            _web.FastLists(FastSPWebCallExtensions.CachePolicy.FastSPDefault, Lists =>
                            {
                                // The list and item are looked up again by GUID and ID inside the
                                // reopened web, rather than through the objects captured on the
                                // caller's thread.
                                SPList List = Lists[updateItem.ListGuid];
                                SPItem _item = null;

                                List.FastItems(FastSPWebCallExtensions.CachePolicy.FastSPDefault, Items =>
                                {
                                    _item = Items[updateItem.Item.ID];
                                    // the caller's values on the item of this web
                                    foreach (SPField Field in updateItem.Item.Fields)
                                        if (!Field.ReadOnlyField) _item[Field.InternalName] = updateItem.Item[Field.InternalName];
                                    // Update runs once every writable field has been copied;
                                    // read-only fields keep the values of the stored item.
                                    _item.Update();
                                });
                            });
                        });
                    }
                    else
                    {
                        // Same steps as the elevated branch, but the web is opened with the
                        // caller's token, so the update runs with that user's rights.
                        FastSPWebCall.OpenWeb(updateItem.UserUniqueID, updateItem.UserToken, updateItem.SiteGuid, updateItem.WebGuid, (_site, _web, hashCode) =>
                        {
                            _web.FastLists(FastSPWebCallExtensions.CachePolicy.FastSPDefault, Lists =>
                            {
                                SPList List = Lists[updateItem.ListGuid];
                                SPItem _item = null;

                                List.FastItems(FastSPWebCallExtensions.CachePolicy.FastSPDefault, Items =>
                                {
                                    _item = Items[updateItem.Item.ID];
                                    // the caller's values on the item of this web
                                    foreach (SPField Field in updateItem.Item.Fields)
                                        if (!Field.ReadOnlyField) _item[Field.InternalName] = updateItem.Item[Field.InternalName];
                                    _item.Update();
                                });
                            });
                        });
                    }

                    // Reached only when the whole chain of callbacks returned without throwing.
                    operationSucceeded = true;


                }
                catch (Exception ex)
                {
                    // Any exception counts as one failed try and is kept; the loop then starts
                    // over, reopening the web.
                    currentTry++;
                    _exceptionsList.Add(ex);
                    continue;
                }
            }

            // Example: two failures followed by a success leave two exceptions in the list, but
            // nothing is recorded; only a job that failed every try is stored.
            if (!operationSucceeded)
            {
                // All workers share this dictionary, so each Add is made under its lock.
                lock (FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.UpdateExceptionDictionary)
                {
                    FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.UpdateExceptionDictionary.Add(updateItem.ActionID, new FastSPUpdateExceptionEntity()
                    {
                        Action = updateItem.Action,
                        ActionExceptionList = _exceptionsList,
                        ActionID = updateItem.ActionID,
                        Item = updateItem.Item,
                        ListGuid = updateItem.ListGuid,
                        SiteGuid = updateItem.SiteGuid,
                        UserToken = updateItem.UserToken,
                        UserUniqueID = updateItem.UserUniqueID,
                        WebGuid = updateItem.WebGuid
                    });
                }
            }
        }

        /// <summary>
        /// Create the worker queue
        /// </summary>
        internal static void Create(int threadCount)
        {
            // Replaces the global instance; the constructor clamps threadCount.
            FastSPWebThreadWorkerQueue.GlobalSPItemUpdateThreadWorkerQueue = new FastSPItemUpdateThreadWorkerQueue(threadCount);
        }

        /// <summary>
        /// Starts the desired number of threads in the pool
        /// </summary>
        /// <param name="threadCount">Number of threads</param>
        internal void StartThreads(int threadCount)
        {
            // Counts every thread that has left Unstarted, including one that has already exited
            // after taking a stop task.
            int startedThreads = workers.Count(a => a.ThreadState != ThreadState.Unstarted);
            // Example: with 4 started and threadCount 6, 2 more are started; a threadCount at or
            // below the started count starts none.
            int threadsToBeStarted = threadCount - startedThreads;
            foreach (Thread th in workers)
            {
                if (threadsToBeStarted < 1)
                    break;
                // Threads are started in array order, skipping those already started, since a
                // Thread can be started only once.
                if (th.ThreadState == ThreadState.Unstarted)
                {
                    th.Start();
                    threadsToBeStarted -= 1;
                }
            }
            // Recounted from the array of the global instance, not this one.
            StartedThreads = FastSPWebThreadWorkerQueue.GlobalSPItemUpdateThreadWorkerQueue.workers.Count(a => a.ThreadState != ThreadState.Unstarted);
            
        }


        /// <summary>
        /// Worker inits
        /// </summary>
        private FastSPItemUpdateThreadWorkerQueue(int threadCount)
        {
            // Clamps to 1..MaxNumberOfThreads: 300 becomes 255, and 0 or a negative becomes 1.
            if (threadCount > MaxNumberOfThreads)
                threadCount = MaxNumberOfThreads;
            if (threadCount < 1)
                threadCount = 1;

            // queue inits
            workers = new Thread[MaxNumberOfThreads];
            // All 255 threads are created up front, bound to the same consumer method, so
            // StartThreads can start more later; only the first threadCount run now.
            int i = 0;
            for (; i < MaxNumberOfThreads; i++)
                workers[i] = new Thread(ConsumeSPItemUpdateTasks);
            for (i = 0; i < threadCount; i++)
                workers[i].Start();
            // Holds the clamped count, not the requested one.
            this.StartedThreads = threadCount;
        }

        public void Dispose()
        {
            // One stop task is queued per started thread, so each running worker can take one and
            // exit; unstarted threads get none.
            foreach (Thread th in workers)
            {
                if(th.ThreadState!=ThreadState.Unstarted)
                    this.StopQueue();
            }
        }

        /// <summary>
        /// Thread handling the queue
        /// </summary>
        private void ConsumeSPItemUpdateTasks()
        {
            // Loops until this thread dequeues a stop task.
            while (true)
            {


                BaseFastSPActionQueue _task;
                lock (locker)
                {

                    // Wait releases the lock while blocked and retakes it when pulsed; the count
                    // is checked again because another worker may have emptied the queue first.
                    while (taskQ.Count == 0)
                        Monitor.Wait(locker);
                    // Dequeuing under the lock gives each task to one worker only; the work runs
                    // after the lock is released, so other workers can take tasks meanwhile.
                    _task = taskQ.Dequeue();
                }
               
          
                // The stop task ends only this thread; the others keep running until each takes
                // its own.
                if (_task.Action == FastUpdateAction.StopQueue)
                    break;
                // The casts rely on Action matching the queued class: QueueUpdate pairs Update
                // with FastSPItemQueueClass, and QueueCreateSubWeb pairs CreateSubWeb with
                // FastCreateSubWebQueueClass. Tasks with any other action are dequeued and
                // dropped.
                switch (_task.Action)
                {
                    case FastUpdateAction.Update:
                        UpdateSPItem((FastSPItemQueueClass)_task);
                        break;
                    case FastUpdateAction.CreateSubWeb:
                        CreateSubWeb((FastCreateSubWebQueueClass)_task);
                        break;
                    default:
                        break;
                }

            }
        }


        /// <summary>
        /// Same pattern as QueueUpdate: identity and GUIDs are captured on the caller's thread, a
        /// fresh action ID is returned, and the system-account check decides elevation.
        /// </summary>
        internal Guid QueueCreateSubWeb(SPWeb Web, string strWebUrl, string strTitle, string strDescription, uint nLCID, string strWebTemplate, bool useUniquePermissions, bool bConvertIfThere)
        {
            Guid siteGuid = Web.Site.ID;
            Guid WebGuid = Web.ID;
            SPUser currentUser = Web.CurrentUser;
            Guid action = Guid.NewGuid();

            lock (locker)
            {

                // The creation arguments are passed unchanged to Webs.Add in CreateSubWeb, and
                // copied into the failure record if every try fails.
                taskQ.Enqueue(new FastCreateSubWebQueueClass()
                {
                    UserUniqueID = currentUser.LoginName.GetHashCode().ToString(),
                    UserToken = Web.Site.SystemAccount.UserToken.CompareUser(currentUser.UserToken) ? null : currentUser.UserToken,
                    SiteGuid = siteGuid,
                    WebGuid = WebGuid,
                    Action = FastUpdateAction.CreateSubWeb,
                    ActionID = action,
                    WebUrl = strWebUrl,
                    Title  = strTitle,
                    Description = strDescription,
                    LCID = nLCID,
                    WebTemplateName = strWebTemplate,
                    UseUniquePermissions = useUniquePermissions,
                    ConvertIfThere = bConvertIfThere
                });
                Monitor.Pulse(locker);
            }

            return action;
        }

        /// <summary>
        /// Create a sub web in a separate thread
        /// </summary>
        /// <param name="updateItem"></param>
        internal void CreateSubWeb(FastCreateSubWebQueueClass updateItem)
        {
            Int32 currentTry = 0;
            bool operationSucceeded = false;
            List<Exception> _exceptionsList = new List<Exception>();
            // Same retry rule as UpdateSPItem, with the limit taken from the global item queue.
            while (!operationSucceeded && currentTry < FastSPWebThreadWorkerQueue.GlobalSPItemUpdateThreadWorkerQueue.UpdateTries)
            {

                try
                {


                    // Elevated when the requester was the system account, otherwise run as the
                    // requester.
                    if (updateItem.UserToken == null)
                    {
                        FastSPWebCall.OpenElevatedWeb(updateItem.SiteGuid, updateItem.WebGuid, (_site, _web, hashCode) =>
                        {
                            // The new web is created under the web identified by WebGuid.
                            _web.Webs.Add(updateItem.WebUrl, updateItem.Title, updateItem.Description, updateItem.LCID, updateItem.WebTemplateName, updateItem.UseUniquePermissions, updateItem.ConvertIfThere);
                          
                        });
                    }
                    else
                    {
                        FastSPWebCall.OpenWeb(updateItem.UserUniqueID, updateItem.UserToken, updateItem.SiteGuid, updateItem.WebGuid, (_site, _web, hashCode) =>
                        {
                            _web.Webs.Add(updateItem.WebUrl, updateItem.Title, updateItem.Description, updateItem.LCID, updateItem.WebTemplateName, updateItem.UseUniquePermissions, updateItem.ConvertIfThere);
                            
                        });
                    }

                    // Reached only if Webs.Add returned without throwing.
                    operationSucceeded = true;


                }
                catch (Exception ex)
                {
                    // Each failure is kept, and the whole open-and-add step is tried again.
                    currentTry++;
                    _exceptionsList.Add(ex);
                    continue;
              
                }
            }

            if (!operationSucceeded)
            {
                lock (FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.UpdateExceptionDictionary)
                {
                    // The record carries every creation argument plus the exceptions, keyed by the
                    // action ID that QueueCreateSubWeb returned.
                    FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.UpdateExceptionDictionary.Add(updateItem.ActionID, new FastCreateSubWebExceptionEntity()
                    {
                        Action = updateItem.Action,
                        ActionExceptionList = _exceptionsList,
                        ActionID = updateItem.ActionID,
                        SiteGuid = updateItem.SiteGuid,
                        UserToken = updateItem.UserToken,
                        UserUniqueID = updateItem.UserUniqueID,
                        WebGuid = updateItem.WebGuid,
                        Description = updateItem.Description,
                        LCID = updateItem.LCID,
                        Title = updateItem.Title,
                        ConvertIfThere = updateItem.ConvertIfThere,
                        UseUniquePermissions = updateItem.UseUniquePermissions,
                        WebTemplateName = updateItem.WebTemplateName,
                        WebUrl = updateItem.WebUrl
                    });
                }
            }
        }
    }
}
