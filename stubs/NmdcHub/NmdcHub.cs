// A stand-in for a real NMDC hub, written from what DCBot sends and parses: it logs users in
// with a lock and key, keeps their $MyINFO and passes chat, private messages and force-moves on.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace NmdcHub
{
	/// <summary>
	/// One user's connection: its lock, and once logged in its nick and kept $MyINFO.
	/// </summary>
	class HubUser
	{
		public TcpClient Client;
		public string Lock;
		public bool KeyOk;
		public string Nick;
		public string MyInfo;
	}

	/// <summary>
	/// Listens on the loopback address. Each connection is read on its own thread, and commands
	/// are split on '|', a command cut across reads waiting for its end.
	/// </summary>
	public class NmdcHub
	{
		public const string Name = "StubHub";
		private static Random rand = new Random();
		private TcpListener listener;
		private Dictionary<string, HubUser> users = new Dictionary<string, HubUser>();

		public NmdcHub(int port)
		{
			listener = new TcpListener(IPAddress.Loopback, port);
		}

		/// <summary>
		/// The port listened on, which the system picks when the hub was made with port 0.
		/// </summary>
		public int Port
		{
			get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
		}

		static void Main(string[] args)
		{
			NmdcHub hub = new NmdcHub(args.Length > 0 ? int.Parse(args[0]) : 411);
			hub.Start();
			Console.WriteLine("Hub " + Name + " listens on 127.0.0.1:" + hub.Port);
			Thread.Sleep(Timeout.Infinite);
		}

		public void Start()
		{
			listener.Start();
			Thread t = new Thread(AcceptLoop);
			t.IsBackground = true;
			t.Start();
		}

		public void Stop()
		{
			listener.Stop();
			lock(users)
				foreach(HubUser u in users.Values) u.Client.Close();
		}

		private void AcceptLoop()
		{
			try
			{
				while(true)
				{
					HubUser u = new HubUser();
					u.Client = listener.AcceptTcpClient();
					Thread t = new Thread(() => ReadLoop(u));
					t.IsBackground = true;
					t.Start();
				}
			}
			catch(SocketException) {}
		}

		/// <summary>
		/// The NMDC key of a lock: the first char is lock[0]^lock[n-1]^lock[n-2]^5, each other
		/// lock[i]^lock[i-1], each nibble-swapped, and 0, 5, 36, 96, 124, 126 sent as /%DCNnnn%/.
		/// </summary>
		public static string Key(string lck)
		{
			StringBuilder key = new StringBuilder();
			for(int i = 0; i < lck.Length; i ++)
			{
				int c = i == 0 ? lck[0] ^ lck[lck.Length - 1] ^ lck[lck.Length - 2] ^ 5 : lck[i] ^ lck[i - 1];
				c = ((c << 4) & 0xF0) | ((c >> 4) & 0x0F);
				if(c == 0 || c == 5 || c == 36 || c == 96 || c == 124 || c == 126)
					key.Append("/%DCN" + c.ToString("000") + "%/");
				else
					key.Append((char)c);
			}
			return key.ToString();
		}

		private void ReadLoop(HubUser u)
		{
			string who = u.Client.Client.RemoteEndPoint.ToString();
			Console.WriteLine(who + " connects");
			StringBuilder lck = new StringBuilder();
			lock(rand)
				for(int i = rand.Next(16, 33); i > 0; i --) lck.Append((char)rand.Next('!', '{'));
			u.Lock = lck.ToString();
			Send(u, "$Lock " + u.Lock + " Pk=" + Name + "|");
			Decoder dec = Encoding.Default.GetDecoder();
			byte[] buf = new byte[4096];
			char[] chars = new char[Encoding.Default.GetMaxCharCount(buf.Length)];
			StringBuilder pending = new StringBuilder();
			try
			{
				NetworkStream ns = u.Client.GetStream();
				int n;
				while((n = ns.Read(buf, 0, buf.Length)) > 0)
				{
					pending.Append(chars, 0, dec.GetChars(buf, 0, n, chars, 0));
					string text = pending.ToString();
					int end = text.LastIndexOf('|');
					pending.Remove(0, end + 1);
					if(end < 0) continue;
					foreach(string cmd in text.Substring(0, end).Split('|'))
					{
						Console.WriteLine((u.Nick ?? who) + ": " + cmd);
						if(!Handle(u, cmd)) u.Client.Close();
					}
				}
			}
			catch(Exception) {}
			u.Client.Close();
			lock(users)
			{
				if(u.Nick == null) return;
				users.Remove(u.Nick);
			}
			Console.WriteLine(u.Nick + " leaves");
			SendAll("$Quit " + u.Nick + "|");
		}

		/// <summary>
		/// Returns false when the connection is to be closed.
		/// </summary>
		private bool Handle(HubUser u, string cmd)
		{
			if(cmd.StartsWith("$Key "))
				return u.KeyOk = cmd.Substring(5) == Key(u.Lock);
			if(cmd.StartsWith("$ValidateNick "))
			{
				if(!u.KeyOk) return false;
				string nick = cmd.Substring(14);
				lock(users)
				{
					if(u.Nick != null || users.ContainsKey(nick))
					{
						Send(u, "$ValidateDenide " + nick + "|");
						return true;
					}
					u.Nick = nick;
					users.Add(nick, u);
				}
				Console.WriteLine(nick + " joins");
				SendAll("$Hello " + nick + "|");
				Send(u, "$HubName " + Name + "|");
				return true;
			}
			if(u.Nick == null) return true;
			if(cmd == "$GetNickList")
			{
				StringBuilder list = new StringBuilder("$NickList ");
				lock(users)
					foreach(string nick in users.Keys) list.Append(nick + "$$");
				Send(u, list + "|");
			}
			else if(cmd.StartsWith("$MyINFO $ALL "))
			{
				u.MyInfo = cmd;
				SendAll(cmd + "|");
			}
			else if(cmd.StartsWith("$GetINFO "))
			{
				HubUser other = Find(cmd.Split(' ')[1]);
				if(other != null && other.MyInfo != null) Send(u, other.MyInfo + "|");
			}
			else if(cmd.StartsWith("<"))
				SendAll(cmd + "|");
			else if(cmd.StartsWith("$To: "))
			{
				HubUser other = Find(cmd.Split(' ')[1]);
				if(other != null) Send(other, cmd + "|");
			}
			else if(cmd.StartsWith("$OpForceMove $Who:"))
			{
				string[] parts = cmd.Substring(18).Split('$');
				HubUser other = Find(parts[0]);
				if(other != null && parts.Length > 1) Send(other, "$ForceMove " + parts[1].Replace("Where:", "") + "|");
			}
			return true;
		}

		private HubUser Find(string nick)
		{
			HubUser u;
			lock(users)
				return users.TryGetValue(nick, out u) ? u : null;
		}

		private void SendAll(string text)
		{
			List<HubUser> all;
			lock(users)
				all = new List<HubUser>(users.Values);
			foreach(HubUser u in all) Send(u, text);
		}

		private void Send(HubUser u, string text)
		{
			byte[] data = Encoding.Default.GetBytes(text);
			try
			{
				lock(u)
					u.Client.GetStream().Write(data, 0, data.Length);
			}
			catch(Exception) {}
		}
	}
}
