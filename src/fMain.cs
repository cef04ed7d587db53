using System;
using System.Windows.Forms;

namespace DCBot
{
	/// <summary>
	/// The main window: connects the bot to the hub, polls it on a timer and shows the hub, its
	/// users and the chat.
	/// </summary>
	public partial class fMain : Form
	{
		private Kitty bot;

		public fMain()
		{
			InitializeComponent();
		}

		private void bConnect_Click(object sender, EventArgs e)
		{
			bot = new Kitty(tbNick.Text);
			bot.SafeOut = new SafeOutput(tbLog);
			if(!bot.Connect(tbAddress.Text, (int)nudPort.Value))
			{
				tbLog.AppendText("Could not connect to " + tbAddress.Text + ":" + nudPort.Value + Environment.NewLine);
				return;
			}
			SetConnected(true);
		}

		private void bDisconnect_Click(object sender, EventArgs e)
		{
			SetConnected(false);
			bot.Disconnect();
		}

		private void fMain_FormClosing(object sender, FormClosingEventArgs e)
		{
			if(tmRead.Enabled) bDisconnect_Click(sender, e);
		}

		/// <summary>
		/// Polling runs only while connected, since TryRead needs a successful Connect.
		/// </summary>
		private void SetConnected(bool connected)
		{
			tmRead.Enabled = connected;
			bConnect.Enabled = !connected;
			bDisconnect.Enabled = connected;
			bSend.Enabled = connected;
		}

		private void bSend_Click(object sender, EventArgs e)
		{
			if(lvUsers.SelectedItems.Count == 0)
				bot.SendPublicMessage(tbMessage.Text);
			else
				bot.SendPrivateMessage(lvUsers.SelectedItems[0].Text, tbMessage.Text);
			tbMessage.Clear();
		}

		/// <summary>
		/// Each flag is cleared before it is handled, so one raised again by the read callback
		/// meanwhile is handled on the next tick.
		/// </summary>
		private void tmRead_Tick(object sender, EventArgs e)
		{
			bot.TryRead();
			if(bot.CloseConnection)
			{
				bot.CloseConnection = false;
				bDisconnect_Click(sender, e);
				tbLog.AppendText("The hub moved the bot away or closed the connection: disconnected." + Environment.NewLine);
				return;
			}
			if(bot.UpdateHubInfo)
			{
				bot.UpdateHubInfo = false;
				lHubInfo.Text = "Hub: " + bot.HubName + "   Lock: " + bot.HubLock + "   Pk: " + bot.HubPk + "   Key: " + bot.HubKey;
			}
			if(bot.UpdateUserList)
			{
				bot.UpdateUserList = false;
				lvUsers.Items.Clear();
				foreach(string nick in bot.HubUsers.Keys)
					lvUsers.Items.Add(new ListViewItem(new string[]{nick, "", "", "", ""}));
			}
			if(bot.UpdateUserListView)
			{
				bot.UpdateUserListView = false;
				foreach(ListViewItem item in lvUsers.Items)
				{
					DCUser user = (DCUser)bot.HubUsers[item.Text];
					if(user == null) continue;
					item.SubItems[1].Text = user.Description;
					item.SubItems[2].Text = user.Speed;
					item.SubItems[3].Text = user.Email;
					item.SubItems[4].Text = user.Sharesize;
				}
			}
		}
	}
}
