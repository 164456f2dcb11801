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
}
