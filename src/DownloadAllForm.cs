/*
 * Downloads every conversation of the account selected in the main window, one at a time, on a
 * worker thread started when the form loads. DownloadAllMessages gets an approximate total from
 * GetMessageCount, then pages through the all-mail thread list. For each thread it calls
 * GetConversation, which collects the message ids, fills each message's headers with GetMessage,
 * fetches all bodies at once with GetMessageBodies and hands the result to SaveConvo. SaveConvo
 * writes a .gml XML file under Mail and adds rows to the main form's list view, data table and
 * list box. Every answer is parsed the same way: each D([...]) call is put on its own line,
 * matched by a regex, parsed by Utilities.ParseJSArray and dispatched on its first element. The
 * main form's refresh timer is stopped for the whole run and restarted when this window closes.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using System.Xml;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Web;

using Microsoft.Win32;
using System.Runtime.InteropServices;
using DotNetLib.Windows.Forms;
using GmailAPI;



namespace GmailerXP
{
	/// <summary>
	/// Reads and fills MainForm's fields directly: its session list, shared gmail client, refresh
	/// timer, list view, data table and list box.
	/// </summary>
	public class DownloadAllForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Besides layout, this wires Load, which starts the worker thread, and Closed, which
		/// restarts the refresh timer and aborts the worker.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(DownloadAllForm));
			this.cancelButt = new System.Windows.Forms.Button();
			this.currentConvoLabel = new System.Windows.Forms.Label();
			this.progressBar2 = new System.Windows.Forms.ProgressBar();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.progressBar1 = new System.Windows.Forms.ProgressBar();
			this.currentConvoInfoLabel = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// cancelButt
			// 
			this.cancelButt.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.cancelButt.Location = new System.Drawing.Point(224, 203);
			this.cancelButt.Name = "cancelButt";
			this.cancelButt.Size = new System.Drawing.Size(96, 28);
			this.cancelButt.TabIndex = 2;
			this.cancelButt.Text = "Cancel";
			this.cancelButt.Click += new System.EventHandler(this.cancelButt_Click);
			// 
			// currentConvoLabel
			// 
			this.currentConvoLabel.Location = new System.Drawing.Point(16, 120);
			this.currentConvoLabel.Name = "currentConvoLabel";
			this.currentConvoLabel.Size = new System.Drawing.Size(312, 18);
			this.currentConvoLabel.TabIndex = 4;
			this.currentConvoLabel.Text = "Current Conversation:";
			// 
			// progressBar2
			// 
			this.progressBar2.Location = new System.Drawing.Point(16, 148);
			this.progressBar2.Name = "progressBar2";
			this.progressBar2.Size = new System.Drawing.Size(304, 26);
			this.progressBar2.TabIndex = 5;
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(16, 9);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(312, 19);
			this.label1.TabIndex = 8;
			this.label1.Text = "label1";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(16, 74);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(104, 19);
			this.label2.TabIndex = 7;
			this.label2.Text = "Starting Up...";
			// 
			// progressBar1
			// 
			this.progressBar1.Location = new System.Drawing.Point(16, 37);
			this.progressBar1.Name = "progressBar1";
			this.progressBar1.Size = new System.Drawing.Size(312, 26);
			this.progressBar1.TabIndex = 6;
			// 
			// currentConvoInfoLabel
			// 
			this.currentConvoInfoLabel.Location = new System.Drawing.Point(16, 185);
			this.currentConvoInfoLabel.Name = "currentConvoInfoLabel";
			this.currentConvoInfoLabel.Size = new System.Drawing.Size(176, 26);
			this.currentConvoInfoLabel.TabIndex = 9;
			// 
			// DownloadAllForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 15);
			this.ClientSize = new System.Drawing.Size(338, 249);
			this.Controls.Add(this.currentConvoInfoLabel);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.progressBar1);
			this.Controls.Add(this.progressBar2);
			this.Controls.Add(this.currentConvoLabel);
			this.Controls.Add(this.cancelButt);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Name = "DownloadAllForm";
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Downloading All Messages...";
			this.Load += new System.EventHandler(this.DownloadAllForm_Load);
			this.Closed += new System.EventHandler(this.DownloadAllForm_Closed);
			this.ResumeLayout(false);
		}

		private System.ComponentModel.Container components = null;

		public const string GMAIL_HOST_URL = "https://gmail.google.com";

		private Button cancelButt;
		private Label label1;
		private Label label2;
		private Label currentConvoLabel;
		private Label currentConvoInfoLabel;
		private ProgressBar progressBar1;
		private ProgressBar progressBar2;

		/// <summary>
		/// Runs DownloadAllMessages; created in DownloadAllForm_Load, aborted by Cancel or when the
		/// window closes.
		/// </summary>
		public Thread MyThread;
		private MainForm parentForm;
		/// <summary>
		/// The session whose Username matches the main form's selected item. Every request method
		/// passes it to the shared gmail client first, so all requests go out under this account.
		/// </summary>
		private GmailSession workingSession;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		public DownloadAllForm(MainForm parentForm)
		{
			InitializeComponent();
			this.parentForm = parentForm;
		}

		private delegate void SetPropertyHandler(Control control, string name, object value);
		private delegate void SaveConvoHandler(GmailConversation convo);

		// The download runs on its own thread, but the controls of this window and the main window
		// may only be changed on the thread that owns them: this sets a property there.
		private void SetProperty(Control control, string name, object value)
		{
			// Invoke blocks the worker until the UI thread has run this same method, which then
			// takes the else branch. The property is looked up by name through reflection, so name
			// must be a public property of the control.
			if(control.InvokeRequired)
				control.Invoke(new SetPropertyHandler(SetProperty), new object[] {control, name, value});
			else
				control.GetType().GetProperty(name).SetValue(control, value, null);
		}

		public void DownloadAllMessages()
		{
			Debug.WriteLine("\nDownloadAllMessages() Was Started!");

			// The main form's refresh timer stays stopped while this window is open;
			// DownloadAllForm_Closed restarts it.
			parentForm.refreshTimer.Stop();

			// If several sessions match the selected name, the last one wins.
			foreach(GmailSession session in parentForm.accounts)
				if(session.Username == parentForm.sessionListCB.SelectedItem.ToString())
					workingSession = session;

			parentForm.gmail.SetSession(workingSession);

			// Only sizes progressBar1; the loop below grows the bar when the pages list more
			// threads than this count.
			int messageCount = this.GetMessageCount();
			string requestPage = "";
			SetProperty(progressBar1, "Maximum", messageCount);
			SetProperty(progressBar1, "Minimum", 0);
			SetProperty(progressBar1, "Visible", true);

			SetProperty(label1, "Text", "Getting Conversations...");
			SetProperty(label2, "Text", "(" + progressBar1.Value + " of about " + progressBar1.Maximum + ")");
			SetProperty(label2, "Visible", true);
			Debug.WriteLine("217");
			// Pages start at 0, 21, 42 and so on: a count of 50 gives three requests. A count of 0
			// gives none, and the bar is set straight to 0 of 0.
			for(int start = 0; start < messageCount; start += 21)
			{
				parentForm.gmail.SetSession(workingSession);

				Uri downloadMessages = new Uri("https://gmail.google.com/gmail?view=tl&search=query&q=is%3Aall&start=" + start + "&zx=" + parentForm.gmail.MakeUniqueUrl());
				requestPage = parentForm.gmail.MakeWebRequest(downloadMessages, "GET", null, null, true);
			
				// Removing newlines and then putting each D([...]); call on its own line lets the
				// greedy .+ stop at the end of one call, because it cannot cross a line break. For
				// example, D(["a",1]);D(["t",...]); becomes two lines that match separately.
				requestPage = requestPage.Replace("\n", "");
				requestPage = requestPage.Replace("D([", "\nD([");
				requestPage = requestPage.Replace("]);", "]);\n");

				Regex messageRegex =
					new Regex(@"D\((?<dataItem>\[.+\])\)",
					RegexOptions.CultureInvariant|RegexOptions.IgnoreCase|RegexOptions.Multiline);

				for(Match dataMatch = messageRegex.Match(requestPage); dataMatch.Success;
					dataMatch = dataMatch.NextMatch())
				{
					// The first element is the item's label; removing it shifts every remaining
					// field down by one index.
					ArrayList dataItem = Utilities.ParseJSArray(dataMatch.Groups[1].Value);
					string dataItemLabel = (string) dataItem[0];
					//remove the identifier from the line of data
					dataItem.RemoveAt(0);
	
					switch(dataItemLabel)
					{
						// Each remaining element is one thread: element 0 is used as the
						// conversation id and element 8 as its label list.
						case "t": // data on the messages that make up a conversation
						{
							foreach(ArrayList threadItem in dataItem)
							{
								Debug.WriteLine("251");
								this.GetConversation((string) threadItem[0], (ArrayList) threadItem[8]);
								
								// The count is approximate: the bar grows when the pages list more.
								SetProperty(progressBar1, "Maximum", Math.Max(progressBar1.Maximum, progressBar1.Value + 1));
								// Value is raised only after GetConversation returns, so the bar
								// counts finished conversations.
								SetProperty(progressBar1, "Value", progressBar1.Value + 1);
								SetProperty(label2, "Text", "(" + progressBar1.Value + " of about " + progressBar1.Maximum + ")");
							}
						}
							break;
					}
				}
			}

			//validate the progress bar counter for the message count.
			SetProperty(progressBar1, "Maximum", progressBar1.Value);
			// Setting Maximum to Value first makes the bar end full even when the estimate was too
			// high: an estimate of 50 with 47 threads fetched ends as 47 of 47.
			SetProperty(progressBar1, "Value", progressBar1.Maximum);
			SetProperty(label1, "Text", "Finished!");
			SetProperty(label2, "Text", "(" + progressBar1.Value + " of " + progressBar1.Maximum + ") Done!");
			// Changing the text changes what cancelButt_Click does: it now closes the window
			// instead of aborting.
			SetProperty(cancelButt, "Text", "Close");
		}
		
		/// <summary>
		/// Needs at least one message in convo; GetConversation calls it only when Count is above
		/// 0. The request names the first message as th and lists every message id in msgs.
		/// </summary>
		public GmailConversation GetMessageBodies(GmailConversation convo)
		{
			parentForm.gmail.SetSession(workingSession);
			Debug.WriteLine("GetMessageBodies("+convo.ConvoID+")");

			string requestPage = "";

			string convoUrl = "https://gmail.google.com/gmail?view=cv&th=" + ((GmailThread)convo.Messages[0]).ThreadID + "&search=all&msgs=";

			foreach(GmailThread message in convo.Messages)
			{
				convoUrl = convoUrl + message.ThreadID + ",";
			}

			// Drops the trailing comma: ids a and b give "...&th=a&search=all&msgs=a,b".
			convoUrl = convoUrl.Substring(0, convoUrl.Length - 1);

			convoUrl = convoUrl + "&zx=" + parentForm.gmail.MakeUniqueUrl();

			Uri downloadConvo = new Uri(convoUrl);
			requestPage = parentForm.gmail.MakeWebRequest(downloadConvo, "GET", null, null, false);

			requestPage = requestPage.Replace("\n", "");
			requestPage = requestPage.Replace("D([", "\nD([");
			requestPage = requestPage.Replace("]);", "]);\n");

			Regex messageRegex =
				new Regex(@"D\((?<dataItem>\[.+\])\)",
				RegexOptions.CultureInvariant|RegexOptions.IgnoreCase|RegexOptions.Multiline);

			// The k-th "mb" body of the answer belongs to the k-th message asked for in msgs.
			int bodyIndex = 0;
			for(Match dataMatch = messageRegex.Match(requestPage); dataMatch.Success;
				dataMatch = dataMatch.NextMatch())
			{
				// Unlike the other parsers, the label is kept here, so dataItem[1] is the first
				// field after "mb".
				ArrayList dataItem = Utilities.ParseJSArray(dataMatch.Groups[1].Value);
				string dataItemLabel = (string) dataItem[0];
	
				switch(dataItemLabel)
				{
					case "mb":
					{
						((GmailThread)convo.Messages[bodyIndex++]).BodyHtml += dataItem[1].ToString();
					}
						break;
				}
			}
			return convo;
		}

		/// <summary>
		/// Fills the message's date, authors, subject and snippet from the "mi" item of its own
		/// thread page. If the page has several "mi" items, the last one sets the fields.
		/// </summary>
		public GmailThread GetMessage(GmailThread message)
		{
			parentForm.gmail.SetSession(workingSession);
			Debug.WriteLine(">>>GetMessage(" + message.ThreadID + ")");

			string requestPage = "";

			string messageUrl = "https://gmail.google.com/gmail?view=cv&search=all&th=" + message.ThreadID + "&zx=" + parentForm.gmail.MakeUniqueUrl();

			Uri downloadMessage = new Uri(messageUrl);
			requestPage = parentForm.gmail.MakeWebRequest(downloadMessage, "GET", null, null, false);

			requestPage = requestPage.Replace("\n", "");
			requestPage = requestPage.Replace("D([", "\nD([");
			requestPage = requestPage.Replace("]);", "]);\n");

			Regex messageRegex =
				new Regex(@"D\((?<dataItem>\[.+\])\)",
				RegexOptions.CultureInvariant|RegexOptions.IgnoreCase|RegexOptions.Multiline);

			for(Match dataMatch = messageRegex.Match(requestPage); dataMatch.Success;
				dataMatch = dataMatch.NextMatch())
			{
				ArrayList dataItem = Utilities.ParseJSArray(dataMatch.Groups[1].Value);
				string dataItemLabel = (string) dataItem[0];
				//remove the identifier from the line of data
				dataItem.RemoveAt(0);
	
				switch(dataItemLabel)
				{
					case "mi":
					{
						// These indexes count from after the removed label: 13 date, 5 authors, 14
						// subject, 15 snippet.
						message.DateHtml = dataItem[13].ToString();

						message.AuthorsHtml = dataItem[5].ToString();

						message.SubjectHtml = dataItem[14].ToString();

						message.SnippetHtml = dataItem[15].ToString();
					}
						break;
				}
			}
			return message;
		}

		/// <summary>
		/// Builds the conversation from the "mi" items of its thread page, one GmailThread per item
		/// with dataItem[2] as its id. The conversation and every message get the label list that
		/// came from the thread list.
		/// </summary>
		public void GetConversation(string convoId, ArrayList categories)
		{
			parentForm.gmail.SetSession(workingSession);
			Debug.WriteLine(">>>GetConversation(" + convoId + ")");

			GmailConversation convo = new GmailConversation(convoId);

			string requestPage = "";

			string convoUrl = "https://gmail.google.com/gmail?view=cv&search=all&th=" + convoId + "&zx=" + parentForm.gmail.MakeUniqueUrl();

			Uri downloadConvo = new Uri(convoUrl);
			requestPage = parentForm.gmail.MakeWebRequest(downloadConvo, "GET", null, null, false);

			requestPage = requestPage.Replace("\n", "");
			requestPage = requestPage.Replace("D([", "\nD([");
			requestPage = requestPage.Replace("]);", "]);\n");

			Regex messageRegex =
				new Regex(@"D\((?<dataItem>\[.+\])\)",
				RegexOptions.CultureInvariant|RegexOptions.IgnoreCase|RegexOptions.Multiline);

			for(Match dataMatch = messageRegex.Match(requestPage); dataMatch.Success;
				dataMatch = dataMatch.NextMatch())
			{
				ArrayList dataItem = Utilities.ParseJSArray(dataMatch.Groups[1].Value);
				string dataItemLabel = (string) dataItem[0];
				//remove the identifier from the line of data
				dataItem.RemoveAt(0);
	
				switch(dataItemLabel)
				{
					case "mi":
					{
						GmailThread threadItem = new GmailThread();

						threadItem.ThreadID = dataItem[2].ToString();

						convo.Labels = categories;

						threadItem.Categories = categories;

						threadItem.ConvoID = convo.ConvoID;

						convo.Messages.Add(threadItem);
						
						string subjectHeaderString;
						// A 40-character subject shows as its first 31 characters plus "..."; a
						// subject of 31 characters or fewer is shown whole.
						if(dataItem[14].ToString().Length > 31)
							subjectHeaderString = dataItem[14].ToString().Substring(0, 31) + "...";
						else
							subjectHeaderString = dataItem[14].ToString();
						SetProperty(currentConvoLabel, "Text", "Current Convo: \"" + subjectHeaderString + "\"");
						
						Debug.WriteLine("Account: " + workingSession.Username + "Added " + dataItem[14].ToString() + " To The returnList.");
						Debug.WriteLine("Added the thread " + dataItem[2].ToString() + " to the conversation thread list.");
					}
						break;
				}
			}

			//set the vales for the progressbar...
			SetProperty(progressBar2, "Maximum", convo.Messages.Count);
			SetProperty(progressBar2, "Minimum", 0);
			SetProperty(progressBar2, "Value", 0);
			SetProperty(currentConvoInfoLabel, "Text", "(" + progressBar2.Value + " of " + progressBar2.Maximum + " Individual Messages )");

			//Get Individuals...
			FileInfo existingConvoFile		=	new FileInfo(MainForm.GmailerXPPath+"\\Mail\\" + convo.ConvoID + ".gml");
			// A conversation already saved in Mail is skipped: no per-message requests are made,
			// nothing is added to the lists, and its bar stays at 0.
			if(!existingConvoFile.Exists)
			{
				Debug.WriteLine("The Conversation Has " + convo.Messages.Count+" Messages In It.");

				// A conversation with no "mi" items writes no file.
				if(convo.Messages.Count > 0)
				{
					for(int y = 0; y < convo.Messages.Count; y++)
					{
						GmailThread messageThread = (GmailThread)convo.Messages[y];
						messageThread = GetMessage(messageThread);
						
						convo.Messages[y] = messageThread;

						// Keeps Value within Maximum, which ProgressBar requires.
						if(progressBar2.Value+1 <= progressBar2.Maximum)
						{
							SetProperty(progressBar2, "Value", progressBar2.Value + 1);
							SetProperty(currentConvoInfoLabel, "Text", "(" + progressBar2.Value + " of " + progressBar2.Maximum + " Individual Messages )");
						}
						
					}
					// One request brings the bodies of all the conversation's messages.
					convo = this.GetMessageBodies(convo);
					SaveConvo(convo);
				}
			}
		}
		
		public void SaveConvo(GmailConversation convo)
		{
			// Runs on the thread of the windows, which also handles Cancel and Close, so the worker
			// is never stopped with a file half written or the lists still disabled.
			if(parentForm.containerListView1.InvokeRequired)
			{
				parentForm.containerListView1.Invoke(new SaveConvoHandler(SaveConvo), new object[] {convo});
				return;
			}

			// Labels are joined with ", " and the last separator is cut off. With no labels,
			// LastIndexOf returns -1 and the string stays empty.
			string categories = "";
			//check for data dir...
			if(!Directory.Exists(MainForm.GmailerXPPath+"\\Mail\\"))
			{
				DirectoryInfo TempDir = new DirectoryInfo(MainForm.GmailerXPPath);
				TempDir.CreateSubdirectory("Mail");
			}

			//assign variables
			string fileName	= MainForm.GmailerXPPath + "\\Mail\\" + convo.ConvoID + ".gml";
			FileInfo fi = new FileInfo(fileName);
			
			for(int x = 0; x < convo.Labels.Count; x++)
				categories = categories + convo.Labels[x].ToString() + ", ";
	
			if(categories.LastIndexOf(", ") != -1)
				categories = categories.Substring(0, categories.LastIndexOf(", "));
		
			// Some label codes are turned into names: "^i, ^t" becomes "Inbox, Starred". Any other
			// label is kept as it is.
			categories = categories.Replace("^i", "Inbox");
			categories = categories.Replace("^k", "Trash");
			categories = categories.Replace("^s", "Spam");
			categories = categories.Replace("^t", "Starred");


			Debug.WriteLine("Full Path: " + fi.Exists);
			Debug.WriteLine("Exists?: " + fi.Exists.ToString());
			
			// If the file already exists, nothing is written and nothing is added to the lists.
			if(!fi.Exists)
			{
				XmlTextWriter xw = new XmlTextWriter(fileName, null);
				
				xw.Formatting = Formatting.Indented;
				
				xw.WriteStartDocument();
				xw.WriteStartElement("conversation");
				xw.WriteAttributeString("convoID", convo.ConvoID);
	
				// BeginUpdate, together with EndUpdate further down, holds off redrawing while the
				// rows are added. The two lists are also disabled until the file is closed.
				parentForm.containerListView1.BeginUpdate();

				parentForm.containerListView1.Enabled = false;
				parentForm.messageListBox.Enabled = false;

				ContainerListViewItem parentLVI;
				// The parent row shows the first message's fields. Each message, the first
				// included, then gets a child row under it.
				parentLVI = parentForm.containerListView1.Items.Add("");
				
				parentLVI.SubItems[2].Text = ((GmailThread)convo.Messages[0]).AuthorsHtml;
				parentLVI.SubItems[3].Text = categories;
				parentLVI.SubItems[4].Text = ((GmailThread)convo.Messages[0]).SubjectHtml;
				parentLVI.SubItems[5].Text = ((GmailThread)convo.Messages[0]).DateHtml;
				parentLVI.SubItems[6].Text = ((GmailThread)convo.Messages[0]).BodyHtml;

				ContainerListViewItem childLVI;
	
				foreach(GmailThread thread in convo.Messages)
				{
					string date		= thread.DateHtml;
					string authors	= thread.AuthorsHtml;
					string subject	= thread.SubjectHtml;
					string labels	= categories;
					string body		= thread.BodyHtml;

					childLVI = parentLVI.Items.Add("");
					childLVI.SubItems[2].Text = authors;
					childLVI.SubItems[3].Text = labels;
					childLVI.SubItems[4].Text = subject;
					childLVI.SubItems[5].Text = date;
					childLVI.SubItems[6].Text = body;

					Debug.WriteLine("\nadded " + thread.IsStarred + thread.AuthorsHtml + categories + thread.SubjectHtml + thread.DateHtml);
					
					//add to database...
					parentForm.listData.Rows.Add(new Object[] {thread.ThreadID, thread.AuthorsHtml,thread.DateHtml,thread.SubjectHtml,thread.SnippetHtml,thread.BodyHtml,categories,thread.IsStarred.ToString(),false});
					// Adds row indexes to the list box until it has one item per table row. With
					// 10 items and 11 rows, only index 10 is added, so the box always holds 0
					// through n-1.
					for(int mIndex = parentForm.messageListBox.Items.Count; mIndex <= parentForm.listData.Rows.Count; mIndex++)
					{
						if(parentForm.messageListBox.Items.Count+1 <= parentForm.listData.Rows.Count)
						{
							parentForm.messageListBox.Items.Add(mIndex);
							parentForm.totalMessagesPanel.Text = "Total Messages: "+parentForm.messageListBox.Items.Count;
							parentForm.detailsLabel2.Text = "Total Messages: "+parentForm.messageListBox.Items.Count;
						}
					}

					//save to xml file...
					xw.WriteStartElement("message");
					xw.WriteAttributeString("threadID", thread.ThreadID);
					xw.WriteAttributeString("starred", thread.IsStarred.ToString());
					xw.WriteAttributeString("labels", categories);
					xw.WriteAttributeString("from", thread.AuthorsHtml);
					xw.WriteAttributeString("date", thread.DateHtml);
					xw.WriteAttributeString("subject", thread.SubjectHtml);
					xw.WriteAttributeString("snippet", thread.SnippetHtml);
					xw.WriteAttributeString("body", thread.BodyHtml);
					xw.WriteEndElement();
				}
				xw.WriteEndElement();
				xw.WriteEndDocument();

				// The file is flushed and closed before the lists are updated and enabled again.
				xw.Flush();
				xw.Close();

				parentForm.containerListView1.EndUpdate();
				parentForm.containerListView1.Enabled = true;
				parentForm.messageListBox.Enabled = true;

				Debug.WriteLine("Just Wrote File: " + convo.ConvoID + ".gml");
			}
		}

		/// <summary>
		/// Returns the third field after the label of the "ts" item as the count. If no "ts" item
		/// comes back, it returns 0; int.Parse throws if that field is not a number.
		/// </summary>
		public int GetMessageCount()
		{
			parentForm.gmail.SetSession(workingSession);
			int messageCount = 0;

			//gets all messages...

			Uri downloadMessageCount = new Uri("https://gmail.google.com/gmail?view=tl&search=query&q=is%3Aall&start=0&zx=" + parentForm.gmail.MakeUniqueUrl());

			// This request alone sends a Referer header built from the session's Fingerprint and
			// fresh unique values.
			string requestPage = parentForm.gmail.MakeWebRequest(downloadMessageCount, "GET",
				"Referer: https://gmail.google.com/gmail?view=tl&search=query&start=0&q=is%3Aall&tlt=fd44c8cfc2&fp="+workingSession.Fingerprint+"&zx="+parentForm.gmail.MakeUniqueUrl()+"&init=1&zx="+parentForm.gmail.MakeUniqueUrl(),
				null, true);
			requestPage = requestPage.Replace("\n", "");
			requestPage = requestPage.Replace("D([", "\nD([");
			requestPage = requestPage.Replace("]);", "]);\n");

			Regex messageRegex =
				new Regex(@"D\((?<dataItem>\[.+\])\)",
				RegexOptions.CultureInvariant|RegexOptions.IgnoreCase|RegexOptions.Multiline);

			for(Match dataMatch = messageRegex.Match(requestPage); dataMatch.Success;
				dataMatch = dataMatch.NextMatch())
			{
				ArrayList dataItem = Utilities.ParseJSArray(dataMatch.Groups[1].Value);
				string dataItemLabel = (string) dataItem[0];
				//remove the identifier from the line of data
				dataItem.RemoveAt(0);
	
				switch(dataItemLabel)
				{
					case "ts":
					{
						messageCount = int.Parse(dataItem[2].ToString());
					}
						break;
				}
			}
			return messageCount;
		}

		private void DownloadAllForm_Load(object sender, System.EventArgs e)
		{
			Debug.WriteLine("MainForm.GmailerXPPath Is: "+MainForm.GmailerXPPath);
			label1.Text = "Getting Message: ";
			// Started from Load, when the form's handle exists, so the worker's Invoke calls have
			// a UI thread to run on.
			MyThread = new Thread(new ThreadStart(DownloadAllMessages));
			MyThread.Name = "Downloading All Messages Thread";
			MyThread.Start();
		}

		private void DownloadAllForm_Closed(object sender, System.EventArgs e)
		{
			// Restarts the timer that DownloadAllMessages stopped.
			parentForm.refreshTimer.Start();

			MyThread.Abort();
		}

		private void cancelButt_Click(object sender, System.EventArgs e)
		{
			// The button's text decides its action: "Cancel" aborts the worker and relabels
			// itself, while "Close", set here or when the download finishes, closes the window.
			switch(cancelButt.Text)
			{
				case "Cancel":
					{
						MyThread.Abort();
						cancelButt.Text = "Close";
						label1.Text = "Stopped!";
					}
					break;
				case "Close":
					this.Close();
					break;
			}
		}
	}
}
