/*
 * Turns an RTF string into a flat list of RtfElement entries and renders that list as HTML or
 * plain text. The constructor reads the font and colour tables into lists, then tokenizes the
 * body. GetRTFElements swaps escapes, tabs and paragraph marks for single marker characters,
 * splits the text into control-word Config and Text parts, and folds picture groups into one
 * element. GetHtml and GetText only read Elts, so input that does not begin with {\rtf1 leaves
 * every list empty and both return an empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace PridaRen.PolyReport
{
    public partial class PolyRTF
    {
        /// <summary>
        /// Single marker characters stand in for RTF sequences so the tokenizer can catch each one
        /// in a single switch case; the line and tab markers must match the char literals used in
        /// that switch.
        /// </summary>
        private const string RtfSepLine = "Щ";
        /// <summary>
        /// The leading space ends any control word written just before a \' escape: \b\'e9 becomes
        /// \b жe9, so the tokenizer closes \b at the space and the hex pair lands in Text.
        /// </summary>
        private const string RtfSepSpecialCar = " ж";
        private const string RtfSepTab = "Ђ";
        private const char RtfSepParagraph = 'Ъ';
        private const char RtfSepParagraphD = 'ϗ';

        public string Rtf = "";
        public List<string> Fonts = [];
        public List<string> Colors = [];
        public List<RtfElement> Elts = [];

        public PolyRTF(string rtf)
        {
            // Input not starting with {\rtf1 leaves Rtf and all three lists empty rather than
            // throwing.
            if (!rtf.StartsWith(@"{\rtf1")) return;

            Rtf = rtf;
            Fonts = ExtractFonts(rtf);
            Colors = ExtractColors(rtf);
            // From the first \pard on; without \pard, the whole text less its font and colour tables.
            Elts = GetRTFElements(rtf.Contains(@"\pard") ? rtf[rtf.IndexOf(@"\pard")..] : RgFgColors().Replace(RgFgFonts().Replace(rtf, ""), ""));
        }

        public string GetHtml()
        {
            var strResult = "";
            // Mise en forme en cours : un groupe { } la rétablit en se fermant
            var fmt = new RtfFormat();
            // Saves the formatting at each { so the matching } can restore it; a } with nothing
            // saved is ignored.
            var groups = new Stack<RtfFormat>();
            var link = "";
            var inPar = false;
            foreach (var elt in Elts)
            {
                // A paragraph break only closes an open <p>; the next text element opens a new
                // one, so empty paragraphs emit nothing.
                if (elt.Config == "par")
                {
                    if (inPar) strResult += "</p>";
                    inPar = false;
                    continue;
                }
                if (elt.Config == "{") groups.Push(fmt);
                if (elt.Config == "}" && groups.Count > 0) fmt = groups.Pop();
                // The link target is held until the next element with visible text, which is
                // rendered with it and then clears it.
                if (elt.Config == "hyperlink") { link = elt.Text; continue; }
                if (elt.Config.StartsWith(@"\pict")) continue;

                // Config can hold several control words run together, as \b\i; splitting on the
                // backslash applies each one in order, and the empty leading piece is skipped.
                foreach (var cnf in elt.Config.Split(@"\"))
                {
                    if (cnf == "") continue;
                    fmt.Apply(cnf, Fonts, Colors);
                }
                // Newlines from line markers are dropped; an element left with no text still has
                // its formatting applied above but writes nothing.
                if (elt.Text.Replace("\n", "") is not { Length: > 0 } text) continue;
                strResult += (inPar ? "" : "<p>") + fmt.Html(text, link);
                link = "";
                inPar = true;
            }
            if (inPar) strResult += "</p>";

            return strResult;
        }

        public string GetText()
        {
            var s = new StringBuilder();
            // Text is emitted as stored, so the \n added at line markers and the zero-width and
            // space padding for tabs and leading spaces remain, unlike GetHtml, which strips \n.
            foreach (var elt in Elts)
            {
                if (elt.Config == "par")
                {
                    s.Append("");
                    continue;
                }
                
                // Picture data and link targets are left out of the plain text.
                if (elt.Config.StartsWith(@"\pict") || elt.Config == "hyperlink")
                    continue;

                s.Append(elt.Text);
            }

            return s.ToString();
        }

        /// <summary>
        /// Finds the whole \fonttbl group, then keeps the words after the first space that follows
        /// each entry's last backslash. For example, {\f0\fnil\fcharset0 Calibri;} gives \fcharset0
        /// Calibri;} and then Calibri. Fonts keep table order, and with no table the list is empty.
        /// </summary>
        static List<string> ExtractFonts(string rtf)
        {
            List<string> fonts = [];
            var res = RgFgFonts().Match(rtf);
            if (res.Success)
            {
                var tmp = RgFgTmpFonts().Matches(res.Groups[0].Value).Cast<Match>();
                foreach (var m in tmp)
                {
                    var f = m.Value;
                    f = f[f.LastIndexOf('\\')..];
                    fonts.Add(f[(f.IndexOf(' '))..].Trim().Replace(";", "").Replace("}", ""));
                }
            }

            return fonts;
        }

        /// <summary>
        /// Seeded with 0,0,0; the piece before the first semicolon starts with {\colortbl, never
        /// \red, so {\colortbl;\red255\green0\blue0;} gives 0,0,0 then 255,0,0. Pieces such as the
        /// closing } are skipped. The \red check ignores case but the replacements do not.
        /// </summary>
        static List<string> ExtractColors(string rtf)
        {
            List<string> colors = ["0,0,0"];
            var col = RgFgColors().Match(rtf);
            if (col.Success)
            {
                var strAllColors = col.Value.Split(";");
                for (var j = 0; j < strAllColors.Length; j++)
                {
                    var c = strAllColors[j];
                    if (c.StartsWith(@"\red", StringComparison.CurrentCultureIgnoreCase))
                    {
                        var clr = c.Replace(@"\red", "").Replace(@"\green", ",").Replace(@"\blue", ",");
                        colors.Add(clr);
                        continue;
                    }
                }
            }

            return colors;
        }

        /// <summary>
        /// Config holds control words and Text holds the text after them; each marker or brace adds
        /// its own element plus a fresh empty one that takes the following text.
        /// </summary>
        static List<RtfElement> GetRTFElements(string rtf)
        {
            List<RtfElement> oRtfElements = [];

            var inTag = false;
            // The final } closes the outermost group; cutting it keeps it from becoming a }
            // element.
            var iLastBracklet = rtf.LastIndexOf('}');
            if (iLastBracklet > -1)
                rtf = rtf[..iLastBracklet]; //remove last }
            rtf = rtf.Replace(@"\'", RtfSepSpecialCar);
            rtf = rtf.Replace(@"\tab", RtfSepTab);
            // \pard is replaced before \par, or the \par replacements would match its first four
            // letters and leave a stray d. The longer \par forms come first so that a following
            // line break merges into the same marker.
            rtf = rtf.Replace(@"\pard", RtfSepParagraphD.ToString());
            rtf = rtf.Replace(@"\par" + "\r\n\r\n", RtfSepLine);

            rtf = rtf.Replace(@"\par" + "\r\n", RtfSepLine);
            rtf = rtf.Replace(@"\par", RtfSepLine);
            rtf = rtf.Replace("\r\n", RtfSepLine);
            rtf = rtf.Replace(@"\rquote", "'")
                     .Replace(@"\ldblquote", "\"")
                     .Replace(@"\rdblquote", "\"");
            // The line marker is one character, so ^1 drops exactly that trailing marker.
            if (rtf.EndsWith(RtfSepLine))
                rtf = rtf[..^1];

            // This starting element is never added to the list, so characters read before the
            // first brace, backslash or marker go into it and are lost.
            var rtfElement = new RtfElement();

            // inTag is true from a backslash until a space, brace or marker; meanwhile characters
            // go to Config, otherwise to Text.
            for (var i = 0; i < rtf.Length; i++)
            {
                var c = rtf[i];

                switch (c)
                {
                    case RtfSepParagraph:
                    {
                        oRtfElements.Add(new("par", ""));
                        oRtfElements.Add(new());
                        rtfElement = oRtfElements[^1];
                        inTag = false;
                        continue;
                    }
                    case RtfSepParagraphD:
                    {
                        oRtfElements.Add(new("par", "") { IsPard = true });
                        oRtfElements.Add(new());
                        rtfElement = oRtfElements[^1];
                        inTag = false;
                        continue;
                    }
                    // The case labels repeat the marker characters as char literals because the
                    // constants are strings. A line marker also adds \n to the current text before
                    // its par element.
                    case 'Щ':
                    {
                        if (rtfElement != null)
                            rtfElement.Text += "\n";
                        oRtfElements.Add(new("par", ""));
                        oRtfElements.Add(new());
                        rtfElement = oRtfElements[^1];
                        inTag = false;
                        continue;
                    }
                    case 'Ђ':
                    {
                        if (rtfElement == null)
                        {
                            oRtfElements.Add(new("tab", ""));
                            oRtfElements.Add(new());
                            rtfElement = oRtfElements[^1];
                        }
                        else
                        {
                            // A tab becomes three zero-width spaces and four spaces in the current
                            // text.
                            rtfElement.Text += "\u200B\u200B\u200B    "; //tab
                        }

                        inTag = false;
                        continue;
                    }
                    case '{':
                        oRtfElements.Add(new("{", ""));
                        oRtfElements.Add(new());
                        rtfElement = oRtfElements[^1];
                        inTag = false;
                        continue;
                    case '\\':
                        // A backslash inside a control word extends the same Config, so \b\i stays
                        // one element. Otherwise it starts a new element with no empty follower,
                        // so the text after the control word shares that element.
                        if (inTag && rtfElement != null)
                            rtfElement.Config += c;
                        else
                        {
                            oRtfElements.Add(new(c + "", ""));
                            rtfElement = oRtfElements[^1];
                        }

                        inTag = true;
                        continue;
                    case ' ':
                    {
                        // The space that ends a control word is its delimiter and is discarded.
                        if (inTag)
                        {
                            inTag = false;
                            continue;
                        }

                        if (rtfElement == null) continue;

                        // A space that is the first text character is kept with a zero-width space
                        // before it.
                        rtfElement.Text += (rtfElement.Text == "") ? "\u200B " : c;
                        continue;
                    }
                    case '}':
                        oRtfElements.Add(new("}", ""));
                        oRtfElements.Add(new());
                        rtfElement = oRtfElements[^1];
                        inTag = false;
                        continue;
                }

                if (rtfElement == null) continue;
                if (inTag && c + "" != "¥")
                    rtfElement.Config += c;
                else
                    rtfElement.Text += c;
                // Once Config reads exactly \pict, the control words up to the space after the
                // pichgoal value are copied to Config and the data up to the next } goes to Text.
                // Then i moves on by the number of characters copied: Config length less the 5 of
                // \pict, plus Text length. Line markers from line breaks inside the data are
                // removed afterwards.
                if (rtfElement.Config == @"\pict")
                {
                    var endGoal = i + rtf[(i + 1)..].IndexOf("pichgoal");
                    endGoal += rtf[endGoal..].IndexOf(' ');
                    rtfElement.Config += rtf[(i + 1)..endGoal]; // length of pict
                    rtfElement.Text = rtf[(endGoal + 1)..]; // text to convert in gif, jpg,...
                    rtfElement.Text = rtfElement.Text[..(rtfElement.Text.IndexOf('}'))]; // length of text
                    i += rtfElement.Config.Length - 5 + rtfElement.Text.Length;
                    rtfElement.Text = rtfElement.Text.Replace(RtfSepLine, "");
                }
            }

            oRtfElements.RemoveAll(o => o.Config == "" && o.Text == "");

            var depth = -1;
            RtfElement? picture = null;
            var inPict = false;
            // Second pass: elements that follow a \pict element are folded into it until the brace
            // depth returns to 0. It starts at 1 because the picture sits inside one open
            // group.
            foreach (var o in oRtfElements)
            {
                if (o.Text.StartsWith("HYPERLINK "))
                {
                    o.Config = "hyperlink";
                    // Removes the 10-character "HYPERLINK " prefix with the opening quote, and the
                    // closing quote.
                    o.Text = o.Text[11..(o.Text.Length - 1)];
                }

                // Restores each \' escape by dropping the marker's space, then decodes its two hex
                // digits: caf жe9 becomes cafжe9, then café.
                o.Text = GetvalidRTfLine(o.Text.Replace(RtfSepSpecialCar, "ж"));
                if (o.Config == @"\pict")
                {
                    picture = o;
                    depth = 1;
                    inPict = false;
                    // The element just before \pict is cleared too. Together with folding the }
                    // that brings depth to 0, this keeps the { and } elements seen by GetHtml
                    // paired.
                    oRtfElements[oRtfElements.IndexOf(o)-1].Config = "";
                    oRtfElements[oRtfElements.IndexOf(o)-1].Text = "";
                    continue;
                }

                if (picture != null)
                {
                    picture.Config += o.Config == "return" ? "" : o.Config;
                    if (inPict)
                        picture.Text += o.Text;
                    if (o.Config == "{")
                        depth++;
                    if (o.Config == "}")
                        depth--;
                    if (depth == 0)
                    {
                        picture = null;
                        inPict = false;
                    }

                    // Text is collected only from elements after the one whose Config contains
                    // pichgoal, so picture settings stay out of the data.
                    if (!inPict && o.Config.Contains("pichgoal"))
                        inPict = true;
                    o.Text = "";
                    o.Config = "";
                    continue;
                }
            }

            oRtfElements.RemoveAll(o => o.Config == "" && o.Text == "");
            return oRtfElements;
        }

        /// <summary>
        /// Each ж and the two characters after it are read as a hex code and replaced by that
        /// character; Convert.ToInt32 with base 16 accepts the 0x prefix. Every occurrence of a
        /// matched value is replaced at once, so a repeated escape is handled at its first match.
        /// </summary>
        static string GetvalidRTfLine(string line)
        {
            foreach (var m in RgLine().Matches(line).Cast<Match>())
            {
                if (m == null) continue;
                var cd = m.Value;
                if (cd == "ж80") cd = "ж20AC"; // euro symbole dont work with this nugget
                line = line.Replace(m.Value, Convert.ToChar(Convert.ToInt32(cd.Replace("ж", "0x"), 16)).ToString());
            }

            return line;
        }
        /// <summary>
        /// Balancing groups let the match run on to the brace that closes the \fonttbl group,
        /// across nested font entries.
        /// </summary>
        [GeneratedRegex(@"\{\\fonttbl(?:[^{}]|(?<Open>\{)|(?<-Open>\}))+\}")]
        private static partial Regex  RgFgFonts();
        /// <summary>
        /// Matches one brace group with no braces inside, that is, a single font entry including
        /// its braces.
        /// </summary>
        [GeneratedRegex(@"\{([^{}]+)\}")]
        private static partial Regex  RgFgTmpFonts();
        /// <summary>
        /// Uses the same balancing match as for fonts, for the \colortbl group.
        /// </summary>
        [GeneratedRegex(@"\{\\colortbl(?:[^{}]|(?<Open>\{)|(?<-Open>\}))+\}")]
        private static partial Regex  RgFgColors();
        /// <summary>
        /// Matches ж and the two characters after it, which cannot be newlines.
        /// </summary>
        [GeneratedRegex(@"ж.{2}")]
        private static partial Regex  RgLine();
    }
}
