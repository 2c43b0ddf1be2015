/*
 * A static wrapper around one process-wide MemoryCache named "Config". Every entry expires at a
 * fixed time after it is set, one day (86400 seconds) by default. GetCache returns null for a key
 * that is missing or expired, and SetCache replaces any existing entry under the same key.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Caching; // 缓存需要的引用，在添加新的项目时，手动添加引用

public class CacheHelper
{
    private static MemoryCache memoryCache = new MemoryCache("Config");

    /// <summary>
    /// 根据key获取缓存中的数据
    /// </summary>
    /// <param name="cacheKey"></param>
    /// <returns></returns>
    public static object GetCache(string cacheKey)
    {
        return memoryCache.Get(cacheKey);
    }
    /// <summary>
    /// 写缓存
    /// </summary>
    /// <param name="cacheKey">键</param>
    /// <param name="objObject">对象</param>
    /// <param name="seconds">时间（秒）</param>
    public static void SetCache(string cacheKey, object objObject, int seconds = 60 * 60 * 24)
    {
        var policy = new CacheItemPolicy();
        // The expiry is absolute, counted from the moment of setting, so reading an entry does not
        // extend its life.
        policy.AbsoluteExpiration = DateTimeOffset.Now.Add(TimeSpan.FromSeconds(seconds));
        memoryCache.Set(cacheKey, objObject, policy);
    }
    public static void RemoveCache(string cacheKey)
    {
        memoryCache.Remove(cacheKey);
    }
}
