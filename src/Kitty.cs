/*
 * Extends the hub bot with a rock-paper-scissors game played through "!кнб" chat commands. The
 * constructor loads or creates the score table in data\rps.xml and makes sure the bot's own row
 * and the computed Percent column exist. SpecificParse reads a command from any public or private
 * message and plays a round against a random choice. It then updates the winner's and loser's
 * counters and saves the file after every round. Help, round results and the top-ten table are
 * sent only as private messages.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Data;

namespace DCBot
{
	class Kitty : DCBot
	{
		/// <summary>
		/// Score table Main: Name is the primary key, FillipsLose counts fillips taken and
		/// FillipsWon counts fillips given, matching the statistics headers.
		/// </summary>
		private DataSet dsRPS;

		public Kitty(string botname)
		{
			this.botName = botname;

			// Does nothing if the folder already exists.
			Directory.CreateDirectory("data");
			// Under Mono, MONO_IOMAP maps the backslash when a file is opened but not in
			// File.Exists, so the check builds the path with the system's separator.
			if(File.Exists(Path.Combine("data", "rps.xml")))
			{
				dsRPS = new DataSet();
				// ReadSchema restores the column types and the primary key, which Rows.Find below
				// needs.
				dsRPS.ReadXml(@"data\rps.xml", XmlReadMode.ReadSchema);
			}
			else
			{
				dsRPS = new DataSet("RPS");
				DataTable dtMain = dsRPS.Tables.Add("Main");
				DataColumn col_Name = dtMain.Columns.Add("Name", typeof(string));
				dtMain.Columns.Add("FillipsLose", typeof(int));
				dtMain.Columns.Add("FillipsWon", typeof(int));
				dtMain.PrimaryKey = new DataColumn[]{col_Name};
				DataRow newRow = dtMain.NewRow();
				newRow["Name"] = botName;
				newRow["FillipsLose"] = 0;
				newRow["FillipsWon"] = 0;
				dtMain.Rows.Add(newRow);
				dsRPS.WriteXml(@"data\rps.xml", XmlWriteMode.WriteSchema);
			}
			// A file written under another nick has no row for this one yet.
			if(dsRPS.Tables["Main"].Rows.Find(botName) == null)
				dsRPS.Tables["Main"].Rows.Add(botName, 0, 0);
			// Percent is a computed column. A file written after a round already holds it, with its
			// expression. Example: 3 won and 4 lost gives 75. With 0 lost it is 0.
			if(!dsRPS.Tables["Main"].Columns.Contains("Percent"))
				dsRPS.Tables["Main"].Columns.Add("Percent", typeof(double));
			// Set every time, whether the column was loaded from the file or just added.
			dsRPS.Tables["Main"].Columns["Percent"].Expression = "IIF(FillipsLose=0, 0, FillipsWon*100/FillipsLose)";
		}

		protected override void SpecificParse(string nick, string message, bool pm)
		{
			// "!кнб" must open the message, case-insensitively, followed by whitespace and one
			// word without spaces. ToLower then lets "!КНБ Камень" match the lowercase commands.
			// Any other word gets no reply.
			Regex rRPS = new Regex(@"(?i)^!кнб\s(?<command>[!-я]+)\s*");
			Match mRPS = rRPS.Match(message);
			if(mRPS.Success)
			{
				string command = mRPS.Groups[1].Value.ToLower();
				if(command == "справка")
				{
					SendPrivateMessage(nick,
@"
>>>|||||| Камень, ножницы, бумага ||||||<<<

Игроки считают вместе вслух «Камень… Ножницы… Бумага… Раз… Два… Три», одновременно качая кулаками. На счёт «Три» они одновременно показывают при помощи руки один их трёх знаков: камень, ножницы или бумагу.
Победитель определяется по следующим правилам:
   *Камень побеждает ножницы
   *Ножницы побеждают бумагу
   *Бумага побеждает камень
Если игроки показали одинаковый знак, то засчитывается ничья.

Игра ведется на щелбаны. За каждый проигрыш игрок или робот получает один щелчок по лбу.
Доступные команды:
   !кнб справка
   !кнб статистика
   !кнб камень
   !кнб ножницы
   !кнб бумага");
				}
				else if(command == "камень" || command == "ножницы" || command == "бумага")
				{
					// Quotes are doubled for the Select filter syntax: O'Neil gives Name =
					// 'O''Neil'. The insert below and the constructor's check make both rows
					// exist, so the [0] lookups in every branch find a row.
					string nickFilter = "Name = '" + nick.Replace("'", "''") + "'";
					string botFilter = "Name = '" + botName.Replace("'", "''") + "'";
					if(dsRPS.Tables["Main"].Select(nickFilter).Length == 0)
					{
						DataRow newRow = dsRPS.Tables["Main"].NewRow();
						newRow["Name"] = nick;
						newRow["FillipsLose"] = 0;
						newRow["FillipsWon"] = 0;
						dsRPS.Tables["Main"].Rows.Add(newRow);
					}
					string bc, nc;
					bc = nc = string.Empty;
					// Next(1, 4) yields 1, 2 or 3, because the upper bound is exclusive.
					Random rand = new Random();
					switch(rand.Next(1, 4))
					{
					case 1:
						bc = "камень";
						break;
					case 2:
						bc = "ножницы";
						break;
					case 3:
						bc = "бумагу";
						break;
					}
					nc = command;
					// The reply uses the accusative "бумагу", and the bot's choice uses the same
					// form, so the comparisons below compare like with like.
					if(command == "бумага") nc = "бумагу";
					string replyMessage = "Камень.. Ножницы.. Бумага.. Раз.. Два.. Три! " + botName + " выкинул " + bc + ", а " + nick + " - " + nc + ". ";
					// Equal choices are a draw and change no counts. In each of the other six
					// cases the winner's FillipsWon and the loser's FillipsLose both go up by one,
					// one change on the player's row and one on the bot's.
					if(bc == "камень" && nc == "камень" || bc == "ножницы" && nc == "ножницы" || bc == "бумагу" && nc == "бумагу")
					{
						replyMessage += "Ничья! Никто не получит по лбу.";
					}
					else if(nc == "камень" && bc == "ножницы")
					{
						replyMessage += "Камень затупил ножницы! Выиграл " + nick + ". " + botName + " получает по лбу! Клааацц!!!";
						int fW = (int)dsRPS.Tables["Main"].Select(nickFilter)[0]["FillipsWon"];
						dsRPS.Tables["Main"].Select(nickFilter)[0]["FillipsWon"] = fW + 1;
						int fL = (int)dsRPS.Tables["Main"].Select(botFilter)[0]["FillipsLose"];
						dsRPS.Tables["Main"].Select(botFilter)[0]["FillipsLose"] = fL + 1;
					}
					else if(nc == "ножницы" && bc == "бумагу")
					{
						replyMessage += "Ножницы разрезали бумагу! Выиграл " + nick + ". " + botName + " получает по лбу! Щееллкк!!!";
						int fW = (int)dsRPS.Tables["Main"].Select(nickFilter)[0]["FillipsWon"];
						dsRPS.Tables["Main"].Select(nickFilter)[0]["FillipsWon"] = fW + 1;
						int fL = (int)dsRPS.Tables["Main"].Select(botFilter)[0]["FillipsLose"];
						dsRPS.Tables["Main"].Select(botFilter)[0]["FillipsLose"] = fL + 1;
					}
					else if(nc == "бумагу" && bc == "камень")
					{
						replyMessage += "Бумага накрыла камень! Выиграл " + nick + ". " + botName + " получает по лбу! Хряяссьь!!!";
						int fW = (int)dsRPS.Tables["Main"].Select(nickFilter)[0]["FillipsWon"];
						dsRPS.Tables["Main"].Select(nickFilter)[0]["FillipsWon"] = fW + 1;
						int fL = (int)dsRPS.Tables["Main"].Select(botFilter)[0]["FillipsLose"];
						dsRPS.Tables["Main"].Select(botFilter)[0]["FillipsLose"] = fL + 1;
					}
					else if(nc == "ножницы" && bc == "камень")
					{
						replyMessage += "Ножницы затупились об камень! Выиграл " + botName + ". " + nick + " получает по лбу! Дззинньь!!!";
						int fL = (int)dsRPS.Tables["Main"].Select(nickFilter)[0]["FillipsLose"];
						dsRPS.Tables["Main"].Select(nickFilter)[0]["FillipsLose"] = fL + 1;
						int fW = (int)dsRPS.Tables["Main"].Select(botFilter)[0]["FillipsWon"];
						dsRPS.Tables["Main"].Select(botFilter)[0]["FillipsWon"] = fW + 1;
					}
					else if(nc == "камень" && bc == "бумагу")
					{
						replyMessage += "Камень накрыла бумага! Выиграл " + botName + ". " + nick + " получает по лбу! Хряякксс!!!";
						int fL = (int)dsRPS.Tables["Main"].Select(nickFilter)[0]["FillipsLose"];
						dsRPS.Tables["Main"].Select(nickFilter)[0]["FillipsLose"] = fL + 1;
						int fW = (int)dsRPS.Tables["Main"].Select(botFilter)[0]["FillipsWon"];
						dsRPS.Tables["Main"].Select(botFilter)[0]["FillipsWon"] = fW + 1;
					}
					else if(nc == "бумагу" && bc == "ножницы")
					{
						replyMessage += "Бумага рассечена ножницами! Выиграл " + botName + ". " + nick + " получает по лбу! Сттууккк!!!";
						int fL = (int)dsRPS.Tables["Main"].Select(nickFilter)[0]["FillipsLose"];
						dsRPS.Tables["Main"].Select(nickFilter)[0]["FillipsLose"] = fL + 1;
						int fW = (int)dsRPS.Tables["Main"].Select(botFilter)[0]["FillipsWon"];
						dsRPS.Tables["Main"].Select(botFilter)[0]["FillipsWon"] = fW + 1;
					}
					// Saved after every round, draws included, together with the schema, so the
					// key and the Percent column survive a restart.
					dsRPS.WriteXml(@"data\rps.xml", XmlWriteMode.WriteSchema);
					SendPrivateMessage(nick, replyMessage);
				}
				else if(command == "статистика")
				{
					string replyMessage = @"
>>>> Статистика игры ""Камень, ножницы, бумага""
||||||||>>>>>>> Топ 10 игроков

";
					// Sorts by Percent in descending order, then takes at most the first ten rows.
					DataRow[] drs = dsRPS.Tables["Main"].Select("", "Percent DESC");
					replyMessage += @"      Имя________________Получил щелбанов______Поставил щелбанов
";
					// Each line holds the name padded with '_' to the first header column, then
					// the taken count padded to the second, then the given count.
					for(int i = 0; i < (drs.Length < 10 ? drs.Length : 10); i ++)
					{
						replyMessage += "      " + drs[i]["Name"];
						// Pads the name to the header column width. Names longer than the header get
						// no padding.
						for(int j = 0; j < ("Имя________________".Length - ((string)drs[i]["Name"]).Length); j ++)
							replyMessage += "_";
						replyMessage += drs[i]["FillipsLose"];
						// Example: a one-digit taken count gets one underscore fewer than the
						// length of this header.
						for(int j = 0; j < ("Получил щелбанов______".Length - drs[i]["FillipsLose"].ToString().Length); j ++)
							replyMessage += "_";
						replyMessage += drs[i]["FillipsWon"];
						replyMessage += @"
";
					}
					SendPrivateMessage(nick, replyMessage);
				}
			}
		}
	}
}
