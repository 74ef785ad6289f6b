/*
 * Writes text log files, one per day and file-name prefix, appended in GB2312 under a directory
 * taken as absolute when it contains a colon and otherwise relative to the web application or base
 * directory. Instances hold a directory, prefix and throw flag and hand them to the static
 * WriteFileLog, where every write path ends. The EventLevelCode overloads turn an exception and
 * each of its inner exceptions into EventBody records, format each record as a block of labelled
 * lines and send it to the configured SqlLogPath or to Log\LogSql. Write() takes the server's last
 * error from the current context and feeds it into that chain.
 */
using System;
using System.IO;
using System.Text;
using System.Web;
using Bamboo.WebLibrary;

namespace Bamboo.WebLibrary
{
    /// <summary>
    /// 日志文件操作
    /// </summary>
    public class Log
    {
        /// <summary>
        /// 默认错误日志存储路径
        /// </summary>
        private static string DefaultLogPath = ConfigHelper.GetSetting("DefaultLogPath");

        /// <summary>
        /// 默认sql日志存储路径
        /// </summary>
        private static string SQLLogPath = ConfigHelper.GetSetting("SqlLogPath");

        /// <summary>
        /// Per-instance settings read by Write(string) and Info(Exception); an empty directory is
        /// resolved to Log by WriteFileLog.
        /// </summary>
        private bool _IsThrowException;
        private string _LogDirectory;
        private string _LogFiePrefix;

        public Log()
        {
            _LogDirectory = "";
            _LogFiePrefix = "";
            _IsThrowException = false;
        }

        /// <summary>
        /// Fields get their defaults first, then the arguments are stored through the properties;
        /// IsThrowException stays false unless set afterwards.
        /// </summary>
        public Log(string dir, string logfiePrefix)
        {
            _LogDirectory = "";
            _LogFiePrefix = "";
            _IsThrowException = false;
            LogFiePrefix = logfiePrefix;
            LogDirectory = dir;
        }

        /// <summary>
        /// 写错误日志
        /// </summary>
        /// <param name="msg"></param>
        public static void Error(string msg)
        {
            // Files go to the Error folder and are named Error followed by the yyyyMMdd date.
            Log log = new Log("Error", "Error");
            log.Write(msg);
        }

        /// <summary>
        /// 写一般日志
        /// </summary>
        /// <param name="ex"></param>
        public void Info(Exception ex)
        {
            // Message and stack trace go to this instance's directory and prefix; a write failure
            // is rethrown only when IsThrowException is true.
            WriteFileLog("Message:" + ex.Message + "\r\n" + "StackTrace:\r\n" + ex.StackTrace, LogDirectory, LogFiePrefix, IsThrowException);
        }

        /// <summary>
        /// 写一般日志
        /// </summary>
        /// <param name="msg"></param>       
        public static void Info(string msg)
        {
            Log log = new Log("Log", "Log");
            log.Write(msg);
        }

        public static void Write()
        {
            // Nothing is logged when the current URL contains a '#'.
            Exception lastError = SysVariable.CurrentContext.Server.GetLastError();
            if (SysVariable.CurrentUrl.ToString().IndexOf("#") == -1)
            {
                // Walks from the outer exception inward and returns at the first
                // HttpRequestValidationException, so it and anything nested below it are not
                // written while outer levels already are; each level goes to the four-argument
                // Write, which logs that exception and all its inner ones, so an inner exception
                // is written once per enclosing level.
                for (var ex = lastError; ex != null; ex = ex.InnerException)
                {
                    if (ex.GetType().ToString()==("System.Web.HttpRequestValidationException"))
                    {
                        return;
                    }
                    Write(EventLevelCode.Error, ex, "未知异常", ex.GetType().ToString());
                }
            }
        }

        private static void Write(EventBody oEventBody)
        {
            StringBuilder sbInfo = new StringBuilder();

            // Five labelled lines: title, page, message, parameters and stack trace; a null title
            // leaves just the two dashes and a null stack trace leaves its label empty.
            sbInfo.Append("—" + oEventBody.EventTitle + "—").Append("\r\n");
            sbInfo.Append("出错页面：").Append(oEventBody.ErrorPage).Append("\r\n");
            sbInfo.Append("事件信息：").Append(oEventBody.EventInfo).Append("\r\n");
            sbInfo.Append("参数信息：").Append(oEventBody.ParaInfo).Append("\r\n");
            sbInfo.Append("堆栈跟踪：").Append(oEventBody.StackTrace).Append("\r\n");

            //写文件
            if (string.IsNullOrEmpty(SQLLogPath))
            {
                Log log = new Log("Log\\LogSql\\", "");
                log.Write(sbInfo.ToString());
            }
            else
            {
                Log log = new Log(SQLLogPath, "");
                log.Write(sbInfo.ToString());
            }
        }

        public void Write(string msg)
        {
            WriteFileLog(msg, LogDirectory, LogFiePrefix, IsThrowException);
        }

        public static void Write(EventLevelCode pEventLevel, string pEventInfo)
        {
            // The empty parameter string is printed as 无 by EventBody.ParaInfo.
            Write(pEventLevel, pEventInfo, "");
        }

        /// <summary>
        /// 写日志，同个日志文件不同前缀，参数－格式默认
        /// </summary>
        /// <param name="oEventBody"></param>
        /// <param name="sLogFiePrefix">文件名前缀</param>
        private static void Write(EventBody oEventBody, string sLogFiePrefix)
        {
            StringBuilder sbInfo = new StringBuilder();

            sbInfo.Append("—" + oEventBody.EventTitle + "—").Append("\r\n");
            sbInfo.Append("出错页面：").Append(oEventBody.ErrorPage).Append("\r\n");
            sbInfo.Append("事件信息：").Append(oEventBody.EventInfo).Append("\r\n");
            sbInfo.Append("参数信息：").Append(oEventBody.ParaInfo).Append("\r\n");
            sbInfo.Append("堆栈跟踪：").Append(oEventBody.StackTrace).Append("\r\n");


            //写文件
            if (string.IsNullOrEmpty(SQLLogPath))
            {
                Log log = new Log("Log\\LogSql\\", sLogFiePrefix);
                log.Write(sbInfo.ToString());
            }
            else
            {
                Log log = new Log(SQLLogPath, sLogFiePrefix);
                log.Write(sbInfo.ToString());
            }
        }

        public static void Write(EventLevelCode pEventLevel, Exception objExp, string pCatchInfo)
        {
            Write(pEventLevel, objExp, pCatchInfo, "");
        }

        public static void Write(EventLevelCode pEventLevel, string pEventInfo, string pParaInfo)
        {
            EventBody oEventBody = new EventBody();

            oEventBody.EventLevel = pEventLevel;
            // pEventInfo must not be null because ToString is called on it; no title or stack
            // trace is set, so those lines print empty.
            oEventBody.EventInfo = pEventInfo.ToString();
            oEventBody.ParaInfo = pParaInfo;

            Log.Write(oEventBody);
        }

        public static void Write(EventLevelCode pEventLevel, Exception objExp, string pCatchInfo, string pParaInfo)
        {
            // Null inputs become empty strings before tags are appended below.
            if (pParaInfo == null)
            {
                pParaInfo = string.Empty;
            }

            if (pCatchInfo == null)
            {
                pCatchInfo = string.Empty;
            }

            // One record is written per exception in the chain, outermost first, and pParaInfo
            // keeps growing across iterations, so each record also carries the tags of every outer
            // exception: an InvalidOperationException wrapping a SqlException gives
            // [System.InvalidOperationException], then that tag followed by the SQL number,
            // severity and type tag.
            for (Exception ex = objExp; ex != null; ex = ex.InnerException)
            {
                //如是 SQL错误
                if (ex.GetType().ToString() == "System.Data.SqlClient.SqlException")
                {
                    // Matched by exact runtime type name; Class is the SQL Server severity and
                    // Number the server error number.
                    byte intSqlErrorLevel = ((System.Data.SqlClient.SqlException)ex).Class;
                    int intSqlErrorNum = ((System.Data.SqlClient.SqlException)ex).Number;

                    pParaInfo = pParaInfo + "[错误编号：" + intSqlErrorNum + "][严重程度：" + intSqlErrorLevel + "][异常类型：" + "System.Data.SqlClient.SqlException]";
                }
                else
                {
                    pParaInfo = pParaInfo + "[" + ex.GetType().ToString() + "]";
                }

                EventBody oEventBody = new EventBody();

                oEventBody.EventTitle = pCatchInfo == null ? "" : pCatchInfo;
                oEventBody.EventLevel = pEventLevel;
                oEventBody.EventInfo = ex.Message;
                oEventBody.StackTrace = ex.StackTrace;
                oEventBody.ParaInfo = pParaInfo;

                Log.Write(oEventBody);
            }
        }

        /// <summary>
        /// 自定义日志头写日志
        /// </summary>
        /// <param name="pEventLevel">等级</param>
        /// <param name="sLogFiePrefix">文件名前缀</param>
        /// <param name="objExp"></param>
        /// <param name="pCatchInfo"></param>
        /// <param name="pParaInfo"></param>
        public static void Write(string sLogFiePrefix, EventLevelCode pEventLevel, Exception objExp, string pCatchInfo, string pParaInfo)
        {
            if (pParaInfo == null)
            {
                pParaInfo = string.Empty;
            }

            if (pCatchInfo == null)
            {
                pCatchInfo = string.Empty;
            }

            // Same per-exception loop and tag accumulation as the four-argument overload; only the
            // final write differs, routing sLogFiePrefix into the file name.
            for (Exception ex = objExp; ex != null; ex = ex.InnerException)
            {
                //如是 SQL错误
                if (ex.GetType().ToString() == "System.Data.SqlClient.SqlException")
                {
                    byte intSqlErrorLevel = ((System.Data.SqlClient.SqlException)ex).Class;
                    int intSqlErrorNum = ((System.Data.SqlClient.SqlException)ex).Number;

                    pParaInfo = pParaInfo + "[错误编号：" + intSqlErrorNum + "][严重程度：" + intSqlErrorLevel + "][异常类型：" + "System.Data.SqlClient.SqlException]";
                }
                else
                {
                    pParaInfo = pParaInfo + "[" + ex.GetType().ToString() + "]";
                }

                EventBody oEventBody = new EventBody();

                oEventBody.EventTitle = pCatchInfo == null ? "" : pCatchInfo;
                oEventBody.EventLevel = pEventLevel;
                oEventBody.EventInfo = ex.Message;
                oEventBody.StackTrace = ex.StackTrace;
                oEventBody.ParaInfo = pParaInfo;

                Log.Write(oEventBody, sLogFiePrefix);
            }
        }

        /// <summary>
        /// 写文件日志
        /// </summary>
        /// <param name="ex"></param>
        public static void WriteFileLog(Exception ex)
        {
            // Fixed Log folder with the Exception_ prefix, and write failures are swallowed.
            WriteFileLog("Message:" + ex.Message + "\r\n" + "\r\nStackTrace:\r\n" + ex.StackTrace, "Log", "Exception_", false);
        }

        public static void WriteFileLog(string msg)
        {
            // Falls back to the Log folder when DefaultLogPath is not configured.
            if (string.IsNullOrEmpty(DefaultLogPath))
                WriteFileLog(msg, "Log", "", false);
            else
                WriteFileLog(msg, DefaultLogPath, "", false);
        }

        public static void WriteFileLog(Exception ex, string logfiePrefix)
        {
            WriteFileLog("Message:" + ex.Message + "\r\n" + "\r\nStackTrace:\r\n" + ex.StackTrace, "Log", logfiePrefix, false);
        }

        public static void WriteFileLog(string msg, string dir)
        {
            WriteFileLog(msg, dir, "", false);
        }

        public static void WriteFileLog(Exception ex, string dir, string logfiePrefix)
        {
            WriteFileLog("Message:" + ex.Message + "\r\n" + "\r\nStackTrace:\r\n" + ex.StackTrace, dir, logfiePrefix, false);
        }

        public static void WriteFileLog(string msg, string dir, string logfiePrefix, bool isThrowException)
        {
            string strUrl = string.Empty;

            // Empty becomes Log; a colon anywhere marks an absolute path used as given; otherwise
            // the name is appended to the application's physical path, or to the AppDomain base
            // directory when there is no current HTTP context.
            if (string.IsNullOrEmpty(dir))
            {
                dir = "Log";
            }
            //dir为绝对路径，直接赋值
            if (dir.IndexOf(":") > -1)
            {
                strUrl = dir;
            }
            else
            {
                if (HttpContext.Current == null)
                {
                    //dir是相对路径，但是当前的HttpContext为空
                    strUrl = AppDomain.CurrentDomain.BaseDirectory + dir;
                }
                else
                {
                    //dir是相对路径，并且当前的HttpContext不为空
                    strUrl = HttpContext.Current.Request.PhysicalApplicationPath + dir;
                }
            }

            // Any failure from creating the folder through writing is swallowed unless
            // isThrowException is true, in which case it is rethrown from this block.
            try
            {
                //如果日志目录不存在，生成目录
                if (!Directory.Exists(strUrl))
                {
                    Directory.CreateDirectory(strUrl);
                }

                // Append mode, so all entries for one day and prefix share one file, e.g. prefix
                // Exception_ gives Exception_ plus yyyyMMdd plus .txt inside strUrl.
                using (StreamWriter Writer = new StreamWriter(strUrl + @"\" + logfiePrefix + DateTime.Now.ToString("yyyyMMdd") + ".txt", true, Encoding.GetEncoding("gb2312")))
                {
                    // Each entry starts with a separator line holding the local time.
                    Writer.WriteLine("------------Time:" + DateTime.Now.ToString() + "---------------");
                    Writer.WriteLine(msg);
                    Writer.Flush();
                    Writer.Close();
                }
            }
            catch (Exception ex)
            {
                if (isThrowException) throw ex;
            }
        }

    	/// <summary>
		///  是否将异常抛出
		/// </summary>
        public bool IsThrowException
        {
            get {return _IsThrowException;}
            set {_IsThrowException = value;}
        }
		/// <summary>
		///  日志文件存储目录
		/// </summary>
        public string LogDirectory
        {
            get {return _LogDirectory;}
            set {_LogDirectory = value;}
        }
		/// <summary>
		///  文件名前缀
		/// </summary>
        public string LogFiePrefix
        {
            get {return _LogFiePrefix;}
            set {_LogFiePrefix = value;}
        }



        #region

        /// <summary>
        /// Value type holding one log record; the Write overloads set its title, message, stack
        /// trace, parameters and level, while the remaining properties read the current request
        /// through SysVariable each time they are accessed.
        /// </summary>
        private struct EventBody
        {
            /// <summary>
            /// 当前SESSION信息
            /// </summary>
            public string CurrentSessionInfo
            {
                get
                {
                    string strCurSessionInfo = "";

                    // Lists every session key and value, skipping items whose read throws; returns
                    // Anonymous when there is no context, no session or nothing was listed.
                    if (SysVariable.CurrentContext != null && SysVariable.CurrentContext.Session != null)
                    {
                        for (int i = 0; i < SysVariable.CurrentContext.Session.Count; i++)
                        {
                            try
                            {
                                strCurSessionInfo = strCurSessionInfo + "\r\n\tSession[" + SysVariable.CurrentContext.Session.Keys[i] + "] = " + (SysVariable.CurrentContext.Session[i] == null ? "null" : SysVariable.CurrentContext.Session[i].ToString());
                            }
                            catch { }
                        }
                    }
                    if (strCurSessionInfo == "")
                    {
                        return "Anonymous";
                    }
                    return strCurSessionInfo;
                }
            }

            public string UserHostAddress
            {
                get
                {
                    return SysVariable.UserHostAddress;
                }
            }
            public string ErrorPage
            {
                get
                {
                    // Returns an empty page when the current URL equals one fixed site address,
                    // otherwise the full URL.
                    if (SysVariable.CurrentUrl.ToString() == "http://www.sample-site.example/")
                    {
                        return "";
                    }
                    else
                    {
                        return SysVariable.CurrentUrl.ToString();
                    }
                }
            }

            public string ReferrerPage
            {
                get
                {
                    return SysVariable.CurrentUrlReferrer.ToString();
                }
            }

            /// <summary>
            /// 事件级别
            /// </summary>
            public EventLevelCode EventLevel;

            /// <summary>
            /// Backing field for ParaInfo, which reports 无 when this is null or empty.
            /// </summary>
            private string _ParaInfo;
            /// <summary>
            /// 事件标题
            /// </summary>
            public string EventTitle;
            
            /// <summary>
            /// 事件描述,如果是错误码，即为错误码对应的中文描述
            /// </summary>
            public string EventInfo;
            /// <summary>
            /// 堆栈信息
            /// </summary>
            public string StackTrace;
            /// <summary>
            /// 参数信息，程序已经加了标识，但标识并没有固定
            /// </summary>
            public string ParaInfo
            {
                get
                {
                    if (_ParaInfo == null || _ParaInfo.Length == 0)
                    {
                        return "无";
                    }
                    else
                    {
                        return _ParaInfo;
                    } 
                }
                set
                {
                    _ParaInfo = value;
                }
            }
        }
        #endregion

    }
}
