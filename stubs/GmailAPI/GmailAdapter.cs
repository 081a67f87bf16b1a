// Stand-in for the mail service library's adapter: real HTTP requests carrying the current
// session's cookies, sent to the server named by the program's GmailServer setting (the mail
// service's own host can't be reached), keeping each address's path and query.
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;

namespace GmailAPI
{
	public class GmailAdapter
	{
		private GmailSession session;
		private Uri server = new Uri(ConfigurationSettings.AppSettings["GmailServer"]);

		public void SetSession(GmailSession session)
		{
			this.session = session;
		}

		// A fresh value for the zx= parameter, so that no answer comes from a cache.
		public string MakeUniqueUrl()
		{
			return Guid.NewGuid().ToString("N");
		}

		public string MakeWebRequest(Uri url, string method, string referrer, string postData, bool allowRedirect)
		{
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(server, url.PathAndQuery));
			request.Method = method;
			request.Referer = referrer;
			request.AllowAutoRedirect = allowRedirect;
			request.CookieContainer = session.Cookies;
			if(postData != null)
			{
				byte[] data = Encoding.UTF8.GetBytes(postData);
				request.ContentType = "application/x-www-form-urlencoded";
				request.ContentLength = data.Length;
				Stream requestStream = request.GetRequestStream();
				requestStream.Write(data, 0, data.Length);
				requestStream.Close();
			}
			HttpWebResponse response = (HttpWebResponse)request.GetResponse();
			StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8);
			string page = reader.ReadToEnd();
			reader.Close();
			return page;
		}

		// Signs the session in: the server keeps a cookie on it and answers with its fingerprint.
		// A refused pair (or no answer) returns false.
		public bool Login(GmailSession session)
		{
			SetSession(session);
			try
			{
				session.Fingerprint = MakeWebRequest(new Uri(server, "login"), "POST", null,
					"Email=" + Uri.EscapeDataString(session.Username) + "&Passwd=" + Uri.EscapeDataString(session.Password), false);
				return true;
			}
			catch(WebException)
			{
				return false;
			}
		}
	}
}
