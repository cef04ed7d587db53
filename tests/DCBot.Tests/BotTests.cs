/*
 * Drives the fMain window and its Kitty bot against an NmdcHub started in-process on a
 * system-chosen loopback port, with Peer acting as a second user who speaks raw NMDC. Everything
 * runs on the test thread: Until pumps the form's message loop with Application.DoEvents and
 * drains peer sockets every 10 ms. The form's read timer ticks and the bot's BeginInvoke log
 * writes therefore happen only inside Until. Tests observe through controls found by name, through
 * the bytes Bob receives, and through data\rps.xml read back with a DataSet.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Hub = NmdcHub.NmdcHub;

namespace DCBot.Tests
{
	/// <summary>
	/// Another hub user, speaking raw NMDC, so that the tests see what the bot sends.
	/// </summary>
	class Peer
	{
		private TcpClient client;
		/// <summary>
		/// Kept across Pump calls, so a byte sequence split between two reads still decodes into
		/// whole characters.
		/// </summary>
		private Decoder dec = Encoding.Default.GetDecoder();
		public StringBuilder Got = new StringBuilder();

		public Peer(int port, string nick)
		{
			client = new TcpClient("127.0.0.1", port);
			// Blocks, pumping only this peer, until the hub's "$Lock ... Pk=" greeting has
			// arrived; the lock is its second space-separated token.
			BotTests.Until(() => Got.ToString().Contains(" Pk="), this);
			string lck = Got.ToString().Split(' ')[1];
			// All three commands go in one write; the hub handles them in order and accepts the
			// nick only after a correct key.
			Send("$Key " + Hub.Key(lck) + "|$ValidateNick " + nick + "|$MyINFO $ALL " + nick + " " + nick + " desc$ $LAN(T1)\x01$" + nick + "@example.org$1234$|");
		}

		public void Send(string text)
		{
			byte[] data = Encoding.Default.GetBytes(text);
			client.GetStream().Write(data, 0, data.Length);
		}

		public void Pump()
		{
			byte[] buf = new byte[4096];
			char[] chars = new char[Encoding.Default.GetMaxCharCount(buf.Length)];
			// Available guards every read, so Pump never blocks and returns at once when nothing
			// has arrived.
			while(client.Available > 0)
				Got.Append(chars, 0, dec.GetChars(buf, 0, client.GetStream().Read(buf, 0, buf.Length), chars, 0));
		}

		public void Close()
		{
			client.Close();
		}
	}

	/// <summary>
	/// Each test runs the main window, with its Kitty, against a hub of its own on a free
	/// loopback port, in a folder of its own for data\rps.xml.
	/// </summary>
	public class BotTests : IDisposable
	{
		/// <summary>
		/// Port 0 lets the system choose a free port, which hub.Port reads back once the listener
		/// has started.
		/// </summary>
		private Hub hub = new Hub(0);
		private fMain form = new fMain();
		private Peer bob;

		public BotTests()
		{
			// Making a fresh temporary folder the current directory keeps each test's data\rps.xml
			// apart.
			string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(dir);
			Directory.SetCurrentDirectory(dir);
			hub.Start();
			form.Show();
		}

		public void Dispose()
		{
			// Closing the form disconnects the bot if its read timer is still on; stopping the hub
			// then closes every remaining user socket.
			form.Close();
			hub.Stop();
		}

		internal static void Until(Func<bool> done, params Peer[] peers)
		{
			for(DateTime end = DateTime.Now.AddSeconds(10); DateTime.Now < end; Thread.Sleep(10))
			{
				Application.DoEvents();
				foreach(Peer p in peers) if(p != null) p.Pump();
				if(done()) return;
			}
			// Reached only when done() stayed false for the full 10 seconds.
			Assert.Fail("timed out");
		}

		private T Ctl<T>(string name) where T : Control
		{
			// Searches nested controls too; indexing [0] throws if no control has that name.
			return (T)form.Controls.Find(name, true)[0];
		}

		private string Log
		{
			get { return Ctl<TextBox>("tbLog").Text; }
		}

		private ListViewItem User(string nick)
		{
			foreach(ListViewItem item in Ctl<ListView>("lvUsers").Items)
				if(item.Text == nick) return item;
			return null;
		}

		/// <summary>
		/// Waits until the bot has read nothing for half a second. DCBot parses each read as one
		/// batch, and a $NickList cuts off what follows it in the same read.
		/// </summary>
		private void Settle()
		{
			// Each change in the log restarts the quiet clock; with a read at 0.3 s the wait ends
			// no earlier than 0.8 s.
			string seen = null;
			DateTime quiet = DateTime.Now;
			Until(() =>
			{
				if(Log != seen)
				{
					seen = Log;
					quiet = DateTime.Now;
				}
				return DateTime.Now - quiet > TimeSpan.FromMilliseconds(500);
			}, bob);
		}

		private void Connect()
		{
			Ctl<NumericUpDown>("nudPort").Value = hub.Port;
			Ctl<Button>("bConnect").PerformClick();
		}

		private void LogIn()
		{
			Connect();
			// A filled share column means the bot's own $MyINFO has come back through the hub.
			Until(() => User("Kitty") != null && User("Kitty").SubItems[4].Text != "");
			// Waiting out the login traffic first lets Bob's join arrive in reads of its own.
			Settle();
			bob = new Peer(hub.Port, "Bob");
			// Bob's e-mail appearing shows that his $MyINFO reached the bot and the list view was
			// refreshed.
			Until(() => User("Bob") != null && User("Bob").SubItems[3].Text == "Bob@example.org", bob);
		}

		private int Count(string text)
		{
			// Escaping is needed because the searched texts contain '$' and '|'.
			return Regex.Matches(bob.Got.ToString(), Regex.Escape(text)).Count;
		}

		/// <summary>
		/// Connects the bot once more, and waits until Bob has seen it log in again.
		/// </summary>
		private void Reconnect()
		{
			// Counting the earlier $Hello lines lets the wait recognise only a new login.
			int hellos = Count("$Hello Kitty|");
			Connect();
			Until(() => Count("$Hello Kitty|") > hellos, bob);
			Settle();
		}

		private void Say(string text, bool pm)
		{
			bob.Send(pm ? "$To: Kitty From: Bob $<Bob> " + text + "|" : "<Bob> " + text + "|");
		}

		/// <summary>
		/// The last PM from Kitty that has arrived whole.
		/// </summary>
		private string LastPM()
		{
			string got = bob.Got.ToString(), pm = null;
			// A match counts only when a '|' follows it, so a PM still cut mid-read is skipped;
			// the last whole one wins, and null means none.
			for(int at = got.IndexOf("$To: Bob From: Kitty $<Kitty> "); at >= 0 && got.IndexOf('|', at) > 0; at = got.IndexOf("$To: Bob From: Kitty $<Kitty> ", at + 1))
				pm = got.Substring(at, got.IndexOf('|', at) + 1 - at);
			return pm;
		}

		private void Send(string text)
		{
			Ctl<TextBox>("tbMessage").Text = text;
			Ctl<Button>("bSend").PerformClick();
		}

		/// <summary>
		/// FillipsLose and FillipsWon of a nick in data\rps.xml, zeros when it has no row.
		/// </summary>
		private static int[] Counts(string nick)
		{
			DataSet ds = new DataSet();
			// ReadSchema restores the int column types and the primary key that the casts and
			// Rows.Find depend on.
			ds.ReadXml(Path.Combine("data", "rps.xml"), XmlReadMode.ReadSchema);
			DataRow row = ds.Tables["Main"].Rows.Find(nick);
			return row == null ? new int[]{0, 0} : new int[]{(int)row["FillipsLose"], (int)row["FillipsWon"]};
		}

		/// <summary>
		/// Plays one round as Bob and checks the saved counts against the reply. Returns the
		/// winner's nick, or "draw".
		/// </summary>
		private string Round(string word, bool pm)
		{
			int[] bob0 = Counts("Bob"), kitty0 = Counts("Kitty");
			string last = LastPM();
			Say("!кнб " + word, pm);
			Until(() => LastPM() != last, bob);
			string reply = LastPM();
			// The reply spells the third word differently from the command, so the expected
			// pattern maps it.
			Assert.Matches("Kitty выкинул (камень|ножницы|бумагу), а Bob - " + (word == "бумага" ? "бумагу" : word) + "\\. ", reply);
			string winner = reply.Contains("Выиграл Bob.") ? "Bob" : reply.Contains("Выиграл Kitty.") ? "Kitty" : "draw";
			Assert.True(winner != "draw" || reply.Contains("Ничья!"), reply);
			// If Bob wins with Bob at {2,3} and Kitty at {3,2}, Bob should become {2,4} and Kitty
			// {4,2}; a draw leaves both as they were.
			int bobWon = winner == "Bob" ? 1 : 0, kittyWon = winner == "Kitty" ? 1 : 0;
			Assert.Equal(new int[]{bob0[0] + kittyWon, bob0[1] + bobWon}, Counts("Bob"));
			Assert.Equal(new int[]{kitty0[0] + bobWon, kitty0[1] + kittyWon}, Counts("Kitty"));
			return winner;
		}

		[Fact]
		public void LogInShowsHubNameLockPkAndKey()
		{
			Connect();
			Until(() => Ctl<Label>("lHubInfo").Text.Contains("Hub: StubHub"));
			// The bot logs raw hub traffic, so the lock can be taken from the log.
			string lck = Regex.Match(Log, @"\$Lock (\S+) Pk=").Groups[1].Value;
			Assert.Equal("Hub: StubHub   Lock: " + lck + "   Pk: StubHub   Key: " + Hub.Key(lck), Ctl<Label>("lHubInfo").Text);
		}

		[Fact]
		public void UserListShowsDetailsAndFollowsJoinsAndQuits()
		{
			LogIn();
			// The speed field keeps its trailing \x01 byte.
			Assert.Equal(new string[]{"Bob", "Bob desc", "LAN(T1)\x01", "Bob@example.org", "1234"}, Array.ConvertAll(new int[]{0, 1, 2, 3, 4}, i => User("Bob").SubItems[i].Text));
			Peer carol = new Peer(hub.Port, "Carol");
			Until(() => User("Carol") != null, bob, carol);
			carol.Close();
			Until(() => User("Carol") == null && User("Bob") != null, bob);
		}

		/// <summary>
		/// A hub of the test's own sends a $MyINFO before any $NickList, then a list longer than one
		/// read, then closes the connection.
		/// </summary>
		[Fact]
		public void ReadsGoOnPastAnEarlyMyINFOAndACutListUntilTheHubCloses()
		{
			// This listener plays the hub; the bot's connect has already finished at the TCP
			// level, so AcceptTcpClient returns at once.
			TcpListener fake = new TcpListener(IPAddress.Loopback, 0);
			fake.Start();
			Ctl<NumericUpDown>("nudPort").Value = ((IPEndPoint)fake.LocalEndpoint).Port;
			Ctl<Button>("bConnect").PerformClick();
			TcpClient hubSide = fake.AcceptTcpClient();
			Action<string> write = text =>
			{
				byte[] data = Encoding.Default.GetBytes(text);
				hubSide.GetStream().Write(data, 0, data.Length);
			};
			write("$MyINFO $ALL Zed Zed desc$ $LAN(T1)\x01$zed@example.org$5$|");
			Until(() => Log.Contains("Zed desc"));
			StringBuilder list = new StringBuilder("$NickList ");
			// Each entry takes 206 characters, so the list runs to about 20,600 bytes.
			for(int i = 0; i < 100; i ++) list.Append("u" + i.ToString("000") + new string('x', 200) + "$$");
			write(list + "|");
			Until(() => Ctl<ListView>("lvUsers").Items.Count > 0);
			foreach(ListViewItem item in Ctl<ListView>("lvUsers").Items)
				Assert.Matches("^u\\d{3}x{200}$", item.Text);
			hubSide.Close();
			// The closed socket should make the timer tick disconnect the bot and re-enable
			// Connect.
			Until(() => Ctl<Button>("bConnect").Enabled && Log.Contains("closed the connection: disconnected."));
			fake.Stop();
		}

		[Fact]
		public void ChatAndPMReachTheLog()
		{
			LogIn();
			Say("hello all", false);
			Until(() => Log.Contains("<Bob> hello all" + Environment.NewLine), bob);
			Say("psst", true);
			Until(() => Log.Contains("PM from Bob to Kitty: psst" + Environment.NewLine), bob);
		}

		[Fact]
		public void SendGoesPublicOrToTheSelectedUserEscaped()
		{
			LogIn();
			Send("a|b $c");
			// Public text arrives with '|' and '$' escaped as &#124; and &#36;.
			Until(() => bob.Got.ToString().Contains("<Kitty> a&#124;b &#36;c|"), bob);
			// With a list row selected, Send posts a private message to that nick.
			User("Bob").Selected = true;
			Send("just you");
			Until(() => LastPM() == "$To: Bob From: Kitty $<Kitty> just you|", bob);
		}

		[Fact]
		public void ForceMoveAndDisconnectLeaveTheHub()
		{
			LogIn();
			// The hub forwards this to Kitty as $ForceMove; the bot's disconnect then makes the
			// hub broadcast $Quit.
			bob.Send("$OpForceMove $Who:Kitty$Where:elsewhere$Msg:bye|");
			Until(() => Log.Contains("The hub moved the bot away") && Count("$Quit Kitty|") == 1, bob);
			Assert.False(Ctl<Button>("bSend").Enabled);
			Reconnect();
			Ctl<Button>("bDisconnect").PerformClick();
			// The second $Quit comes from the manual disconnect.
			Until(() => Count("$Quit Kitty|") == 2, bob);
		}

		[Fact]
		public void NoHubOnThePortSaysSoAndPollsNothing()
		{
			// With nothing listening, Connect returns false and SetConnected never runs, so the
			// timer stays off.
			hub.Stop();
			Connect();
			Assert.Contains("Could not connect to localhost:" + hub.Port, Log);
			Assert.True(Ctl<Button>("bConnect").Enabled);
			Assert.False(Ctl<Button>("bDisconnect").Enabled);
		}

		[Fact]
		public void HelpComesByPMAndOtherLinesGetNoAnswer()
		{
			LogIn();
			Say("!кнб прыжок", false);
			Until(() => Log.Contains("<Bob> !кнб прыжок"), bob);
			Say("was !кнб камень fun?", false);
			Until(() => Log.Contains("<Bob> was"), bob);
			Say("!кнб справка", false);
			Until(() => LastPM() != null, bob);
			Assert.Contains("!кнб статистика", LastPM());
			// A single "$To: Bob" in all of Bob's traffic shows the first two lines got no answer.
			Assert.Equal(1, Count("$To: Bob"));
		}

		[Fact]
		public void RoundByPublicChatIsAnsweredByPMAndSaved()
		{
			LogIn();
			Round("камень", false);
			Assert.Contains("<Name>Bob</Name>", File.ReadAllText(Path.Combine("data", "rps.xml")));
		}

		[Fact]
		public void EachOutcomeMovesTheCountsAsItsReplySays()
		{
			// A file first written under another nick.
			new Kitty("Tom");
			LogIn();
			string[] words = {"камень", "ножницы", "бумага"};
			HashSet<string> seen = new HashSet<string>();
			// Words rotate until a win, a loss and a draw have all appeared, with at most 45
			// rounds.
			for(int i = 0; i < 45 && seen.Count < 3; i ++)
				seen.Add(Round(words[i % 3], true));
			Assert.Equal(3, seen.Count);
		}

		[Fact]
		public void StatisticsListTheTopTenAlignedAfterARestart()
		{
			LogIn();
			Round("ножницы", false);
			Ctl<Button>("bDisconnect").PerformClick();
			DataSet ds = new DataSet();
			ds.ReadXml(Path.Combine("data", "rps.xml"), XmlReadMode.ReadSchema);
			for(int i = 1; i <= 12; i ++)
				ds.Tables["Main"].Rows.Add("P" + i.ToString("00"), 1, i);
			ds.WriteXml(Path.Combine("data", "rps.xml"), XmlWriteMode.WriteSchema);
			// Connecting builds a new Kitty, so the statistics come from the file just written.
			Reconnect();
			Say("!кнб статистика", true);
			Until(() => LastPM() != null && LastPM().Contains("Поставил"), bob);
			string[] lines = LastPM().Split('\n');
			int head = Array.FindIndex(lines, l => l.Contains("Поставил"));
			for(int i = 0; i < 10; i ++)
			{
				// The lazy name group stops before the underscore padding that lines up each
				// number.
				Match m = Regex.Match(lines[head + 1 + i], @"^      (\w+?)_+(\d+)_+(\d+)$");
				Assert.Equal("P" + (12 - i).ToString("00"), m.Groups[1].Value);
				// Each number must start in the column of its header word.
				Assert.Equal(lines[head].IndexOf("Получил"), m.Groups[2].Index);
				Assert.Equal(lines[head].IndexOf("Поставил"), m.Groups[3].Index);
				Assert.Equal((12 - i).ToString(), m.Groups[3].Value);
			}
			// A last round checks that the file still updates after the outside edit.
			Round("бумага", false);
		}
	}
}
