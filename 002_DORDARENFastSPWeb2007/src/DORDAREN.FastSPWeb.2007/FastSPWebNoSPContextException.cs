/*
 * SharePoint exception with a fixed message, raised when no current SharePoint context exists.
 */
using Microsoft.SharePoint;
namespace DORDAREN.FastSPWeb
{
    internal class FastSPWebNoSPContextException : SPException
    {
        public FastSPWebNoSPContextException():base("SPContext.current is not initalized")
        {
        }
    }
}
