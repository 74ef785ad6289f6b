/*
 * Reads one appSettings value by name, giving null when it is absent; the private constructor
 * leaves only the static method.
 */
using System;
using System.Configuration;

namespace Bamboo.WebLibrary
{
    /// <summary>
    /// 配置读取类
    /// </summary>
    public class ConfigHelper
    {
        private ConfigHelper()
        { }

        /// <summary>
        /// 读取appSettings中的配置项，不存在时返回null
        /// </summary>
        /// <param name="key">配置项名称</param>
        /// <returns></returns>
        public static string GetSetting(string key)
        {
            return ConfigurationManager.AppSettings[key];
        }
    }
}
