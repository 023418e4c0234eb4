using Microsoft.SharePoint;
using System;
using System.Linq;
using System.Threading;
using System.Web;
using DORDAREN.FastSPWeb.ValueObjects;


namespace DORDAREN.FastSPWeb.Core
{
    internal class FastSPWebFactoryThread
    {
        private static Thread FastSPWebFactoryThreadObject;

        public static void Start()
        {
            //start new thread to refill dictionary
            FastSPWebFactoryThreadObject = new Thread(FastSPWebFactoryThreadTaskAsync);
            FastSPWebFactoryThreadObject.Start();
        }

        public static void StartImmediate(Int32 hashKey, FastSPWebQueueClass task)
        {
            FastSPWebFactoryThreadTaskParameter FastSPWebFactoryThreadTaskParameterObject = new FastSPWebFactoryThreadTaskParameter();
            FastSPWebFactoryThreadTaskParameterObject.FastSPWebFactoryThreadWaitHandle = new ManualResetEvent(false);
            FastSPWebFactoryThreadTaskParameterObject.Task = task;
            FastSPWebFactoryThreadTaskParameterObject.HashKey = hashKey;
            Exception FastSPWebFactoryThreadException = null;
            try
            {
                //start new thread with defined parameters to refill dictionary
                //(its own variable: FastSPWebFactoryThreadObject stays the refill thread, which Stop ends)
                Thread FastSPWebFactoryThreadImmediate = new Thread(delegate (Object parameter)
                    {
                        try { FastSPWebFactoryThreadTask(parameter); }
                        //site or web could not be opened: hand the exception to the waiting worker
                        catch (Exception ex) { FastSPWebFactoryThreadException = ex; FastSPWebFactoryThreadTaskParameterObject.FastSPWebFactoryThreadWaitHandle.Set(); }
                    });

                FastSPWebFactoryThreadImmediate.Start(FastSPWebFactoryThreadTaskParameterObject);
                //wait for thread to finish
                FastSPWebFactoryThreadTaskParameterObject.FastSPWebFactoryThreadWaitHandle.WaitOne();
                if (FastSPWebFactoryThreadException != null)
                    throw FastSPWebFactoryThreadException;
            }
            finally
            {
                FastSPWebFactoryThreadTaskParameterObject.FastSPWebFactoryThreadWaitHandle.Close();
            }
        }


        public static void Stop()
        {
            FastSPWebFactoryThreadObject.Abort();
        }

        private static void FastSPWebFactoryThreadTaskAsync()
        {
            //loop until thread is being aborted or stopped
            while (!(Thread.CurrentThread.ThreadState == ThreadState.AbortRequested || Thread.CurrentThread.ThreadState ==  ThreadState.StopRequested || Thread.CurrentThread.ThreadState == ThreadState.SuspendRequested ) )
            {
                Thread.Sleep(120000);
                if (FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.WebsCacheDictionary.Count > 0)
                    lock (FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.WebsCacheDictionary)
                        //foreach all dictionary elements (one element per Guid)
                        foreach (SPWebCacheCollection _SPCacheCollection in FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.WebsCacheDictionary.Values)
                        {
                            //GlobalSPWebThreadWorkerQueue is shared resource, which is lock to use entire thread
                            //evaluating when the csc are waiting for free SPWeb-objects to adapt the MaxCopiesOfWeb
                            if (_SPCacheCollection.WaitingForFreeWeb == 0)
                                _SPCacheCollection.MaxCopiesOfWeb--;
                            else if (_SPCacheCollection.WaitingForFreeWeb > 1000)
                                _SPCacheCollection.MaxCopiesOfWeb = _SPCacheCollection.MaxCopiesOfWeb + 5;
                            else if (_SPCacheCollection.WaitingForFreeWeb > 1)
                                _SPCacheCollection.MaxCopiesOfWeb++;

                            if (_SPCacheCollection.MaxCopiesOfWeb < 0)
                                _SPCacheCollection.MaxCopiesOfWeb = 0;

                            _SPCacheCollection.WaitingForFreeWeb = 0;

                            //if object count lower than max copies of web -> ineffectiv usage -> refill collection
                            if (_SPCacheCollection.Count() < _SPCacheCollection.MaxCopiesOfWeb)
                                lock (_SPCacheCollection)
                                try
                                {
                                    Int32 diff = _SPCacheCollection.MaxCopiesOfWeb - _SPCacheCollection.Count();
                                    for (Int32 i = 0; i < diff; i++)
                                    {
                                        SPSecurity.CodeToRunElevated securityObject = null;

                                        //create ne SPCSObject
                                        SPWebCacheEntity Entity = new SPWebCacheEntity();
                                        Entity.UserToken = _SPCacheCollection.UserToken;
                                        Entity.Free = true;
                                        Entity.LastUsed = DateTime.MaxValue;

                                        //elevated priv.
                                        if (_SPCacheCollection.UserToken == null)
                                        {
                                            if (securityObject == null)
                                                securityObject = new SPSecurity.CodeToRunElevated(delegate
                                                    // set delegated method
                                                    {
                                                        Entity.Site = new SPSite(_SPCacheCollection.SiteGuid);
                                                        try { Entity.Web = Entity.Site.OpenWeb(_SPCacheCollection.WebGuid); }
                                                        //the web could not be opened: the opened site is not kept, so dispose it
                                                        catch (Exception) { Entity.Site.Dispose(); throw; }
                                                    });
                                            SPSecurity.RunWithElevatedPrivileges(securityObject);
                                        }
                                        //user token
                                        else
                                        {
                                            Entity.Site = new SPSite(_SPCacheCollection.SiteGuid, _SPCacheCollection.UserToken);
                                            try { Entity.Web = Entity.Site.OpenWeb(_SPCacheCollection.WebGuid); }
                                            catch (Exception) { Entity.Site.Dispose(); throw; }
                                        }
                                        _SPCacheCollection.Add(Entity);
                                    }
                                }
                                //site or web is gone or closed to the user: skip it this round,
                                //a request for it hands the exception to its caller
                                catch (Exception) { }
                        }
            }
        }

        private static void FastSPWebFactoryThreadTask(Object parameter)
        {
            //extract tag object from thread parameter and build parameter
            FastSPWebFactoryThreadTaskParameter p = parameter as FastSPWebFactoryThreadTaskParameter;

            //get SPCacheCollection from dictionary
            //hashkeys were generated during ConsumeSPWebTasks
            Boolean NewSPWebCacheCollection = false;
            //get SPCacheCollection or load it to dictionary, if required
            SPWebCacheCollection _SPCacheCollection = null;
            if (!FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.WebsCacheDictionary.TryGetValue(p.HashKey, out _SPCacheCollection))
            {
                NewSPWebCacheCollection = true;

                //new collection
                _SPCacheCollection = new SPWebCacheCollection();
                _SPCacheCollection.UserToken = p.Task.UserToken;
                _SPCacheCollection.SiteGuid = p.Task.SiteGuid;
                _SPCacheCollection.WebGuid = p.Task.WebGuid;
                _SPCacheCollection.UserUniqueID = p.Task.UserUniqueID;
                if (_SPCacheCollection.UserToken == null) _SPCacheCollection.MaxCopiesOfWeb = FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.MaxCopiesOfElevatedWeb;
                else _SPCacheCollection.MaxCopiesOfWeb = FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.MaxCopiesOfUserWeb;

            }

            lock (_SPCacheCollection)
            {
                //minimum one SPWeb
                for (Int32 i = 0; i < 1; i++)
                {
                    SPSecurity.CodeToRunElevated securityObject = null;

                    //create ne SPCSObject
                    SPWebCacheEntity Entity = new SPWebCacheEntity();
                    Entity.UserToken = _SPCacheCollection.UserToken;
                    Entity.Free = true;

                    //elevated priv.
                    if (_SPCacheCollection.UserToken == null)
                    {
                        if (securityObject == null)
                            securityObject = new SPSecurity.CodeToRunElevated(delegate
                                // set delegated method
                            {
                                Entity.Site = new SPSite(_SPCacheCollection.SiteGuid);
                                try { Entity.Web = Entity.Site.OpenWeb(_SPCacheCollection.WebGuid); }
                                //the web could not be opened: the opened site is not kept, so dispose it
                                catch (Exception) { Entity.Site.Dispose(); throw; }
                            });
                        SPSecurity.RunWithElevatedPrivileges(securityObject);
                    }
                    //user token
                    else
                    {
                        Entity.Site = new SPSite(_SPCacheCollection.SiteGuid, _SPCacheCollection.UserToken);
                        try { Entity.Web = Entity.Site.OpenWeb(_SPCacheCollection.WebGuid); }
                        catch (Exception) { Entity.Site.Dispose(); throw; }
                    }

                    _SPCacheCollection.Add(Entity);
                }
            }

            if (NewSPWebCacheCollection)
            {

                //check is already created in the meantime
                SPWebCacheCollection o;
                lock (FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.WebsCacheDictionary)
                    if (!FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.WebsCacheDictionary.TryGetValue(p.HashKey, out o))
                        FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.WebsCacheDictionary.Add(p.HashKey, _SPCacheCollection);

            }

            p.FastSPWebFactoryThreadWaitHandle.Set();
        }

        private class FastSPWebFactoryThreadTaskParameter
        {
            public FastSPWebQueueClass Task;
            public EventWaitHandle FastSPWebFactoryThreadWaitHandle;
            public Int32 HashKey;

        }

    }
}
