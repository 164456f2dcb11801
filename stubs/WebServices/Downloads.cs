// Stand-in for the download servers (reference-data XML, database backups, zips): GET /files/{path}
// serves the files of the folder given at start (--downloads); 404 for a missing file.
namespace WebServices
{
    public static class Downloads
    {
        public static void Map(WebApplication app, string? folder)
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            app.MapGet("/files/{**path}", (string? path) =>
            {
                // The code asks for paths such as LANDEVIK//SQPX.bak: empty segments are dropped.
                string file = Path.GetFullPath(Path.Combine(root, Path.Combine((path ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries))));
                if (!file.StartsWith(root + Path.DirectorySeparatorChar) || !File.Exists(file))
                    return Results.NotFound();
                return Results.File(file, file.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) ? "application/xml" : "application/octet-stream");
            });
        }
    }
}
