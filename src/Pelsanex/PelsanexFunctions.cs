/*
 * Supports an XML-configured data grid: it builds new rows, validates and saves edited cell
 * values, deletes rows, copies and pastes cells, and turns filter settings into filter strings.
 * ValueValidate is the main edit path. It reshapes the typed value using attributes of the cell's
 * XmlElement (upper, format, formattext, testvalue, beforevalidation), writes it into the DataRow,
 * and attaches a detached row to its table. When the table carries a "TableMain" extended
 * property, it then calls SaveInDataBase, which pushes the row's previous ItemArray onto the
 * static Undo dictionary keyed by grid id; UndoRedoValueValidate later moves those snapshots
 * between Undo and Redo. SetPelsanexPZ and SetPolyMenuPZ write condensed XML into an XML_PZ
 * column, and SetPolyMenuPZ shares the static icons dictionary with SetPolyAction so identical
 * images are stored once. All static state here (current grid, undo/redo lists, icons,
 * General.DtCopy) is shared by every caller in the process.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using Microsoft.Data.SqlClient;
using PridaRen.Appli;
using PridaRen.Interfaces;
using static PridaRen.General;
using Image = System.Drawing.Image;

namespace PridaRen.Pelsanex
{
	/// <summary>
	/// Functions for Pelsanex objects
	/// </summary>
	public static class PelsanexFunctions
	{
		/// <summary>
		/// Grid refreshed through CurrentPelsanex after a multi-row edit in ValueValidate and after
		/// DragDropRow; when it is null, those refreshes are skipped.
		/// </summary>
		private static IPelsanex currentPelsanex;
		/// <summary>
		/// Icon cache for one SetPolyMenuPZ run: reset at its start and filled by SetPolyAction.
		/// Keys are the dictionary count at insertion ("0", "1", ...) and values are base64 PNG
		/// text.
		/// </summary>
		private static Dictionary<string, string> icons;
		/// <summary>
		/// Per grid id, a list used as a stack whose last entry is the most recent change; each
		/// entry holds a row and its whole ItemArray from before the save.
		/// </summary>
		private static Dictionary<string, List<UndoRedo>> undo = new Dictionary<string, List<UndoRedo>>();
		/// <summary>
		/// Filled only by UndoRedoValueValidate when an undo is applied, so a redo can put back the
		/// value that was undone.
		/// </summary>
		private static Dictionary<string, List<UndoRedo>> redo = new Dictionary<string, List<UndoRedo>>();
		/// <summary>
		/// Raised when the UTILISATEUR_SEQUOIA box of a TIERS row is checked; the handler may
		/// change OnValueValidate.NewValue, and ValueValidate writes that value into the row.
		/// </summary>
		public static event EventHandler<OnValueValidate> CallCreateUSer;
		/// <summary>
		/// Raised at the end of ValueValidate when the edited line still has mandatory configurable
		/// values left null.
		/// </summary>
		public static event EventHandler<PridaRen.Appli.App.Configurateur_InitValue> CallConfigurateur;
		public static IPelsanex CurrentPelsanex { get => currentPelsanex; set => currentPelsanex = value; }

		/// <summary>
		/// Create a new DataRow with links und with defaultvalue of cell or column element
		/// </summary>
		/// <param name="dt">Datatable for the row to be created</param>
		/// <param name="elt">Xml element for defaultvalue attribut</param>
		/// <param name="baseCopy">DataRow to be cloned as creation base</param>
		/// <param name="parentDr">Parent to create link</param>
		/// <param name="links">field1¶field2¦field3¶field4 link between parentRow and new DataRow</param>
		/// <param name="rDatas">all datarow</param>
		/// <returns></returns>
		public static DataRow GetNewDataRow(DataTable dt, XmlElement elt, DataRow baseCopy, DataRow parentDr, string links, List<DataRow> rDatas)
		{
			// A null table yields a null row; PasteDatasFromDtCopy tests for that before adding.
			if (dt == null) return null;
			// NewRow returns a Detached row holding column defaults; it is not added here, and
			// ValueValidate or PasteDatasFromDtCopy adds it later.
			DataRow dr = dt.NewRow();

			// Clé primaire guid
			foreach (DataColumn c in dt.Columns)
			{
				// Guid columns still empty after defaults get a new Guid when they are
				// non-nullable, and the NOMENCLATURE column always does, so a key exists before
				// any copy or link.
				if (dr[c.ColumnName] == DBNull.Value && c.DataType == typeof(Guid))
				{
					if (!c.AllowDBNull || c.ColumnName == "NOMENCLATURE")
						dr[c.ColumnName] = Guid.NewGuid();
				}
			}

			// Copie du datarow
			if (baseCopy != null)
			{
				foreach (DataColumn c in dt.Columns)
				{
					// Unique columns are not copied, so the clone cannot duplicate a key; the
					// TableStructure table is the exception. A column is copied only if it also
					// exists in the source row's table.
					if ((!c.Unique || dt.TableName == "TableStructure") && baseCopy.Table.Columns.Contains(c.ColumnName))
					{
						if (dt.TableName == "BESOIN")
						{
							// For BESOIN, ID_PARENT and CLE keep the new row's own values;
							// PasteDatasFromDtCopy then sets ID_PARENT from the current record.
							if (c.ColumnName != "ID_PARENT" && c.ColumnName != "CLE")
								dr[c.ColumnName] = baseCopy[c.ColumnName];
						}
						else
							dr[c.ColumnName] = baseCopy[c.ColumnName];
						// Audit columns are reset after the copy so the clone looks freshly
						// created: creation date and creator become the current ones, and the
						// modification columns are cleared. This applies only to columns that
						// passed the copy test above.
						if (c.ColumnName == "DATE_CREATION")
							dr[c.ColumnName] = Pold.GetDate();
						else if (c.ColumnName == "CREATEUR")
							dr[c.ColumnName] = Pold.Username;
						else if (c.ColumnName == "DATE_MODIFICATION" || c.ColumnName == "CREATEUR_MODIFICATION")
							dr[c.ColumnName] = DBNull.Value;
					}
					// A Guid column named ID always gets a fresh value, even if it was just copied
					// because it is not marked unique.
					if (c.ColumnName == "ID" && c.DataType == typeof(Guid)) dr[c.ColumnName] = Guid.NewGuid();
				}
			}

			// Defaultvalue sur les champs
			if (elt != null)
			{
				// Matches cell, column and col descendants that carry defaultvalue; if SelectNodes
				// returns null, the empty array makes the loop do nothing.
				foreach (XmlElement xe in elt.SelectNodes(@"descendant::cell[@defaultvalue] | descendant::column[@defaultvalue] | descendant::col[@defaultvalue]")?.OfType<XmlElement>() ??
					Array.Empty<XmlElement>())
				{
					try
					{
						// field attributes are written with braces, so "{PRIX}" becomes "PRIX"; an
						// unknown column makes the indexer return null and the element is skipped.
						DataColumn dc = dr.Table.Columns[xe.GetAttribute("field").Replace("{", "").Replace("}", "")];
						if (dc == null) continue;
						// Placeholders are filled from rDatas before compiling, and the second
						// argument is true for boolean columns. A failing default is swallowed so
						// the remaining defaults are still applied.
						dr[dc.ColumnName] = Pold.CompileFunction(ReplaceAcc(rDatas, xe.GetAttribute("defaultvalue")), dc.DataType == typeof(bool));
					}
					catch { }
				}
			}

			// Liens avec parent
			if (parentDr != null && links != null)
			{
				// links has the form "parentCol¶childCol¦parentCol¶childCol"; for example
				// "ID¶ID_ET¦CODE¶CODE_ET" copies parentDr["ID"] into dr["ID_ET"] and
				// parentDr["CODE"] into dr["CODE_ET"].
				foreach (string lk in links.Split("¦"))
				{
					try
					{
						// A pair without ¶ throws IndexOutOfRangeException on spl[1], and an
						// unknown column throws too; both are swallowed and that link is skipped.
						var spl = lk.Split("¶");
						dr[spl[1]] = parentDr[spl[0]];
					}
					catch { }
				}
			}
			// The row is still Detached when returned.
			return dr;
		}

		/// <summary>
		/// Valide la celle modifié
		/// </summary>
		/// <param name="newValue">NouvelleValeur de la cellule</param>
		/// <param name="pelsanexId">Calcul de l'identifiant pour la gestion des undo/redo</param>
		/// <param name="dr">Ligne en mettant à jour</param>
		/// <param name="field">Champ de la ligne</param>
		/// <param name="elt">Elément xml de la cellule</param>
		/// <param name="rDatas">Lignes faisant partie de l'enregistrement</param>
		/// <param name="drComboList">Ligne de la comboliste</param>
		/// <param name="selectedDatarows">Récupère les lignes correspondant à la selection actuelle</param>
		/// <param name="drUnder">Récupère la ligne servant à calculé le sous ordre</param>
		/// <returns></returns>
		public static async Task<ValueValidateResult> ValueValidate(object newValue, string pelsanexId, DataRow dr, string field, XmlElement elt, List<DataRow> rDatas, DataRow drComboList = null, List<DataRow> selectedDatarows = null, DataRow drUnder = null)
		{
			// The edited row's own table; it may be a grid view table that differs from the
			// database table named by TableMain.
			DataTable originalTable = dr.Table;
			// Without a TableMain extended property, the table is in memory only: the value is
			// accepted locally at the end, and no database save or undo entry is made.
			DataTable tableMain = originalTable.ExtendedProperties["TableMain"] as DataTable;
			string tableName = tableMain?.TableName ?? "";
			// Set only by the NOMENCLATURE branch; it later triggers sibling renumbering and the
			// Arbo_Chargement call.
			bool nomenclatureNeedCalc = false;

			// An unknown field returns Error before anything in the row changes.
			if (!originalTable.Columns.Contains(field))
				return ValueValidateResult.Error;
			DataColumn dc = originalTable.Columns[field];
			if (dc == null)
				return ValueValidateResult.Error;
			// Snapshot of the whole row before the edit; SaveInDataBase stores it as the undo
			// entry.
			object[] oldValues = dr.ItemArray;

			// Grid ids starting with ET_GLOBAL_PA_EXPORT hand these two fields to
			// App.UpdatePolymorphDepotPlateform and return at once, without writing the value into
			// dr here.
			if ((pelsanexId ?? "").StartsWith("ET_GLOBAL_PA_EXPORT") && field is "NO_TVA_INTRACOMMUNAUTAIRE" or "NO_SIRET")
				return PridaRen.Appli.App.UpdatePolymorphDepotPlateform(dr, newValue + "", field) ?
					ValueValidateResult.Ok : ValueValidateResult.Error;

			// RTF text, which starts with {\rtf1, is not uppercased because RTF control words are
			// case-sensitive; only string columns are affected.
			if (elt.GetAttribute("upper") == "true" && $"{newValue}".StartsWith("{\\rtf1") == false && dc.DataType == typeof(string))
				try { newValue = $"{newValue}".ToUpper(); } catch { }

			// tableName comes from TableMain, so it is empty for in-memory tables and no case
			// applies.
			switch (tableName)
			{
				case "TIERS":
					if (field is "NO_TVA_INTRACOMMUNAUTAIRE" or "NO_SIRET")
					{
						// A failed TIERS update returns Error, leaving the row unchanged.
						if (!await PridaRen.Appli.App.UpdatePelsanexTiers(dr, newValue + "", field))
						{
							return ValueValidateResult.Error;
						}
						// The SIRET is normalized only after the update succeeded and only when it
						// is not empty.
						if (field == "NO_SIRET" && $"{newValue}" != "")
							newValue = PridaRen.Appli.App.NormalizeSiret($"{newValue}");
					}
					else if (field == "UTILISATEUR_SEQUOIA")
					{
						// Only the dbo user may change this box; other users get an alert, and the
						// method returns Ok without writing the value, so Ok does not always mean
						// the value was stored.
						if (!Pold.Username.Equals("dbo", StringComparison.OrdinalIgnoreCase))
						{
							ShowMsg("Pour cocher ou décocher cette case, vous devez passer en mode Administrateur",
								TypeMessage.Alert);
							return ValueValidateResult.Ok;
						}
						// newValue must be a bool or null, and null counts as false. Checking
						// raises CallCreateUSer and keeps whatever NewValue the handler leaves.
						// Unchecking asks for confirmation: Yes runs DROP USER with the
						// DESIGNATION text, with quotes doubled and ] doubled for bracket quoting;
						// No resets newValue to true so the box stays checked.
						if ((bool)(newValue ?? false))	// Creation utilisateur sql
						{
							OnValueValidate onValueValidate = new OnValueValidate(dr, field, newValue, rDatas);
							CallCreateUSer?.Invoke(null, onValueValidate);
							newValue = onValueValidate.NewValue;
						}
						else if (ShowMsg(
									"Etes-vous certain de vouloir décocher Utilisateur Séquoia et supprimer l'utilisateur de la base de données ?",
									TypeMessage.YesNo).Response == MessageResponse.Yes)
							Pold.ExecuteQuery("DROP USER [" + $"{dr["DESIGNATION"]}".Replace("'", "''").Replace("]", "]]") + "]", false, 0);
						else newValue = true;
					}
					break;

				case "SYS_PARAMETRE":
					// The parameter name is compared in lower case; the stored value turns the
					// automatic configurator block at the end of this method on or off.
					if (field == "VALEUR" && $"{dr["SYS_PARAMETRE"]}".ToLower() == "configurateur:ouverture auto")
						App.ConfigurateurAutoOpen = IsTrue($"{newValue}");
					break;

				case "NOMENCLATURE":

					// Runs only for COMPONENT edits in a tree view table that has all of these
					// columns.
					if (field == "COMPOSANT" && ColumnsExists(originalTable, "__ArboView", "ARTICLE_BASE", "ARTICLE",
							"SOUS_ORDRE", "NOMENCLATURE"))
					{
						// A recalculation is needed for a row not yet in its table, or when the
						// component really changes.
						nomenclatureNeedCalc = (dr.RowState == DataRowState.Detached || $"{dr["COMPOSANT"]}" != $"{newValue}");
						// New rows get ARTICLE and SOUS_ORDRE before the value is written, so the
						// row can be saved in the right position.
						if (dr.RowState == DataRowState.Detached || dr.RowState == DataRowState.Added)
						{
							string idArticle;
							int nextOrdre;
							if (drUnder == null)
							{
								// With no anchor row, the order follows the highest SOUS_ORDRE in
								// the database for that article: a maximum of 4 gives 5, and no
								// rows gives a null scalar, which fails to parse and gives 1.
								idArticle = ReplaceAcc(rDatas, "{ARTICLE.ARTICLE}", false, "{", "}", true, true, false);
								nextOrdre = int.TryParse($"{Pold.GetDataScalar("SELECT MAX(SOUS_ORDRE) FROM NOMENCLATURE WHERE ARTICLE = '" + idArticle.Replace("'", "''") + "'", false, false, 30000)}", out int ordre) ? (ordre + 1) : 1;
							}
							else
							{
								// With an anchor row, the new line goes right after it: drUnder
								// SOUS_ORDRE 3 gives 4, and the later UPDATE shifts the following
								// siblings.
								idArticle = $"{drUnder["ARTICLE"]}";
								nextOrdre = int.TryParse($"{drUnder["SOUS_ORDRE"]}", out int ordre) ? (ordre + 1) : 1;
							}
							// An ARTICLE already present on the row is kept.
							if ($"{dr["ARTICLE"]}" == "") dr["ARTICLE"] = idArticle;
							dr["SOUS_ORDRE"] = nextOrdre;
						}
					}
					break;
			}

			// null is stored as DBNull, and later steps test for DBNull only.
			if (newValue == null) newValue = DBNull.Value;
			// Previous cell value, passed to SaveInDataBase for the journal entry.
			object oldValue = dr[field];
			object rowsValue = newValue;  // valeur avant beforevalidation, reprise pour chaque ligne sélectionnée
			if (newValue != DBNull.Value)
			{
				string format = elt.GetAttribute("format");
				// For numeric columns, text that is not a plain number is treated as a formula.
				if (ColumnIsNumeric(dc))
				{
					if ($"{newValue}" != "" && !IsNumeric($"{newValue}"))
					{
						try
						{
							// The text is prefixed with "1.0 *", % becomes /100.00, spaces are
							// removed and commas become dots; for example "10 + 5%" becomes
							// "1.0*10+5/100.00". The compiled result must be numeric, or the edit
							// is refused.
							string calc = $"{Pold.CompileFunction($"1.0 * {newValue}".Replace("%", @"/100.00").Replace(" ", "").Replace(",", "."), false)}";
							if (IsNumeric(calc))
								newValue = Convert.ToDecimal(calc);
							else
							{
								ShowMsg("Erreur de calcul dans la formule.", TypeMessage.Error);
								return ValueValidateResult.Error;
							}
						}
						catch (Exception ex)
						{
							ShowMsg($"Erreur de calcul dans la formule : {ex.Message}", TypeMessage.Error);
							return ValueValidateResult.Error;
						}
					}
					else if (format.Equals("p", StringComparison.CurrentCultureIgnoreCase) || format == "%")
						try
						{
							// With format p or %, a typed number is divided by 100, so 15 is
							// stored as 0.15; a value that cannot convert is left as it is.
							newValue = Convert.ToDecimal(newValue) / 100;
						}
						catch { }
				}
				else if ((dc.DataType == typeof(DateTime) || dc.DataType == typeof(DateTime?)))
				{
					// Today's date is passed to GetValidSequoiaDate as the reference date,
					// together with the cell format.
					DateOnly d = DateOnly.FromDateTime(DateTime.Now);
					newValue = GetValidSequoiaDate($"{newValue}", format, d);
				}

				// formattext codes for string columns: 1 uppercase, 2 lowercase, 3 capital first
				// letter and the rest lowercase, 4 each space-separated word capitalized; any
				// other code leaves the text unchanged.
				string formatText = elt.GetAttribute("formattext");
				if (formatText != "" && dc.DataType == typeof(string))
				{
					switch (formatText)
					{
						case "1": newValue = $"{newValue}".ToUpper(); break;
						case "2": newValue = $"{newValue}".ToLower(); break;
						// For example "jEAN dupont" becomes "Jean dupont"; an empty string is
						// skipped because Substring(0, 1) would throw.
						case "3":
							if ($"{newValue}" != "")
								newValue = $"{newValue}".Substring(0, 1).ToUpper() + $"{newValue}".Substring(1).ToLower();
							break;
						case "4":
							// Empty pieces from repeated spaces are kept as empty, so "jean
							// DUPONT" becomes "Jean  Dupont" with both spaces; the loop adds a
							// trailing space that TrimEnd removes.
							string[] ssl = $"{newValue}".Split(' ');
							newValue = "";
							foreach (string s in ssl) newValue = $"{newValue}" + (s == "" ? "" : s.Substring(0, 1).ToUpper() + s.Substring(1).ToLower()) + " ";
							newValue = $"{newValue}".TrimEnd();
							break;
						default: break;
					}
				}

				string testValue = elt.GetAttribute("testvalue");
				if (testValue != "")
				{
					// {NEWVALUE} is replaced in any letter case, with quotes doubled so the value
					// can sit inside a quoted literal.
					testValue = testValue.Replace("{NEWVALUE}", $"{newValue}".Replace("'", "''"), StringComparison.InvariantCultureIgnoreCase);
					testValue = ReplaceAcc(rDatas, testValue);
					string oldTestValue = testValue;
					// Only output that differs from its input is interpreted. Empty or false
					// passes; an ALERTE:/WARNING: prefix shows an alert and continues; a
					// CONFIRMER:/CONFIRM: prefix asks the user; any other text blocks the edit
					// with Error.
					testValue = $"{Pold.CompileFunction(testValue)}";
					if (oldTestValue != testValue)
					{
						try
						{
							if (testValue != "" && !IsFalse(testValue))
							{
								if (testValue.StartsWith("ALERTE:", StringComparison.InvariantCultureIgnoreCase)
										|| testValue.StartsWith("WARNING:", StringComparison.InvariantCultureIgnoreCase))
								{
									// Split(':')[1] shows only the text between the first and
									// second colons.
									ShowMsg(App.Traduction("Alerte") + "\n" + testValue.Split(':')[1], TypeMessage.Alert);
								}
								else if (testValue.StartsWith("CONFIRMER:", StringComparison.InvariantCultureIgnoreCase)
									|| testValue.StartsWith("CONFIRM:", StringComparison.InvariantCultureIgnoreCase))
								{
									// Any answer other than Yes returns Ok with the row unchanged,
									// so the edit is abandoned quietly.
									if (ShowMsg(App.Traduction("Alerte") + "\n" + testValue.Split(':')[1],
											TypeMessage.YesNoCancel).Response != MessageResponse.Yes)
										return ValueValidateResult.Ok;
								}
								else
								{
									// The compiled test text itself is shown as the reason for
									// refusing the value.
									ShowMsg(App.Traduction("La donnée ne peut pas être validée.") + "\r\n" + testValue, TypeMessage.Error);
									return ValueValidateResult.Error;
								}
							}
						}
						catch (Exception ex)
						{
							ShowMsg(App.Traduction("La donnée ne peut pas être validée. Vous avez une erreur dans votre formule de test.") + "\n" + ex.Message, TypeMessage.Error);
							return ValueValidateResult.Error;
						}
					}
				}

				// The value after formatting and testing but before beforevalidation; the
				// multi-row loop starts again from it for each selected row.
				rowsValue = newValue;
				// beforevalidation may replace newValue with its compiled result.
				testValue = TestBeforeValidation(elt, rDatas, ref newValue);
			}

			// Binary columns expect base64 text; text that is not valid base64 returns Error
			// without changing the cell.
			if (dc.DataType == typeof(byte[]) && newValue != DBNull.Value)
			{
				try { dr[field] = Convert.FromBase64String($"{newValue}"); }
				catch (FormatException ex)
				{
					ShowMsg("Erreur lors de l'affectation de l'image' : " + ex.Message, TypeMessage.Error);
					return ValueValidateResult.Error;
				}
			}
			else
			{
				try
				{
					// An empty string cannot be stored in a numeric or date column, so it becomes
					// DBNull; for example clearing a quantity stores null instead of throwing.
					if ((ColumnIsNumeric(dc) || ColumnIsDate(dc)) && $"{newValue}" == "")
						newValue = DBNull.Value;
					dr[field] = newValue;
				}
				catch (Exception ex)
				{
					ShowMsg("Erreur lors de l'affectation de la valeur : " + ex.Message, TypeMessage.Error);
					return ValueValidateResult.Error;
				}
			}
			// Commits the edit started by the assignment, so the row's current version holds the
			// new value.
			dr.EndEdit();
			// Recomputes the other default values that reference the field just changed.
			ControlDefaultValueAfterValidate(elt.OwnerDocument, dr, field, rDatas);
			// Copies the mapped columns from the selected combo list row into this row.
			ComboListMap(dr, elt, drComboList, originalTable);

			if (tableMain != null && dr.RowState == DataRowState.Detached)
			{
				foreach (DataColumn dcn in tableMain.Columns)
				{
					// A new row must have every non-nullable TableMain column filled, apart from
					// the four audit columns. Otherwise RequiredValue is returned and the row
					// stays Detached, still holding the value.
					if (originalTable.Columns.Contains(dcn.ColumnName) && !dcn.AllowDBNull && dr[dcn.ColumnName] == DBNull.Value &&
						dcn.ColumnName != "DATE_CREATION" && dcn.ColumnName != "CREATEUR" && dcn.ColumnName != "DATE_MODIFICATION" &&
						dcn.ColumnName != "CREATEUR_MODIFICATION")
					{
						ShowMsg($"Valeur non renseignée pour le champ {dcn.ColumnName}", TypeMessage.Alert);
						return ValueValidateResult.RequiredValue;
					}
				}
			}

			if (dr.RowState == DataRowState.Detached)
			{
				// Rows.Add can throw on constraints such as a duplicate key, and that is reported
				// as Error.
				try { originalTable.Rows.Add(dr); }
				catch (Exception ex)
				{
					ShowMsg(ex.Message, TypeMessage.Error);
					return ValueValidateResult.Error;
				}
			}

			ShowMsg("", TypeMessage.Alert);
			if (tableMain == null)
			{
				// In-memory tables accept the change locally, with no database save and no undo
				// entry.
				dr.AcceptChanges();
				return ValueValidateResult.Ok;
			}

			// If saving fails, Error is returned but dr keeps the new value.
			if (!await SaveInDataBase(elt, pelsanexId, dr, field, newValue, oldValue, rDatas, oldValues))
				return ValueValidateResult.Error;

			// Asked only when more than one row is selected. Each selected row is then saved with
			// the same base value and with its own undo snapshot and journal old value.
			if (selectedDatarows?.Count > 1 && ShowMsg($"Voulez-vous modifier la valeur de la colonne {field}\r\nPour l'ensemble des cellules sélectionnées.",
						TypeMessage.YesNo, tableTitle: "Validation Multiple").Response == MessageResponse.Yes)
			{
				foreach (DataRow drn in selectedDatarows)
				{
					// Rows of the same table are removed from rDatas and replaced by the current
					// selected row, so placeholders in beforevalidation and aftervalidation
					// resolve against that row.
					foreach (DataRow drr in rDatas.ToArray())
					{
						if (drr.Table.TableName == dr.Table.TableName) rDatas.Remove(drr);
					}
					rDatas.Add(drn);
					oldValue = drn[field];
					oldValues = drn.ItemArray;
					// A fresh copy for each row, so one row's beforevalidation result is not the
					// input of the next.
					object rowValue = rowsValue;
					TestBeforeValidation(elt, rDatas, ref rowValue);
					// Same empty-to-DBNull rule as for the main row.
					drn[field] = (ColumnIsNumeric(dc) || ColumnIsDate(dc)) && $"{rowValue}" == "" ? DBNull.Value : rowValue;
					ComboListMap(drn, elt, drComboList, originalTable);
					if (!await SaveInDataBase(elt, pelsanexId, drn, field, rowValue, oldValue, rDatas, oldValues))
						return ValueValidateResult.Error;
				}
				// The grid is refreshed once, after all selected rows are saved.
				CurrentPelsanex?.RefreshDatas();
			}

			// Sous tableau temporaire
			if (tableName == "TIERS_SUIVI" && dc.ColumnName == "SOLDE")
				App.TestActionForUser();

			// Runs after the save, so the new or changed component is already in the database when
			// the order is rebuilt.
			if (nomenclatureNeedCalc)
			{
				// The tree is reordered and reloaded under ARTICLE_BASE, the row's base article.
				string article = $"{dr["ARTICLE_BASE"]}".Replace("'", "''");
				if (drUnder != null)
				{
					// Siblings at or after the start position, excluding this row, get start +
					// their rank. For example, with drUnder at 3 the new row is 4, and existing
					// rows 4 and 5 become 5 and 6 (ROW_NUMBER 1 and 2 plus 4).
					int startOrdre = int.TryParse($"{drUnder["SOUS_ORDRE"]}", out int o) ? (o + 1) : 1;
					var updateQuery = "UPDATE N SET SOUS_ORDRE = " + startOrdre + " + NX.SO\r\n   " +
							$"FROM NOMENCLATURE N \r\n" +
							$"INNER JOIN (SELECT NOMENCLATURE, ROW_NUMBER() OVER(ORDER BY SOUS_ORDRE) SO\r\n" +
							$"FROM NOMENCLATURE \r\n" +
							$"WHERE ARTICLE = '{article}' AND SOUS_ORDRE >= {startOrdre} AND NOMENCLATURE <> '{dr["NOMENCLATURE"]}') NX ON N.NOMENCLATURE = NX.NOMENCLATURE";
					Pold.ExecuteQuery(updateQuery, false, 0);
				}
				// Reloads the tree for the base article after the change.
				Pold.ExecuteQuery("EXEC Arbo_Chargement '" + article + "'", false, 0);
			}

			// configurateur auto
			if (App.ConfigurateurAutoOpen && dr.RowState != DataRowState.Deleted && !dr.RowState.Equals(DataRowState.Detached) && tableName is "LG_GLOBALE" or "BESOIN" && field is "ARTICLE" or "COMPOSANT")
			{
				// Reached only when automatic opening is on, the row is live, the table is
				// LG_GLOBALE or BESOIN, and the field is ARTICLE or COMPOSANT.
				var init = App.GetInitValueToConfigurateur(tableName, dr);
				if (init != null)
				{
					// Counts mandatory configurable values still null, keyed by the line Guid when
					// Id is set and by the numeric need id otherwise.
					var isOkCount = init.Id.HasValue ?
							$"SELECT COUNT(*) FROM LG_GLOBALE_CONFIGURE L INNER JOIN ARTICLE_CONFIGURABLE AC ON L.ID_CONFIGURABLE = AC.ID WHERE ID_LG = '{init.Id}' AND AC.OBLIGATOIRE = 1 AND L.VALEUR IS NULL" :
							$"SELECT COUNT(*) FROM LG_GLOBALE_CONFIGURE L INNER JOIN ARTICLE_CONFIGURABLE AC ON L.ID_CONFIGURABLE = AC.ID WHERE ID_BESOIN = {init.IdNum} AND AC.OBLIGATOIRE = 1 AND L.VALEUR IS NULL";
					// A null scalar counts as 0, so the event is raised only when at least one
					// mandatory value is missing.
					if (Convert.ToInt32(Pold.GetDataScalar(isOkCount, false, false, 30000) ?? 0) > 0)
						CallConfigurateur?.Invoke(null, init);
				}
			}
			return ValueValidateResult.Ok;
		}

		/// <summary>
		/// Returns the compiled beforevalidation text, or the empty attribute when there is none.
		/// value is replaced only when the compiled text differs from its input and is not empty.
		/// </summary>
		private static string TestBeforeValidation(XmlElement elt, List<DataRow> rDatas, ref object value)
		{
			string beforeValidation = elt.GetAttribute("beforevalidation");
			if (beforeValidation != "")
			{
				// {NEWVALUE} receives the current value with quotes doubled, in the same way as
				// testvalue.
				beforeValidation = beforeValidation.Replace("{NEWVALUE}", $"{value}".Replace("'", "''"), StringComparison.InvariantCultureIgnoreCase);
				beforeValidation = ReplaceAcc(rDatas, beforeValidation);
				string oldBeforeValidation = beforeValidation;
				beforeValidation = $"{Pold.CompileFunction(beforeValidation)}";
				if (oldBeforeValidation != beforeValidation && beforeValidation != "")
					try { value = beforeValidation; }
					catch { }
			}
			return beforeValidation;
		}

		/// <summary>
		/// Copies columns from the chosen combo list row using the "map" attribute of the cell's
		/// child list element, in the form "listCol¶rowCol¦..."; for example "CODE¶TIERS" copies
		/// drComboList["CODE"] into dr["TIERS"].
		/// </summary>
		private static void ComboListMap(DataRow dr, XmlElement elt, DataRow drComboList, DataTable dt)
		{
			// DBNull formats as an empty string, so a list row made only of empty or DBNull values
			// maps nothing.
			if (drComboList != null && drComboList.ItemArray.Any(o => o?.ToString() != "")
				&& elt.SelectSingleNode("list") is XmlElement list)
			{
				foreach (var map in list.GetAttribute("map").Split("¦"))
				{
					var sp = map.Split("¶");
					// Pairs whose column is missing on either side are skipped, and assignment
					// errors are swallowed.
					if (sp.Length >= 2 && dt.Columns.Contains(sp[1]) && drComboList.Table.Columns.Contains(sp[0]))
					{
						try { dr[sp[1]] = drComboList[sp[0]]; }
						catch { }
					}
				}
			}
		}

		/// <summary>
		/// Saves one row and runs the post-save steps only when the save returns Ok: reload the
		/// translation, push an undo entry, write the journal, and run aftervalidation. It returns
		/// false on any other save result, and none of these steps runs.
		/// </summary>
		private static async Task<bool> SaveInDataBase(XmlElement elt, string pelsanexId, DataRow dr, string field, object newValue, object oldValue, List<DataRow> rDatas, object[] oldValues = null)
		{
			PolyData.SaveResponse result = Pold.SaveDataRow(dr, true, field);

			if (result == PolyData.SaveResponse.Ok)
			{
				// A saved TRADUCTION row reloads that word and language so the new translation is
				// used.
				if (dr.Table.TableName == "TRADUCTION")
					LoadTraduction($"{dr["MOT"]}", $"{dr["LANGUE"]}");

				// The undo entry holds the ItemArray from before the edit, so an undo restores
				// every column, not just the edited one.
				if (pelsanexId != null && oldValues != null)
				{
					Undo.TryAdd(pelsanexId, new List<UndoRedo>());
					Undo[pelsanexId].Add(new UndoRedo(dr, oldValues));
				}

				// For fields marked secure, changes are journaled only when there was a previous
				// value, so filling an empty cell is not logged.
				if (IsTrue(elt.GetAttribute("secure") ?? ""))
				{
					if ($"{oldValue}" != "")
						App.InsertJournalEvt(pelsanexId, field, $"{oldValue}", $"{newValue}", dr);
				}

				if (elt.GetAttribute("aftervalidation") != "")
				{
					// La valeur saisie passe en paramètre @NEWVALUE, concaténé quand {NEWVALUE} est dans une chaîne 'x{NEWVALUE}'
					string afterValidation = elt.GetAttribute("aftervalidation");
					// Counts the quotes before each {NEWVALUE}: an odd count means it sits inside
					// a literal, so it is spliced in by concatenation. "EXEC P 'X{NEWVALUE}'"
					// becomes "EXEC P 'X' + @NEWVALUE + ''", and "EXEC P {NEWVALUE}" becomes "EXEC
					// P @NEWVALUE".
					afterValidation = Regex.Replace(afterValidation, @"\{NEWVALUE\}", m => afterValidation[..m.Index].Count(c => c == '\'') % 2 == 1
							? "' + @NEWVALUE + '" : "@NEWVALUE", RegexOptions.IgnoreCase);
					afterValidation = ReplaceAcc(rDatas, afterValidation);
					// The value always reaches the query as a string parameter named @NEWVALUE.
					Pold.ExecuteQuery(afterValidation, true, 0, new SqlParameter("@NEWVALUE", $"{newValue}"));
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Scans the whole grid document, cell and column elements only, for default values that
		/// reference the validated field as {FIELD} or {TABLE.FIELD}. Each match is recomputed and
		/// written to its target column. For example, a default "{PRIX}*{QTE}" on MONTANT is
		/// recomputed when PRIX is validated.
		/// </summary>
		public static void ControlDefaultValueAfterValidate(XmlDocument xml, DataRow dr, string fieldValidated, List<DataRow> rDatas)
		{
			if (xml == null) return;
			foreach (XmlElement xe in xml.SelectNodes(@"descendant::cell[@defaultvalue] | descendant::column[@defaultvalue]")?.OfType<XmlElement>() ??
				Array.Empty<XmlElement>())
			{
				string defaultValue = xe.GetAttribute("defaultvalue");
				// Defaults that do not mention the field, or whose target column is not in this
				// row's table, are skipped.
				if ((!defaultValue.Contains("{" + fieldValidated + "}") && !defaultValue.Contains("{" + dr.Table.TableName + "." + fieldValidated + "}"))
					|| !dr.Table.Columns.Contains(xe.GetAttribute("field").Replace("{", "").Replace("}", "")))
					continue;
				string oldDefaultValue = defaultValue;
				defaultValue = $"{Pold.CompileFunction(ReplaceAcc(rDatas, defaultValue, false), false)}";
				// The result is written only when compiling changed the text and the text is not
				// empty; otherwise the column keeps its value.
				if (defaultValue != "" && oldDefaultValue != defaultValue)
					dr[xe.GetAttribute("field").Replace("{", "").Replace("}", "")] = defaultValue;
			}
		}

		/// <summary>
		/// selectedDatarows must not be empty, because its first row gives the table. The selection
		/// is narrowed by tree level, by closed (soldé) flags and by maxDelete before the user
		/// confirms. The method returns true whether or not the user confirms.
		/// </summary>
		public static async Task<bool> DeleteRecord(string pelsanexId, int maxDelete, List<DataRow> selectedDatarows)
		{
			DataTable dt = selectedDatarows[0].Table;
			DataTable tableMain = dt.ExtendedProperties["TableMain"] as DataTable;
			string tableName = tableMain?.TableName ?? "";
			string addmessage = "";
			int canDeleteCount = 0;
			int selectionCount = selectedDatarows.Count;

			if (tableName.Equals("NOMENCLATURE", StringComparison.OrdinalIgnoreCase) && dt.Columns.Contains("__ArboView"))
			{
				// In a NOMENCLATURE tree only rows whose __ArboView text is exactly three
				// characters long, the level the message calls level 1, can be deleted; if none
				// remain, the method returns false.
				selectedDatarows = selectedDatarows.Where(dr => $"{dr["__ArboView"]}".Length == 3).ToList();
				canDeleteCount = selectedDatarows.Count;
				if (canDeleteCount == 0)
				{
					ShowMsg("Sur l'Arbo, par sécurité des cas d'emploi, vous ne pouvez supprimer que le niveau 1,\r\n vous devez visualiser l'arbo du sous-ensemble pour effectuer ces suppressions.", TypeMessage.Error);
					return false;
				}
				// Adds a warning when the tree filter dropped part of the selection.
				addmessage = canDeleteCount - selectionCount < 0 ?
						"Sur l'arbo, par sécurité des cas d'emploi, seuls les liens de premier niveau seront supprimés.\r\n" : "";
			}

			bool soldeDontRemove = false;
			// Rows flagged SOLDE or __SOLDE are removed from the selection, and soldeDontRemove
			// records that at least one was dropped.
			if (dt.Columns.Contains("SOLDE"))
			{
				int count = selectedDatarows.Count;
				selectedDatarows = selectedDatarows.Where(dr => !IsTrue($"{dr["SOLDE"]}")).ToList();
				soldeDontRemove = count > selectedDatarows.Count;
			}
			if (dt.Columns.Contains("__SOLDE"))
			{
				int count = selectedDatarows.Count;
				selectedDatarows = selectedDatarows.Where(dr => !IsTrue($"{dr["__SOLDE"]}")).ToList();
				soldeDontRemove |= count > selectedDatarows.Count;
			}

			// A positive maxDelete keeps only the first rows; with 10 selected and maxDelete 3,
			// three are deleted. Zero or less means no limit.
			if (maxDelete > 0) selectedDatarows = selectedDatarows.Take(maxDelete).ToList();
			int available = selectedDatarows.Count;

			if (soldeDontRemove) addmessage += "Attention les lignes soldées ne seront pas supprimées.\r\n";
			if (maxDelete > 0 && selectionCount > maxDelete) addmessage += $"Le maximum d'enregistrement autorisé à supprimer est de {maxDelete}.\r\n";

			// available can be 0 once closed rows are filtered out; the confirmation is still
			// shown and nothing is deleted.
			string message = addmessage + "Etes-vous certain de vouloir supprimer " + (available == 1 ? "cet enregistrement" : $"ces {available} enregistrements") + " ?";
			if (ShowMsg(message, TypeMessage.YesNo, tableTitle: "Suppression d'enregistrement de la table " + tableName).Response == MessageResponse.Yes)
			{
				int index = 1;
				foreach (var dr in selectedDatarows)
				{
					ShowMsg($"Suppression de l'enregistrement {index}/{available}", TypeMessage.Normal);
					StringBuilder val = new StringBuilder();
					// All column values are read and joined with ";" before Delete, because a
					// deleted row's current values can no longer be read.
					foreach (DataColumn dc in dt.Columns) val.Append($"{dr[dc.ColumnName]};");
					if (tableMain != null)
						App.InsertJournalEvt(pelsanexId, "Suppression Enregistrement", $"{val}", "", dr);
					dr.Delete();

					// With TableMain the deletion is saved to the database; otherwise it is
					// accepted locally. Deleting an Added row detaches it, so AcceptChanges is
					// called only on rows still attached.
					if (tableMain != null) Pold.SaveDataRow(dr, true, "");
					else if (dr.RowState != DataRowState.Detached) dr.AcceptChanges();
					index++;
				}
				ShowMsg("Traitement terminé", TypeMessage.Normal);
			}
			return true;
		}

		/// <summary>
		/// Builds the distinct-values list for a column filter: each value with its occurrence
		/// count, sorted by count in descending order, under a first row "N'est pas nul" that
		/// counts the non-empty values.
		/// </summary>
		public static DataTable GetDedoubleValue(List<DataRow> drs, string fieldName)
		{
			DataTable dt = new DataTable();
			dt.Columns.Add("VALUE", typeof(string));
			dt.Columns.Add("OCCURS", typeof(int));
			dt.Columns.Add("SELECTED", typeof(bool));
			dt.Columns.Add("__BackColor__All");
			dt.Columns.Add("__ForeColor__All");

			string backColumn = drs.Any(row => (row.Table.Columns.Contains("__backcolor__" + fieldName))) ? "__BackColor__" + fieldName : "";
			if (backColumn == "")
			{
				if (drs.Any(row => (row.Table.Columns.Contains("__backcolor__all")))) backColumn = "__BackColor__all";
			}
			string foreColumn = drs.Any(row => (row.Table.Columns.Contains("__forecolor__" + fieldName))) ? "__ForeColor__" + fieldName : "";
			if (foreColumn == "")
			{
				if (drs.Any(row => (row.Table.Columns.Contains("__forecolor__all")))) foreColumn = "__ForeColor__all";
			}
			backColumn = foreColumn = "";

			// Grouping is by the text form of the value, ignoring case, so "abc" and "ABC" fall
			// into one group.
			var grouped = drs
				.AsEnumerable()
				.GroupBy(row => $"{row[fieldName]}" + (backColumn != "" ? $"|{row[backColumn]}" : "") + (foreColumn != "" ? $"|{row[foreColumn]}" : ""),
							StringComparer.OrdinalIgnoreCase)
				.Select(group =>
				{
					var split = group.Key.Split('|');
					return new { Value = split[0], BackColor = backColumn != "" ? split[1] : null, ForeColor = foreColumn != "" ? backColumn != "" ? split[2] : split[1] : null, Count = group.Count() };
				})
				.OrderByDescending(o => o.Count);
			// Holds the size of the empty group; DBNull and "" both format as "", so they share
			// one group.
			int notNull = 0;
			foreach (var item in grouped)
			{
				string key = item.Value ?? "";
				if (string.IsNullOrEmpty(key))
					notNull = item.Count;
				DataRow newRow = dt.NewRow();
				newRow["VALUE"] = key;
				newRow["OCCURS"] = item.Count;
				newRow["__backcolor__all"] = item.BackColor;
				newRow["__ForeColor__All"] = item.ForeColor;
				dt.Rows.Add(newRow);
			}

			if (dt.Rows.Count > 0)
			{
				DataRow newRow = dt.NewRow();
				newRow["VALUE"] = "N'est pas nul";
				// Total rows minus the empty group: 10 rows with 3 empty give 7. The row is added
				// only when some value exists and is inserted at index 0.
				newRow["OCCURS"] = drs.Count -notNull;
				newRow["__ForeColor__All"] = "Red";
				newRow["__BackColor__All"] = "LightYellow";
				dt.Rows.InsertAt(newRow, 0);
			}

			return dt;
		}

		/// <summary>
		/// Calls the stored procedure DragDrop_&lt;table&gt; once per moved row, passing the moved
		/// row's key, the target's key, the destination code and, when the procedure accepts it,
		/// the grid id. Any failure is shown as a message and stops the remaining calls.
		/// </summary>
		public static void DragDropRow(DataTable dt, List<DataRow> moveDatarows, DataRow targetDatarow, short targetDestination, string idp)
		{
			try
			{
				DataTable tableMain = dt.ExtendedProperties["TableMain"] as DataTable;
				if (tableMain == null) return;
				// Checks sys.parameters to find whether the procedure declares @ID_PELSANEX, and
				// appends idp only in that case.
				bool idpelsanex = $"{Pold.GetDataScalar("SELECT r.name FROM sys.procedures P INNER JOIN sys.parameters r ON p.object_id = r.object_id WHERE p.name = 'DragDrop_" + dt.TableName + "' AND r.name = '@ID_PELSANEX'", false, false, 30000)}" == "@ID_PELSANEX";


				// Only the first primary key column of TableMain identifies the rows.
				string primaryKey = tableMain.PrimaryKey[0].ColumnName;
				// Destination codes 2 and below process the moved rows first to last; higher codes
				// go last to first, so 3 rows with code 3 are sent in the order 2, 1, 0.
				for (int i = targetDestination <= 2 ? 0 : moveDatarows.Count - 1; targetDestination <= 2 ? i <= moveDatarows.Count - 1 : i >= 0; i += targetDestination <= 2 ? 1 : -1)
				{
					Pold.ExecuteQuery("EXEC DragDrop_" + dt.TableName + " '" + $"{moveDatarows[i][primaryKey]}".Replace("'", "''") + "','" +
						$"{targetDatarow[primaryKey]}".Replace("'", "''") + "'," + targetDestination + (idpelsanex ? ",'" + idp.Replace("'", "''") + "'" : ""), false, 0);
				}
				CurrentPelsanex?.RefreshDatas();
			}
			catch (Exception ex) { ShowMsg("Erreur de glisser-déplacer\r\n" + ex.Message, TypeMessage.Error); }
		}

		/// <summary>
		/// Get xml element from cache 
		/// </summary>
		/// <param name="field"></param>
		/// <param name="tableMain"></param>
		/// <returns></returns>
		public static string GetXmlColumnCellModel(string field, string tableMain)
		{
			// Les plus proches d'abord
			if (field == "") return "";
			// Extracts from every PELSANEX3 XML the column definitions whose field is {field}, and
			// keeps the first non-empty result.
			string xq = "SELECT TOP 1 XML FROM (SELECT XML.query('/pelsanex/polygrid/columns/column[@field=\"{" +
							(field ?? "").Replace("'", "''") + "}\"]') XML, DATE_MODIFICATION, ";
			// TRI is 0 for XML that names the same tablemain (or for every row when no table is
			// given) and 1 otherwise, so those definitions sort first, then by DATE_MODIFICATION
			// ascending.
			xq += tableMain == "" ? "0" : "IIF(CONVERT(Nvarchar(MAX), XML) LIKE '%<tablemain>" + (tableMain ?? "").Replace("'", "''") + "</tablemain>%', 0, 1)";
			xq += " TRI FROM PELSANEX3) R WHERE ISNULL(CONVERT(Nvarchar(MAX), R.XML),'') <> '' ";
			xq += "ORDER BY R.TRI, R.DATE_MODIFICATION";
			string xel = $"{Pold.GetDataScalar(xq, false, false, 30000) ?? ""}";
			if (xel == "")
			{
				// If no column definition exists, the same query is retried on row cells.
				xq = xq.Replace("/pelsanex/polygrid/columns/column", "/pelsanex/polygrid/polyrows/row/cell");
				xel = $"{Pold.GetDataScalar(xq, false, false, 30000) ?? ""}";
			}
			return xel;
		}

		/// <summary>
		/// Ensures PELSANEX3 has an xml-typed XML_PZ column, then writes a reduced copy of the grid
		/// XML: a head, then either cols from polygrid/columns or rows from polyrows. Any error is
		/// swallowed, which leaves XML_PZ unchanged.
		/// </summary>
		public static void SetPelsanexPZ(string id, XmlDocument xmlPx)
		{
			try
			{
				// Création colonne XML_PZ
				if (xmlPx.DocumentElement == null) return;
				// One batch: it stops if XML_PZ is already xml, drops a column of any other type,
				// then adds the column.
				Pold.ExecuteQuery(
						"IF EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'PELSANEX3' AND COLUMN_NAME = 'XML_PZ' AND DATA_TYPE = 'xml') RETURN\r\n"
						+ "IF EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'PELSANEX3' AND COLUMN_NAME = 'XML_PZ' AND DATA_TYPE <> 'xml') ALTER TABLE PELSANEX3 DROP COLUMN XML_PZ\r\n"
						+ "ALTER TABLE PELSANEX3 ADD XML_PZ Xml", false, 0);

				StringBuilder sb = new StringBuilder("<pelsanex>");
				string vl;
				const string ActionString = @"Action/actionlist/DocumentElement/actionlist/";

				var splitinverse = xmlPx.DocumentElement.SelectSingleNode("head");

				if (splitinverse is XmlElement se)
				{
					// The head tag gets splitinverse="true" only when the attribute is true;
					// otherwise it is written bare and the format argument is not used.
					sb.Append(String.Format(se.GetAttribute("splitinverse")
								.Equals("true", StringComparison.CurrentCultureIgnoreCase) ?
							"<head splitinverse=\"{0}\">" : "<head>", se.GetAttribute("splitinverse")
								.Equals("true", StringComparison.CurrentCultureIgnoreCase) ? "true" : "false"));

					foreach (XmlElement n in se)
					{
						if (n.Name != "attachpol")
							sb.Append(n.OuterXml);
						else
						{
							sb.Append("<attachpol>");
							// Each attachpol entry keeps only its hidden flag, its title and its
							// action parameters, under the same element name.
							foreach (XmlElement nn in n.ChildNodes)
							{
								sb.Append($"<{nn.Name}>");
								vl = nn.SelectSingleNode("hidden")?.InnerXml ?? "";
								if (vl != "")
									sb.Append($"<hidden>{vl}</hidden>");
								vl = nn.SelectSingleNode("Action/params/DocumentElement/actionparams/TITLE")?.InnerXml ?? "";
								if (vl != "")
									sb.Append($"<title>{vl}</title>");
								// ActionString ends with '/', so the path contains "//PARAMETERS"
								// and matches the first PARAMETERS element at any depth under
								// actionlist.
								vl = nn.SelectSingleNode(ActionString + "/PARAMETERS")?.InnerXml ?? "";
								if (vl != "")
									sb.Append($"<pars>{vl}</pars>");
								sb.Append($"</{nn.Name}>");
							}
							sb.Append("</attachpol>");
						}
					}

					sb.Append("</head>");
				}

				// polygrid/columns takes priority; otherwise children of a polyrows element
				// directly under the root are emitted as rows.
				bool col = false;
				if (xmlPx.DocumentElement.SelectSingleNode("polygrid/columns") is XmlElement xs)
					col = true;
				else
					xs = xmlPx.DocumentElement.SelectSingleNode("polyrows") as XmlElement;
				sb.Append(col ? "<cols>" : "<rows>");
				if (xs != null)
					foreach (XmlElement xn in xs.ChildNodes)
					{
						if (col)
							SetCleanCol(sb, xn);
						else
						{
							// In row mode, each child that binds a field ({...}) becomes one row
							// element carrying the parent's title: a cell is written directly, and
							// other elements have their children written.
							vl = xn.GetAttribute("title");
							foreach (XmlElement n in xn.ChildNodes)
							{
								if (n.OuterXml.Contains("field=\"{", StringComparison.CurrentCultureIgnoreCase))
								{
									sb.Append($"<row title=\"{vl}\">");
									if (n.Name == "cell")
										SetCleanCol(sb, n);
									else
										foreach (XmlElement nn in n.ChildNodes)
											SetCleanCol(sb, nn);
									sb.Append("</row>");
								}
							}
						}
					}

				sb.Append(col ? "</cols>" : "</rows>");

				sb.Append("</pelsanex>");
				// Quotes are doubled for the SQL literal, and DATE_MODIFICATION is set along with
				// the new XML.
				Pold.ExecuteQuery($"UPDATE PELSANEX3 SET XML_PZ = '{sb.ToString().Replace("'", "''")}', DATE_MODIFICATION = GETDATE() " + $"WHERE ID = '{id.Replace("'", "''")}'", false, 0);
			}
			catch { }
		}

		/// <summary>
		/// Same storage step as SetPelsanexPZ, for POLYMENU3. An XDimension root becomes xd, and
		/// each child is written through its Action element under the child's own name; any other
		/// root becomes polymenu with menu elements. Errors are swallowed.
		/// </summary>
		public static void SetPolyMenuPZ(string id, XmlDocument xmlPx)
		{
			try
			{
				// Reset before anything else, so icon keys restart at "0" for each menu saved.
				icons = new Dictionary<string, string>();
				// Création colonne XML_PZ
				if (xmlPx.DocumentElement == null) return;
				Pold.ExecuteQuery(
						"IF EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'POLYMENU3' AND COLUMN_NAME = 'XML_PZ' AND DATA_TYPE = 'xml') RETURN\r\n"
						+ "IF EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'POLYMENU3' AND COLUMN_NAME = 'XML_PZ' AND DATA_TYPE <> 'xml') ALTER TABLE POLYMENU3 DROP COLUMN XML_PZ\r\n"
						+ "ALTER TABLE POLYMENU3 ADD XML_PZ Xml", false, 0);

				bool xd = xmlPx.DocumentElement.Name == "XDimension";
				StringBuilder sb = new StringBuilder(xd ? "<xd>" : "<polymenu>");

				foreach (XmlElement e in xmlPx.DocumentElement.ChildNodes)
				{
					// For XDimension children without an Action element, the child itself is used.
					if (xd)
						SetPolyAction((e.SelectSingleNode("Action") as XmlElement) ?? e, sb, e.Name);
					else
						SetPolyAction(e, sb);
				}

				// Icons are stored once at the end, and menus refer to them by key.
				if (icons.Count > 0)
				{
					sb.Append("<icons>");
					foreach (var icon in icons)
					{
						sb.Append($"<icon><id>{icon.Key}</id>" + $"<val>{icon.Value}</val></icon>");
					}
					sb.Append("</icons>");
				}

				sb.Append(xd ? "</xd>" : "</polymenu>");
				Pold.ExecuteQuery($"UPDATE POLYMENU3 SET XML_PZ = '{sb.ToString().Replace("'", "''")}', DATE_MODIFICATION = GETDATE() " + $"WHERE ID = '{id.Replace("'", "''")}'", false, 0);
			}
			catch { }
		}

		/// <summary>
		/// Writes one menu entry as condensed XML: lowercase parameter tags, icons replaced by
		/// keys, then the action list, subactions, visibility and autostart. An element with
		/// neither raccourci nor action parameters writes nothing.
		/// </summary>
		private static void SetPolyAction(XmlElement e, StringBuilder sb, string idMenu = "menu")
		{
			// A shortcut entry is written as a menu element with only the shortcut attribute,
			// whatever idMenu is.
			if (e.GetAttribute("raccourci") != "")
			{
				sb.Append($"<menu shortcut=\"{e.GetAttribute("raccourci")}\"/>");
				return;
			}
			if (e.SelectSingleNode(@"params/DocumentElement/actionparams") is XmlElement xep)
			{
				sb.Append($"<{idMenu}>");
				sb.Append("<pars>");
				foreach (XmlElement n in xep.ChildNodes)
				{
					if (n.Name == "__system__rowheight") continue;
					string vl = n.InnerXml;

					// Icons are resized to 48x48 PNG and replaced by a key into icons; an
					// identical image reuses its key, so the first icon gets "0", a new one "1",
					// and a repeat of the first "0".
					if (n.Name == "ICON")
					{
						// Text that is not base64, or data that is not an image, throws here, and
						// the caller's catch abandons the whole save.
						vl = Convert.ToBase64String(ResizeImage(Convert.FromBase64String(n.InnerXml), 48, 48));
						if (icons != null)
						{
							string key = "";
							foreach (var icon in icons)
							{
								if ((icon.Value ?? "") == vl)
								{
									key = icon.Key;
									break;
								}
							}
							if (key == "")
							{
								// Keys are never removed, so the count is always a key not used
								// yet.
								key = $"{icons.Count}";
								icons.Add(key, vl);
							}

							vl = key;
						}
					}

					sb.Append($"<{n.Name.ToLower()}>{vl}</{n.Name.ToLower()}>");
				}

				sb.Append("</pars>");

				var acs = e.SelectNodes(@"actionlist/DocumentElement");
				if (acs != null)
				{
					sb.Append($"<acs>");
					string name;
					foreach (XmlElement ac in acs)
					{
						foreach (XmlElement a in ac.ChildNodes)
						{
							sb.Append($"<ac>");
							foreach (XmlElement n in a.ChildNodes)
							{
								if (n.Name == "__system__rowheight" || n.Name == "ID") continue;
								// Tag names are lowercased, then "action" becomes "type" and
								// "parameters" becomes "pars": ACTION gives type and PARAMETERS
								// gives pars. ID and the row-height column are skipped.
								name = n.Name.ToLower().Replace("action", "type").Replace("parameters", "pars");
								sb.Append($"<{name}>{n.InnerXml}</{name}>");
							}
							sb.Append($"</ac>");
						}
					}
					sb.Append($"</acs>");
				}

				// Subactions are written recursively with the same element name.
				if (e.SelectSingleNode("subactions") is XmlElement xsa)
				{
					sb.Append($"<subactions>");
					foreach (XmlElement xe in xsa.ChildNodes)
						SetPolyAction(xe, sb, idMenu);
					sb.Append($"</subactions>");
				}

				if (e.SelectSingleNode("menuvisibility") is XmlElement xmv)
					sb.Append(xmv.OuterXml);

				if (e.SelectSingleNode("autostart") is XmlElement axs)
					sb.Append(axs.OuterXml);

				sb.Append($"</{idMenu}>");
			}
		}

		/// <summary>
		/// Stretches the image to exactly width by height, without keeping its aspect ratio, and
		/// returns PNG bytes. Data that is not an image makes Image.FromStream throw.
		/// </summary>
		public static byte[] ResizeImage(byte[] b, int width, int height)
		{
			using (var ms = new MemoryStream(b))
			{
				using (var im = Image.FromStream(ms))
				{
					using (var bm = new System.Drawing.Bitmap(width, height))
					{
						using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bm))
						{
							g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
							g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
							g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
							g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
							g.DrawImage(im, 0, 0, width, height);
						}
						using (MemoryStream mStream = new MemoryStream())
						{
							bm.Save(mStream, System.Drawing.Imaging.ImageFormat.Png);
							return mStream.ToArray();
						}
					}
				}
			}
		}

		/// <summary>
		/// Starts from the action parameter table definition and appends the actions/params of
		/// every POLYMENU3 XML; if the query returns no table, the empty definition is returned.
		/// </summary>
		public static DataTable GetIconActionList()
		{
			var dt = Appli.TablesDefinition.GetActionParams();
			DataTable nd = Pold.GetDataQuery("SELECT XML FROM POLYMENU3");
			if (nd == null) return dt;
			foreach (DataRow dr in nd.Rows)
			{
				var xel = General.GetXmlElementFromString($"{dr[0]}");
				xel = xel?.SelectSingleNode("actions/params") as XmlElement;
				if (xel != null) XmlUtilities.FillDataTableWithXml(xel, dt);
			}
			return dt;
		}

		/// <summary>
		/// Writes the element as col with its attributes, omitting the ones at default values
		/// (Arial, 11, Normal, left, middle), so font-size="12" is kept and "11" is dropped.
		/// Attribute values are escaped, and the inner XML is copied as it is.
		/// </summary>
		private static void SetCleanCol(StringBuilder sb, XmlElement elt)
		{
			sb.Append("<col");
			foreach (XmlAttribute a in elt.Attributes)
			{
				if (a.Name == "font-family" && a.Value.Equals("Arial", StringComparison.CurrentCultureIgnoreCase)) continue;
				if (a.Name == "font-size" && a.Value == "11") continue;
				if (a.Name == "font-weight" && a.Value.Equals("Normal", StringComparison.CurrentCultureIgnoreCase)) continue;
				if (a.Name == "text-align" && a.Value == "left") continue;
				if (a.Name == "vertical-align" && a.Value == "middle") continue;
				sb.Append($" {a.Name}=\"{XmlUtilities.GetEscapeXml(a.Value)}\"");

			}
			sb.Append('>');
			sb.Append(elt.InnerXml);
			sb.Append("</col>");
		}

		/// <summary>
		/// Get path ged from the pelsanex and create directory
		/// </summary>
		/// <param name="doc">Xml document of polymorph</param>
		/// <param name="createDirectory">'True' for create director if not exists</param>
		/// <param name="rDatas">list of row use in pelsanex</param>
		/// <returns>Return Ged path</returns>
		public static string GetPathGedAndCreateDirectory(XmlDocument doc, bool createDirectory, List<DataRow> rDatas = null)
		{
			// Empty means no path could be built (no folder configured, or no saved first row),
			// and nothing is created.
			string rep = GetPathGED(doc, true, rDatas);
			bool isnew = false;
			if (rep == "") return "";
			if (!createDirectory) return rep;
			if (!Directory.Exists(rep))
			{
				try
				{
					isnew = true;
					Directory.CreateDirectory(rep);
				}
				catch (Exception ex)
				{
					ShowMsg(ex.Message + "\r\n" + rep, TypeMessage.Error);
					return "";
				}
			}
			// head/ged either starts with COPY:, which names a source folder, or lists relative
			// subfolders, one per line.
			XmlElement head = doc.DocumentElement?.SelectSingleNode("head/ged") as XmlElement;
			if (head != null)
			{
				string val = head.InnerXml;
				if (val != "")
				{
					// The source folder, after placeholders are compiled, is copied only when the
					// GED folder was created by this call and the source exists.
					if (val.StartsWith("COPY:", StringComparison.CurrentCultureIgnoreCase))
					{
						val = val.Substring(5);
						val = $"{Pold.CompileFunction(rDatas, val, false, false, false)}";
						if (Directory.Exists(val) & isnew)
							Appli.StandardFunctions.CopyDirectory(val, rep, true);
					}
					else
						foreach (string ss in val.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None))
						{
							// Each line becomes a subfolder path with placeholders filled and
							// backslashes converted: "Devis\r\nFactures" creates rep/Devis and
							// rep/Factures. A bad line only shows an alert, and the other lines
							// are still processed.
							try
							{
								string path = ReplaceAcc(rDatas, ss, false, "{", "}", true, false, false).Replace("\n", "").Replace("\r", "").Replace('\\', Path.DirectorySeparatorChar);
								string subrep = Path.Combine(rep, path);
								if (!Directory.Exists(subrep))
									Directory.CreateDirectory(subrep);
							}
							catch (Exception ex)
							{
								ShowMsg("Répertoire non valide, demander à votre administrateur\r\n" + ex.Message
										+ "\r\n" + ss, TypeMessage.Alert);
							}
						}
				}
			}
			return rep;
		}

		/// <summary>
		/// Get a path ged from a pelsanex
		/// </summary>
		/// <param name="doc">Xml document</param>
		/// <param name="alert">Mass an alert if nor value on rDataw</param>
		/// <param name="rDatas">List of rows</param>
		/// <returns></returns>
		public static string GetPathGED(XmlDocument doc, bool alert, List<DataRow> rDatas)
		{
			// A path exists only for a saved record: no rows, or a first row that is Added,
			// Deleted or Detached, gives "".
			if (rDatas == null || rDatas.Count == 0 || rDatas[0].RowState == DataRowState.Added ||
					rDatas[0].RowState == DataRowState.Deleted || rDatas[0].RowState == DataRowState.Detached) return "";
			// An explicit gedpath is compiled against rDatas and used as the full path; without
			// it, the "Répertoire GED" parameter is the root, and a folder for the record is added
			// below it.
			string racine = doc.DocumentElement?.SelectSingleNode("head/gedpath")?.InnerText ?? "";
			bool withFolder = true;
			DataRow dr = rDatas[0];
			if (racine == "")
				racine = Pold.GetParameter("Répertoire GED");
			else
			{
				withFolder = false;
				racine = $"{Pold.CompileFunction(rDatas, racine, false, false, false)}";
			}
			if (racine == "")
			{
				if (alert)
					ShowMsg("Vous devez définir un répertoire pour stocker votre GED, dans Paramètres - Autres Paramètres - Répertoire GED", TypeMessage.Error);
				return "";
			}
			if (withFolder)
			{
				string rep = doc.DocumentElement?.SelectSingleNode("head/tablemain")?.InnerText ?? "";
				switch (rep)
				{
					// The folder is TABLE\key: a TIERS row with TIERS "T001" gives
					// root\TIERS\T001.
					case "TIERS": rep += $@"\{dr["TIERS"]}"; break;
					case "ARTICLE": rep += $@"\{dr["ARTICLE"]}"; break;
					case "AFFAIRE": rep += $@"\{dr["AFFAIRE"]}"; break;
					case "ET_GLOBAL": rep += $@"\{dr["REF_INTERNE"]}"; break;
					// Lines use the order's REF_INTERNE and the line number, for example
					// root\LG_GLOBALE\<REF_INTERNE>-<LIGNE>.
					case "LG_GLOBALE": rep += $@"\{Pold.GetDataScalar($"SELECT REF_INTERNE FROM ET_GLOBAL WHERE ID = '{dr["ID_ET"]}'", false, false, 30000)}-{dr["LIGNE"]}"; break;
					default:
						try
						{
							// Other tables use the TableMain primary key values joined by "-":
							// keys 1 and 2 give TABLE\1-2. A missing TableMain or key column
							// returns "".
							DataTable tableMain = dr.Table.ExtendedProperties["TableMain"] as DataTable;
							if (tableMain == null) return "";
							string idtm = "";
							var dcs = tableMain.PrimaryKey;
							for (int i = 0; i < dcs.Length; i++)
							{
								try { idtm += $"{dr[dcs[i].ColumnName]}-"; }
								catch { return ""; }
							}
							if (idtm != "") idtm = idtm[..^1];
							rep += $@"\{idtm}";
						}
						catch { return ""; }
						break;
				}
				// The root is joined with the platform separator, and backslashes in the folder
				// part are converted too.
				racine += Path.DirectorySeparatorChar + rep.Replace('\\', Path.DirectorySeparatorChar);
			}

			return racine;
		}

		/// <summary>
		/// Copy cell in DtCopy var to copy in database, check the return
		/// </summary>
		/// <param name="selectedCells">List of the cell to be copy</param>
		/// <param name="withTitle">If 'true' copy the title</param>
		/// <param name="entireRow">If 'true' take all field of datarow</param>
		/// <param name="cut">If 'true' set value to dbnull after copy</param>
		/// <returns>String value for if not table or 'MemoryStream' for binary in var row</returns>
		public static object CopyDatas(List<Pelsanex.PolyGridCopyCell> selectedCells, bool withTitle = false, bool entireRow = false, bool cut = false)
		{
			// Returns null when nothing is selected. DtCopy is cleared first, so an earlier
			// whole-row copy does not linger.
			if (selectedCells.Count == 0) return null;

			General.DtCopy = null;
			// A single cell returns its raw value: text, or a MemoryStream for binary columns;
			// null and DBNull return null.
			if (selectedCells.Count == 1)
			{
				Pelsanex.PolyGridCopyCell cell = selectedCells[0];
				DataColumn dc = cell.Dr.Table.Columns[cell.Field];
				object value = dc == null ? null : cell.Dr[dc];
				if (value == null || dc == null || value == DBNull.Value)
					return null;
				// Cutting clears the cell only when its column allows DBNull; the value was
				// already read above.
				if (cut && dc.AllowDBNull) cell.Dr[cell.Field] = DBNull.Value;
				if (dc.DataType == typeof(byte[])) return new MemoryStream((byte[])value);
				return $"{value}";
			}

			StringBuilder sb = new StringBuilder();

			DataTable dt = selectedCells[0].Dr.Table;
			bool firstline = false;
			if (withTitle)
			{
				foreach (var title in selectedCells.Select(cell => cell.TitleColumn).Distinct())
					sb.Append($"{title}\t");
			}

			foreach (Pelsanex.PolyGridCopyCell cell in selectedCells)
			{
				// A change in LineFeed between consecutive cells starts a new line. Cells with
				// LineFeed false, false, true, true give "a\tb\r\nc\td".
				if (firstline != cell.LineFeed)
				{
					firstline = cell.LineFeed;
					if (sb.Length > 0)
					{
						// Removes the tab written after the last cell of the line before breaking.
						sb.Length--;
						sb.AppendLine();
					}
				}

				// A field not in the table copies the column title instead; each value is cleaned
				// by GetValidValue.
				sb.Append($"{GetValidValue($"{(dt.Columns.Contains(cell.Field) ? cell.Dr[cell.Field] : cell.TitleColumn ?? "")}")}\t");
			}
			// At least two cells were written, each followed by a tab, so removing the last
			// character drops the final tab.
			sb.Length--;

			if (entireRow)
			{
				// Whole rows are also kept in DtCopy, once per distinct row, for
				// PasteDatasFromDtCopy.
				General.DtCopy = dt.Clone();
				foreach (var dr in selectedCells.Select(cell => cell.Dr).Distinct())
					General.DtCopy.ImportRow(dr);
			}

			ShowMsg("Données copiées dans le presse-papiers", TypeMessage.Normal);
			return sb.ToString();
		}

		/// <summary>
		/// RTF text is reduced to plain text, and values with a quote, tab or line break are quoted
		/// with inner quotes doubled, so a"b becomes "a""b".
		/// </summary>
		private static string GetValidValue(string value)
		{
			if (value.StartsWith("{\\rtf1", StringComparison.InvariantCultureIgnoreCase))
			{
				var rtf1 = new PridaRen.PolyReport.PolyRTF(value);
				value = rtf1.GetText();
			}

			if (value.Contains('"') || value.Contains('\t') || value.Contains('\r') || value.Contains('\n'))
				return "\"" + value.Replace("\"", "\"\"") + "\"";

			return value;
		}

		/// <summary>
		/// Pastes the rows kept by CopyDatas only into a table with the same name; otherwise it
		/// returns false and changes nothing. Each row is cloned through GetNewDataRow with parent
		/// links and defaults, then added, and it is saved when the table has TableMain.
		/// </summary>
		public static bool PasteDatasFromDtCopy(DataTable dt, XmlElement elt, DataRow parentDr, string links, List<DataRow> rDatas)
		{
			if (General.DtCopy != null && General.DtCopy.Rows.Count > 0 && General.DtCopy.TableName == dt.TableName)
			{
				int index = 1;
				int count = General.DtCopy.Rows.Count;
				// Key columns that must not be copied: NOMENCLATURE gets a new Guid, LIGNE is
				// cleared, and BESOIN takes ID_PARENT from the first record row.
				bool nom = dt.TableName == "NOMENCLATURE" && dt.Columns.Contains("NOMENCLATURE");
				bool lg = dt.TableName == "LG_GLOBALE" && dt.Columns.Contains("LIGNE");
				bool bs = dt.TableName == "BESOIN";
				bool tableMainFlag = dt.ExtendedProperties.Contains("TableMain");
				foreach (DataRow dr in General.DtCopy.Rows)
				{
					// Integer progress: with 3 rows it shows 33, 66, then 100.
					ShowMsg($"Données en cours de collage ({index}/{count})", TypeMessage.Normal, percent: index * 100 / count);
					index++;
					// The row inside DtCopy itself is unlocked for TableStructure before being
					// cloned.
					if (dt.TableName == "TableStructure") dr["__ReadOnly__All"] = false;
					DataRow ndr = PelsanexFunctions.GetNewDataRow(dt, elt, dr, parentDr, links, rDatas);
					if (ndr != null)
					{
						if (nom) ndr["NOMENCLATURE"] = Guid.NewGuid();
						else if (lg) ndr["LIGNE"] = DBNull.Value;
						else if (bs) ndr["ID_PARENT"] = rDatas[0]["ID_PARENT"];
						try
						{
							dt.Rows.Add(ndr);
							if (tableMainFlag)
							{
								Pold.SaveDataRow(ndr, false, "");
								// METRE is assigned to itself, which leaves the data unchanged, so
								// only the effects of running an UPDATE on BESOIN matter here.
								if (bs) Pold.ExecuteQuery($"UPDATE BESOIN SET METRE = METRE WHERE ID = '{ndr["ID"]}'", false, 0);
							}
						}
						catch (Exception ex)
						{
							// A failed row is reported, and the remaining rows are still pasted.
							ShowMsg(ex.Message, TypeMessage.Error);
						}
					}
				}
				// parentDr must not be null when pasting LG_GLOBALE lines, because its ID is
				// passed to Calcul_Taxe.
				if (dt.TableName == "LG_GLOBALE") Pold.ExecuteQuery($"EXEC Calcul_Taxe '{parentDr["ID"]}'", false, 0);
				ShowMsg("Collage terminé", TypeMessage.Normal);
				// DtCopy stays available for further pastes unless the user chooses to empty it.
				if (ShowMsg("Voulez-vous vider les données stockées dans Séquoia", TypeMessage.YesNo).Response == MessageResponse.Yes)
				{
					General.DtCopy = null;
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Checks whether pasted text is a grid: every non-empty line among the first 101 must have
		/// the same number of tab-separated fields, and at least two. "a\tb\nc\td" is true; "a\nb"
		/// and "a\tb\nc" are false; text with no non-empty line is true.
		/// </summary>
		public static bool DataIsTable(string data)
		{
			int cols = -1;
			int lines = 0;
			data = data.Replace("\r\n", "\n").Replace("\r", "\n");
			foreach (string ss in data.Split('\n'))
			{
				if (ss != "")
				{
					if (cols == -1) cols = ss.Split('\t').Length;
					if ((cols == 1 || cols != ss.Split('\t').Length)) return false;
				}
				lines++;
				if (lines > 100) break;
			}
			return true;
		}

		/// <summary>
		/// Shared Redo and Undo lists keyed by grid id.
		/// </summary>
		internal static Dictionary<string, List<UndoRedo>> Redo { get => redo; set => redo = value; }
		internal static Dictionary<string, List<UndoRedo>> Undo { get => undo; set => undo = value; }
		/// <summary>
		/// One copied cell; CopyDatas starts a new output line wherever LineFeed changes between
		/// consecutive cells.
		/// </summary>
		public class PolyGridCopyCell
		{
			public bool LineFeed;
			public readonly DataRow Dr;
			public readonly string Field;
			public readonly string TitleColumn;

			public PolyGridCopyCell(bool linefeed, DataRow dr, string field, string titleColumn)
			{
				this.LineFeed = linefeed;
				this.Dr = dr;
				this.Field = field;
				this.TitleColumn = titleColumn;
			}
		}

		/// <summary>
		/// OldValue holds a whole ItemArray (object[]), and UndoRedoValueValidate restores only
		/// object[] values.
		/// </summary>
		internal class UndoRedo
		{
			public readonly DataRow Dr;
			public readonly object OldValue;

			public UndoRedo(DataRow dr, object oldValue)
			{
				this.Dr = dr;
				this.OldValue = oldValue;
			}
		}

		/// <summary>
		/// RequiredValue is returned only when a new row lacks a non-nullable TableMain column.
		/// </summary>
		public enum ValueValidateResult { Ok, RequiredValue, Error }

		/// <summary>
		/// Event data for CallCreateUSer; NewValue can be changed by the handler and is read back
		/// by ValueValidate.
		/// </summary>
		public class OnValueValidate
		{
			public readonly DataRow Dr;
			public readonly string Field;
			public object NewValue;
			public readonly List<DataRow> RDatas;

			public OnValueValidate(DataRow dr, string field, object newValue, List<DataRow> rDatas)
			{
				Dr = dr;
				Field = field;
				NewValue = newValue;
				RDatas = rDatas;
			}
		}

		/// <summary>
		/// Takes the newest entry from Undo or Redo and first pushes the row's current values onto
		/// the other list, so the step can be reversed. It then restores the snapshot and saves the
		/// row. For example, 5 edited to 7: undo stores the 7 snapshot in Redo and restores 5; redo
		/// stores 5 back in Undo and restores 7.
		/// </summary>
		public static void UndoRedoValueValidate(string pelsanexId, bool undo)
		{
			if ((undo ? Undo : Redo).TryGetValue(pelsanexId, out var undo2) == false) return;
			UndoRedo undoRedo = undo2.LastOrDefault();
			if (undoRedo == null) return;
			if (undo)
			{
				Redo.TryAdd(pelsanexId, new List<UndoRedo>());
				Redo[pelsanexId].Add(new UndoRedo(undoRedo.Dr, undoRedo.Dr.ItemArray));
			}
			else
			{
				Undo.TryAdd(pelsanexId, new List<UndoRedo>());
				Undo[pelsanexId].Add(new UndoRedo(undoRedo.Dr, undoRedo.Dr.ItemArray));
			}
			if (undoRedo.OldValue is object[] array)
			{
				for (int i = 0; i < array.Length; i++)
				{
					// Columns that refuse the old value (read-only or expression columns, for
					// instance) are skipped one by one.
					try { undoRedo.Dr[i] = array[i]; }
					catch { }
				}
			}
			// Saved directly, not through SaveInDataBase, so no extra undo entry is pushed.
			Pold.SaveDataRow(undoRedo.Dr, false, "");
			// The entry is removed after the save, whatever the save returns.
			undo2.RemoveAt(undo2.Count - 1);
		}

		/// <summary>
		/// Drops both undo and redo history for the grid id.
		/// </summary>
		public static void UndoRedoInit(string pelsanexId)
		{
			Undo.Remove(pelsanexId);
			Redo.Remove(pelsanexId);
		}

		public static bool UndoRedoIsPossible(string pelsanexId, bool undo)
		{
			if ((undo ? Undo : Redo).TryGetValue(pelsanexId, out var undo2) == false) return false;
			return undo2.Count > 0;
		}

		/// <summary>
		/// Keeps rows whose UTILISATEUR is dbo, a TIERS user, a TIERS user group, or a group in
		/// SYS_LISTE; rows with an empty or unknown name are removed. The loop runs backwards so
		/// RemoveAt does not skip the next row.
		/// </summary>
		public static void WashDtUser(DataTable dt)
		{
			if (dt == null) return;
			for (int i = dt.Rows.Count - 1; i >= 0; i--)
			{
				string utilisateur = $"{General.Isnull(dt.Rows[i]["UTILISATEUR"], "")}".Replace("'", "''");
				if (utilisateur == "") dt.Rows.RemoveAt(i);
				else if (utilisateur != "dbo")
				{
					if (Pold.GetDataScalar("SELECT DESIGNATION FROM TIERS WHERE UTILISATEUR_SEQUOIA = 1 AND DESIGNATION = '" +
						utilisateur + "'", false, false, 30000)?.ToString() is null or "")
					{
						if (Pold.GetDataScalar("SELECT DESIGNATION FROM TIERS WHERE TYPE = 'Groupe Utilisateur' AND DESIGNATION = '" +
							utilisateur + "'", false, false, 30000)?.ToString() is null or "")
						{
							if (Pold.GetDataScalar("SELECT VALEUR FROM SYS_LISTE WHERE SYS_LISTE = 'Groupe Utilisateur' AND VALEUR = '" +
								utilisateur + "'", false, false, 30000)?.ToString() is null or "") dt.Rows.RemoveAt(i);
						}
					}
				}
			}
		}

		/// <summary>
		/// Keeps only rows whose NON_VISIBLE text is "true" (any case) and removes every other row.
		/// Reverse buffers the rows first, so removing inside the loop is allowed.
		/// </summary>
		public static void ClearDtNonVisible(DataTable dt)
		{
			foreach (var dr in dt.AsEnumerable().Reverse())
			{
				if ($"{dr["NON_VISIBLE"]}".Equals("true", StringComparison.CurrentCultureIgnoreCase)) continue;
				dt.Rows.Remove(dr);
			}
		}

		/// <summary>
		/// Keeps rows that are hidden, read-only or always active, or that have a non-empty
		/// VALEUR_DEFAUT; removes the others.
		/// </summary>
		public static void ClearDtUSerProperty(DataTable dt)
		{
			foreach (var dr in dt.AsEnumerable().Reverse())
			{
				if ($"{dr["NON_VISIBLE"]}".Equals("true", StringComparison.CurrentCultureIgnoreCase)) continue;
				if ($"{dr["LECTURE_SEULE"]}".Equals("true", StringComparison.CurrentCultureIgnoreCase)) continue;
				if ($"{dr["TOUJOURS_ACTIF"]}".Equals("true", StringComparison.CurrentCultureIgnoreCase)) continue;
				if ($"{dr["VALEUR_DEFAUT"]}".Equals("", StringComparison.CurrentCultureIgnoreCase) == false) continue;
				dt.Rows.Remove(dr);
			}
		}

		/// <summary>
		/// Builds one condition per filter entry and joins them with AND. Entries whose key is not
		/// a column of dt, or whose value is null or DBNull, are ignored. A DataTable value means a
		/// complex filter; strings use * as a wildcard; numbers, dates and booleans accept the
		/// prefixes and codes below. arboViewFilters are appended unchanged.
		/// </summary>
		public static string GetFilter(Dictionary<string, object> filters, DataTable dt, List<string> arboViewFilters)
		{
			string arg = "";
			foreach (KeyValuePair<string, object> keyValuePair in filters)
			{
				string key = keyValuePair.Key;
				DataColumn dc = dt.Columns.Contains(key) ? dt.Columns[key] : null;
				object obj = keyValuePair.Value;
				if (dc != null && obj != null && obj != DBNull.Value)
				{
					DataTable complexFilter = obj as DataTable;
					if (complexFilter != null) arg = arg + GetComplexFilter(key, $"{dc.DataType}", complexFilter) + " AND ";
					else if (dc.DataType.ToString() == "System.String") arg = arg + "(" + GetStringFilter($"{obj}".Replace("*", "%"), key) + ") AND ";
					else if (ColumnIsNumeric(dc))
					{
						string val = $"{obj}";
						string op = "=";
						// A leading comparison operator is split off: ">=10,5" gives op ">=" and
						// "10,5", which becomes "[PRIX] >= 10.5" in a culture using a comma as
						// decimal separator. A value that does not parse adds nothing.
						if (val.StartsWith("<=") || val.StartsWith(">=") || val.StartsWith("<>"))
						{
							op = val[..2];
							val = val[2..];
						}
						else if (val.StartsWith('<') || val.StartsWith('>'))
						{
							op = val[..1];
							val = val[1..];
						}
						string number = GetSqlNumber(val);
						if (number != null)
							arg += $"[{key}] {op} {number} AND ";
					}
					else if (ColumnIsDate(dc))
					{
						// Operators, quotes and = are stripped before parsing. An equality becomes
						// a one-day range [d, d+1). Other operators compare with the dd/MM/yy
						// HH:mm text, so a date parsed as midnight with "<=" gives "[DATE] <=
						// 'dd/MM/yy 00:00'". A date that does not parse adds nothing.
						DateTime? dd = GetValidSequoiaDate($"{obj}".Replace("<", "").Replace(">", "").Replace("'", "").Replace("=", ""));
						string sql = $"{obj}".StartsWith("<=") ? "<=\'" : $"{obj}".StartsWith(">=") ? ">=\'" : $"{obj}".StartsWith('<') ? "<\'" : $"{obj}".StartsWith('>') ? ">\'" : "=\'";
						if (sql == "=\'")
							arg += dd.HasValue ? $"[{key}] >= '{dd.Value:g}' AND [{key}] < '{dd.Value.AddDays(1):g}' AND " : "";
						else
							arg += dd.HasValue ? $"[{key}] {sql} {dd.Value:dd/MM/yy HH:mm}' AND " : "";
					}
					else if (dc.DataType == typeof(bool))
						switch ($"{obj}".ToLower())
						{
							// 1 is true; 0 is false or null; empty is null only; 0only is strictly
							// false. Any other code adds no condition.
							case "1": arg = arg + "[" + key + "] = 1 AND "; break;
							case "0": arg = arg + "ISNULL([" + key + "],0) = 0 AND "; break;
							case "empty": arg = arg + "[" + key + "] IS NULL AND "; break;
							case "0only": arg = arg + "[" + key + "] = 0 AND "; break;
						}
				}
			}
			if (arboViewFilters != null)
				foreach (string a in arboViewFilters)
					arg = arg + a + " AND ";

			// Removes the last " AND " (5 characters).
			if (arg != "")
				return arg[..^5];
			return "";
		}

		/// <summary>
		/// Tries invariant culture first, then the current culture, and always returns invariant
		/// text, with a dot decimal. "1.5" parses invariantly; "1,5" fails there, because Float
		/// does not allow thousands separators, and is parsed with the current culture. The result
		/// is null when neither parse works.
		/// </summary>
		private static string GetSqlNumber(object value)
		{
			string s = $"{value}".Trim();
			if (decimal.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal d)
				|| decimal.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out d))
				return d.ToString(CultureInfo.InvariantCulture);
			return null;
		}

		/// <summary>
		/// Each %-separated part becomes its own LIKE, all joined with AND; parts after the first
		/// get a leading %. "ab%cd" gives "[F] LIKE 'ab%' AND [F] LIKE '%cd%'", and "%cd" gives
		/// "[F] LIKE '%cd%'".
		/// </summary>
		public static string GetStringFilter(string filter, string field)
		{
			if (filter == "") return "";
			bool first = false;
			string ret = "";
			foreach (string ss in filter.Split('%'))
			{
				string sss = ss;
				if (first || ss.Length > 0)
				{
					// After the first part, even an empty part is kept, so "a%%b" also adds LIKE
					// '%%'.
					if (first) sss = "%" + ss;
					ret += ret == "" ? "" : " AND ";
					ret += $"[{field}] LIKE '{sss.Replace("'", "''")}%'";
				}
				first = true;
			}
			return ret;
		}

		/// <summary>
		/// Turns a filter table into one bracketed condition. SPLIT_FILTER rows carry the value in
		/// column 0 and a SELECTED flag, and are joined with OR. COMPLEX_FILTER rows are connector,
		/// operator, value. Rows of any other table compare column 0 for equality.
		/// </summary>
		private static string GetComplexFilter(string field, string dataType, DataTable dt)
		{
			// dataType is the column's type name such as "System.Decimal"; types other than
			// String, DateTime, Decimal and Boolean return an empty string.
			dataType = dataType.Replace("System.", "");
			if (dataType != "String" && dataType != "DateTime" && dataType != "Decimal" && dataType != "Boolean") return "";
			string where = "";
			// A namespace on the filter table forces a text comparison and is put in front of the
			// field name inside the brackets.
			if (dt.Namespace != "")
			{
				dataType = "String";
				field = dt.Namespace + field;
			}
			foreach (DataRow dr in dt.Rows)
			{
				// Unselected split rows are skipped, before any connector is added.
				if (dt.TableName == "SPLIT_FILTER" && (bool)General.Isnull(dr["SELECTED"], false) == false) continue;

				// A connector goes before every condition except the first. For non-split tables,
				// "et" in the current row's column 0 joins with AND and anything else with OR.
				if (where != "")
				{
					if (dt.TableName == "SPLIT_FILTER") where += " OR ";
					else if ($"{dr[0]}".Equals("et", StringComparison.CurrentCultureIgnoreCase)) where += " AND ";
					else where += " OR ";
				}

				try
				{
					// For COMPLEX_FILTER, column 1 is the operator, so an empty operator or "Est
					// nul" / "N'est pas nul" produces IS NULL / IS NOT NULL without reading a
					// value. An opening parenthesis is added only when such a test comes first.
					var val = dt.TableName == "SPLIT_FILTER" ? $"{dr[0]}" : $"{dr[1]}";
					if (val == "" || val.Equals("Est nul", StringComparison.CurrentCultureIgnoreCase))
					{
						where += (where == "" ? "(" : "") + $"[{field}] IS NULL";
						continue;
					}
					else if (val.Equals("N'est pas nul", StringComparison.CurrentCultureIgnoreCase))
					{
						where += (where == "" ? "(" : "") + $"[{field}] IS NOT NULL";
						continue;
					}
				}
				catch { continue; }

				where += dataType == "String" ? $"ISNULL([{field}],'')" : $"[{field}]";
				// String operators use * as the wildcard, and % in the value is turned into *:
				// "commence par" AB gives ISNULL([F],'') LIKE 'AB*'.
				if (dt.TableName == "COMPLEX_FILTER")
				{
					switch (dataType)
					{
						case "String":
							string val = $"{dr[2]}".Replace("'", "''").Replace("%", "*");
							switch ($"{dr[1]}".ToLower())
							{
								case "egal à":
									where += $" = '{val}'";
									break;
								case "commence par":
									where += $" LIKE '{val}*'";
									break;
								case "ne commence pas par":
									where += $" NOT LIKE '{val}*'";
									break;
								case "finit par":
									where += $" LIKE '*{val}'";
									break;
								case "ne finit pas par":
									where += $" NOT LIKE '*{val}'";
									break;
								case "supérieur à":
									where += $" > '{val}'";
									break;
								case "supérieur ou égal à":
									where += $" >= '{val}'";
									break;
								case "inférieur à":
									where += $" < '{val}'";
									break;
								case "inférieur ou égal à":
									where += $" <= '{val}'";
									break;
								case "contient":
									where += $" LIKE '*{val}*'";
									break;
								case "ne contient pas":
									where += $" NOT LIKE '*{val}*'";
									break;
							}
							break;
						case "DateTime":
							// Relative ranges come from the database date; startWeek is today
							// minus DayOfWeek plus one, so a Wednesday (3) gives the Monday two
							// days earlier.
							DateTime today = Pold.GetDate();
							DateTime startWeek = today.AddDays(-(int)today.DayOfWeek + 1);
							DateTime endWeek = startWeek.AddDays(6);
							DateTime startMonth = today.AddDays(-today.Day + 1);
							// First day of the next month minus one day, so the last day of this
							// month.
							DateTime endMonth = startMonth.AddMonths(1).AddDays(-1);
							DateTime startYear = new DateTime(today.Year, 1, 1);
							string quotedField = $"[{field}]";
							// A date that does not parse compares against DateTime.MinValue.
							DateTime dteval = GetValidSequoiaDate($"{dr[2]}") ?? DateTime.MinValue;
							switch ($"{dr[1]}".ToLower())
							{
								case "egal au":
									where += $" = '{dteval:g}'";
									break;
								case "supérieur au":
									where += $" > '{dteval:g}'";
									break;
								case "supérieur ou égal au":
									where += $" >= '{dteval:g}'";
									break;
								case "inférieur au":
									where += $" < '{dteval:g}'";
									break;
								case "inférieur ou égal au":
									where += $" <= '{dteval:g}'";
									break;
								case "aujourd'hui":
									where += $" >= '{today:g}' AND {quotedField} < '{today.AddDays(1):g}'";
									break;
								case "cette semaine":
									where += $" >= '{startWeek:g}' AND {quotedField} < '{endWeek.AddDays(1):g}'";
									break;
								// endWeek minus 6 equals startWeek, so last week runs from the
								// previous Monday up to this Monday.
								case "la semaine dernière":
									where += $" >= '{startWeek.AddDays(-7):g}' AND {quotedField} < '{endWeek.AddDays(-6):g}'";
									break;
								case "la semaine prochaine":
									where += $" >= '{startWeek.AddDays(7):g}' AND {quotedField} < '{endWeek.AddDays(8):g}'";
									break;
								case "ce mois-ci":
									where += $" >= '{startMonth:g}' AND {quotedField} < '{endMonth.AddDays(1):g}'";
									break;
								case "le mois dernier":
									where += $" >= '{startMonth.AddMonths(-1):g}' AND {quotedField} < '{startMonth:g}'";
									break;
								case "le mois prochain":
									where += $" >= '{startMonth.AddMonths(1):g}' AND {quotedField} < '{startMonth.AddMonths(2):g}'";
									break;
								case "cette année":
									where += $" >= '{startYear:g}' AND {quotedField} < '{startYear.AddYears(1).AddDays(-1):g}'";
									break;
								case "l'année dernière":
									where += $" >= '{startYear.AddYears(-1):g}' AND {quotedField} < '{startYear:g}'";
									break;
								// An empty date is matched as 01/01/1900 here, unlike the IS NULL
								// test above.
								case "est nul":
									where += $" = '01/01/1900'";
									break;
								case "n'est pas nul":
									where += $" <> '01/01/1900'";
									break;
							}

							break;
						case "Decimal":
							// Numbers that do not parse compare against 0, and "est nul" / "n'est
							// pas nul" mean equal or not equal to 0.
							switch ($"{dr[1]}".ToLower())
							{
								case "egal à":
									where += $" = {GetSqlNumber(dr[2]) ?? "0"}";
									break;
								case "supérieur à":
									where += $" > {GetSqlNumber(dr[2]) ?? "0"}";
									break;
								case "supérieur ou égal à":
									where += $" >= {GetSqlNumber(dr[2]) ?? "0"}";
									break;
								case "inférieur à":
									where += $" < {GetSqlNumber(dr[2]) ?? "0"}";
									break;
								case "inférieur ou égal à":
									where += $" <= {GetSqlNumber(dr[2]) ?? "0"}";
									break;
								case "est nul":
									where += " = 0";
									break;
								case "n'est pas nul":
									where += " <> 0";
									break;
							}
							break;

					}
				}
				else
				{
					// Rows of other filter tables test equality with column 0; an empty date
					// becomes 01/01/1900, and Boolean "null" becomes IS NULL.
					switch (dataType)
					{
						case "String":
							where += $" = '{dr[0]?.ToString()?.Replace("'", "''")}'";
							break;
						case "Decimal":
							where += $" = {GetSqlNumber(dr[0]) ?? "0"}";
							break;
						case "DateTime":
							where += $" = '{(dr[0].ToString() == "" ? "01/01/1900" : dr[0].ToString())}'";
							break;
						case "Boolean":
							switch ($"{Isnull(dr[0], "")}".ToLower())
							{
								case "true": where += " = 1"; break;
								case "false": where += " = 0"; break;
								case "null": where += " IS NULL"; break;
							}
							break;
					}
				}
			}

			// Closes the parenthesis opened by a leading null test, and SPLIT_FILTER results get
			// one more pair.
			if (where != "")
			{
				if (where.StartsWith("(")) where += ")";
				if (dt.TableName == "SPLIT_FILTER") where = $"({where})";
			}

			// The whole condition is always wrapped in parentheses so it can be joined with AND by
			// GetFilter.
			return $"({where})";
		}
	}
}
