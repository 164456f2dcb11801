/*
 * Holds the application-wide state and helper functions, in a static class with no window, where
 * messages go to the console through ShowMsg. Pold, replaced at start-up, carries the connection
 * used by the translation loader and by EFacture's queries. GetTmpFile resolves work files under
 * ./temp of the current directory, which the error log, the .eml mail and EFacture's XML rely on.
 * GetAcc, ReplaceAcc and FindRow fill {FIELD} placeholders from data rows; the rest are
 * independent converters for dates, numbers, colours, bytes, SQL literals, XML attributes, tables
 * and mail.
 */
using DocumentFormat.OpenXml;
using MimeKit;
using QRCoder;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace PridaRen
{
    //---------------------------------------------------
    // Fonctions et variables communes à toute l'application
    //
    public static partial class General
    {
        /// <summary>
        /// Global connection holder; Program replaces this default instance with one built from its
        /// arguments before anything queries.
        /// </summary>
        public static PolyData Pold = new();
        public static string Version = typeof(General).Assembly.GetName().Version?.ToString() ?? "";
        public static string? ApiUrl;
        public static bool LaunchAppAdmin = false;
        public static bool PersoIsExe = false;
        /// <summary>
        /// When true, only Normal messages are silenced; Ok, Error, Question and the rest are still
        /// printed.
        /// </summary>
        public static bool StopMessage = false;
        public static int NewAction = 0;
        public static Dictionary<string, string>? DicTraduction;
        public static Dictionary<string, string> InstallFonts = new();
        public static DataTable? DtCopy;
        public static Dictionary<string, object> CompilResult = new();
        public static HexBinaryValue BackColorReadOnly = new("FFF0F0F0");
        public static HexBinaryValue ForeColorInactif = new("FF808080");

        /// <summary>
        /// fr-FR drives formatted placeholder values and the French fallbacks when parsing numbers,
        /// dates and colours.
        /// </summary>
        private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");
        /// <summary>
        /// Keyed by lower-case language, then lower-case word, as filled by LoadTraduction and read
        /// by GetTraduction.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> traductions = new();

        public enum TypeMessage { Normal, Ok, OkCancel, YesNo, YesNoCancel, Question, Error, Alert }
        public enum MessageResponse { Yes, No, Cancel, Ok }

        public class MessageResult
        {
            /// <summary>
            /// Defaults to Ok; ShowMsg only changes it to Yes for YesNo and YesNoCancel.
            /// </summary>
            public MessageResponse Response = MessageResponse.Ok;
            public string Result = "";
        }

        //---------------------------------------------------
        // Pas de fenêtre : le message est écrit sur la console, une question lit sa réponse sur une ligne de la console (vide ou fin : réponse par défaut)
        public static MessageResult ShowMsg(string message, TypeMessage type = TypeMessage.Normal, string? defaultValue = null, string tableTitle = "", int percent = 0, string source = "", bool modal = false)
        {
            // The default value is the answer when no line is read or the typed line is empty.
            MessageResult r = new() { Result = defaultValue ?? "" };
            // With no user to ask, yes/no questions are always answered Yes.
            if (type is TypeMessage.YesNo or TypeMessage.YesNoCancel)
                r.Response = MessageResponse.Yes;
            // An empty message prints nothing; the type, an optional table title and a positive
            // percent are added, e.g. "[Error] Lignes : fini (50%)".
            if (!(StopMessage && type == TypeMessage.Normal) && message != "")
                Console.WriteLine($"[{type}]{(tableTitle == "" ? "" : " " + tableTitle + " :")} {message}{(percent > 0 ? $" ({percent}%)" : "")}");
            // Only Question waits for console input; a null from ReadLine at end of input keeps
            // the default.
            if (type == TypeMessage.Question && Console.ReadLine() is string line && line != "")
                r.Result = line;
            return r;
        }

        /// <summary>
        /// Same output as ShowMsg, keeping only the response, so YesNo types return Yes and others
        /// Ok.
        /// </summary>
        public static MessageResponse MessageView(string message, string title = "", int percent = 0, TypeMessage type = TypeMessage.Normal)
        {
            return ShowMsg(message, type, null, title, percent).Response;
        }

        //---------------------------------------------------
        // Ressources incorporées
        public static Stream? GetStreamOfResource(string name)
        {
            var asm = typeof(General).Assembly;
            // Manifest names are prefixed with the namespace and folders, so a match on ".name" at
            // the end is enough; comparison ignores case and the first match wins.
            string? res = asm.GetManifestResourceNames().FirstOrDefault(n => n.Equals(name, StringComparison.OrdinalIgnoreCase) || n.EndsWith("." + name, StringComparison.OrdinalIgnoreCase));
            return res == null ? null : asm.GetManifestResourceStream(res);
        }

        public static string GetStringOfResource(string name)
        {
            using Stream? s = GetStreamOfResource(name);
            // A missing resource gives "" instead of an exception.
            if (s == null)
                return "";
            using StreamReader sr = new(s);
            return sr.ReadToEnd();
        }

        //---------------------------------------------------
        // Fichiers et répertoires
        public static string GetTmpFile(string fileName)
        {
            // An absolute path is returned unchanged; a relative one is placed under ./temp,
            // resolved against the current directory that Program sets.
            if (Path.IsPathRooted(fileName))
                return fileName;
            // Only ./temp is created; subfolders in fileName must be created by the caller, as
            // CreateFactureX does.
            string dir = Path.GetFullPath("temp");
            TestDirectory(dir);
            return Path.Combine(dir, fileName);
        }

        public static bool TestDirectory(string path)
        {
            // Returns false instead of throwing when the directory can't be created.
            try
            {
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool IsValidFileName(string fileName)
        {
            // A null or empty name is invalid; a name with no directory part passes the second
            // test because GetDirectoryName then returns null.
            return (fileName ?? "") != "" && Path.GetFileName(fileName).IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                && Path.GetDirectoryName(fileName)?.IndexOfAny(Path.GetInvalidPathChars()) is null or < 0;
        }

        public static string FollowHyperlink(string link)
        {
            try
            {
                // The shell opens the file or link with its associated program; failure returns
                // "ERR:" plus the message instead of throwing.
                Process.Start(new ProcessStartInfo(link) { UseShellExecute = true });
                return link;
            }
            catch (Exception ex)
            {
                return "ERR:" + ex.Message;
            }
        }

        public static void WriteErrorToFile(string message, string source)
        {
            try
            {
                // One tab-separated line per error (timestamp, source, message) in
                // temp/Erreurs.log; any write failure is ignored so logging never throws.
                File.AppendAllText(GetTmpFile("Erreurs.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\t{source}\t{message}{Environment.NewLine}");
            }
            catch { }
        }

        //---------------------------------------------------
        // Chiffrement réversible (AES, vecteur en tête, base64)
        public static string Crypt(string text, string key = "")
        {
            using Aes aes = Aes.Create();
            // The key text is hashed with SHA-256 into 32 bytes, giving AES-256; an empty key is
            // replaced by a fixed default phrase.
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key == "" ? "PridaRen" : key));
            // A new random IV on each call means the same text encrypts to a different output
            // every time.
            aes.GenerateIV();
            byte[] data = aes.EncryptCbc(Encoding.UTF8.GetBytes(text ?? ""), aes.IV);
            // The 16-byte IV is put before the ciphertext, so the first 16 decoded bytes are the
            // IV needed to decrypt.
            return Convert.ToBase64String([.. aes.IV, .. data]);
        }

        //---------------------------------------------------
        // Accolades : {CHAMP}, {TABLE.CHAMP}, {CHAMP;format}
        public static List<string> GetAcc(this string text, string ct1 = "{", string ct2 = "}")
        {
            List<string> l = new();
            int i = 0;
            // Scanning starts after the previous closer, so each placeholder is taken once per
            // occurrence, duplicates included.
            while ((i = text.IndexOf(ct1, i, StringComparison.Ordinal)) >= 0)
            {
                // An opener with no closer after it ends the scan, and the remaining text is
                // ignored.
                int j = text.IndexOf(ct2, i + ct1.Length, StringComparison.Ordinal);
                if (j < 0)
                    break;
                // Searching back from the closer finds the innermost opener, so nested braces give
                // the inner name: "a{b{c}d}" finds the closer at 5, the opener at 3, and yields
                // only "c".
                int k = text.LastIndexOf(ct1, j - 1, j - i, StringComparison.Ordinal);
                l.Add(text[(k + ct1.Length)..j]);
                i = j + ct2.Length;
            }
            return l;
        }

        public static string? ReplaceAcc(List<DataRow>? rDatas, string text, bool doublecot = true, string ct1 = "{", string ct2 = "}", bool notNullValue = true, bool noAskQuestion = false, bool detectCancel = false)
        {
            bool filled = false;
            // The first overload asks by default: noAskQuestion false becomes askQuestion true,
            // whereas the second overload defaults to not asking.
            return ReplaceAcc(rDatas, text, ref filled, doublecot, ct1, ct2, notNullValue, !noAskQuestion, detectCancel);
        }

        // filled : vrai dès qu'une accolade reçoit une valeur non vide
        public static string? ReplaceAcc(List<DataRow>? rDatas, string text, ref bool filled, bool doublecot = true, string ct1 = "{", string ct2 = "}", bool notNullValue = true, bool askQuestion = false, bool detectCancel = false)
        {
            // A null text or one without the opener is returned unchanged.
            if (text == null || !text.Contains(ct1))
                return text;
            // Distinct matters because Replace below replaces every occurrence of a placeholder at
            // once.
            foreach (string acc in text.GetAcc(ct1, ct2).Distinct())
            {
                // "{MONTANT;0.00}" splits into the name MONTANT and the format "0.00"; a format
                // may contain further semicolons.
                string name = acc.Split(';')[0].Trim();
                string format = acc.Contains(';') ? acc[(acc.IndexOf(';') + 1)..] : "";
                // FindRow may shorten a TABLE.FIELD name to FIELD, which is the column read next.
                DataRow? dr = FindRow(rDatas, ref name);
                string value;
                if (dr != null)
                {
                    object v = dr[name];
                    // DBNull becomes "" unless notNullValue is false, when a marker string is
                    // written for the caller to recognise.
                    if (v == DBNull.Value)
                        value = notNullValue ? "" : "ȝNULLȝ";
                    else if (format != "" && v is IFormattable f)
                        value = f.ToString(format, Fr);
                    else
                        value = v switch
                        {
                            DateTime d => d.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
                            bool b => b ? "1" : "0",
                            IFormattable n => n.ToString(null, CultureInfo.InvariantCulture),
                            _ => $"{v}"
                        };
                }
                else if (askQuestion)
                {
                    MessageResult r = ShowMsg(name, TypeMessage.Question);
                    if (detectCancel && r.Response == MessageResponse.Cancel)
                        return null;
                    value = r.Result;
                }
                else
                    continue;
                // Quotes are doubled so the value can sit inside an SQL string literal, e.g. l'a
                // becomes l''a.
                if (doublecot)
                    value = value.Replace("'", "''");
                // Empty values and the null marker don't count as filled.
                filled |= value != "" && value != "ȝNULLȝ";
                // The whole placeholder, braces and format included, is replaced; placeholders
                // left unresolved without asking stay in the text.
                text = text.Replace(ct1 + acc + ct2, value);
            }
            return text;
        }

        private static DataRow? FindRow(List<DataRow>? rDatas, ref string name)
        {
            // Without rows every name is unresolved, so ReplaceAcc asks or leaves the placeholder.
            if (rDatas == null)
                return null;
            string field = name;
            string table = "";
            // Only the first dot splits, so "T.A.B" gives table T and field "A.B".
            if (name.Contains('.'))
            {
                table = name[..name.IndexOf('.')];
                field = name[(name.IndexOf('.') + 1)..];
            }
            foreach (DataRow dr in rDatas)
            {
                // Null and deleted rows are skipped, since reading a deleted row's current value
                // throws.
                if (dr == null || dr.RowState == DataRowState.Deleted)
                    continue;
                // A qualified name matches only a row of the named table that has the field, and
                // then the short name is handed back.
                if (table != "" && dr.Table.TableName.Equals(table, StringComparison.OrdinalIgnoreCase) && dr.Table.Columns.Contains(field))
                {
                    name = field;
                    return dr;
                }
                // Otherwise the full name is looked up as a column of the row; the first row in
                // list order that has it wins.
                if (dr.Table.Columns.Contains(name))
                    return dr;
            }
            return null;
        }

        //---------------------------------------------------
        // Tests de valeurs
        public static bool IsTrue(string value)
        {
            // Case and surrounding spaces are ignored; any other text, e.g. "2", is neither true
            // here nor false in IsFalse.
            return (value ?? "").Trim().ToLower() is "true" or "1" or "-1" or "oui" or "vrai" or "yes" or "o" or "y";
        }

        public static bool IsFalse(string value)
        {
            return (value ?? "").Trim().ToLower() is "false" or "0" or "non" or "faux" or "no" or "n";
        }

        public static bool IsQuit(string value)
        {
            return (value ?? "").Trim().ToLower() is "quit" or "quitter" or "exit";
        }

        public static bool IsNumeric(string value)
        {
            // Accepted if either invariant or French parsing succeeds, so "12.5" and "12,5" both
            // count as numeric.
            return decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out _)
                || decimal.TryParse(value, NumberStyles.Number, Fr, out _);
        }

        public static bool IsFieldName(string text)
        {
            // True only for one brace pair around a name with no format or nested braces: "{NOM}"
            // is true, "{NOM;0}" false.
            return Regex.IsMatch(text ?? "", @"^\{[^{};]+\}$");
        }

        public static object Isnull(object? value, object defaultValue)
        {
            // Both null and DBNull give the default, which lets database values feed Convert calls
            // safely.
            return value == null || value == DBNull.Value ? defaultValue : value;
        }

        public static bool ColumnIsNumeric(DataColumn? dc) => dc != null && PolyData.DataColumnIsNumeric(dc);

        public static bool ColumnIsDate(DataColumn? dc) => dc != null && (dc.DataType == typeof(DateTime) || dc.DataType == typeof(DateTimeOffset));

        public static bool ColumnsExists(DataTable? dt, params string[] columns) => dt != null && columns.All(c => dt.Columns.Contains(c));

        //---------------------------------------------------
        // SQL
        public static bool SQLIsSelect(string sql)
        {
            // Leading spaces and letter case are ignored, so a CTE starting with WITH counts as a
            // select too.
            string s = (sql ?? "").TrimStart().ToUpper();
            return s.StartsWith("SELECT") || s.StartsWith("WITH");
        }

        // Enlève les préfixes d'alias (T.CHAMP, [T].[CHAMP]) : la requête est ré-encapsulée
        public static string GetSQLStringWithoutAlias(string sql)
        {
            // A prefix is stripped only when it starts a name (not after a letter, ], quote or
            // dot) and is followed by a name: "SELECT T.NOM, [A].[ID]" gives "SELECT NOM, [ID]",
            // while "1.5" and "'x.y'" stay.
            return Regex.Replace(sql ?? "", @"(?<![\w\]'.])(\[[^\]]+\]|[A-Za-z_][\w]*)\.(?=[\[A-Za-z_])", "");
        }

        public static object GetSQLType(DataRow dr, DataColumn dc)
        {
            return dr[dc.ColumnName] ?? DBNull.Value;
        }

        // Retourne l'opérateur suivi du littéral SQL : ='x', =12, IS NULL
        public static string ProtoTypedata(DataColumn dc, object? value, bool unicode)
        {
            // The literal follows the value's runtime type: true gives "=1", a date
            // "='yyyy-MM-ddTHH:mm:ss.fff'", 12.5 in a numeric column "=12.5". Any other value,
            // including a number in a text column, is quoted, e.g. l'a with unicode gives
            // "=N'l''a'".
            return value switch
            {
                null => " IS NULL",
                DBNull => " IS NULL",
                bool b => "=" + (b ? "1" : "0"),
                DateTime d => $"='{d:yyyy-MM-ddTHH:mm:ss.fff}'",
                byte[] bt => "=0x" + Convert.ToHexString(bt),
                IFormattable n when PolyData.DataColumnIsNumeric(dc) => "=" + n.ToString(null, CultureInfo.InvariantCulture),
                _ => "=" + (unicode ? "N" : "") + "'" + $"{value}".Replace("'", "''") + "'"
            };
        }

        public static bool IsBytesChanged(DataColumn dc, DataRow dr)
        {
            // Only byte[] columns of rows holding both an original and a current version can
            // report a change.
            if (dc.DataType != typeof(byte[]) || !dr.HasVersion(DataRowVersion.Original) || !dr.HasVersion(DataRowVersion.Current))
                return false;
            // Contents are compared with null as empty; the second test catches a change between
            // DBNull and an empty array, which SequenceEqual alone would miss.
            return !((dr[dc, DataRowVersion.Current] as byte[]) ?? []).SequenceEqual((dr[dc, DataRowVersion.Original] as byte[]) ?? [])
                || (dr[dc, DataRowVersion.Current] == DBNull.Value) != (dr[dc, DataRowVersion.Original] == DBNull.Value);
        }

        //---------------------------------------------------
        // Dates et nombres
        // Saisie rapide : 12 (jour du mois), 1205 (jjmm), 120525, 12052025, +3 / -3 (jours), ou une date
        public static DateTime? GetValidSequoiaDate(string value, string format = "", DateOnly? today = null)
        {
            // Spaces are trimmed and a null value becomes "", for which the method returns null.
            value = (value ?? "").Trim();
            // today sets the reference day for relative entries; the current date is used when it
            // is omitted.
            DateOnly d = today ?? DateOnly.FromDateTime(DateTime.Now);
            if (value == "")
                return null;
            // An explicit format is tried first, in French culture; if it fails the shortcuts
            // below still apply.
            if (format != "" && DateTime.TryParseExact(value, format, Fr, DateTimeStyles.None, out DateTime dt))
                return dt;
            // "+3" gives the reference day plus three days at midnight, "-3" three days before.
            if (Regex.IsMatch(value, @"^[+-]\d+$"))
                return d.AddDays(int.Parse(value)).ToDateTime(TimeOnly.MinValue);
            if (Regex.IsMatch(value, @"^\d+$"))
            {
                // Digit strings of length 3, 5, 7 or over 8 are rejected.
                if (value.Length is not (1 or 2 or 4 or 6 or 8))
                    return null;
                // "12" means the 12th of the current month; a day past the month's end, e.g. 31 in
                // a 30-day month, or 0 gives null.
                if (value.Length <= 2)
                    return int.TryParse(value, out int day) && day >= 1 && day <= DateTime.DaysInMonth(d.Year, d.Month) ? new DateTime(d.Year, d.Month, day) : null;
                // "1205" has the four-digit current year appended and is then read as ddMMyyyy.
                if (value.Length == 4)
                    value += d.Year;
                // Six digits read as ddMMyy, eight as ddMMyyyy; an impossible day or month gives
                // null.
                return DateTime.TryParseExact(value, value.Length == 8 ? "ddMMyyyy" : "ddMMyy", Fr, DateTimeStyles.None, out dt) ? dt : null;
            }
            // Any other text is parsed as a French date first, then as an invariant one.
            if (DateTime.TryParse(value, Fr, DateTimeStyles.None, out dt) || DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                return dt;
            return null;
        }

        public static string NumberWithoutRightZero(string number)
        {
            // Zeros are only trimmed when there is a decimal separator: "12.500" gives "12.5",
            // "12.000" gives "12", and "1200" stays unchanged.
            if (number.Contains('.') || number.Contains(','))
                number = number.TrimEnd('0').TrimEnd('.', ',');
            return number;
        }

        public static double GetDifTimeSecond(DateTime start, DateTime end)
        {
            // Elapsed seconds rounded to one decimal, e.g. 2.46 s gives 2.5.
            return Math.Round((end - start).TotalSeconds, 1);
        }

        //---------------------------------------------------
        // Attributs XML
        public static string GetStringAtt(XmlElement? elt, string name) => elt?.GetAttribute(name) ?? "";

        public static bool GetBoolAtt(XmlElement? elt, string name) => IsTrue(GetStringAtt(elt, name));

        public static float GetFloatAtt(XmlElement? elt, string name) => (float)GetDecimalAtt(elt, name);

        public static decimal GetDecimalAtt(XmlElement? elt, string name)
        {
            // A comma is read as a decimal point, so "1,5" gives 1.5; a missing attribute or
            // unparsable text gives 0.
            return decimal.TryParse(GetStringAtt(elt, name).Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal d) ? d : 0;
        }

        public static XmlElement? GetXmlElementFromString(string xml)
        {
            // Returns null instead of throwing when the string isn't well-formed XML.
            try
            {
                XmlDocument doc = new();
                doc.LoadXml(xml);
                return doc.DocumentElement;
            }
            catch
            {
                return null;
            }
        }

        //---------------------------------------------------
        // Couleurs : #RRGGBB, r,g,b ou r;g;b, entier ARGB, ou nom (white, red...)
        private static System.Drawing.Color? ParseColor(string? color)
        {
            color = (color ?? "").Trim();
            // Empty and "transparent" mean no colour, so callers fall back to their default.
            if (color == "" || color.Equals("transparent", StringComparison.OrdinalIgnoreCase))
                return null;
            string hex = color.TrimStart('#');
            // Six hex digits after # get an opaque alpha, so "#FF0000" is opaque red; eight digits
            // are taken as ARGB as written.
            if (color.StartsWith('#') && hex.Length is 6 or 8 && int.TryParse(hex, NumberStyles.HexNumber, null, out int h))
                return System.Drawing.Color.FromArgb(hex.Length == 6 ? h | unchecked((int)0xFF000000) : h);
            // Three bytes separated by commas or semicolons, e.g. "255;0;0", give an opaque
            // colour.
            string[] rgb = color.Split(',', ';');
            if (rgb.Length == 3 && rgb.All(s => byte.TryParse(s.Trim(), out _)))
                return System.Drawing.Color.FromArgb(byte.Parse(rgb[0]), byte.Parse(rgb[1]), byte.Parse(rgb[2]));
            // A plain integer is taken as a packed ARGB value.
            if (int.TryParse(color, out int argb))
                return System.Drawing.Color.FromArgb(argb);
            // Anything else must be a known colour name, otherwise null.
            var c = System.Drawing.Color.FromName(color);
            return c.IsKnownColor ? c : null;
        }

        public static HexBinaryValue? GetHexBinaryRgbColor(string color, string? defaultColor)
        {
            var c = ParseColor(color) ?? ParseColor(defaultColor);
            // Alpha is always written as FF, e.g. "red" gives "FFFF0000"; the default is parsed
            // only when the colour itself fails.
            return c == null ? null : new HexBinaryValue($"FF{c.Value.R:X2}{c.Value.G:X2}{c.Value.B:X2}");
        }

        public static int[]? GetRgbColor(string color, string defaultcolor)
        {
            var c = ParseColor(color) ?? ParseColor(defaultcolor);
            // Returns {R, G, B} from the colour or, failing that, from the default; null when
            // neither parses.
            return c == null ? null : [c.Value.R, c.Value.G, c.Value.B];
        }

        //---------------------------------------------------
        // Octets
        public static byte[] GetQRCode(string text, int pixelsPerModule)
        {
            using QRCodeGenerator gen = new();
            using QRCodeData data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.Q);
            // PNG bytes at error-correction level Q, each module drawn pixelsPerModule pixels
            // wide.
            return new PngByteQRCode(data).GetGraphic(pixelsPerModule);
        }

        // "137 80 78 71" -> octets
        public static byte[]? GetBytesFromString(string text, string separator)
        {
            List<byte> l = new();
            foreach (string s in text.Split(separator, StringSplitOptions.RemoveEmptyEntries))
            {
                // One token that isn't a number from 0 to 255 makes the whole result null.
                if (!byte.TryParse(s.Trim(), out byte b))
                    return null;
                l.Add(b);
            }
            // No tokens also gives null rather than an empty array.
            return l.Count == 0 ? null : [.. l];
        }

        public static byte[] GetBytesFromHexString(string hex)
        {
            // Everything but hex digits is removed first, so "0A 1B-2" becomes "0A1B2".
            hex = Regex.Replace(hex ?? "", @"[^0-9A-Fa-f]", "");
            // An odd count drops the last digit, so "0A1B2" gives the two bytes 0x0A and 0x1B.
            return Convert.FromHexString(hex.Length % 2 == 0 ? hex : hex[..^1]);
        }

        //---------------------------------------------------
        // Traductions (table TRADUCTION) par langue
        public static void LoadTraduction(string mot, string langue)
        {
            // The whole table is read on each call; with no result the cache is left as it was.
            DataTable? dt = Pold.GetDataQuery("SELECT LANGUE, LOWER(MOT) AS MOT, RESULTAT FROM TRADUCTION");
            if (dt == null)
                return;
            // An empty word rebuilds the whole cache; otherwise only that word in that language is
            // removed and reloaded below.
            if (mot == "")
                traductions = new();
            else if (traductions.TryGetValue(langue.ToLower(), out var old))
                old.Remove(mot.ToLower());
            foreach (DataRow dr in dt.Rows)
            {
                string lg = $"{dr["LANGUE"]}".ToLower();
                // When reloading one word, rows of other languages or other words are skipped;
                // LOWER in SQL makes the comparison case-insensitive.
                if (mot != "" && (lg != langue.ToLower() || $"{dr["MOT"]}" != mot.ToLower()))
                    continue;
                if (!traductions.TryGetValue(lg, out var dic))
                    traductions[lg] = dic = new();
                // A later row with the same language and word overwrites the earlier one.
                dic[$"{dr["MOT"]}"] = $"{dr["RESULTAT"]}";
            }
        }

        public static string GetTraduction(string text, string langue)
        {
            // Language and text are looked up in lower case; with no translation the text comes
            // back unchanged.
            return traductions.TryGetValue((langue ?? "").ToLower(), out var dic) && dic.TryGetValue((text ?? "").ToLower(), out string? r) ? r : text;
        }

        //---------------------------------------------------
        // Tables
        // Lignes séparées par sepLine, colonnes par sepColumn, dans l'ordre des colonnes de la table
        public static void LoadDatatableWithStringValue(DataTable dt, string value, string sepLine = "¦", string sepColumn = "¶")
        {
            // Empty lines are skipped, so a trailing separator adds no row.
            foreach (string line in value.Split(sepLine))
            {
                if (line == "")
                    continue;
                DataRow dr = dt.NewRow();
                string[] cols = line.Split(sepColumn);
                // Cells are matched to columns by position; extra cells are ignored and missing
                // ones leave the column's default.
                for (int i = 0; i < cols.Length && i < dt.Columns.Count; i++)
                {
                    Type t = dt.Columns[i].DataType;
                    // An empty cell is left unset, so it keeps the column default (DBNull unless
                    // one is defined).
                    if (cols[i] == "")
                        continue;
                    // Booleans use IsTrue, strings are copied, other types are converted in
                    // invariant culture: with columns NOM, QTE int and ACTIF bool, "A¶3¶oui¦B¶¶0"
                    // gives (A, 3, true) and (B, null, false). A value that can't be converted
                    // throws.
                    dr[i] = t == typeof(bool) ? IsTrue(cols[i]) : t == typeof(string) ? cols[i] : Convert.ChangeType(cols[i], t, CultureInfo.InvariantCulture);
                }
                dt.Rows.Add(dr);
            }
        }

        public static void SaveDataTableToFile(DataTable dt, string fileName, bool append = false, bool header = false, string separator = ";", bool quoted = false, string encoding = "")
        {
            // Quoting wraps each value in double quotes and doubles inner ones, e.g. a"b becomes
            // "a""b"; values use the current culture's formatting.
            string Val(object? o) => quoted ? "\"" + $"{o}".Replace("\"", "\"\"") + "\"" : $"{o}";
            StringBuilder sb = new();
            if (header)
                sb.AppendLine(string.Join(separator, dt.Columns.Cast<DataColumn>().Select(c => Val(c.ColumnName))));
            foreach (DataRow dr in dt.Rows)
                sb.AppendLine(string.Join(separator, dr.ItemArray.Select(Val)));
            // UTF-8 is used when no encoding name is given; any other name is resolved by
            // Encoding.GetEncoding, e.g. "utf-8".
            Encoding enc = encoding == "" ? Encoding.UTF8 : Encoding.GetEncoding(encoding);
            if (append)
                File.AppendAllText(fileName, sb.ToString(), enc);
            else
                File.WriteAllText(fileName, sb.ToString(), enc);
        }

        //---------------------------------------------------
        // Mail : sans client de messagerie intégré, le message est préparé en .eml puis ouvert
        public static string SendMailDoEvent(string mailTo, string subject, string body, string[] files, string cc = "", string cci = "", bool receipt = false, bool readReceipt = false, string importance = "Normal", bool directSend = false)
        {
            MimeMessage message = new() { Subject = subject };
            // To, Cc and Bcc take lists split on ; or ,; an address MimeKit can't parse throws out
            // of the method.
            foreach (var (list, value) in new[] { (message.To, mailTo), (message.Cc, cc), (message.Bcc, cci) })
                foreach (string a in (value ?? "").Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    list.Add(MailboxAddress.Parse(a));
            // Importance is matched case-insensitively, e.g. "high"; an unknown value keeps the
            // message's default.
            if (Enum.TryParse(importance, true, out MessageImportance imp))
                message.Importance = imp;
            // Unless directSend is set, the X-Unsent header marks the file as a message still to
            // be sent.
            if (!directSend)
                message.Headers.Add("X-Unsent", "1");
            BodyBuilder bb = new() { TextBody = body };
            // Files that don't exist are skipped without any message.
            foreach (string f in files ?? [])
                if (File.Exists(f))
                    bb.Attachments.Add(f);
            message.Body = bb.ToMessageBody();
            // Timestamp plus GUID keeps names unique even for several mails in the same second.
            string file = GetTmpFile($"Mail {DateTime.Now:ddMMyy HHmmss} {Guid.NewGuid():N}.eml");
            message.WriteTo(file);
            // The .eml is opened with its associated program; the file path is returned even if
            // opening fails.
            FollowHyperlink(file);
            return file;
        }
    }
}
