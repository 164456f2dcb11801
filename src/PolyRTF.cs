/*
 * Parses an RTF string into a font list, a colour list and a flat list of RtfElement tokens, then
 * renders that list as HTML paragraphs. The constructor fills all three lists, and GetHtml reads
 * Elts while passing Fonts and Colors to RtfFormat.Apply. GetRTFElements first swaps RTF sequences
 * for single marker characters. It then scans character by character into control words and text,
 * and finally folds hyperlink fields and picture groups into single elements.
 */
using System.Text.RegularExpressions;

namespace PridaRen
{
    public partial class PolyRTF
    {
        public string RTF;
        /// <summary>
        /// The special-character marker carries a leading space, so a pending control word ends
        /// before the escaped byte: \f0\'e9 is scanned as \f0 followed by the text жe9.
        /// </summary>
        private const string RtfSepLine = "Щ";
        private const string RtfSepSpecialCar = " ж";
        private const string RtfSepTab = "Ђ";
        private const char RtfSepParagraph = 'Ъ';
        private const char RtfSepParagraphD = 'ϗ';
        public List<string> Fonts;
        public List<string> Colors;
        public List<RtfElement> Elts;
        public PolyRTF(string rtf)
        {
            RTF = rtf;
            Fonts = ExtractFonts(rtf);
            Colors = ExtractColors(rtf);
            // Only the text from the first \pard onward is scanned for elements; when the RTF has
            // no \pard, the whole text is, less its font and colour tables.
            Elts = GetRTFElements(rtf.Contains("\\pard") ? rtf[rtf.IndexOf("\\pard")..] : colortbl().Replace(fonttbl().Replace(rtf, ""), ""));
        }

        #region Boite à outils
        public string GetHtml()
        {
            string html = "";
            // Mise en forme en cours : un groupe { } la rétablit en se fermant
            RtfFormat fmt = new();
            Stack<RtfFormat> groups = new();
            string link = "";
            bool inPar = false;
            foreach (RtfElement rtfElement in Elts)
            {
                switch (rtfElement.Config)
                {
                    case "par":
                        // Every paragraph marker, plain or from \pard, closes the open p.
                        // Consecutive markers add nothing because inPar is already false.
                        if (inPar) html += "</p>";
                        inPar = false;
                        break;
                    case "{":
                        groups.Push(fmt);
                        break;
                    case "}":
                        if (groups.Count > 0) fmt = groups.Pop();
                        break;
                    case "hyperlink":
                        // The link target applies to the next text run only and is cleared once
                        // that run is written.
                        link = rtfElement.Text;
                        break;
                    default:
                        if (rtfElement.Config.StartsWith("\\pict")) break;
                        // A Config such as \b\i\fs24 splits into b, i and fs24, applied in order,
                        // and the leading empty part is skipped. Picture elements were skipped
                        // just above, so they produce no HTML. The formatting is applied even when
                        // the text turns out empty.
                        var ff = rtfElement.Config.Split("\\");
                        foreach (var item in ff)
                        {
                            if (item != "")
                            {
                                fmt.Apply(item, Fonts, Colors);
                            }
                        }
                        string text = rtfElement.Text.Replace("\n", "");
                        if (text == "") break;
                        html += (inPar ? "" : "<p>") + fmt.Html(text, link);
                        link = "";
                        inPar = true;
                        break;
                }
            }
            if (inPar) html += "</p>";

            return html;

        }
        #endregion

        #region Extraction d'en-tête
        /// <summary>
        /// Each innermost brace group of the font table gives one name, in table order. For
        /// {\f0\fswiss Arial;} the text from the last backslash is \fswiss Arial;}, from its first
        /// space Arial;}, and Arial after trimming. An entry with no space after its last backslash
        /// makes the range throw.
        /// </summary>
        private static List<string> ExtractFonts(string rtf)
        {
            List<string> fonts = [];
            var ff = fonttbl().Match(rtf);
            if (ff.Success)
            {
                foreach (Match match in fontEntry().Matches(ff.Groups[0].Value).Cast<Match>())
                {
                    var fontname = match.Value;
                    fontname = fontname[fontname.LastIndexOf('\\')..];
                    fonts.Add(fontname[fontname.IndexOf(' ')..].Trim().Replace(";", "").Replace("}", ""));
                }
            }
            return fonts;
        }
        private static List<string> ExtractColors(string rtf)
        {
            // Slot 0 is preset to 0,0,0. Only parts starting with \red are added, so
            // \red255\green0\blue0 becomes 255,0,0 at the next index. The first part, which holds
            // the {\colortbl opening, never matches.
            List<string> colors = ["0,0,0"];
            var ff = colortbl().Match(rtf);
            if (ff.Success)
            {
                foreach (var match in ff.Value.Split(";"))
                {
                    if (match.StartsWith("\\red", StringComparison.CurrentCultureIgnoreCase))
                        colors.Add(match.Replace("\\red", "").Replace("\\green", ",").Replace("\\blue", ","));
                }
            }
            return colors;
        }
        #endregion
        #region Extraction des éléments
        private static List<RtfElement> GetRTFElements(string rtf)
        {
            List<RtfElement> lstRTF = new List<RtfElement>();
            var isCommand = false;
            //Nettoyage de la str
            rtf = rtf[..rtf.LastIndexOf('}')];
            // \pard is replaced before \par, so it is not split into a line marker plus d. The
            // longer \par forms go before the bare one, so a \par followed by a blank line gives a
            // single marker.
            rtf = rtf.Replace("\\'", RtfSepSpecialCar)
                .Replace("\\tab",RtfSepTab)
                .Replace("\\pard", RtfSepParagraphD.ToString())
                    .Replace("\\par\r\n\r\n", RtfSepLine)
                    .Replace("\\par\r\n", RtfSepLine)
                    .Replace("\\par", RtfSepLine)
                    .Replace("\r\n", RtfSepLine)
                    .Replace("\\rquote", "'").Replace("\\ldblquote", "\"").Replace("\\rdblquote", "\"");
            if (rtf.EndsWith(RtfSepLine)) rtf = rtf[..^1];
            RtfElement? rtfElement = new RtfElement();
            // The scan keeps one current element. Paragraph, line and brace markers add a marker
            // element plus an empty one that collects what follows. A backslash starts or extends
            // a control word in Config, so \b\i becomes one element, and a space ends it. Empty
            // elements are removed afterwards.
            for (var i = 0; i < rtf.Length; i++)
            {
                char s = rtf[i];
                switch (s)
                {
                    case RtfSepParagraph:
                        lstRTF.Add(new RtfElement("par", ""));
                        lstRTF.Add(new RtfElement());
                        rtfElement = lstRTF[^1];
                        isCommand = false;
                        break;
                    case RtfSepParagraphD:
                        lstRTF.Add(new RtfElement("par", "") { IsPard = true });
                        lstRTF.Add(new RtfElement());
                        rtfElement = lstRTF[^1];
                        isCommand = false;
                        break;
                    case 'Щ':
                        if (rtfElement != null) rtfElement.Text += "\n";
                        //Sert de séparateur en attendant le prochain element
                        lstRTF.Add(new RtfElement("par", ""));
                        lstRTF.Add(new RtfElement());
                        rtfElement = lstRTF[^1];
                        isCommand = false;
                        break;
                    case 'Ђ':
                        if (rtfElement == null)
                        {
                            lstRTF.Add(new RtfElement("tab", ""));
                            lstRTF.Add(new RtfElement());
                            rtfElement = lstRTF[^1];
                        }
                        else
                            rtfElement.Text += "\u200B\u200B\u200B    ";
                        isCommand = false;
                        break;
                    case '{':
                        lstRTF.Add(new RtfElement("{", ""));
                        lstRTF.Add(new RtfElement());
                        rtfElement = lstRTF[^1];
                        isCommand = false;
                        break;
                    case '\\':
                        if (isCommand && rtfElement != null)
                            rtfElement.Config += s;
                        else
                        {
                            lstRTF.Add(new RtfElement(s.ToString(), ""));
                            rtfElement = lstRTF[^1];
                        }
                        isCommand = true;
                        break;
                    case ' ':
                        if (isCommand) isCommand = false;
                        else if (rtfElement != null)
                            rtfElement.Text += rtfElement.Text == "" ? "\u200B " : s.ToString();
                        break;
                    case '}':
                        lstRTF.Add(new RtfElement("}", ""));
                        lstRTF.Add(new RtfElement());
                        rtfElement = lstRTF[^1];
                        isCommand = false;
                        break;
                    default:
                        if (rtfElement != null)
                        {
                            if (isCommand && s.ToString() != "¥") rtfElement.Config += s;
                            else rtfElement.Text += s;
                            // Once Config is exactly \pict, everything up to the first space after
                            // pichgoal is appended to Config, and the text up to the next }
                            // becomes the picture data. i then advances by the added header
                            // length, which is Config less its five characters, plus the data
                            // length. Without a pichgoal, IndexOf returns -1 and the next call
                            // throws.
                            if (rtfElement.Config == "\\pict")
                            {
                                var index = rtf.IndexOf("pichgoal", i + 1);
                                index = rtf.IndexOf(' ', index);
                                rtfElement.Config += rtf[(i + 1)..index];
                                rtfElement.Text = rtf[(index + 1)..];
                                rtfElement.Text = rtfElement.Text[..rtfElement.Text.IndexOf('}')];
                                i += rtfElement.Config.Length - 5 + rtfElement.Text.Length;

                                rtfElement.Text = rtfElement.Text.Replace(RtfSepLine, "");
                            }
                        }
                        break;
                }
            }
            lstRTF.RemoveAll(o => o.Config == "" && o.Text == "");
            var depth = -1;
            RtfElement? picture = null;
            var inPict = false;
            foreach (var rtfElt in lstRTF)
            {
                // A field instruction such as HYPERLINK "abc" becomes a hyperlink element with the
                // text abc. The slice drops HYPERLINK with its space, the opening quote and the
                // last character.
                if (rtfElt.Text.StartsWith("HYPERLINK "))
                {
                    rtfElt.Config = "hyperlink";
                    rtfElt.Text = rtfElt.Text[11..(rtfElt.Text.Length - 1)];
                }
                rtfElt.Text = GetvalidRTfLine(rtfElt.Text.Replace(RtfSepSpecialCar, "ж"));

                // A \pict element absorbs the elements after it until its braces balance: depth
                // starts at 1, each { adds one, each } removes one, and the picture ends at 0. It
                // takes their Config except return, and takes their text only after a Config
                // containing pichgoal. Each absorbed element, like the one just before \pict, is
                // blanked for removal.
                if (rtfElt.Config == "\\pict")
                {
                    picture = rtfElt;
                    depth = 1;
                    inPict = false;
                    lstRTF[lstRTF.IndexOf(rtfElt) - 1].Config = "";
                    lstRTF[lstRTF.IndexOf(rtfElt) - 1].Text = "";
                }
                else if (picture != null)
                {
                    picture.Config += rtfElt.Config == "return" ? "" : rtfElt.Config;
                    if (inPict) picture.Text += rtfElt.Text;
                    if (rtfElt.Config == "{") depth++;
                    if (rtfElt.Config == "}") depth--;
                    if (depth == 0)
                    {
                        picture = null;
                        inPict = false;
                    }
                    if (!inPict && rtfElt.Config.Contains("pichgoal")) inPict = true;
                    rtfElt.Text = "";
                    rtfElt.Config = "";
                }
            }
            lstRTF.RemoveAll(o => o.Config == "" && o.Text == "");
            return lstRTF;

        }
        /// <summary>
        /// Converti les lignes
        /// </summary>
        /// <param name="line"></param>
        private static string GetvalidRTfLine(string line)
        {
            // Each match is ж plus two characters read as a hex byte. ж80 becomes ж20AC first, so
            // that byte yields U+20AC. Any other byte yields the character with the same code
            // point, so жe9 gives é. Non-hex characters after ж make Convert throw.
            Regex lineRegex = hexEscape();

            foreach (Match match in lineRegex.Matches(line).Cast<Match>())
            {
                if (match != null)
                {
                    var value = match.Value;
                    if (value == "ж80")
                    {
                        value = "ж20AC";
                    }
                    line = line.Replace(match.Value, Convert.ToChar(Convert.ToInt32(value.Replace("ж", "0x"), 16)).ToString());
                }
            }
            return line;
        }

        #endregion

        [GeneratedRegex(@"\{([^{}]+)\}")]
        private static partial Regex fontEntry();
        [GeneratedRegex(@"\{\\fonttbl(?:[^{}]|(?<Open>\{)|(?<-Open>\}))+\}")]
        private static partial Regex fonttbl();
        [GeneratedRegex(@"\{\\colortbl(?:[^{}]|(?<Open>\{)|(?<-Open>\}))+\}")]
        private static partial Regex colortbl();
        [GeneratedRegex("ж.{2}")]
        private static partial Regex hexEscape();
    }
}
