using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using DotNetLib.Windows.Forms;
using GmailerXP;
using MailService;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	public class JobTests
	{
		// The mail server of the tests, on the address that the tests' App.config names. Account
		// "alice" holds 22 conversations (two pages of the thread list); c0 has two messages.
		static JobTests()
		{
			// Controls changed from another thread than their own throw.
			Control.CheckForIllegalCrossThreadCalls = true;
			string mailbox = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml");
			XmlWriter writer = XmlWriter.Create(mailbox);
			writer.WriteStartElement("mailbox");
			writer.WriteStartElement("account");
			writer.WriteAttributeString("username", "alice");
			writer.WriteAttributeString("password", "pw");
			for(int i = 0; i < 22; i++)
			{
				writer.WriteStartElement("conversation");
				writer.WriteAttributeString("id", "c" + i);
				writer.WriteAttributeString("labels", "^i,^t");
				WriteMessage(writer, "m" + i + "a");
				if(i == 0)
					WriteMessage(writer, "m0b");
				writer.WriteEndElement();
			}
			writer.WriteEndDocument();
			writer.Close();

			MailServer server = new MailServer(mailbox, "http://127.0.0.1:8026/");
			Thread serverThread = new Thread(new ThreadStart(server.Run));
			serverThread.IsBackground = true;
			serverThread.Start();
		}

		static void WriteMessage(XmlWriter writer, string id)
		{
			writer.WriteStartElement("message");
			writer.WriteAttributeString("id", id);
			writer.WriteAttributeString("from", "Sender " + id);
			writer.WriteAttributeString("date", "Date " + id);
			writer.WriteAttributeString("subject", "Subject " + id);
			writer.WriteAttributeString("snippet", "Snippet " + id);
			writer.WriteAttributeString("body", "Body \"" + id + "\" \\ end");
			writer.WriteEndElement();
		}

		static string NewDataFolder()
		{
			MainForm.GmailerXPPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(MainForm.GmailerXPPath);
			return MainForm.GmailerXPPath;
		}

		static MainForm SignIn(string username, string password)
		{
			MainForm form = new MainForm();
			form.Show();
			form.Controls["usernameBox"].Text = username;
			form.Controls["passwordBox"].Text = password;
			((Button)form.Controls["signInButt"]).PerformClick();
			return form;
		}

		static void DownloadAll(MainForm form)
		{
			DownloadAllForm download = new DownloadAllForm(form);
			download.Show();
			while(download.MyThread.IsAlive)
				Application.DoEvents();
			Assert.Equal("Finished!", download.Controls["label1"].Text);
			download.Close();
			Assert.True(form.refreshTimer.Enabled);
		}

		[Fact]
		public void StartLoadsSavedConversations()
		{
			string mail = Path.Combine(NewDataFolder(), "Mail");
			Directory.CreateDirectory(mail);
			File.WriteAllText(Path.Combine(mail, "c1.gml"),
				"<?xml version=\"1.0\"?><conversation convoID=\"c1\">" +
				"<message threadID=\"m1\" starred=\"False\" labels=\"Inbox, Starred\" from=\"Bob\" date=\"Mon\" subject=\"Lunch\" snippet=\"Free?\" body=\"Free for lunch?\" />" +
				"<message threadID=\"m2\" starred=\"False\" labels=\"Inbox, Starred\" from=\"Ann\" date=\"Tue\" subject=\"Re: Lunch\" snippet=\"Yes\" body=\"Yes, at noon.\" />" +
				"</conversation>");
			File.WriteAllText(Path.Combine(mail, "c2.gml"),
				"<?xml version=\"1.0\"?><conversation convoID=\"c2\">" +
				"<message threadID=\"m3\" starred=\"False\" labels=\"Inbox\" from=\"Cy\" date=\"Wed\" subject=\"Minutes\" snippet=\"Below\" body=\"Minutes below.\" />" +
				"</conversation>");
			File.WriteAllText(Path.Combine(mail, "notes.gml"), "not a saved conversation");

			MainForm form = new MainForm();
			form.Show();
			while(form.loadingForm.LoadSavedThread.IsAlive)
				Application.DoEvents();

			Assert.Equal(2, form.containerListView1.Nodes.Count);
			foreach(ContainerListViewItem row in form.containerListView1.Nodes)
			{
				if(row.SubItems[4].Text == "Lunch")
				{
					ContainerListViewItem child = (ContainerListViewItem)Assert.Single(row.Nodes);
					Assert.Equal("Re: Lunch", child.SubItems[4].Text);
				}
				else
				{
					Assert.Equal("Minutes", row.SubItems[4].Text);
					Assert.Empty(row.Nodes);
				}
			}
			Assert.Equal(3, form.listData.Rows.Count);
			Assert.Equal(new object[] {"m2", "Ann", "Tue", "Re: Lunch", "Yes", "Yes, at noon.", "Inbox, Starred", "False", false},
				form.listData.Select("threadID = 'm2'")[0].ItemArray);
			Assert.Equal("Total Messages: 3", form.totalMessagesPanel.Text);
			Assert.Equal(new object[] {0, 1, 2}, new ArrayList(form.messageListBox.Items).ToArray());
			Application.DoEvents();
			Assert.True(form.loadingForm.IsDisposed);
			form.Close();
		}

		[Fact]
		public void WrongPasswordIsRefused()
		{
			NewDataFolder();
			MainForm form = SignIn("alice", "wrong");

			Assert.Empty(form.accounts);
			Assert.Empty(form.sessionListCB.Items);
			Assert.Equal("Sign-in failed for alice\n", form.Controls["logBox"].Text);
			form.Close();
		}

		[Fact]
		public void DownloadAllSavesEveryConversationOnce()
		{
			string mail = Path.Combine(NewDataFolder(), "Mail");
			MainForm form = SignIn("alice", "pw");
			Assert.Equal("Signed in as alice\n", form.Controls["logBox"].Text);

			DownloadAll(form);

			Assert.Equal(22, Directory.GetFiles(mail).Length);
			XmlDocument saved = new XmlDocument();
			saved.Load(Path.Combine(mail, "c0.gml"));
			Assert.Equal("c0", saved.DocumentElement.GetAttribute("convoID"));
			XmlNodeList messages = saved.DocumentElement.SelectNodes("message");
			Assert.Equal(2, messages.Count);
			string[] ids = new string[] {"m0a", "m0b"};
			for(int i = 0; i < ids.Length; i++)
			{
				XmlElement message = (XmlElement)messages[i];
				Assert.Equal(ids[i], message.GetAttribute("threadID"));
				Assert.Equal("Sender " + ids[i], message.GetAttribute("from"));
				Assert.Equal("Subject " + ids[i], message.GetAttribute("subject"));
				Assert.Equal("Date " + ids[i], message.GetAttribute("date"));
				Assert.Equal("Body \"" + ids[i] + "\" \\ end", message.GetAttribute("body"));
				Assert.Equal("Inbox, Starred", message.GetAttribute("labels"));
			}
			Assert.Equal(23, form.listData.Rows.Count);
			Assert.Equal("Total Messages: 23", form.totalMessagesPanel.Text);
			Assert.Equal(22, form.messageListBox.Items[22]);
			Assert.Equal(22, form.containerListView1.Nodes.Count);

			// A second run finds every conversation saved: no file is written and no row added.
			DateTime written = File.GetLastWriteTime(Path.Combine(mail, "c0.gml"));
			DownloadAll(form);
			Assert.Equal(22, Directory.GetFiles(mail).Length);
			Assert.Equal(written, File.GetLastWriteTime(Path.Combine(mail, "c0.gml")));
			Assert.Equal(23, form.listData.Rows.Count);
			Assert.Equal(22, form.containerListView1.Nodes.Count);
			form.Close();
		}

		[Fact]
		public void LogAppendsAndEndsLines()
		{
			RichTextBox box = new RichTextBox();
			Log log = new Log(box);
			log.Write("one ");
			log.WriteLine("two");
			log.WriteLine("three");
			Assert.Equal("one two\nthree\n", box.Text);
		}
	}
}
