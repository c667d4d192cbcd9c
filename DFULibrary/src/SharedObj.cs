/*
 * Holds one value of type T behind a lock so that Get and Set from different threads never
 * interleave. It works like ReportableObj without change notifications. Dispose only calls
 * LockObj.Dispose, which does nothing.
 */
using System;

namespace DFULibrary
{
    public class SharedObj<T> : IDisposable
    {
        T _Obj;

        readonly LockObj _Lock = new LockObj();

        public SharedObj(T Obj = default(T))
        {
            _Lock = new LockObj();

            _Obj = Obj;
        }

        ~SharedObj()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _Lock.Dispose();
            }
        }

        public T Get()
        {
            lock (_Lock)
            {
                return (_Obj);
            }
        }

        public void Set(in T Obj)
        {
            lock (_Lock)
            {
                _Obj = Obj;
            }
        }
    }
}
