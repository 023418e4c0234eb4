using System;
using System.Collections.Generic;

namespace DORDAREN.FastSPWeb.ValueObjects {
    class SPItemsCacheCollection : List<SPItemsCacheEntity> {
        public string UserUniqueID;
        public Guid SiteGuid;
        public Guid WebGuid;
        public Guid ListGuid;
        /// <summary>
        /// Raised under a lock on this collection each time FastItems finds no free entity.
        /// </summary>
        public int WaitingForFreeItems;

        //How many copies to keep for the Elevated "SystemAccount"; -1 when not elevated
        public int MaxCopiesOfElevatedItems;
    }
}
