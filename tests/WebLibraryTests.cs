/*
 * Runs the web library tests inside a simulated ASP.NET application. The static constructor makes
 * the AppDomain look like a hosted app at /app, rooted in the test output directory. TestRequest
 * stands in for a request to /app/page.aspx?q=1, with a settable port, remote address and Referer.
 * Tests that need a request install an HttpContext through Begin, and Dispose clears it after each
 * test, so tests without one see no context. The log tests read back the GB2312 files Log writes,
 * marking their text with a fresh GUID.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Web;
using System.Web.Hosting;
using Bamboo.WebLibrary;
using Xunit;

namespace Bamboo.Tests
{
    /// <summary>
    /// 不经Web服务器的一个真实请求：http://127.0.0.1/app/page.aspx?q=1
    /// </summary>
    sealed class TestRequest : SimpleWorkerRequest
    {
        /// <summary>
        /// Returned by the overrides below, so object initializers control the port and remote
        /// address the request reports.
        /// </summary>
        public int Port = 80;
        public string Remote = "127.0.0.1";
        public string Referer;

        /// <summary>
        /// The page and query q=1 under the /app virtual path give the URL /app/page.aspx?q=1. The
        /// StringWriter receives the response output.
        /// </summary>
        public TestRequest() : base("page.aspx", "q=1", new StringWriter())
        {
        }

        public override int GetLocalPort() { return Port; }
        public override string GetRemoteAddress() { return Remote; }
        public override string GetKnownRequestHeader(int index)
        {
            // Only the Referer slot is replaced; other known headers come from the base class.
            return index == HeaderReferer ? Referer : base.GetKnownRequestHeader(index);
        }
    }

    public class WebLibraryTests : IDisposable
    {
        private static readonly Encoding GB2312 = Encoding.GetEncoding("gb2312");

        /// <summary>
        /// 让测试所在的AppDomain如同Mono托管的ASP.NET应用 /app（物理目录即测试输出目录）：
        /// 配置从其中的web.config读取，请求的虚拟路径可以映射；
        /// 先初始化HttpRuntime，使此后所有配置都经由System.Web读取
        /// </summary>
        static WebLibraryTests()
        {
            AppDomain domain = AppDomain.CurrentDomain;
            // Sets the /app virtual path, the test output directory as physical path, and Mono's
            // hosted-application marker.
            domain.SetData(".appVPath", "/app");
            domain.SetData(".appPath", domain.BaseDirectory);
            domain.SetData(".:!MonoAspNetHostedApp!:.", "yes");
            // The domain data must be in place before HttpRuntime's static constructor runs, so it
            // is forced here, right after the data is set.
            RuntimeHelpers.RunClassConstructor(typeof(HttpRuntime).TypeHandle);
        }

        public void Dispose()
        {
            // Removes the request after every test, so the fallback test starts with no context.
            HttpContext.Current = null;
        }

        private static HttpContext Begin(TestRequest request)
        {
            // Assigns and returns the context, so SysVariable, the queue and the logger find this
            // request.
            return HttpContext.Current = new HttpContext(request);
        }

        /// <summary>
        /// 读取Log按其写法生成的日志文件：基础目录 + 目录 + "\" + 前缀 + 日期 + ".txt"
        /// </summary>
        private static string ReadLog(string baseDir, string dir, string prefix)
        {
            // For dir "Log" and prefix "Log", this reads <base>Log\Log<yyyyMMdd>.txt for today.
            return File.ReadAllText(baseDir + dir + @"\" + prefix + DateTime.Now.ToString("yyyyMMdd") + ".txt", GB2312);
        }

        private static string ReadLog(string dir, string prefix)
        {
            // Most logs are written relative to the AppDomain base directory.
            return ReadLog(AppDomain.CurrentDomain.BaseDirectory, dir, prefix);
        }

        /// <summary>
        /// SqlException has no public constructor, so one is built by reflection. A SqlError
        /// carrying the given number and class is added to a new SqlErrorCollection and passed to
        /// the non-public CreateException.
        /// </summary>
        private static Exception SqlError(int number, byte errorClass)
        {
            Type error = typeof(System.Data.SqlClient.SqlError);
            object sqlError = Activator.CreateInstance(error, BindingFlags.NonPublic | BindingFlags.Instance, null,
                new object[] { number, (byte)1, errorClass, "server", "外键冲突", "proc", 1, null }, null);
            System.Data.SqlClient.SqlErrorCollection errors = (System.Data.SqlClient.SqlErrorCollection)Activator.CreateInstance(typeof(System.Data.SqlClient.SqlErrorCollection), true);
            errors.GetType().GetMethod("Add", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(errors, new[] { sqlError });
            return (Exception)typeof(System.Data.SqlClient.SqlException).GetMethod("CreateException", BindingFlags.NonPublic | BindingFlags.Static, null,
                new[] { errors.GetType(), typeof(string) }, null).Invoke(null, new object[] { errors, "11.0" });
        }

        [Fact]
        public void CacheKeepsValuesUntilTheyExpireOrAreRemoved()
        {
            CacheHelper.Add("w1", "v1", 60);
            Assert.True(CacheHelper.Exist("w1"));
            // Add leaves an existing key untouched, so the value stays v1.
            CacheHelper.Add("w1", "v2", 60);
            Assert.Equal("v1", CacheHelper.Get("w1"));
            // Insert overwrites the existing entry.
            CacheHelper.Insert("w1", "v3", 60);
            Assert.Equal("v3", CacheHelper.Get<string>("w1"));
            CacheHelper.Remove("w1");
            Assert.False(CacheHelper.Exist("w1"));

            // The generic Add reports true when it stores and false when the key already exists.
            Assert.True(CacheHelper.Add<int>("w1.seconds", 5, 60.0));
            Assert.False(CacheHelper.Add<int>("w1.seconds", 8, 60.0));
            Assert.Equal(5, CacheHelper.Get<int>("w1.seconds"));
            Assert.True(CacheHelper.Add<int>("w1.until", 6, DateTime.Now.AddMinutes(1)));
            Assert.False(CacheHelper.Add<int>("w1.until", 9, DateTime.Now.AddMinutes(1)));
            Assert.Equal(6, CacheHelper.Get<int>("w1.until"));
            // An expiry already past still reports true, but the item is gone at once.
            Assert.True(CacheHelper.Add<int>("w1.past", 7, DateTime.Now.AddSeconds(-1)));
            Assert.False(CacheHelper.Exist("w1.past"));
            // A null value is not stored and gives false.
            Assert.False(CacheHelper.Add<string>("w1.null", null, 60.0));
        }

        [Fact]
        public void IPConvertsBothWaysAndRejectsMalformedText()
        {
            // Worked example: 192*16777216 + 168*65536 + 1*256 + 10 = 3232235786.
            Assert.Equal(3232235786d, IPFormater.IP2Double("192.168.1.10"));
            Assert.Equal("192.168.1.10", IPFormater.IP2String(3232235786d));
            // The IPv4-mapped prefix ::ffff: is removed first, giving the same number.
            Assert.Equal(3232235786d, IPFormater.IP2Double("::ffff:192.168.1.10"));
            // Three parts throw; Assert.Throws demands exactly Exception, not a subclass.
            Assert.Throws<Exception>(() => IPFormater.IP2Double("192.168.1"));
        }

        [Fact]
        public void ClientIPIsTheFirstOfTheRequestsAddresses()
        {
            // The remote address holds a comma-separated list, and the client IP is its first
            // entry.
            Begin(new TestRequest() { Remote = "127.0.0.5, 127.0.0.1" });

            Assert.Equal("127.0.0.5", IPFormater.GetIPString());
            // 127*16777216 + 5 = 2130706437.
            Assert.Equal(2130706437d, IPFormater.GetIPDouble());
        }

        [Fact]
        public void SysVariableGivesTheRequestsUrlParts()
        {
            HttpContext context = Begin(new TestRequest() { Port = 8080, Remote = "127.0.0.9" });

            Assert.Same(context, SysVariable.CurrentContext);
            Assert.Equal("/app", SysVariable.ApplicationPath);
            // The physical application directory, without its trailing '/'.
            Assert.Equal(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'), SysVariable.ApplicationPathMap);
            Assert.Equal("127.0.0.1", SysVariable.URLHost);
            Assert.Equal(8080, SysVariable.URLPort);
            Assert.Equal("http://127.0.0.1:8080", SysVariable.URLBase);
            // Drops the scheme but keeps host, port and application path.
            Assert.Equal("127.0.0.1:8080/app", SysVariable.URLSuffix);
            Assert.Equal("http://127.0.0.1:8080/app", SysVariable.AppURLBase);
            Assert.Equal("http://127.0.0.1:8080/app/page.aspx?q=1", SysVariable.CurrentUrl.ToString());
            // With no Referer header, the referrer falls back to the application base URL.
            Assert.Equal("http://127.0.0.1:8080/app", SysVariable.CurrentUrlReferrer.ToString());
            Assert.Equal("127.0.0.9", SysVariable.UserHostAddress);

            Begin(new TestRequest() { Referer = "http://127.0.0.1/from.aspx" });
            // At port 80 the port is left out of URLBase and URLSuffix.
            Assert.Equal("http://127.0.0.1", SysVariable.URLBase);
            Assert.Equal("127.0.0.1/app", SysVariable.URLSuffix);
            Assert.Equal("http://127.0.0.1/from.aspx", SysVariable.CurrentUrlReferrer.ToString());
        }

        [Fact]
        public void SysVariableFallsBackWithoutARequest()
        {
            // With no HttpContext.Current, each property falls back: the working directory, a
            // fixed sample URL, or the loopback address.
            Assert.Null(SysVariable.CurrentContext);
            Assert.Equal(Environment.CurrentDirectory, SysVariable.ApplicationPathMap);
            Assert.Equal("http://www.sample-site.example/", SysVariable.CurrentUrl.ToString());
            Assert.Equal("http://www.sample-site.example/", SysVariable.CurrentUrlReferrer.ToString());
            Assert.Equal("127.0.0.1", SysVariable.UserHostAddress);
        }

        [Fact]
        public void PageQueueMessagesAreQueuedForTheCurrentRequest()
        {
            HttpContext context = Begin(new TestRequest());
            // Until a message is queued, no list exists and the getter gives null.
            Assert.Null(PageQueueMessage.GetPageQueueMessage());

            PageQueueMessage.QueueMessage(new PageQueueMessage(QueueMessageType.Error, "保存失败", true));
            PageQueueMessage.QueueMessage(new PageQueueMessage { MsgType = QueueMessageType.Info, Message = "ok" });

            IList<PageQueueMessage> messages = PageQueueMessage.GetPageQueueMessage();
            // The list lives in HttpContext.Items under the key named by the PageQueueMessageKey
            // setting, so it lasts for one request.
            Assert.Same(messages, context.Items[ConfigHelper.GetSetting("PageQueueMessageKey")]);
            Assert.Equal(2, messages.Count);
            // Messages keep queue order. The constructor's third argument sets ResponseEnd, which
            // the initializer form leaves false.
            Assert.Equal(QueueMessageType.Error, messages[0].MsgType);
            Assert.Equal("保存失败", messages[0].Message);
            Assert.True(messages[0].ResponseEnd);
            Assert.Equal(QueueMessageType.Info, messages[1].MsgType);
            Assert.False(messages[1].ResponseEnd);
        }

        [Fact]
        public void FileLogsAreWrittenInGb2312UnderTheFolderAndPrefixGiven()
        {
            // A fresh id keeps the Contains checks from passing on text left in the day's file by
            // earlier runs.
            string id = Guid.NewGuid().ToString("N");

            // Static Info writes to Log\Log<date>.txt, and its entries include a
            // "------------Time:" line.
            Log.Info("信息 " + id);
            Assert.Contains("信息 " + id, ReadLog("Log", "Log"));
            Assert.Contains("------------Time:", ReadLog("Log", "Log"));
            Log.Error("错误 " + id);
            Assert.Contains("错误 " + id, ReadLog("Error", "Error"));

            // An instance with folder Custom and prefix Pre_. Its Info(Exception) writes Message:
            // and StackTrace: lines.
            Log log = new Log("Custom", "Pre_");
            log.Write("自定义 " + id);
            log.Info(new InvalidOperationException("异常 " + id));
            Assert.Contains("自定义 " + id, ReadLog("Custom", "Pre_"));
            Assert.Contains("Message:异常 " + id + "\r\nStackTrace:", ReadLog("Custom", "Pre_"));

            // A message alone goes to DefaultLog with no prefix, and a second string names the
            // folder. For exceptions the defaults are folder Log and prefix Exception_. One string
            // is the prefix; two strings are folder then prefix.
            Log.WriteFileLog("默认 " + id);
            Assert.Contains("默认 " + id, ReadLog("DefaultLog", ""));
            Log.WriteFileLog("目录 " + id, "Dir");
            Assert.Contains("目录 " + id, ReadLog("Dir", ""));
            Log.WriteFileLog(new Exception("e1 " + id));
            Assert.Contains("Message:e1 " + id, ReadLog("Log", "Exception_"));
            Log.WriteFileLog(new Exception("e2 " + id), "P2_");
            Assert.Contains("Message:e2 " + id, ReadLog("Log", "P2_"));
            Log.WriteFileLog(new Exception("e3 " + id), "Dir", "P3_");
            Assert.Contains("Message:e3 " + id, ReadLog("Dir", "P3_"));
        }

        [Fact]
        public void FileLogThrowsOnlyWhenAsked()
        {
            // A plain file named NotADir makes the folder NotADir/Log impossible to create.
            File.WriteAllText(AppDomain.CurrentDomain.BaseDirectory + "NotADir", "");

            // With false, the IO error is swallowed; with true, it is rethrown.
            Log.WriteFileLog("x", "NotADir/Log", "", false);
            Assert.ThrowsAny<IOException>(() => Log.WriteFileLog("x", "NotADir/Log", "", true));
        }

        [Fact]
        public void EventLogsGoToTheSqlLogFolderWithEachInnerException()
        {
            string id = Guid.NewGuid().ToString("N");

            // Event logs go to the SqlLog folder named by the SqlLogPath setting, with no prefix.
            // A bare message logs an empty page line and 无 as the parameters.
            Log.Write(EventLevelCode.Error, "事件 " + id);
            Assert.Contains("出错页面：\r\n事件信息：事件 " + id + "\r\n参数信息：无\r\n", ReadLog("SqlLog", ""));

            // The inner SqlException carries number 547 and severity 16.
            Exception ex = new Exception("外层 " + id, SqlError(547, 16));
            // The caller's text appears between dashes as a heading. Each exception in the inner
            // chain gets its own entry, and the SQL one adds number, severity and type.
            Log.Write(EventLevelCode.Error, ex, "捕获 " + id);
            string text = ReadLog("SqlLog", "");
            Assert.Contains("—捕获 " + id + "—", text);
            Assert.Contains("事件信息：外层 " + id + "\r\n参数信息：[System.Exception]", text);
            Assert.Contains("参数信息：[System.Exception][错误编号：547][严重程度：16][异常类型：System.Data.SqlClient.SqlException]", text);

            // A third string replaces 无 as the parameter text.
            Log.Write(EventLevelCode.Error, "有参 " + id, "p=1");
            Assert.Contains("有参 " + id + "\r\n参数信息：p=1", ReadLog("SqlLog", ""));
            // The overload with a file prefix first; the parameter text is followed by the
            // exception type in brackets.
            Log.Write("Sql_", EventLevelCode.Error, new ArgumentException("前缀 " + id), null, "p=2");
            Assert.Contains("前缀 " + id + "\r\n参数信息：p=2[System.ArgumentException]", ReadLog("SqlLog", "Sql_"));
        }

        [Fact]
        public void LastRequestErrorIsLoggedButNotRequestValidation()
        {
            string id = Guid.NewGuid().ToString("N");
            HttpContext context = Begin(new TestRequest());
            // The parameterless Log.Write logs under the request's physical application path.
            string appDir = context.Request.PhysicalApplicationPath;

            // AddError records an exception on the context, which the parameterless Log.Write then
            // logs.
            context.AddError(new Exception("页面 " + id, new FormatException("内层 " + id)));
            Log.Write();
            string text = ReadLog(appDir, "SqlLog", "");
            // With no caller text the heading is 未知异常, and the page line is the full request URL.
            Assert.Contains("—未知异常—\r\n出错页面：http://127.0.0.1/app/page.aspx?q=1\r\n事件信息：页面 " + id, text);
            // For the inner exception, the parameter line starts with its type name.
            Assert.Contains("事件信息：内层 " + id + "\r\n参数信息：System.FormatException[System.FormatException]", text);

            // ClearError removes the earlier error, so the validation exception is the only one.
            context.ClearError();
            context.AddError(new HttpRequestValidationException("校验 " + id));
            Log.Write();
            // A request validation exception leaves nothing in the log.
            Assert.DoesNotContain("校验 " + id, ReadLog(appDir, "SqlLog", ""));
        }

        [Fact]
        public void GetSettingReadsAppSettings()
        {
            // Read from the app's web.config, which the static constructor made the configuration
            // source.
            Assert.Equal("SqlLog", ConfigHelper.GetSetting("SqlLogPath"));
            Assert.Null(ConfigHelper.GetSetting("NoSuchSetting"));
        }
    }
}
