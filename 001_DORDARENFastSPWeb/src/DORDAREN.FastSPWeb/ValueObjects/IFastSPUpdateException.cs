/*
 * Declares the fields of a queued action together with the exceptions collected for it, and the
 * kinds of action a queue entry can carry.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;

namespace DORDAREN.FastSPWeb.ValueObjects
{
    internal interface IFastSPUpdateException
    {
        Guid ActionID { get; set; }
        string UserUniqueID { get; set; }
        SPUserToken UserToken { get; set; }
        Guid SiteGuid { get; set; }
        Guid WebGuid { get; set; }
        FastUpdateAction Action { get; set; }
        List<Exception> ActionExceptionList { get; set; }
    }

    /// <summary>
    /// Lists the kinds of action a queue entry can carry: item add, update and delete, subweb
    /// creation, and StopQueue.
    /// </summary>
    internal enum FastUpdateAction
    {
        Add, 
        Update,
        Delete,
        CreateSubWeb,
        StopQueue
    }
}
