/*
 * Connects to a Direct Connect hub over TCP and speaks its text protocol, in which each command
 * ends with '|'. Connect opens the socket. Each TryRead call then starts at most one asynchronous
 * read, and the read callback decodes the buffer and hands it to ParseMessage. ParseMessage
 * answers the hub handshake, keeps the user table and hub fields current, and passes chat and
 * private messages to SpecificParse, which subclasses override. Hub state changes are signalled by
 * raising public flags that this class never lowers, and every write goes through SendMessage as
 * an asynchronous write.
 */
using System;
using System.Net.Sockets;
using System.Collections;

namespace DCBot
{
	class DCBot
	{
		protected string serverName = string.Empty;
		protected int	 serverPort;
		protected string botName = string.Empty;
		
		/// <summary>
		/// Sink for log, chat and private-message text, set through SafeOut; it stays null until
		/// then.
		/// </summary>
		protected SafeOutput Out = null;
	
		protected TcpClient Client;
		protected NetworkStream stream;
	
		// Empty until the first $NickList, so that a $MyINFO arriving before it is dropped.
		protected Hashtable hubUsers = new Hashtable();
		/// <summary>
		/// hubLock and hubPk come from the hub's $Lock command, hubKey is computed from hubLock by
		/// GetKey, and hubName comes from $HubName.
		/// </summary>
		protected string hubLock = string.Empty;
		protected string hubPk = string.Empty;
		protected string hubBotName = string.Empty;
		protected string hubKey = string.Empty;
		protected string hubName = string.Empty;
		
		/// <summary>
		/// These four flags are raised by the read and write callbacks and by ParseMessage. This
		/// class only ever sets them to true, so lowering them is possible only through the
		/// property setters.
		/// </summary>
		private bool closeConnection = false;
		private bool updateHubInfo = false;	
		private bool updateUserList = false;
		private bool updateUserListView = false;

		/// <summary>
		/// Holds the bytes of the latest SendMessage call; each call replaces it.
		/// </summary>
		private byte[] WriteBuffer;
		
		/// <summary>
		/// Receive buffer of 20480 bytes, allocated in Connect and zeroed before each read.
		/// </summary>
		private Byte[] ReadBuf;
		private AsyncCallback WriteCallback, ReadCallback;
		/// <summary>
		/// True when no read is pending. TryRead lowers it and the read callback raises it again
		/// after parsing.
		/// </summary>
		private bool ReadBufReady;

		public string BotName
		{
			set { botName = value; }
			get { return botName; }
		}

		public SafeOutput SafeOut
		{
			set { Out = value; }
		}

		public bool CloseConnection
		{
			get { return closeConnection; }
			set { closeConnection = value; }
		}
		public bool UpdateHubInfo
		{
			get { return updateHubInfo; }
			set { updateHubInfo = value; }
		}
		public bool UpdateUserList
		{
			get { return updateUserList; }
			set { updateUserList = value; }
		}
		public bool UpdateUserListView
		{
			get { return updateUserListView; }
			set { updateUserListView = value; }
		}

		public string HubLock
		{
			get { return hubLock; }
		}
		public string HubPk
		{
			get { return hubPk; }
		}
		public string HubBotName
		{
			get { return hubBotName; }
		}
		public string HubKey
		{
			get { return hubKey; }
		}
		public string HubName
		{
			get { return hubName; }
		}
		public Hashtable HubUsers
		{
			get { return hubUsers; }
		}

		/// <summary>
		/// Opens the socket and prepares the buffers and callbacks, but starts no read. Any
		/// exception from resolving or connecting gives false. A true result must come before
		/// TryRead, SendMessage or Disconnect, since they use stream and Client directly.
		/// </summary>
		public bool Connect(string sn, int sp)
		{
			serverName = sn;
			serverPort = sp;
			try
			{
				Client = new TcpClient(serverName, serverPort);
				stream = Client.GetStream();
				
				this.WriteCallback = new AsyncCallback(WriteCallbackFunc);

				ReadBuf = new Byte[20480];
				ReadBufReady = true;
				ReadCallback = new AsyncCallback(ReadCallbackFunc);

			}
			catch
			{
				return false;
			}
			return true;
		}
		public void Disconnect()
		{
			Client.Close();
		}
		
		/// <summary>
		/// Starts a read only after the previous one has been parsed, so at most one read is
		/// pending and ReadBuf is never refilled while it is being decoded. Until then each call
		/// does nothing, so it has to be called again to keep receiving.
		/// </summary>
		public void TryRead()
		{
			if(!stream.CanRead || !ReadBufReady) return;
			ReadBufReady = false;
			ClearReadBuf();
			stream.BeginRead(ReadBuf, 0, ReadBuf.Length, ReadCallback, stream);
		}

		/// <summary>
		/// Encodes with the system's default code page and returns without waiting; the write is
		/// completed in WriteCallbackFunc.
		/// </summary>
		private void SendMessage(string mes)
		{
			WriteBuffer = System.Text.Encoding.Default.GetBytes(mes);
			stream.BeginWrite(WriteBuffer, 0, WriteBuffer.Length, WriteCallback, stream);
		}
		
		/// <summary>
		/// A write that fails, as on a dropped connection, raises CloseConnection.
		/// </summary>
		private void WriteCallbackFunc(IAsyncResult result)
		{
			try
			{
				stream.EndWrite(result);
			}
			catch
			{
				closeConnection = true;
			}
		}
		/// <summary>
		/// Runs on a thread-pool thread, not the UI thread. The flag is set only after parsing, so
		/// no new read starts while the buffer is still being decoded. When the hub has closed the
		/// connection or the read fails, the flag stays down and CloseConnection is raised.
		/// </summary>
		private void ReadCallbackFunc(IAsyncResult result)
		{
			int read;
			try
			{
				read = stream.EndRead(result);
			}
			catch
			{
				read = 0;
			}
			if(read == 0)
			{
				closeConnection = true;
				return;
			}
			string msg = System.Text.Encoding.Default.GetString(ReadBuf);
			if(Out != null) Out.WriteLog("Server: ", msg);
			ParseMessage(msg);
			ReadBufReady = true;
		}
		
		private void ClearReadBuf()
		{
			for(int i = 0; i < ReadBuf.Length; i ++) ReadBuf[i] = 0;
		}

		/// <summary>
		/// Derives the key sent in $Key from the hub's lock. Each character is XORed with the one
		/// before it, and the first with the last two characters and 5; then each result has its
		/// nibbles swapped and is escaped. The lock needs at least two characters, since the first
		/// step reads Lock[Length - 2]. Example: lock ABCD gives 65^68^67^5 = 67 first, then 66^65
		/// = 3, 67^66 = 1 and 68^67 = 7.
		/// </summary>
		private string GetKey(string Lock)
		{
			string key = "";
			char c;
			c = (char)(Lock[0] ^ Lock[Lock.Length - 1] ^ Lock[Lock.Length - 2] ^ 5);
			key = key.Insert(0, c.ToString());
			for(int i = 1; i < Lock.Length; i ++)
			{
				c = (char)(Lock[i] ^ Lock[i - 1]);
				key = key.Insert(i, c.ToString());
			}
			for(int i = 0; i < key.Length; i ++)
			{
				// Swaps the low and high nibble of the low byte and drops any higher bits: 67
				// (0x43) becomes 0x34 ('4'), 3 becomes 0x30 ('0') and 7 becomes 0x70 ('p').
				c = (char)(((key[i] << 4) & 0xF0) | ((key[i] >> 4) & 0x0F));
				key = key.Remove(i, 1);
				key = key.Insert(i, c.ToString());
			}
			// Six values, among them '$' (36) and '|' (124), which mark commands in this protocol,
			// are each written as /%DCN, its three-digit decimal code and %/. Example: 5 becomes
			// /%DCN005%/.
			string escapedKey = "";
			for(int i = 0; i < key.Length; i ++)
			{
				c = key[i];
				switch(c)
				{
				case (char)0:
					escapedKey = escapedKey.Insert(escapedKey.Length, "/%DCN000%/");
					break;
				case (char)5:
					escapedKey = escapedKey.Insert(escapedKey.Length, "/%DCN005%/");
					break;
				case (char)96:
					escapedKey = escapedKey.Insert(escapedKey.Length, "/%DCN096%/");
					break;
				case (char)124:
					escapedKey = escapedKey.Insert(escapedKey.Length, "/%DCN124%/");
					break;
				case (char)126:
					escapedKey = escapedKey.Insert(escapedKey.Length, "/%DCN126%/");
					break;
				case (char)36:
					escapedKey = escapedKey.Insert(escapedKey.Length, "/%DCN036%/");
					break;
				default:
					escapedKey = escapedKey.Insert(escapedKey.Length, c.ToString());
					break;
				}
			}
			return escapedKey;
		}

		/// <summary>
		/// Batches one $GetINFO request per known nick, naming the bot as the requester, into a
		/// single write. The hub's $MyINFO answers arrive in later reads and fill the DCUser
		/// entries. With no users it sends an empty string.
		/// </summary>
		private void GetAllInfo()
		{
			string msg = "";
			foreach(string nick in hubUsers.Keys)
			{
				msg += "$GetINFO " + nick + " " + botName + "|";
			}
			SendMessage(msg);
		}
		
		/// <summary>
		/// One read can carry several commands, so each kind is checked in turn against the same
		/// text instead of branching on the first match. $ForceMove ends parsing at once. Order
		/// matters: the $NickList and $MyINFO steps shorten msg, so checks after them see only the
		/// remainder.
		/// </summary>
		private void ParseMessage(string msg)
		{
			if(msg.Contains("$ForceMove "))
			{
				closeConnection = true;
				return;
			}
			System.Text.RegularExpressions.Regex r;
			System.Text.RegularExpressions.Match m;
			
			// Group 1 is the lock and group 2 the Pk value. [!-я] spans '!' through Cyrillic 'я',
			// so both fields may hold any such character or a line break but no space.
			r = new System.Text.RegularExpressions.Regex("\\$Lock\\s(?<grplock>[!-я\\n\\r\\t]*)\\sPk=(?<grppk>[!-я\\n\\r\\t]*)\\|");
			m = r.Match(msg);
			if(m.Success)
			{
				hubLock = m.Groups[1].Value;
				hubPk = m.Groups[2].Value;
				hubBotName = m.Groups[3].Value;
				hubKey = GetKey(hubLock);
				updateHubInfo = true;
				
				// Answers the lock and asks for the bot's nick, in that order, in one write.
				SendMessage("$Key " + hubKey + "|" + "$ValidateNick " + botName + "|");
			}

			r = new System.Text.RegularExpressions.Regex("\\$HubName\\s(?<grphubname>[!-я\\n\\r\\t]*)\\|");
			m = r.Match(msg);
			if(m.Success)
			{
				hubName = m.Groups[1].Value;
				updateHubInfo = true;
				
				// Once the hub names itself, the bot sends a version, asks for the user list and
				// publishes its own $MyINFO, all in one write.
				SendMessage("$Version 1,0091|" + "$GetNickList|" + "$MyINFO $ALL " + botName + " Ipstream$ $100\t$$10995116277760$|");
			}

			if(msg.Contains("$NickList "))
			{
				// Keeps the text from the first $NickList on and strips every "$NickList " marker.
				// Example: "$NickList alice$$bob$$|..." leaves "alice$$bob$$|...", which is then
				// cut at the '|'.
				msg = msg.Remove(0, msg.IndexOf("$NickList "));
				msg = msg.Replace("$NickList ", "");
				// A list cut at the end of the read has no closing '|', and its last nick may be cut
				// too, so it ends at its last "$$".
				int end = msg.IndexOf('|');
				// Example: "alice$$bo" is cut at 5 to "alice". With neither a '|' nor a "$$" the
				// text becomes empty, and so does the table.
				msg = msg.Remove(end >= 0 ? end : Math.Max(msg.LastIndexOf("$$"), 0));
				string[] s = {"$$"};
				string[] nicks = msg.Split(s, StringSplitOptions.RemoveEmptyEntries);
				// The new table replaces the old one, so data collected earlier is dropped until
				// GetAllInfo's requests are answered. Add requires distinct nicks; a nick listed
				// twice makes it throw.
				hubUsers = new Hashtable();
				for(int i = 0; i < nicks.Length; i ++)
					hubUsers.Add(nicks[i], new DCUser());

				updateUserList = true;
				GetAllInfo();
			}
			
			r = new System.Text.RegularExpressions.Regex("\\<(?<grpfrom>[!-я\\n\\r\\t]+)\\>\\s(?<grpmessage>[!-я\\n\\r\\t\\s]+)\\|");
			m = r.Match(msg);
			if(m.Success)
			{
				// Accepts the match only at the start of the text or right after a '|', so a
				// "<nick> text|" inside another command is not taken for chat. Group 1 is the
				// sender and group 2 the text, which may contain spaces.
				if(msg.IndexOf(m.Groups[0].Value) == 0 || msg[msg.IndexOf(m.Groups[0].Value) - 1] == '|')
				{
					string from = m.Groups[1].Value;
					string message = m.Groups[2].Value;

					Out.WriteChatMessage(from, message);
					SpecificParse(from, message, false);
				}
			}

			// A user leaving or joining triggers a fresh $GetNickList, whose answer rebuilds the
			// table.
			if(msg.Contains("$Quit ") || msg.Contains("$Hello "))
			{
				SendMessage("$GetNickList|");
			}
			
			// \k<grpfrom> requires the nick inside $<...> to equal the From nick. Groups 1, 2 and
			// 3 are the recipient, the sender and the text.
			r = new System.Text.RegularExpressions.Regex("\\$To:\\s(?<grpto>[!-я\\n\\r\\t]+)\\sFrom:\\s(?<grpfrom>[!-я\\n\\r\\t]+)\\s\\$<\\k<grpfrom>>\\s(?<grpmessage>[!-я\\n\\r\\t\\s]+)\\|");
			m = r.Match(msg);
			if(m.Success)
			{
				string to = m.Groups[1].Value;
				string from = m.Groups[2].Value;
				string message = m.Groups[3].Value;
					
				Out.WritePMMessage(to, from, message);
				SpecificParse(from, message, true);
			}
			
			if(msg.Contains("$MyINFO "))
			{
				// From the first $MyINFO on, the text is split at '|' so that each piece holds one
				// command; pieces without $MyINFO are skipped.
				msg = msg.Remove(0, msg.IndexOf("$MyINFO "));
				string[] s = {"|"};
				string[] infos = msg.Split(s, StringSplitOptions.RemoveEmptyEntries);
				// Groups: 1 nick, 2 description up to "$ $", 3 speed, 4 e-mail, 5 share size in
				// digits. Example: "$MyINFO $ALL bob hi$ $DSL$$1234$" gives bob, hi, DSL, an empty
				// e-mail and 1234.
				r = new System.Text.RegularExpressions.Regex("\\$MyINFO\\s\\$ALL\\s(?<grpnick>[!-я\\n\\r\\t]+)\\s(?<grpdesc>[!-я\\n\\r\\t\\s]*)\\$\\s\\$(?<grpspeed>.*)\\$(?<grpemail>.*)\\$(?<grpshare>\\d+)\\$");
				for(int i = 0; i < infos.Length; i ++)
				{
					if(infos[i].Contains("$MyINFO "))
					{
						m = r.Match(infos[i]);
						string nick = m.Groups[1].Value;
						string desc = m.Groups[2].Value;
						string spd = m.Groups[3].Value;
						string eml = m.Groups[4].Value;
						string shr = m.Groups[5].Value;
						// Info for a nick not in the table is dropped. A newcomer is added by the
						// $GetNickList that its $Hello triggers.
						if(hubUsers.Contains(nick))
						{
							((DCUser)hubUsers[nick]).Description = desc;
							((DCUser)hubUsers[nick]).Speed = spd;
							((DCUser)hubUsers[nick]).Email = eml;
							((DCUser)hubUsers[nick]).Sharesize = shr;
						}
					}
				}
				// Raised even when no entry changed.
				updateUserListView = true;
			}
		}

		/// <summary>
		/// Writes the same six characters that GetKey escapes as numeric entities of the form
		/// &amp;#code; and copies every other character. Example: "a|b$" becomes
		/// "a&amp;#124;b&amp;#36;".
		/// </summary>
		private string NormalizeText(string text)
		{
			string normText = "";
			for(int i = 0; i < text.Length; i ++)
			{
				switch(text[i])
				{
				case (char)0:
					normText = normText.Insert(normText.Length, "&#" + ((int)text[i]).ToString() + ";");
					break;
				case (char)5:
					normText = normText.Insert(normText.Length, "&#" + ((int)text[i]).ToString() + ";");
					break;
				case (char)96:
					normText = normText.Insert(normText.Length, "&#" + ((int)text[i]).ToString() + ";");
					break;
				case (char)124:
					normText = normText.Insert(normText.Length, "&#" + ((int)text[i]).ToString() + ";");
					break;
				case (char)126:
					normText = normText.Insert(normText.Length, "&#" + ((int)text[i]).ToString() + ";");
					break;
				case (char)36:
					normText = normText.Insert(normText.Length, "&#" + ((int)text[i]).ToString() + ";");
					break;
				default:
					normText = normText.Insert(normText.Length, text[i].ToString());
					break;
				}
			}
			return normText;
		}

		/// <summary>
		/// Public chat goes out as "&lt;bot&gt; text|". Normalizing first keeps a '|' in the text
		/// from ending the command early.
		/// </summary>
		public void SendPublicMessage(string message)
		{
			message = NormalizeText(message);
			SendMessage("<" + botName + "> " + message + "|");
		}
		/// <summary>
		/// Names the bot both in From and in $&lt;...&gt;, the same shape ParseMessage expects for
		/// incoming private messages. The normalized text is echoed to Out, just as incoming
		/// private messages are.
		/// </summary>
		public void SendPrivateMessage(string nick, string message)
		{
			message = NormalizeText(message);
			SendMessage("$To: " + nick + " From: " + botName + " $<" + botName + "> " + message + "|");
			Out.WritePMMessage(nick, botName, message);
		}

		/// <summary>
		/// Hook called with the sender and text of each public chat line (pm false) and each
		/// private message (pm true). It runs on the read callback's thread. It does nothing here.
		/// </summary>
		protected virtual void SpecificParse(string nick, string message, bool pm){}
	}

	/// <summary>
	/// Holds the $MyINFO fields of one hub user as raw strings. The parameterless constructor
	/// starts them empty, not null.
	/// </summary>
	class DCUser
	{
		private string description;
		private string speed;
		private string email;
		private string sharesize;
		
		public DCUser()
		{
			description = speed = email = sharesize = string.Empty;
		}

		public DCUser(string desc, string spd, string eml, string shrsz)
		{
			description = desc;
			speed = spd;
			email = eml;
			sharesize = shrsz;
		}

		public string Description
		{
			get { return description; }
			set { description = value; }
		}
		public string Speed
		{
			get { return speed; }
			set { speed = value; }
		}
		public string Email
		{
			get { return email; }
			set { email = value; }
		}
		public string Sharesize
		{
			get { return sharesize; }
			set { sharesize = value; }
		}
	}
}
