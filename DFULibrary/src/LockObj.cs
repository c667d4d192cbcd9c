/*
 * Serves as the lock target for ReportableObj and SharedObj; disposing it has no effect.
 */
using System;

namespace DFULibrary
{
    public class LockObj : IDisposable
    {
        public void Dispose()
        {
            // Do nothing here
        }
    }
}
