using System;
using System.Windows.Forms;

namespace DCBot
{
	/// <summary>
	/// Writes the hub's raw traffic, public chat and private messages into the window's log box.
	/// DCBot calls it from the read callback on a thread-pool thread, so the text is handed on to
	/// the UI thread.
	/// </summary>
	class SafeOutput
	{
		private TextBox tbLog;

		public SafeOutput(TextBox log)
		{
			tbLog = log;
		}

		/// <summary>
		/// The read buffer is decoded whole, so the NUL characters after the received text are cut
		/// off here.
		/// </summary>
		public void WriteLog(string prefix, string msg)
		{
			if(tbLog.InvokeRequired)
				tbLog.BeginInvoke(new Action<string, string>(WriteLog), prefix, msg);
			else
				tbLog.AppendText(prefix + msg.TrimEnd('\0') + Environment.NewLine);
		}

		public void WriteChatMessage(string from, string message)
		{
			WriteLog("<" + from + "> ", message);
		}

		public void WritePMMessage(string to, string from, string message)
		{
			WriteLog("PM from " + from + " to " + to + ": ", message);
		}
	}
}
