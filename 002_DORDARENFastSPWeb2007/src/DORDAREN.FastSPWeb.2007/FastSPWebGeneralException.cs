/*
 * Holds one exception that is set and read back later. The class itself is not an exception type.
 */
using System;
namespace DORDAREN.FastSPWeb
{
    internal class FastSPWebGeneralException
    {
        internal Exception Get()
        {
            return internalException;
        }
        internal void  Set(Exception exception)
        {
            internalException = exception;
        }
        private Exception internalException = null;
    }
}
