/*
 * Shows a small always-on-top splash with a progress bar while saved mail in the Mail folder under
 * MainForm.GmailerXPPath is loaded into the main window. The constructor starts a worker thread
 * only when that folder holds files, and the worker at once re-runs LoadAllSavedMessages on the
 * list view's UI thread through Invoke. Each file is parsed as XML: a conversation becomes a row
 * in containerListView1, its messages fill that row or child rows, and each message is also added
 * to listData and indexed in messageListBox. The splash closes itself when done.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;
using System.Xml;
using DotNetLib.Windows.Forms;

namespace GmailerXP
{
  public class LoadingForm : System.Windows.Forms.Form
  {
    private System.Windows.Forms.ProgressBar progressBar1;
    private System.Windows.Forms.Label label1;
    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.Container components = null;

    public Thread LoadSavedThread;
    public Thread LoadLabelsThread;

    public MainForm parentForm;
    
    public LoadingForm(MainForm parentForm)
    {
      //
      // Required for Windows Form Designer support
      //
      InitializeComponent();
      this.parentForm = parentForm;
      
      // The folder is checked first because GetFiles throws for a missing directory; an empty
      // folder also skips the load.
      if(Directory.Exists(MainForm.GmailerXPPath + @"\Mail") && Directory.GetFiles(MainForm.GmailerXPPath + @"\Mail\").Length > 0)
      {
        LoadSavedThread = new Thread(new ThreadStart(LoadAllSavedMessages));
        LoadSavedThread.Name = "Loading Saved Messages Thread";
        LoadSavedThread.Start();
      }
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

    #region Windows Form Designer generated code
    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(LoadingForm));
      this.progressBar1 = new System.Windows.Forms.ProgressBar();
      this.label1 = new System.Windows.Forms.Label();
      this.SuspendLayout();
      // 
      // progressBar1
      // 
      this.progressBar1.Location = new System.Drawing.Point(8, 8);
      this.progressBar1.Name = "progressBar1";
      this.progressBar1.Size = new System.Drawing.Size(280, 32);
      this.progressBar1.TabIndex = 0;
      // 
      // label1
      // 
      this.label1.Location = new System.Drawing.Point(9, 42);
      this.label1.Name = "label1";
      this.label1.Size = new System.Drawing.Size(88, 16);
      this.label1.TabIndex = 1;
      this.label1.Text = "Starting Up...";
      // 
      // LoadingForm
      // 
      this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
      this.ClientSize = new System.Drawing.Size(296, 64);
      this.Controls.Add(this.label1);
      this.Controls.Add(this.progressBar1);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
      this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      this.MaximizeBox = false;
      this.MaximumSize = new System.Drawing.Size(302, 96);
      this.MinimumSize = new System.Drawing.Size(302, 96);
      this.Name = "Loading";
      this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
      this.Text = "GmailerXP - Starting Up...";
      this.TopMost = true;
      this.ResumeLayout(false);

    }
    #endregion

    private ContainerListViewItem addList(ContainerListViewItem node, string from, string label, string subject, string date)
    {
      parentForm.containerListView1.BeginUpdate();
      
      ContainerListViewItem temp = parentForm.containerListView1.Items.Add(from);
      temp.SubItems[0].Text = from;
      temp.SubItems[1].Text = label;
      temp.SubItems[2].Text = subject;
      temp.SubItems[3].Text = date;
      
      parentForm.containerListView1.EndUpdate();

      return temp;
    }

    public void LoadAllSavedMessages()
    {
      // The thread hands the work to the main window's thread, which owns the lists that this fills
      // and the splash.
      if(parentForm.containerListView1.InvokeRequired)
      {
        // Invoke blocks the worker until this same method finishes on the UI thread, where
        // InvokeRequired is false and the load runs.
        parentForm.containerListView1.Invoke(new ThreadStart(LoadAllSavedMessages));
        return;
      }

      DirectoryInfo TheFolder = new DirectoryInfo(MainForm.GmailerXPPath + @"\Mail\");
    
      if(TheFolder.Exists)
      {
        XmlTextReader rdr;

        ContainerListViewItem tempNode, parentNode;

        FileInfo[] info = TheFolder.GetFiles();
        // One progress step per file; a file that throws XmlException never reaches the increment,
        // so the bar can stop short of Maximum.
        progressBar1.Maximum = info.Length;
        
        // Both lists stay frozen and disabled for the whole loop and are restored after the last
        // file.
        parentForm.containerListView1.BeginUpdate();
        parentForm.containerListView1.Enabled = false;
        parentForm.messageListBox.Enabled = false;
        for(int j = 0; j < info.Length; j++)
        {
          string file_path = info[j].FullName;
          
          Debug.WriteLine("The File Path is: " + info[j].Name);

          rdr = null;
          try
          {
            rdr = new XmlTextReader(file_path);
            rdr.XmlResolver = null;
            
            while(rdr.Read())
            {
              Debug.WriteLine("rdr.Name = " + rdr.Name);
              // GetAttribute returns null when the attribute is absent, so both checks are needed
              // to skip conversations without an id.
              if(rdr.Name == "conversation" && rdr.GetAttribute("convoID") != "" && rdr.GetAttribute("convoID") != null)
              {
                bool parentSet = true;
                parentNode = parentForm.containerListView1.Items.Add("");
                Debug.WriteLine("Added Convo Parent Node: " + rdr.GetAttribute("convoID"));
                // ReadString leaves the reader on the first non-text node inside the conversation,
                // which the do block checks before its first Read, so the first message is not
                // skipped.
                rdr.ReadString();
                // This loop reads to the end of the file, so every later message element in the
                // file is added under this parent.
                do
                {
                  if(rdr.Name == "message")
                  {
                    Debug.WriteLine("threadID is - " + rdr.GetAttribute("threadID"));
                    string date = rdr.GetAttribute("date");
                    string from = rdr.GetAttribute("from");
                    string subjectTag = rdr.GetAttribute("subject");
                    string labels = rdr.GetAttribute("labels");
                    string snippet = rdr.GetAttribute("snippet");
                    string threadID = rdr.GetAttribute("threadID");
                    string mBody = rdr.GetAttribute("body");
                    
                    // The first message fills the conversation row itself; each later one becomes
                    // a child row with the same columns.
                    if(parentSet)
                    {
                      parentNode.SubItems[2].Text = from;
                      parentNode.SubItems[3].Text = labels;
                      parentNode.SubItems[4].Text = subjectTag;
                      parentNode.SubItems[5].Text = date;
                      parentNode.SubItems[6].Text = mBody;
                      parentSet = false;
                    }
                    else
                    {
                      tempNode = parentNode.Items.Add("");
                      tempNode.SubItems[2].Text = from;
                      tempNode.SubItems[3].Text = labels;
                      tempNode.SubItems[4].Text = subjectTag;
                      tempNode.SubItems[5].Text = date;
                      tempNode.SubItems[6].Text = mBody;
                    }
                    
                    DataRowCollection rows = parentForm.listData.Rows;
                    // Values are passed by position, so their order must match listData's column
                    // order.
                    rows.Add(threadID, from, date, subjectTag, snippet, mBody, labels, false, false);

                    // Adds row indices until messageListBox holds one item per data row. Example:
                    // 5 rows and 4 items gives k=4, 5<=5, adds 4; then k=5 fails 6<=5.
                    for(int k = parentForm.messageListBox.Items.Count; k <= parentForm.listData.Rows.Count; k++)
                    {
                      if(parentForm.messageListBox.Items.Count+1 <= parentForm.listData.Rows.Count)
                      {
                        parentForm.messageListBox.Items.Add(k);
                        parentForm.totalMessagesPanel.Text = "Total Messages: " + parentForm.messageListBox.Items.Count;
                        parentForm.detailsLabel2.Text = "Total Messages: " + parentForm.messageListBox.Items.Count;
                      }
                    }
                    Debug.WriteLine("From: " + from + " Labels: " + labels + " Subject: " + " Date: " + date);
                  }
                }
                while(rdr.Read());
              }
            }
            
            progressBar1.Value += 1;
          }
          catch(XmlException xe)
          {
            // A malformed file is logged and skipped; rows already added from it stay in the
            // lists.
            Debug.WriteLine("\n\nNEW XML ERROR: " + xe.Message);
          }
          finally
          {
            if(rdr != null)
            {
              rdr.Close();
            }
          }
        }
        
        parentForm.containerListView1.EndUpdate();
        parentForm.containerListView1.Enabled = true;
        parentForm.messageListBox.Enabled = true;
      }
      // This runs on the UI thread, so the splash can close itself directly.
      Close();
    }
  }
}
