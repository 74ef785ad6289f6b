<%@ WebHandler Language="C#" Class="Handler" %>
using System;
using System.Web;
using Bamboo.WebLibrary;

/// <summary>
/// 示例：用Bamboo.WebLibrary读取本次请求的信息，排队页面消息，缓存和写日志
/// </summary>
public class Handler : IHttpHandler
{
    public bool IsReusable
    {
        get { return false; }
    }

    public void ProcessRequest(HttpContext context)
    {
        if (context.Request.HttpMethod == "POST")
        {
            context.Response.Write("received " + context.Request.ContentLength + " bytes");
            return;
        }

        PageQueueMessage.QueueMessage(new PageQueueMessage(QueueMessageType.Info, "hello " + SysVariable.CurrentUrl, false));
        if (!CacheHelper.Exist("firstVisit"))
        {
            CacheHelper.Add("firstVisit", DateTime.Now.ToString(), 600);
        }
        Log.Info("visit from " + IPFormater.GetIPString());

        context.Response.ContentType = "text/html";
        context.Response.Write("<html><body>\n");
        foreach (PageQueueMessage message in PageQueueMessage.GetPageQueueMessage())
        {
            context.Response.Write("<p>message: " + message.MsgType + " " + message.Message + "</p>\n");
        }
        context.Response.Write("<p>first visit: " + CacheHelper.Get<string>("firstVisit") + "</p>\n");
        context.Response.Write("<p>URLSuffix: " + SysVariable.URLSuffix + "</p>\n");
        context.Response.Write("<p>UserHostAddress: " + SysVariable.UserHostAddress + "</p>\n");
        context.Response.Write("<p>ApplicationPathMap: " + SysVariable.ApplicationPathMap + "</p>\n");
        context.Response.Write("<p>IP: " + IPFormater.GetIPString() + " = " + IPFormater.GetIPDouble() + "</p>\n");
        context.Response.Write("<img src=\"" + SysVariable.AppURLBase + "/bamboo.jpg\">\n");
        context.Response.Write("</body></html>\n");
    }
}
