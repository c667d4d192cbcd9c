/*
 * Holds one value behind a lock and notifies subscribed handlers whenever Set stores a new value.
 * Get, Set and handler registration all take the same lock. A Set and its notifications therefore
 * complete before another thread can read or change the value.
 */
using System;

namespace DFULibrary
{
    public class ReportableObj<T> : IDisposable
    {
        T _Obj;

        event MyEventHandler<T>
            _eh;

        readonly LockObj _Lock = new LockObj();

        public ReportableObj(T Obj = default(T), MyEventHandler<T> eh = null)
        {
            _Lock = new LockObj();

            _Obj = Obj;
            _eh = eh;
        }

        public void AddEventHandler(MyEventHandler<T> eh)
        {
            lock (_Lock)
            {
                _eh += eh;
            }
        }

        public void DeleteEventHandler(MyEventHandler<T> eh)
        {
            lock (_Lock)
            {
                _eh -= eh;
            }
        }

        public void ClearEventHandler()
        {
            lock (_Lock)
            {
                _eh = null;
            }
        }

        /// <summary>
        /// The finalizer path passes false, which does nothing; only an explicit Dispose clears the
        /// handlers.
        /// </summary>
        ~ReportableObj()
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
                ClearEventHandler();
                _Lock.Dispose();
            }
        }

        public T Get()
        {
            lock(_Lock)
            {
                return (_Obj);
            }
        }

        public void Set(in T Obj)
        {
            lock (_Lock)
            {
                _Obj = Obj;

                MyEventHandler<T>
                    eh;

                // Handlers run while the lock is held. A handler may call Get on this object from
                // the same thread, since lock is reentrant, but other threads block until every
                // handler returns.
                if (!((eh = _eh) is null))
                {
                    eh(this, new MyEventArgs<T>(Obj));
                } 
            }
        }
    }
}
