/*
 * Pairs a site id with a dictionary that maps string keys to web ids.
 */
using System;
using System.Collections.Generic;
namespace DORDAREN.FastSPWeb.ValueObjects
{
    internal class SPSiteEntryClass
    {
        public Guid SiteID;
        public Dictionary<string, Guid> WebDictionary;
    }
}
