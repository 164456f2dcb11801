/*
 * Holds a font as plain fields: name, size and bold, italic and underline flags. PolyColumn builds
 * these from XML attributes or override strings, and IsDefaultFont reports whether one equals
 * plain Arial 11.
 */
namespace PridaRen.Pelsanex
{
    public class PolyFont
    {
        public string Name;
        public double Size;
        public bool Bold = false;
        public bool Italic = false;
        public bool Underline = false;

        public PolyFont(string name, double size, bool bold, bool italic, bool underline)
        {
            Name = name;
            Size = size;
            Bold = bold;
            Italic = italic;
            Underline = underline;
        }
        public bool IsDefaultFont
        {
            get
            { return Name == "Arial" && Size == 11d && Bold == false && Italic == false && Underline == false; }
        }
    }
}
