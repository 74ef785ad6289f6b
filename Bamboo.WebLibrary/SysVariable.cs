/*
 * Derives URLs, paths and the client address from the current HTTP request. ApplicationPath
 * becomes empty for a site at the root so it can be appended directly after host and port. URLBase
 * and URLSuffix leave the port out when it is 80. Several properties fall back to fixed values
 * when there is no current context.
 */
#region
using System;
using System.Web;
#endregion
namespace Bamboo.WebLibrary {
	///<summary>System Variables
	///</summary>
	public class SysVariable {
		private SysVariable() {
		}

		/// <summary>The request ApplicationPath</summary>
		public static string ApplicationPath {
			get {
				// A root path "/" becomes "", while "/shop" is returned unchanged, so joining
				// never doubles the slash.
				if (!System.Web.HttpContext.Current.Request.ApplicationPath.EndsWith("/"))
					return System.Web.HttpContext.Current.Request.ApplicationPath;
				else
					return "";
			}
		}
		/// <summary>The request ApplicationPath directory</summary>
		public static string ApplicationPathMap {
			get {
				if (CurrentContext == null)
					return Environment.CurrentDirectory;

				// An empty ApplicationPath means the application sits at the site root, so "/" is
				// mapped instead.
				if (ApplicationPath == "")
					return CurrentContext.Server.MapPath("/");
				else
					return CurrentContext.Server.MapPath(ApplicationPath);
			}
		}
		/// <summary>The ApplicationPath URLBase</summary>
		public static string AppURLBase {
			get {
                return "http://" + URLSuffix;
			}
		}
		///<summary>获取当前上下文</summary>
		public static HttpContext CurrentContext {
			get {
				return System.Web.HttpContext.Current;
			}
		}
		/// <summary>The request URl</summary>
		public static Uri CurrentUrl {
			get {
				if (CurrentContext != null && CurrentContext.Request.Url != null)
					return CurrentContext.Request.Url;
				return new Uri("http://www.sample-site.example");
			}
		}
		/// <summary>The referrer URL</summary>
		public static Uri CurrentUrlReferrer {
			get {
				if (CurrentContext == null)
					return new Uri("http://www.sample-site.example");

				if (CurrentContext.Request.UrlReferrer != null)
					return CurrentContext.Request.UrlReferrer;
				else
					return new Uri(AppURLBase);
			}
		}
		/// <summary>The current URL Base</summary>
		 public static string URLBase {
			get {
				if (URLPort == 80)
					return "http://" + URLHost;
				else
					return "http://" + URLHost + ":" + URLPort.ToString();
			}
		} 
		/// <summary>The current URL Host</summary>
		public static string URLHost {
			get {
				return System.Web.HttpContext.Current.Request.Url.Host;
			}
		}
		/// <summary>The current URL port</summary>
		public static int URLPort {
			get {
				return System.Web.HttpContext.Current.Request.Url.Port;
			}
		}
		/// <summary>The current http request suffix</summary>
		public static string URLSuffix {
			get {
				// Only port 80 is dropped; any other port, 443 included, is written out.
				if (URLPort == 80)
					return URLHost + ApplicationPath;
				else
					return URLHost + ":" + URLPort.ToString() + ApplicationPath;
			}
		}
		/// <summary>The client IP</summary>
		public static string UserHostAddress {
			get {
				if (CurrentContext == null) { 
					// Without a request context, the loopback address is reported.
					return "127.0.0.1";
				}
				return CurrentContext.Request.UserHostAddress;
			}
		}

	}
}
