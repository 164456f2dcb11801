/*
 * Static helpers that delete, move and copy files and folders, build a SQL script from stored
 * objects and their SYS_LISTE rows, print files named by a query, and load XML, tab-separated text
 * or JSON into SQL tables through General.Pold. Failures are reported through General.MessageView
 * instead of being thrown. The XML import walks each document recursively with XmlToTableScrut,
 * which fills the shared static drXml row and commits it to a DataTable that XmlToTable creates;
 * XmlToTable clears drXml once the table is written. The XML and JSON imports both end in
 * CreateSQLTable, which drops and recreates the target table and inserts it row by row.
 */
using System.Data;
using System.Diagnostics;
using System.Globalization;
using Newtonsoft.Json;
// ReSharper disable UseStringInterpolationWhenPossible

namespace PridaRen;

public class StandardFunctions
{
	/// <summary>
	/// Supprime un fichier ou contenu d un répertoire suivant les caractères (*.*) utilisés
	/// </summary>
	/// <param name="source">nom du fichier</param>
	/// <param name="alert">si true alors message d erreur</param>
	public static void DeleteFile(string source, bool alert)
	{
		// The outer catch silently swallows errors outside the per-file handlers, such as a
		// missing folder for the mask.
		try
		{
			// A mask loses its last four characters, so "C:\tmp\*.*" becomes "C:\tmp" and every
			// file directly in that folder is deleted; subfolders are left alone.
			if (source.EndsWith("*.*"))
			{
				foreach (string f in Directory.GetFiles(source.Substring(0, source.Length - 4), "*.*"))
				{
					try
					{
						File.Delete(f);
					}
					catch (Exception ex)
					{
						// Per-file failures are reported whatever alert says, and the loop goes on
						// with the next file.
						General.MessageView(ex.Message, "StandardFunctions_DeleteFile", 0, General.TypeMessage.Normal);
					}
				}
			}
			else
			{
				try
				{
					File.Delete(source);
				}
				catch (Exception ex)
				{
					if (alert)
						General.MessageView(ex.Message, "StandardFunctions_DeleteFile", 0, General.TypeMessage.Normal);
				}
			}
		}
		catch
		{
			// ignored
		}
	}

	public static void MoveDirectory(string source, string destination, bool alert)
	{
		try
		{
			Directory.Move(source, destination);
		}
		catch (Exception ex)
		{
			if (alert) General.MessageView(ex.Message, "StandardFunctions_MoveDirectory", 0, General.TypeMessage.Normal);
		}
	}

	public static void CopyDirectory(string source, string destination, bool alert)
	{
		try
		{
			// The destination is removed completely first, so files there that are not in source
			// are lost.
			if (Directory.Exists(destination))
				Directory.Delete(destination, true);
			Directory.CreateDirectory(destination);

			foreach (string file in Directory.GetFiles(source, "*.*", SearchOption.AllDirectories))
			{
				// Target paths are built by text substitution: with source "C:\a" and destination
				// "D:\b", "C:\a\sub\x.txt" maps to "D:\b\sub\x.txt". Only files are enumerated, so
				// empty subfolders are not recreated.
				string newFile = file.Replace(source, destination);
				Directory.CreateDirectory(Path.GetDirectoryName(newFile) ?? "");
				File.Copy(file, newFile, true);
			}
		}
		catch (Exception ex)
		{
			if (alert)
				General.MessageView(ex.Message, "StandardFunctions_CopyDirectory", 0, General.TypeMessage.Normal);
		}
	}

	public static string GetFlashProcedure(PolyData pold, string[] procedures)
	{
		try
		{
			// For each non-empty name the script holds the object's text from GetContentObject, an
			// INSERT of the name into SYS_LISTE_ET and, when SYS_LISTE has matching rows, one
			// INSERT SYS_LISTE fed by SELECT ... UNION ALL; each block is closed by GO.
			string text = "";
			foreach (string procedure in procedures)
			{
				if (procedure == "") continue;
				text += $"------- Procédure {procedure} -------------\r\n{pold.GetContentObject(procedure)}\r\nGO\r\n";
				// Quotes are doubled for SQL literals, so a'b becomes a''b.
				string sProcedure = procedure.Replace("'", "''");
				text = text + "INSERT SYS_LISTE_ET(SYS_LISTE_ET) \r\nSELECT '" + sProcedure + "'";
				text += "\r\nGO\r\n";

				DataTable? dt = pold.GetDataQuery("SELECT * FROM SYS_LISTE WHERE SYS_LISTE = '" + sProcedure + "'", "",
					false, false, false, null, 30000, false, false);
				if (dt == null || dt.Rows.Count == 0) continue;

				text += "INSERT SYS_LISTE(";
				foreach (DataColumn dc in dt.Columns)
					text = text + "[" + dc.ColumnName + "],";
				text = text.Substring(0, text.Length - 1) + ")\r\n";
				foreach (DataRow dr in dt.Rows)
				{
					text += "SELECT ";
					foreach (DataColumn dc in dt.Columns)
					{
						// Values are compared as text: DBNull and empty strings both become NULL,
						// strings are quoted with doubled quotes, dates use yyyy-MM-dd HH:mm:ss
						// and booleans become 1 or 0.
						var c = $"{dr[dc.ColumnName]}";
						if (c == "")
							text += "NULL";
						else if (dc.DataType == typeof(string))
							text = text + "'" + c.Replace("'", "''") + "'";
						else if (dc.DataType == typeof(DateTime))
							text += $"'{dr[dc.ColumnName]:yyyy-MM-dd HH:mm:ss}'";
						else if (dc.DataType == typeof(bool))
							text += c == "True" ? "1" : "0";
						else
						{
							// The invariant culture keeps 1.5 written with a dot whatever the
							// current culture.
							text += Convert.ToString(dr[dc.ColumnName], CultureInfo.InvariantCulture);
						}

						text += ", ";
					}

					// Removes the final ", " and adds the row separator, so "SELECT 'a', 1, "
					// becomes "SELECT 'a', 1" followed by UNION ALL.
					text = text.Substring(0, text.Length - 2) + "\r\nUNION ALL\r\n";
				}

				// Strips the trailing "\r\nUNION ALL\r\n" (13 characters) left after the last row.
				text = text.Substring(0, text.Length - 13) + "\r\nGO\r\n";
			}

			return text;
		}
		catch (Exception ex)
		{
			// Any failure gives an empty script rather than a partial one.
			General.MessageView(ex.Message, "StandardFunctions_GetFlashProcedure", 0, General.TypeMessage.Normal);
		}

		return "";
	}

	public static void PrintDocFromSQLString(PolyData pold, string sql)
	{
		// Each row's first column is a file path or, when no such file exists, a folder plus mask.
		DataTable? dtPrint = pold.GetDataQuery(sql, "", false, false, false, null, 30000, false, false);
		if (dtPrint == null) return;

		foreach (DataRow dr in dtPrint.Rows)
		{
			string fileName = $"{dr[0]}";
			if (!File.Exists(fileName))
			{
				// When the file is missing, its file name part is taken as a mask; only a mask that
				// begins with '*' is expanded within its folder.
				string fileMask = Path.GetFileName(fileName);
				if (fileMask.StartsWith('*'))
				{
					string directory = Path.GetDirectoryName(fileName) ?? "";
					if (Directory.Exists(directory))
					{
						string[] files = Directory.GetFiles(directory, fileMask);
						foreach (string fichier in files)
							PrintFile(fichier, "");
					}
				}
				else
				{
					General.MessageView(
						"Attention, le fichier " + fileName +
						" n'existe pas, vous ne pouvez l'imprimer",
						"Séquoia PR", 0, General.TypeMessage.Error);
				}
			}
			else PrintFile(fileName, "");
		}
	}

	// ReSharper disable once UnusedParameter.Local
	static void PrintFile(string fileName, string printerName)
	{
		// Printing runs on a thread-pool task, so the caller returns at once; the task itself
		// waits for the print process to end.
		Task.Run(() =>
		{
			#pragma warning disable CA1416
			try
			{
				var p = Process.Start(new ProcessStartInfo
				{
					CreateNoWindow = true,
					UseShellExecute = true,
					FileName = "print",
					ArgumentList = { fileName }
				});
				if (p != null)
				{
					p.WaitForExit();
				}
			}
			catch (Exception ex)
			{
				General.MessageView(ex.Message, "StandardFunctions_PrintFile", 0, General.TypeMessage.Normal);
			}
		});
	}

	public static void XmlToTable(string fileNameOrContent, string tableName)
	{
		if (fileNameOrContent == "") return;

		if (tableName == "")
		{
			General.MessageView("Vous devez donner un nom de table de destination à votre import", "XmlToTable", 0,
				General.TypeMessage.Error);
			return;
		}

		// Every table starts with an auto-numbered int column ID__<table> seeded at 1; the other
		// columns are added while the XML is walked.
		DataTable dt = new DataTable(tableName);
		DataColumn dc = dt.Columns.Add("ID__" + tableName, typeof(int));
		dc.AutoIncrement = true;
		dc.AutoIncrementSeed = 1;
		string content;
		// Content beginning with '<' is inline XML, split into documents on a marker character;
		// anything else is a ';'-separated list of paths. All documents feed the same DataTable.
		foreach (string fichier in fileNameOrContent.Split(fileNameOrContent.StartsWith('<') ? "Ð" : ";"))
		{
			if (fichier.StartsWith('<'))
				content = fichier;
			else
			{
				// A missing file or a malformed document stops the import before any table is
				// written.
				if (File.Exists(fichier) == false)
				{
					General.MessageView("Le fichier " + fichier + ", n'existe pas.", "XmlToTable", 0,
						General.TypeMessage.Normal);
					return;
				}

				content = File.ReadAllText(fichier);
			}

			// With no resolver, external DTDs and entities are not fetched while loading.
			var xml = new System.Xml.XmlDocument { XmlResolver = null };
			try
			{
				xml.LoadXml(content);
			}
			catch (Exception ex)
			{
				General.MessageView("Contenu Incorrect " + ex.Message, "XmlToTable", 0, General.TypeMessage.Error);
				return;
			}

			foreach (System.Xml.XmlNode? elt in xml.ChildNodes)
			{
				if (elt?.GetType() == typeof(System.Xml.XmlElement)) XmlToTableScrut(elt, dt);
			}

			// Commits the row still pending after a document and starts a fresh one for the next.
			if (drXml != null) dt.Rows.Add(drXml);
			drXml = dt.NewRow();
		}

		CreateSQLTable(tableName, dt);
		// Cleared so the next import does not start with a leftover row.
		drXml = null;
	}

	private static void CreateSQLTable(string tableName, DataTable dt)
	{
		// The table is dropped and recreated with every column as Nvarchar(MAX), so all values are
		// stored as text.
		string quotedTable = QuoteName(tableName);
		General.Pold.ExecuteQuery("DROP TABLE " + quotedTable, false);
		string sChamp = "CREATE TABLE " + quotedTable + "(";
		string sValeur = "INSERT " + quotedTable + "(";

		foreach (DataColumn dtc in dt.Columns)
		{
			sChamp = sChamp + "[" + dtc.ColumnName.Replace("]", "]]") + "] Nvarchar(MAX),";
			sValeur = sValeur + "[" + dtc.ColumnName.Replace("]", "]]") + "],";
		}

		sChamp = sChamp.Substring(0, sChamp.Length - 1) + ")";
		sValeur = sValeur.Substring(0, sValeur.Length - 1) + ")" + "\r\n";
		General.Pold.ExecuteQuery(sChamp, false);
		// One INSERT per row, sorted on the first column, for example INSERT [T]([ID__T],[a])
		// followed by SELECT '1','x'.
		foreach (DataRow dr in dt.Select("", dt.Columns[0].ColumnName))
		{
			sChamp = "SELECT ";
			foreach (DataColumn? dtc in dt.Columns)
			{
					sChamp += dr[dtc.ColumnName] == DBNull.Value ? "NULL," : "'" + dr[dtc.ColumnName]?.ToString()?.Replace("'","''") + "',";
			}

			sChamp = sChamp.Substring(0, sChamp.Length - 1);
			General.Pold.ExecuteQuery(sValeur + sChamp, false);
		}
	}

	private static string QuoteName(string name)
	{
		// Brackets a name and doubles any ']' inside it, so a]b becomes [a]]b].
		return "[" + name.Replace("]", "]]") + "]";
	}

	/// <summary>
	/// Row being filled during the XML walk; shared by XmlToTable and every recursive
	/// XmlToTableScrut call, and null between imports.
	/// </summary>
	private static DataRow? drXml;

	/// <summary>
	/// Writes an element's text into the column of its name when that column exists, adds
	/// elementName_attributeName columns for attributes, and recurses into child elements, giving
	/// each leaf child a column first. A next sibling with the same name marks a repeated record:
	/// the row is committed and a new one is prefilled from it up to the column named by
	/// GetFirstColumnOf.
	/// </summary>
	private static void XmlToTableScrut(System.Xml.XmlNode elt, DataTable dt)
	{
		if (drXml == null) drXml = dt.NewRow();
		if (dt.Columns.Contains(elt.Name) == true) drXml[elt.Name] = elt.InnerText;
		if (elt.Attributes?.Count > 0)
		{
			foreach (System.Xml.XmlAttribute atr in elt.Attributes)
			{
				if (!dt.Columns.Contains(elt.Name + "_" + atr.Name))
					dt.Columns.Add(elt.Name + "_" + atr.Name);
				drXml[elt.Name + "_" + atr.Name] = atr.Value;
			}
		}

		if (!EltContainsChild((System.Xml.XmlElement)elt)) return;
		foreach (System.Xml.XmlNode i in elt.ChildNodes)
		{
			if (i.GetType() == typeof(System.Xml.XmlElement))
			{
				if (!EltContainsChild((System.Xml.XmlElement)i) && !dt.Columns.Contains(i.Name)) dt.Columns.Add(i.Name);
				XmlToTableScrut(i, dt);
			}
		}

		// For <r><h>1</h><i><v>a</v></i><i><v>b</v></i></r>, the first i commits h=1,v=a and the
		// new row copies h and v, stopping at v; the second i overwrites v with b, and XmlToTable
		// adds h=1,v=b.
		if (elt.NextSibling?.Name == elt.Name)
		{
			dt.Rows.Add(drXml);
			drXml = dt.NewRow();
			string? fColumn = GetFirstColumnOf((System.Xml.XmlElement)elt);
			foreach (DataColumn dc in dt.Columns)
			{
				// Skipped so the new row keeps the ID it got from NewRow.
				if (dc.ColumnName == "ID__" + dt.TableName) continue;
				drXml[dc.ColumnName] = dt.Rows[^1][dc];
				if (dc.ColumnName == fColumn) break;
			}
		}
	}

	/// <summary>
	/// Follows the first child element down to a leaf and returns that leaf's name, or the
	/// element's own name when it has no child element.
	/// </summary>
	private static string? GetFirstColumnOf(System.Xml.XmlElement elt)
	{
		foreach (System.Xml.XmlNode c in elt.ChildNodes)
		{
			if (c.GetType() == typeof(System.Xml.XmlElement))
				return GetFirstColumnOf((System.Xml.XmlElement)c);
		}

		return elt.Name;
	}

	/// <summary>
	/// Text, comments and other non-element nodes do not count as children.
	/// </summary>
	private static bool EltContainsChild(System.Xml.XmlElement elt)
	{
		foreach (System.Xml.XmlNode c in elt.ChildNodes)
		{
			if (c.GetType() == typeof(System.Xml.XmlElement)) return true;
		}

		return false;
	}

	public static void XlsToTable(string fileName, string tableName, string separator)
		// ReSharper disable once InconsistentNaming
	{
		if (fileName == "" || tableName == "") return;
		string contenu;
		// When no file by that name exists, the argument is taken as the data itself.
		if (File.Exists(fileName))
			contenu = File.ReadAllText(fileName);
		else contenu = fileName;

		string[] lignes = contenu.Split(separator);

		if (lignes.Length == 0) return;

		// The table is looked up in sysobjects by name, and a null count counts as 0.
		if ((int)(General.Pold.GetDataScalar($"SELECT COUNT(*) FROM dbo.sysobjects WHERE NAME = '{tableName.Replace("'", "''")}'",
			    false, false, 30000) ?? 0) == 0)
		{
			// Any answer other than Yes ends the import.
			if (General.MessageView("Attention, la table " + tableName + " n'existe pas.\nVoulez-vous la créer ?",
				    "XlsToTable", 0, General.TypeMessage.YesNoCancel) == General.MessageResponse.Yes)
			{
				General.Pold.ExecuteQuery("DROP TABLE " + QuoteName(tableName), false);
			}
			else return;
		}

		// Rows are split on the separator argument, fields on tabs.
		General.Pold.CreateTableFromDatas(tableName, contenu, separator, "\t");
	}

	public static void JsonToTable(string fileNameOrContent, string tableName)
	{
		if (fileNameOrContent == "") return;

		if (tableName == "")
		{
			General.MessageView("Vous devez donner un nom de table de destination à votre import", "JsonToTable", 0,
				General.TypeMessage.Error);
			return;
		}

		string content;
		// As with XML, content that starts with '[' or '{' is inline, otherwise the value is a
		// ';'-separated list of paths. Every file recreates the same table, so only the last one
		// remains.
		foreach (string fichier in fileNameOrContent.Split(fileNameOrContent.StartsWith('{') || fileNameOrContent.StartsWith('[') ? "Ð" : ";"))
		{
			if (fichier.StartsWith('{') || fichier.StartsWith('['))
				content = fichier;
			else
			{
				if (File.Exists(fichier) == false)
				{
					General.MessageView("Le fichier " + fichier + ", n'existe pas.", "XmlToTable", 0,
						General.TypeMessage.Normal);
					// A missing file stops the loop, and the table written from earlier entries
					// stays.
					break;
				}

				content = File.ReadAllText(fichier);
			}

			try
			{
				// The content must deserialize to a DataTable, such as an array of objects with
				// one property per column.
				var dt = JsonConvert.DeserializeObject<DataTable>(content);
				if (dt != null) CreateSQLTable(tableName, dt);
			}
			catch (Exception ex)
			{
				General.MessageView("Contenu Incorrect " + ex.Message, "JsonToTable", 0, General.TypeMessage.Error);
				break;
			}
		}
	}
}
