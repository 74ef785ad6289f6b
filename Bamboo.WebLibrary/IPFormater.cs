/*
 * Converts IPv4 addresses between dotted text and a number in which each of the four parts is
 * weighted by a power of 256, and reads the current request's client address. GetIPDouble chains
 * GetIPString and IP2Double, and IP2String reverses IP2Double.
 */
using System;
using System.Text.RegularExpressions;

namespace Bamboo.WebLibrary
{
    /// <summary>
    /// IP格式化类
    /// </summary>
    public sealed class IPFormater
    {
        /// <summary>
        /// ip转换成double
        /// </summary>
        /// <returns></returns>
        public static double GetIPDouble()
        {
            string strIP = GetIPString();
            return IP2Double(strIP);
        }

        /// <summary>
        /// 获取当前ip
        /// </summary>
        /// <returns></returns>
        public static string GetIPString()
        {
            string ip = System.Web.HttpContext.Current.Request.UserHostAddress;
            // Only the text before the first comma is kept; an address without a comma is returned
            // whole.
            return ip.Split(new char[] { ',' })[0];
        }

        /// <summary>
        /// 转换IP成double
        /// </summary>
        /// <param name="strIP"></param>
        /// <returns></returns>
        public static double IP2Double(string strIP)
        {
            //IPv6形式的IPv4地址（::ffff:a.b.c.d）转换成IPv4
            System.Net.IPAddress address;
            // An IPv4 address written in IPv6-mapped form is rewritten as dotted IPv4 first so it
            // can pass the pattern below.
            if (System.Net.IPAddress.TryParse(strIP, out address) && address.IsIPv4MappedToIPv6)
            {
                strIP = address.MapToIPv4().ToString();
            }

            //判断是否是IP
            Regex regex = new Regex(@"^(\d{1,3})\.(\d{1,3})\.(\d{1,3})\.(\d{1,3})$");
            // The pattern checks only one to three digits per part, so parts up to 999 pass;
            // anything else, including plain IPv6, throws.
            if (!regex.IsMatch(strIP))
            {
                throw new Exception("输入的IP不符合IP规范");
            }

            regex = new Regex(@"(\d{1,3})");
            double doubleIP = 0;
            for (int i = 0; i < 4; i++)
            {
                doubleIP += Convert.ToDouble(regex.Matches(strIP)[i].Value) * Math.Pow(256, (3 - i));
            }

            return doubleIP;
        }

        /// <summary>
        /// 转换double成IP
        /// </summary>
        /// <param name="dblIP"></param>
        /// <returns></returns>
        public static string IP2String(double dblIP)
        {
            string strIP = "";
            for (int i = 3; i >= 0; i--)
            {
                // Each step takes the whole quotient by 256^i as one part and carries the
                // remainder on; 3232235786 yields 192, 168, 1 and 10 in turn, and the trailing dot
                // is cut off after the loop.
                strIP = strIP + Math.Floor(dblIP / Math.Pow(256, i)).ToString() + ".";
                dblIP = dblIP % Math.Pow(256, i);
            }
            return strIP.Substring(0, strIP.Length - 1);
        }
    }
}
