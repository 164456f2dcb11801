// The start of the program that PridaRen was the core of: connect, settings, start-up, then one action list
// (a "requête" written to a CSV file and a "polyreport" made into a PDF) through Appli.Actions.
//   dotnet run --project example -- <server> <database> <user> <password>
// e.g. against the SQL Server stand-in: dotnet run --project example -- 127.0.0.1,14333 SQPX_EXEMPLE sa <password>
using System.Xml;
using PridaRen;
using PridaRen.Appli;

if (args.Length < 4)
{
    Console.WriteLine("Usage : Example <serveur> <base> <utilisateur> <mot de passe>");
    return 1;
}
string dir = Path.Combine(Path.GetTempPath(), "PridaRen.Example");
Directory.CreateDirectory(dir);
Directory.SetCurrentDirectory(dir);   // the code keeps its work files in ./temp
General.Pold = new PolyData(args[0], args[1], args[2], args[3]);
App.InitParameters();   // schema, generic definitions (Update_Polys_SQPX.txt), translations, AutoStart
App.SetConfig();
Console.WriteLine($"Connecté à {General.Pold.Database} sur {General.Pold.Server} en tant que {General.Pold.Username}");

string csv = Path.Combine(dir, "Paramètres.csv"), pdf = Path.Combine(dir, "Liste des paramètres.pdf");
// requête: TITLE¶SQL¶PARALLEL¶TYPE¶FILENAME¶FILE_ENCODING¶FILE_HEADER¶FILE_APPEND¶FILE_SEPARATOR (TablesDefinition.GetQueryParams)
// polyreport: ID¶FILTER¶DISPATCH¶IMP¶TYPE¶...¶PDFNAME (TablesDefinition.GetPolyReportParams), the report installed at start-up
XmlDocument doc = new();
doc.LoadXml($"""
    <actions><actionlist><DocumentElement>
      <actionlist><ACTION>requête</ACTION><CONDITION /><PARAMETERS>Paramètres¶SELECT SYS_PARAMETRE, VALEUR FROM SYS_PARAMETRE ORDER BY SYS_PARAMETRE¶0¶fichier texte¶'{csv}'¶utf-8¶1¶0¶;</PARAMETERS></actionlist>
      <actionlist><ACTION>polyreport</ACTION><CONDITION /><PARAMETERS>Liste des paramètres¶¶¶¶¶¶¶¶¶¶¶¶¶'{pdf}'</PARAMETERS></actionlist>
    </DocumentElement></actionlist></actions>
    """);
new Actions().Action(new SmtpImapConnect(), doc.DocumentElement!, []);

foreach (string f in new[] { csv, pdf })
    Console.WriteLine(File.Exists(f) ? $"Résultat : {f} ({new FileInfo(f).Length} octets)" : $"Absent : {f}");
return File.Exists(csv) && File.Exists(pdf) ? 0 : 2;
