// Stand-in for the mail service library's conversation: its id, its messages (GmailThread) and
// its labels.
using System.Collections;

namespace GmailAPI
{
	public class GmailConversation
	{
		public string ConvoID;
		public ArrayList Messages = new ArrayList();
		public ArrayList Labels = new ArrayList();

		public GmailConversation(string convoId)
		{
			ConvoID = convoId;
		}
	}
}
