// Stand-in for the mail service library's session: one signed-in account, holding what sign-in
// needs and what it gets back (the cookies and the fingerprint).
using System.Net;

namespace GmailAPI
{
	public class GmailSession
	{
		public string Username;
		public string Password;
		public string Fingerprint;
		public CookieContainer Cookies = new CookieContainer();

		public GmailSession(string username, string password)
		{
			Username = username;
			Password = password;
		}
	}
}
