using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DotNetLib.Windows.Forms;
using GmailAPI;

namespace GmailerXP
{
	/// <summary>
	/// The main window: the signed-in accounts, the conversation tree, the message list and the log.
	/// </summary>
	public class MainForm : System.Windows.Forms.Form
	{
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.usernameBox = new System.Windows.Forms.TextBox();
			this.passwordBox = new System.Windows.Forms.TextBox();
			this.signInButt = new System.Windows.Forms.Button();
			this.sessionListCB = new System.Windows.Forms.ComboBox();
			this.downloadAllButt = new System.Windows.Forms.Button();
			this.detailsLabel2 = new System.Windows.Forms.Label();
			this.messageListBox = new System.Windows.Forms.ListBox();
			this.containerListView1 = new DotNetLib.Windows.Forms.ContainerListView();
			this.logBox = new System.Windows.Forms.RichTextBox();
			this.statusBar1 = new System.Windows.Forms.StatusBar();
			this.totalMessagesPanel = new System.Windows.Forms.StatusBarPanel();
			this.refreshTimer = new System.Windows.Forms.Timer(this.components);
			this.listData = new System.Data.DataTable();
			((System.ComponentModel.ISupportInitialize)(this.totalMessagesPanel)).BeginInit();
			this.SuspendLayout();
			// 
			// usernameBox
			// 
			this.usernameBox.Location = new System.Drawing.Point(8, 8);
			this.usernameBox.Name = "usernameBox";
			this.usernameBox.Size = new System.Drawing.Size(140, 20);
			this.usernameBox.TabIndex = 0;
			// 
			// passwordBox
			// 
			this.passwordBox.Location = new System.Drawing.Point(156, 8);
			this.passwordBox.Name = "passwordBox";
			this.passwordBox.PasswordChar = '*';
			this.passwordBox.Size = new System.Drawing.Size(120, 20);
			this.passwordBox.TabIndex = 1;
			// 
			// signInButt
			// 
			this.signInButt.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.signInButt.Location = new System.Drawing.Point(284, 6);
			this.signInButt.Name = "signInButt";
			this.signInButt.Size = new System.Drawing.Size(75, 24);
			this.signInButt.TabIndex = 2;
			this.signInButt.Text = "Sign In";
			this.signInButt.Click += new System.EventHandler(this.signInButt_Click);
			// 
			// sessionListCB
			// 
			this.sessionListCB.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.sessionListCB.Location = new System.Drawing.Point(367, 8);
			this.sessionListCB.Name = "sessionListCB";
			this.sessionListCB.Size = new System.Drawing.Size(160, 21);
			this.sessionListCB.TabIndex = 3;
			// 
			// downloadAllButt
			// 
			this.downloadAllButt.Enabled = false;
			this.downloadAllButt.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.downloadAllButt.Location = new System.Drawing.Point(535, 6);
			this.downloadAllButt.Name = "downloadAllButt";
			this.downloadAllButt.Size = new System.Drawing.Size(100, 24);
			this.downloadAllButt.TabIndex = 4;
			this.downloadAllButt.Text = "Download All";
			this.downloadAllButt.Click += new System.EventHandler(this.downloadAllButt_Click);
			// 
			// detailsLabel2
			// 
			this.detailsLabel2.Location = new System.Drawing.Point(8, 36);
			this.detailsLabel2.Name = "detailsLabel2";
			this.detailsLabel2.Size = new System.Drawing.Size(300, 16);
			this.detailsLabel2.TabIndex = 5;
			// 
			// messageListBox
			// 
			this.messageListBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left)));
			this.messageListBox.Location = new System.Drawing.Point(8, 56);
			this.messageListBox.Name = "messageListBox";
			this.messageListBox.Size = new System.Drawing.Size(120, 320);
			this.messageListBox.TabIndex = 6;
			// 
			// containerListView1
			// 
			this.containerListView1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.containerListView1.Location = new System.Drawing.Point(136, 56);
			this.containerListView1.Name = "containerListView1";
			this.containerListView1.Size = new System.Drawing.Size(616, 320);
			this.containerListView1.TabIndex = 7;
			// 
			// logBox
			// 
			this.logBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.logBox.Location = new System.Drawing.Point(8, 384);
			this.logBox.Name = "logBox";
			this.logBox.ReadOnly = true;
			this.logBox.Size = new System.Drawing.Size(744, 96);
			this.logBox.TabIndex = 8;
			this.logBox.Text = "";
			// 
			// statusBar1
			// 
			this.statusBar1.Location = new System.Drawing.Point(0, 488);
			this.statusBar1.Name = "statusBar1";
			this.statusBar1.Panels.AddRange(new System.Windows.Forms.StatusBarPanel[] {
																						  this.totalMessagesPanel});
			this.statusBar1.ShowPanels = true;
			this.statusBar1.Size = new System.Drawing.Size(760, 22);
			this.statusBar1.TabIndex = 9;
			// 
			// totalMessagesPanel
			// 
			this.totalMessagesPanel.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Spring;
			this.totalMessagesPanel.Text = "Total Messages: 0";
			// 
			// listData
			// 
			// Both forms add rows by position: thread id, from, date, subject, snippet, body, labels,
			// starred, and a last column that they fill with false.
			this.listData.Columns.Add("threadID");
			this.listData.Columns.Add("from");
			this.listData.Columns.Add("date");
			this.listData.Columns.Add("subject");
			this.listData.Columns.Add("snippet");
			this.listData.Columns.Add("body");
			this.listData.Columns.Add("labels");
			this.listData.Columns.Add("starred");
			this.listData.Columns.Add("read", typeof(bool));
			// 
			// MainForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(760, 510);
			this.Controls.Add(this.usernameBox);
			this.Controls.Add(this.passwordBox);
			this.Controls.Add(this.signInButt);
			this.Controls.Add(this.sessionListCB);
			this.Controls.Add(this.downloadAllButt);
			this.Controls.Add(this.detailsLabel2);
			this.Controls.Add(this.messageListBox);
			this.Controls.Add(this.containerListView1);
			this.Controls.Add(this.logBox);
			this.Controls.Add(this.statusBar1);
			this.Name = "MainForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Mail";
			this.Load += new System.EventHandler(this.MainForm_Load);
			((System.ComponentModel.ISupportInitialize)(this.totalMessagesPanel)).EndInit();
			this.ResumeLayout(false);
		}

		private System.ComponentModel.IContainer components;

		// The data folder; saved conversations stand in its Mail folder.
		public static string GmailerXPPath = Application.StartupPath;

		private TextBox usernameBox;
		private TextBox passwordBox;
		private Button signInButt;
		private Button downloadAllButt;
		private RichTextBox logBox;
		private StatusBar statusBar1;

		public ComboBox sessionListCB;
		public Label detailsLabel2;
		public ListBox messageListBox;
		public ContainerListView containerListView1;
		public StatusBarPanel totalMessagesPanel;
		public System.Windows.Forms.Timer refreshTimer;
		public DataTable listData;

		public ArrayList accounts = new ArrayList();
		public GmailAdapter gmail = new GmailAdapter();
		public LoadingForm loadingForm;
		private Log log;

		public MainForm()
		{
			InitializeComponent();
			log = new Log(logBox);
		}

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

		[STAThread]
		static void Main()
		{
			Application.Run(new MainForm());
		}

		private void MainForm_Load(object sender, System.EventArgs e)
		{
			// The splash's thread has the saved conversations loaded into this window, then the
			// splash closed.
			loadingForm = new LoadingForm(this);
			if(loadingForm.LoadSavedThread != null)
				loadingForm.Show();
		}

		private void signInButt_Click(object sender, System.EventArgs e)
		{
			GmailSession session = new GmailSession(usernameBox.Text, passwordBox.Text);
			if(gmail.Login(session))
			{
				accounts.Add(session);
				sessionListCB.SelectedIndex = sessionListCB.Items.Add(session.Username);
				downloadAllButt.Enabled = true;
				log.WriteLine("Signed in as " + session.Username);
			}
			else
				log.WriteLine("Sign-in failed for " + session.Username);
		}

		private void downloadAllButt_Click(object sender, System.EventArgs e)
		{
			new DownloadAllForm(this).ShowDialog(this);
		}
	}
}
