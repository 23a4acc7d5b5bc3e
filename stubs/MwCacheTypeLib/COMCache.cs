// Stand-in for the maker's COM cache server (MwCacheTypeLib.COMCache), which needs COM and is not
// to be had here. One in-process store is shared by every instance, as the COM server's is; a miss
// is a COMException with E_FAIL, as the server answers it.
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace MwCacheTypeLib
{
    public class COMCache
    {
        private static readonly ConcurrentDictionary<string, string> store = new ConcurrentDictionary<string, string>();

        private static string Key(string user, string session, string name, string category)
        {
            return String.Join("\u0001", category, user, session, name);
        }

        public void Get3(string user, string session, string name, ref string value, string category)
        {
            if (!store.TryGetValue(Key(user, session, name, category), out value))
            {
                throw new COMException("Item not found in cache", unchecked((int)0x80004005));
            }
        }

        public void Add3(string user, string session, string name, string value, string category)
        {
            store[Key(user, session, name, category)] = value;
        }
    }
}
