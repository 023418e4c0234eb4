/*
 * Builds a thread-shared lookup on the global worker queue that maps the hash code of each site
 * collection URL to an entry holding the site ID and a map from server-relative web URL to web ID.
 * Build locks SiteDictionary, walks every site in the web application of the given site, reuses or
 * creates the entry for each, and fills its web map through HandleSite. Existing URLs are never
 * overwritten, so calling Build again only adds newly found webs. HandleWeb is a recursive walk
 * over Web.Webs and is not called by Build.
 */
using System;
using System.Collections.Generic;
using DORDAREN.FastSPWeb.ValueObjects;
using Microsoft.SharePoint;

namespace DORDAREN.FastSPWeb.Core
{
    /// <summary>
    /// Although the SPSite.WebRequest.Url is not Threadsafe.
    /// We have to build our own SiteDictionary
    /// </summary>
    internal class SiteDictionaryHelper
    {
        /// <summary>
        /// Handles the Contained Webs
        /// </summary>
        private static void HandleSite(SPSite Site, Dictionary<String, Guid> webDict)
        {
            // AllWebs lists every web in the site collection, and each one is disposed by the
            // using block after it is read.
            foreach (SPWeb Web in Site.AllWebs)
            {
                using (Web)
                {
                    // The first ID stored for a URL is kept; later duplicates are skipped.
                    if (!webDict.ContainsKey(Web.ServerRelativeUrl))
                    {
                        webDict.Add(Web.ServerRelativeUrl, Web.ID);
                    }
                }
            }
        }

        /// <summary>
        /// Handles the Contained Webs
        /// </summary>
        private static void HandleWeb(SPWeb Web, Dictionary<String, Guid> webDict)
        {
            foreach (SPWeb ContainedWeb in Web.Webs)
            {
                using (ContainedWeb)
                {
                    if (!webDict.ContainsKey(ContainedWeb.ServerRelativeUrl))
                    {
                        webDict.Add(ContainedWeb.ServerRelativeUrl, ContainedWeb.ID);
                        // Recursion only descends into webs just added, so a subtree whose root
                        // URL is already present is not walked again.
                        if (ContainedWeb.Webs.Count > 0) HandleWeb(ContainedWeb, webDict);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the Dictionary for Site
        /// </summary>
        internal static void Build(SPSite site)
        {
            SPSiteEntryClass SiteEntry;
            int intSiteHashCode;

            // The lock covers the whole walk, so readers of SiteDictionary wait until every site
            // has been processed.
            lock (FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.SiteDictionary)
            {
                foreach (SPSite Site in site.WebApplication.Sites)
                {
                    using (Site)
                    {
                        SiteEntry = null;
                        // The key is the hash of the URL string, so lookups must hash the same Url
                        // text to find the entry.
                        intSiteHashCode = Site.Url.GetHashCode();
                        if (!FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.SiteDictionary.ContainsKey(intSiteHashCode))
                        {
                            SiteEntry = new SPSiteEntryClass();
                            SiteEntry.SiteID = Site.ID;
                            SiteEntry.WebDictionary = new Dictionary<String, Guid>();
                            FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.SiteDictionary.Add(intSiteHashCode, SiteEntry);
                        }
                        else
                        {
                            // Reached only when the key exists, so SiteEntry is set before
                            // HandleSite uses it.
                            FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.SiteDictionary.TryGetValue(intSiteHashCode, out SiteEntry);
                        }

                        HandleSite(Site, SiteEntry.WebDictionary);
                    }
                }
            }
        }
        
    }
}
