/*
 * Keeps a process-wide table from numeric keys to E84Api objects, so code that holds only a key
 * can reach the managed object. E84Api registers itself here when it is constructed and passes the
 * key to the native handle as its client value. The static callback procs read that value back and
 * call GetObject. Adds, lookups and removals share one lock, and keys come from an interlocked
 * counter.
 */
using E84ApiNet;
using System;
using System.Collections.Generic;

namespace E84Interface
{
    class ConnectMapManage
    {
        private static ConnectMapManage _instance = new ConnectMapManage();
        public Dictionary<long, E84Api> m_mapObject = new Dictionary<long, E84Api>();
        /// <summary>
        /// The counter starts at 1, and Interlocked.Add returns the incremented value, so the first
        /// key handed out is 2, then 3, and so on.
        /// </summary>
        private long m_nKey = 1;
        private Object m_syncOpt = new Object(); //io同步锁
        public E84Api GetObject(long key)
        {
            E84Api pObject = null;
            try
            {
                lock (Instance().m_syncOpt)
                {
                    // If the key is absent, the indexer throws KeyNotFoundException, and the catch
                    // turns that into a null result.
                    pObject = Instance().m_mapObject[key];
                }
            }
            catch (Exception ex)
            {
                pObject = null;
            }
            return pObject;
        }
        public long AddObject(E84Api pObject)
        {
            long key = GetOnlyKey();
            try
            {
                lock (Instance().m_syncOpt)
                {
                    Instance().m_mapObject.Add(key, pObject);
                }
            }
            catch (Exception ex)
            {
            }
            return key;
        }
        public void DeleteObject(long key)
        {
            try
            {
                lock (Instance().m_syncOpt)
                {
                    Instance().m_mapObject.Remove(key);
                }
            }
            catch (Exception ex)
            {
            }
        }
        private long GetKey()
        {
            return Instance().GetOnlyKey();
        }
        private long GetOnlyKey()
        {
            if (m_nKey > long.MaxValue)
            {
                System.Threading.Interlocked.Exchange(ref m_nKey, 1);
            }
            return System.Threading.Interlocked.Add(ref m_nKey, 1);
        }
        public static ConnectMapManage Instance()
        {
            if (_instance == null)
                _instance = new ConnectMapManage();
            return _instance;
        }

    }
}
