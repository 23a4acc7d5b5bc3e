/*
 * Wraps an ASP.NET Cache and caps how many entries added through Add may live in it at once. The
 * count is kept in a static counter shared by all instances and every cache they wrap. Add
 * increments it and registers RemovedCallback, which the cache invokes when the entry expires or
 * is removed, and which decrements it. Both sides publish the count to a performance counter once
 * those are initialized.
 */
using System;
using System.Collections.Generic;

using System.Web;
using System.Web.Caching;

namespace Sellalin.Exchange.Web.UI.Print
{
  public class CacheManager
  {
    private static int _count = 0;
    private static object _lock = new object();

    private System.Web.Caching.Cache _cache = null;

    public CacheManager(System.Web.Caching.Cache cache)
    {
      _cache = cache;
    }

    public void RemovedCallback(string key, object value, CacheItemRemovedReason reason)
    {
      lock (_lock)
      {
        _count--;
        if (PrintPerformanceCounters.PerformanceCountersInitialized)
        {
          PrintPerformanceCounters.TotalImgInCache.RawValue = _count;
        }
      }
    }

    /// <summary>
    /// Returns null both when the cap is reached (nothing is stored or looked up) and when a new
    /// key was stored. When the key is already present, it returns the existing cached object and
    /// counts nothing.
    /// </summary>
    public object Add(string key, object value)
    {
      object ret = null;
      lock (_lock)
      {
        if (_count < MwCalendarPrintSettings.Settings.MaxInCacheImages)
        {
          ret = _cache.Get(key);
          if (ret == null)
          {
            ret = _cache.Add(key, value, null, DateTime.Now.AddMinutes(MwCalendarPrintSettings.Settings.CacheImgExpiration), Cache.NoSlidingExpiration, CacheItemPriority.Normal, RemovedCallback);
            _count++;
          }
        }
        if (PrintPerformanceCounters.PerformanceCountersInitialized)
        {
          PrintPerformanceCounters.TotalImgInCache.RawValue = _count;
        }
      }
      return ret;
    }

    public object Remove(string key)
    {
      return _cache.Remove(key);
    }

    public object Get(string key)
    {
      return _cache.Get(key);
    }
  }
}
