/*
 * Maps every web in each site collection of a web application from server-relative URL to web ID,
 * stored per site in the shared site dictionary. Build holds the dictionary's lock for the whole
 * pass. It creates a site entry on first sight and reuses it afterwards, then HandleSite adds the
 * site's webs. URLs already present keep their first ID.
 */
using System;
using System.Collections.Generic;

using Microsoft.SharePoint;

using DORDAREN.FastSPWeb.ValueObjects;


namespace DORDAREN.FastSPWeb.Core
{
    internal class SiteDictionaryHelper
    {
        private static void HandleSite(SPSite Site, Dictionary<string, Guid> webDict)
        {
            foreach (SPWeb web in Site.AllWebs)
            {
                // Each web from AllWebs is disposed once its URL and ID have been read.
                using (web)
                {
                    if (!webDict.ContainsKey(web.ServerRelativeUrl))
                    {
                        webDict.Add(web.ServerRelativeUrl, web.ID);
                    }
                }
            }
        }

        private static void HandleWeb(SPWeb Web, Dictionary<string, Guid> webDict)
        {
            foreach (SPWeb web in Web.Webs)
            {
                using (web)
                {
                    if (!webDict.ContainsKey(web.ServerRelativeUrl))
                    {
                        webDict.Add(web.ServerRelativeUrl, web.ID);
                        // Recursion descends only from newly added webs, so a subtree whose root
                        // is already listed is not revisited.
                        if (web.Webs.Count > 0)
                            HandleWeb(web, webDict);
                    }
                }
            }
        }

        internal static void Build(SPSite _Site)
        {

            lock (FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.SiteDictionary)
            {

                foreach (SPSite site in _Site.WebApplication.Sites)
                {
                    using (site)
                    {
                        SPSiteEntryClass SPSE = null;
                        // Sites are keyed by the hash code of their URL, not by their ID.
                        var SiteKey = site.Url.GetHashCode();

                        if (!FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.SiteDictionary.ContainsKey(SiteKey))
                        {
                            SPSE = new SPSiteEntryClass();
                            SPSE.SiteID = site.ID;
                            SPSE.WebDictionary = new Dictionary<string, Guid>();
                            FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.SiteDictionary.Add(SiteKey, SPSE);
                        }
                        else
                        {
                            // For an existing entry, its web dictionary is extended rather than
                            // rebuilt.
                            FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.SiteDictionary.TryGetValue(SiteKey, out SPSE);
                        }

                        SiteDictionaryHelper.HandleSite(site, SPSE.WebDictionary);
                    }
                }

            }
        }

    }
}
