namespace DCBot
{
	partial class fMain
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if(disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.lAddress = new System.Windows.Forms.Label();
			this.tbAddress = new System.Windows.Forms.TextBox();
			this.lPort = new System.Windows.Forms.Label();
			this.nudPort = new System.Windows.Forms.NumericUpDown();
			this.lNick = new System.Windows.Forms.Label();
			this.tbNick = new System.Windows.Forms.TextBox();
			this.bConnect = new System.Windows.Forms.Button();
			this.bDisconnect = new System.Windows.Forms.Button();
			this.lHubInfo = new System.Windows.Forms.Label();
			this.lvUsers = new System.Windows.Forms.ListView();
			this.chNick = new System.Windows.Forms.ColumnHeader();
			this.chDescription = new System.Windows.Forms.ColumnHeader();
			this.chSpeed = new System.Windows.Forms.ColumnHeader();
			this.chEmail = new System.Windows.Forms.ColumnHeader();
			this.chShare = new System.Windows.Forms.ColumnHeader();
			this.tbLog = new System.Windows.Forms.TextBox();
			this.tbMessage = new System.Windows.Forms.TextBox();
			this.bSend = new System.Windows.Forms.Button();
			this.tmRead = new System.Windows.Forms.Timer(this.components);
			((System.ComponentModel.ISupportInitialize)(this.nudPort)).BeginInit();
			this.SuspendLayout();
			// 
			// lAddress
			// 
			this.lAddress.AutoSize = true;
			this.lAddress.Location = new System.Drawing.Point(12, 15);
			this.lAddress.Name = "lAddress";
			this.lAddress.Text = "Hub:";
			// 
			// tbAddress
			// 
			this.tbAddress.Location = new System.Drawing.Point(50, 12);
			this.tbAddress.Name = "tbAddress";
			this.tbAddress.Size = new System.Drawing.Size(150, 20);
			this.tbAddress.Text = "localhost";
			// 
			// lPort
			// 
			this.lPort.AutoSize = true;
			this.lPort.Location = new System.Drawing.Point(210, 15);
			this.lPort.Name = "lPort";
			this.lPort.Text = "Port:";
			// 
			// nudPort
			// 
			this.nudPort.Location = new System.Drawing.Point(245, 12);
			this.nudPort.Maximum = new decimal(new int[] {65535, 0, 0, 0});
			this.nudPort.Name = "nudPort";
			this.nudPort.Size = new System.Drawing.Size(70, 20);
			this.nudPort.Value = new decimal(new int[] {411, 0, 0, 0});
			// 
			// lNick
			// 
			this.lNick.AutoSize = true;
			this.lNick.Location = new System.Drawing.Point(325, 15);
			this.lNick.Name = "lNick";
			this.lNick.Text = "Nick:";
			// 
			// tbNick
			// 
			this.tbNick.Location = new System.Drawing.Point(365, 12);
			this.tbNick.Name = "tbNick";
			this.tbNick.Size = new System.Drawing.Size(100, 20);
			this.tbNick.Text = "Kitty";
			// 
			// bConnect
			// 
			this.bConnect.Location = new System.Drawing.Point(475, 10);
			this.bConnect.Name = "bConnect";
			this.bConnect.Size = new System.Drawing.Size(85, 23);
			this.bConnect.Text = "Connect";
			this.bConnect.Click += new System.EventHandler(this.bConnect_Click);
			// 
			// bDisconnect
			// 
			this.bDisconnect.Enabled = false;
			this.bDisconnect.Location = new System.Drawing.Point(566, 10);
			this.bDisconnect.Name = "bDisconnect";
			this.bDisconnect.Size = new System.Drawing.Size(85, 23);
			this.bDisconnect.Text = "Disconnect";
			this.bDisconnect.Click += new System.EventHandler(this.bDisconnect_Click);
			// 
			// lHubInfo
			// 
			this.lHubInfo.Location = new System.Drawing.Point(12, 42);
			this.lHubInfo.Name = "lHubInfo";
			this.lHubInfo.Size = new System.Drawing.Size(736, 20);
			// 
			// lvUsers
			// 
			this.lvUsers.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
			this.lvUsers.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
			this.chNick,
			this.chDescription,
			this.chSpeed,
			this.chEmail,
			this.chShare});
			this.lvUsers.FullRowSelect = true;
			this.lvUsers.HideSelection = false;
			this.lvUsers.Location = new System.Drawing.Point(12, 68);
			this.lvUsers.MultiSelect = false;
			this.lvUsers.Name = "lvUsers";
			this.lvUsers.Size = new System.Drawing.Size(736, 150);
			this.lvUsers.View = System.Windows.Forms.View.Details;
			// 
			// chNick
			// 
			this.chNick.Text = "Nick";
			this.chNick.Width = 120;
			// 
			// chDescription
			// 
			this.chDescription.Text = "Description";
			this.chDescription.Width = 220;
			// 
			// chSpeed
			// 
			this.chSpeed.Text = "Speed";
			this.chSpeed.Width = 100;
			// 
			// chEmail
			// 
			this.chEmail.Text = "E-mail";
			this.chEmail.Width = 150;
			// 
			// chShare
			// 
			this.chShare.Text = "Share";
			this.chShare.Width = 120;
			// 
			// tbLog
			// 
			this.tbLog.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
			this.tbLog.Location = new System.Drawing.Point(12, 224);
			this.tbLog.Multiline = true;
			this.tbLog.Name = "tbLog";
			this.tbLog.ReadOnly = true;
			this.tbLog.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.tbLog.Size = new System.Drawing.Size(736, 252);
			// 
			// tbMessage
			// 
			this.tbMessage.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
			this.tbMessage.Location = new System.Drawing.Point(12, 484);
			this.tbMessage.Name = "tbMessage";
			this.tbMessage.Size = new System.Drawing.Size(645, 20);
			// 
			// bSend
			// 
			this.bSend.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.bSend.Enabled = false;
			this.bSend.Location = new System.Drawing.Point(663, 482);
			this.bSend.Name = "bSend";
			this.bSend.Size = new System.Drawing.Size(85, 23);
			this.bSend.Text = "Send";
			this.bSend.Click += new System.EventHandler(this.bSend_Click);
			// 
			// tmRead
			// 
			this.tmRead.Tick += new System.EventHandler(this.tmRead_Tick);
			// 
			// fMain
			// 
			this.AcceptButton = this.bSend;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(760, 516);
			this.Controls.Add(this.lAddress);
			this.Controls.Add(this.tbAddress);
			this.Controls.Add(this.lPort);
			this.Controls.Add(this.nudPort);
			this.Controls.Add(this.lNick);
			this.Controls.Add(this.tbNick);
			this.Controls.Add(this.bConnect);
			this.Controls.Add(this.bDisconnect);
			this.Controls.Add(this.lHubInfo);
			this.Controls.Add(this.lvUsers);
			this.Controls.Add(this.tbLog);
			this.Controls.Add(this.tbMessage);
			this.Controls.Add(this.bSend);
			this.Name = "fMain";
			this.Text = "DCBot";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.fMain_FormClosing);
			((System.ComponentModel.ISupportInitialize)(this.nudPort)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion

		private System.Windows.Forms.Label lAddress;
		private System.Windows.Forms.TextBox tbAddress;
		private System.Windows.Forms.Label lPort;
		private System.Windows.Forms.NumericUpDown nudPort;
		private System.Windows.Forms.Label lNick;
		private System.Windows.Forms.TextBox tbNick;
		private System.Windows.Forms.Button bConnect;
		private System.Windows.Forms.Button bDisconnect;
		private System.Windows.Forms.Label lHubInfo;
		private System.Windows.Forms.ListView lvUsers;
		private System.Windows.Forms.ColumnHeader chNick;
		private System.Windows.Forms.ColumnHeader chDescription;
		private System.Windows.Forms.ColumnHeader chSpeed;
		private System.Windows.Forms.ColumnHeader chEmail;
		private System.Windows.Forms.ColumnHeader chShare;
		private System.Windows.Forms.TextBox tbLog;
		private System.Windows.Forms.TextBox tbMessage;
		private System.Windows.Forms.Button bSend;
		private System.Windows.Forms.Timer tmRead;
	}
}
