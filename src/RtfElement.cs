namespace PridaRen
{
    //---------------------------------------------------
    // Élément d'un texte RTF : commande (Config) et texte qui la suit
    public class RtfElement
    {
        public string Config = "";
        public string Text = "";
        public bool IsPard = false;

        public RtfElement() { }

        public RtfElement(string config, string text)
        {
            Config = config;
            Text = text;
        }
    }

    //---------------------------------------------------
    // Mise en forme en cours d'un texte RTF (gras, italique, souligné, couleur, taille, police), pour GetHtml des deux PolyRTF
    public struct RtfFormat
    {
        public bool B, I, U;
        public string Color = "", Size = "", Font = "";

        public RtfFormat() { }

        // Un mot de commande (b, b0, i, ul, ulnone, cf<n>, fs<n>, f<n>) change la mise en forme ; les autres sont ignorés
        public void Apply(string word, List<string> fonts, List<string> colors)
        {
            string name = word.TrimEnd("-0123456789".ToCharArray());
            bool on = !int.TryParse(word[name.Length..], out int n) || n != 0;
            switch (name)
            {
                case "b": B = on; break;
                case "i": I = on; break;
                case "ul": U = on; break;
                case "ulnone": U = false; break;
                case "cf": Color = n >= 0 && n < colors.Count ? colors[n] : ""; break;
                case "fs": Size = (n / 2m).ToString(System.Globalization.CultureInfo.InvariantCulture); break;
                case "f": Font = n >= 0 && n < fonts.Count ? fonts[n] : ""; break;
            }
        }

        // Le texte échappé dans ses balises, son style et son lien
        public readonly string Html(string text, string link)
        {
            string html = System.Net.WebUtility.HtmlEncode(text);
            if (B) html = $"<b>{html}</b>";
            if (I) html = $"<i>{html}</i>";
            if (U) html = $"<u>{html}</u>";
            string style = (Font != "" ? $"font-family:{Font};" : "") + (Size != "" ? $"font-size:{Size}pt;" : "") + (Color != "" ? $"color:rgb({Color});" : "");
            if (style != "") html = $"<span style=\"{style}\">{html}</span>";
            return link != "" ? $"<a href=\"{System.Net.WebUtility.HtmlEncode(link)}\">{html}</a>" : html;
        }
    }
}
