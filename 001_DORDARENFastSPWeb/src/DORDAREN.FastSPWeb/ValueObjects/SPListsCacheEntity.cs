using System;
using Microsoft.SharePoint;

namespace DORDAREN.FastSPWeb.ValueObjects
{
    /// <summary>
    /// Cache for SPLists
    /// </summary>
    public class SPListsCacheEntity
    {
        /// <summary>
        /// The user token for the elevated privilege query
        /// </summary>
        public SPUserToken UserToken;

        /// <summary>
        /// The stored lists collection
        /// </summary>
        public SPListCollection Lists;

        /// <summary>
        /// Is item free for use
        /// </summary>
        public bool Free;

        /// <summary>
        /// Last Usage Time
        /// </summary>
        public DateTime LastUsed;
    }
}
