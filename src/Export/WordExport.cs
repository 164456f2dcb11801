using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using static PridaRen.General;
using System.Data;

namespace PridaRen.Export;

public static class WordExport
{
    public static string Fusion( string fileName, string fileDest, List<DataRow> drs )
    {
        if( !File.Exists( fileName ) ) return "ERR:Fichier Inexistant";
        if( fileDest == null || fileDest == "" )
            fileDest = General.GetTmpFile( Path.GetFileName( fileName ) );
        File.Copy( fileName, fileDest, true );
        using var doc = WordprocessingDocument.Open( fileDest, true );
        var body = doc.MainDocumentPart?.Document?.Body;
        if( body == null ) return "ERR:Format non valide";
        // The template body is kept aside and emptied so one copy can be appended per data row;
        // the section properties, which must stay last and single, are put back once at the end.
        var sectPr = body.GetFirstChild<SectionProperties>();
        var backup = body.Elements<DocumentFormat.OpenXml.OpenXmlElement>().Where( e => e != sectPr ).ToList();
        body.RemoveAllChildren();
        foreach( var dr in drs )
        {
            foreach( var element in backup ) body.Append( element.CloneNode( true ) );
            // This scans the whole body, so placeholders from earlier rows are already replaced;
            // only the new copy still holds any.
            foreach( var text in body.Descendants<Text>() )
            {
                var linked = text.Text.GetAcc( "{", "}" ).ToList();
                foreach( var l in linked )
                    if( dr.Table.Columns.Contains( l ) ) text.Text = text.Text.Replace( "{" + l + "}", $"{dr[l]}" );
            }
        }
        if( sectPr != null ) body.Append( sectPr );

        doc.MainDocumentPart?.Document?.Save();
        return fileDest;
    }
}
