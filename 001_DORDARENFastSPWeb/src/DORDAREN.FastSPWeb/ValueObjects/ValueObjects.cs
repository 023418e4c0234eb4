using System;
using System.Collections.Generic;
using Microsoft.SharePoint;

namespace DORDAREN.FastSPWeb.ValueObjects
{
    /// <summary>
    /// ItemsCache Entity Class
    /// </summary>
    public class SPItemsCacheEntity {
	public SPUserToken UserToken;
	public SPListItemCollection Items;
	public bool Free;
	public DateTime LastUsed;
        // Only for Debugging
        public DateTime Created;
    }

    /// <summary>
    /// Query Cache Collection
    /// </summary>
    internal class SPQueryCacheCollection : List<SPQueryCacheEntity> {
        public string UserUniqueID;
        public Guid SiteGuid;
        public Guid WebGuid;
        public Guid ListGuid;
        public SPQuery Query;
        public int WaitingForFreeItems;
        public int MaxCopiesOfElevatedItems; // To increase the performance we allwos for each entity a fixed amount of qelevated items
    }

    /// <summary>
    /// Query Cache Entity Class
    /// </summary>
    public class SPQueryCacheEntity {
	public SPUserToken UserToken;
	public SPListItemCollection Items;
	public bool Free;
	public DateTime LastUsed;
        // Only for Debugging
        public DateTime Created;
    }

    /// <summary>
    /// Context for the ActionQueue
    /// </summary>
    internal class BaseFastSPActionQueue
    {
        public Guid ActionID;
        public string UserUniqueID="";
        public SPUserToken UserToken;
        public Guid SiteGuid;
        public Guid WebGuid;
        public FastUpdateAction Action;
    }

    /// <summary>
    /// This is the Context for the SPItem Operations Add, Update, Delete in the ActionQueue
    /// </summary>
    internal class FastSPItemQueueClass : BaseFastSPActionQueue
    {
        public Guid ListGuid;
        public SPItem Item;
    }

    /// <summary>
    /// This is the Context for the CreateSubweb Operation in the ActionQueue
    /// </summary>
    internal class FastCreateSubWebQueueClass : BaseFastSPActionQueue
    {
        public string WebUrl = "";
        public string Title = "";
        public string Description = "";
        public UInt32 LCID = 0;
        public string WebTemplateName = "";
        public bool UseUniquePermissions = false;
        public bool ConvertIfThere = false;
    }

    /// <summary>
    /// ListsCache Collection
    /// </summary>
    internal class SPListsCacheCollection : List<SPListsCacheEntity>
    {
        public string UserUniqueID;
        public Guid SiteGuid;
        public Guid WebGuid;
        public int WaitingForFreeLists;
    }
}
