// Stand-in for the mail service library's message: the fields of one message of a conversation.
using System.Collections;

namespace GmailAPI
{
	public class GmailThread
	{
		public string ThreadID;
		public string ConvoID;
		public ArrayList Categories;
		public string DateHtml;
		public string AuthorsHtml;
		public string SubjectHtml;
		public string SnippetHtml;
		public string BodyHtml;
		public bool IsStarred;
	}
}
