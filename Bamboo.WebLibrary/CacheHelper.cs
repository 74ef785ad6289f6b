/*
 * Wraps the ASP.NET application cache (HttpRuntime.Cache) in static helpers that store, read, test
 * and remove items by string key. Every write sets an absolute deadline with no sliding window,
 * normal priority, no dependency and no removal callback. The Add methods leave an existing entry
 * untouched while Insert replaces it, and the generic Add overloads report which happened as a
 * bool.
 */
using System;
using System.Web;
using System.Web.Caching;

namespace Bamboo.WebLibrary
{
    /// <summary>
    /// 缓存类，调用前，主需ref System.Web
    /// </summary>
    public class CacheHelper
    {
        /// <summary>
        /// Private constructor so the class is used only through its static members.
        /// </summary>
        private CacheHelper()
        { }

        #region MyRegion

        /// <summary>
        /// Cache对象添加项
        /// </summary>
        /// <param name="keyValue"></param>
        /// <param name="objValue"></param>
        /// <param name="seconds"></param>
        public static void Add(string keyValue, object objValue, double seconds)
        {
            // Cache.Add keeps any entry already stored under keyValue, and its return value is
            // dropped here, so repeating a key silently keeps the old value and deadline; seconds
            // = 30 makes a new item expire 30 seconds after this call.
            System.Web.HttpRuntime.
                Cache.Add(keyValue, objValue, null,
                DateTime.Now.AddSeconds(seconds),
                TimeSpan.Zero,
                CacheItemPriority.Normal, null);
        }

        /// <summary>
        /// 添加一个键值对到缓存中，如果添加成功，则返回true，否则返回false。
        /// </summary>
        /// <param name="cacheKey">缓存中指定的名称</param>
        /// <param name="cacheObj">要加入缓存的对象</param>
        /// <param name="expireTime">DateTime类型的到期时间</param>
        /// <returns>成功返回true，失败返回false</returns>
        public static bool Add<T>(string cacheKey, T cacheObj, DateTime expireTime)
        {
            try
            {
                // Cache.Add returns the item already stored under the key, or null when it stored
                // the new one, so true means the key was new; arguments Cache.Add rejects, such as
                // a null key or value, throw and the catch turns that into false.
                return System.Web.HttpRuntime.
                Cache.Add(cacheKey, cacheObj, null, expireTime, TimeSpan.Zero, CacheItemPriority.Normal, null) == null;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// 添加一个键值对到缓存中，如果添加成功，则返回true，否则返回false。
        /// </summary>
        /// <param name="cacheKey">缓存中指定的名称</param>
        /// <param name="cacheObj">要加入缓存的对象</param>
        /// <param name="seconds">数值类型的到期时间</param>
        /// <returns>成功返回true，失败返回false</returns>
        public static bool Add<T>(string cacheKey, T cacheObj, double seconds)
        {
            // Same contract as the DateTime overload, with the deadline taken as now plus seconds,
            // e.g. 60 gives one minute.
            try
            {
                return System.Web.HttpRuntime.
                Cache.Add(cacheKey, cacheObj, null, DateTime.Now.AddSeconds(seconds), TimeSpan.Zero, CacheItemPriority.Normal, null) == null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 判断cache是否存在
        /// </summary>
        /// <param name="keyValue"></param>
        /// <returns></returns>
        public static bool Exist(string keyValue)
        {
            // Expired or evicted items read as null, so they count as absent.
            return (System.Web.HttpRuntime.
                Cache[keyValue] != null);
        }

        #endregion

        /// <summary>
        /// 获取cache
        /// </summary>
        /// <param name="keyValue"></param>
        /// <returns></returns>
        public static object Get(string keyValue)
        {
            return System.Web.HttpRuntime.
                Cache[keyValue];
        }

        /// <summary>
        /// 获取指定编号的缓存
        /// </summary>
        /// <typeparam name="T">缓存类型</typeparam>
        /// <param name="cacheKey">缓存编号</param>
        public static T Get<T>(string cacheKey)
        {
            // A missing key yields null, which comes back as null for reference types but throws
            // for value types; a stored object of another type throws InvalidCastException.
            return (T)System.Web.HttpRuntime.Cache[cacheKey];
        }

        /// <summary>
        /// 插入cache对象
        /// </summary>
        public static void Insert(string keyValue, object objValue, double seconds)
        {
            // Unlike Add, Insert overwrites an existing entry under the same key and restarts its
            // deadline.
            System.Web.HttpRuntime.
                Cache.Insert(keyValue, objValue, null,
                DateTime.Now.AddSeconds(seconds),
                TimeSpan.Zero,
                CacheItemPriority.Normal, null);
        }

        /// <summary>
        /// 移除cache
        /// </summary>
        /// <param name="keyValue"></param>
        public static void Remove(string keyValue)
        {
            System.Web.HttpRuntime.
                Cache.Remove(keyValue);
        }
    }
}
