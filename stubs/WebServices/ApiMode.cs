// Stand-in for the API of API mode (PolyData(apiurl, apikey), Http.CallApi): GET /api answers that it is up,
// POST /api/post takes the form fields key (General.Crypt of the connection string), query, scalar, outputformat,
// runs the query on that SQL Server (the SQL Server stand-in) and answers the scalar as text, or the table
// as DataTable XML with its schema; on an SQL error: a blank scalar, or a table with an "__ERR" column (message also in X-Erreur).
using System.Data;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.SqlClient;

namespace WebServices
{
    public static class ApiMode
    {
        public static void Map(WebApplication app)
        {
            int calls = 0;
            app.MapGet("/api", () => Results.Text($"API stand-in : {calls} requête(s) reçue(s)"));

            app.MapPost("/api/post", async (HttpRequest request) =>
            {
                Interlocked.Increment(ref calls);
                IFormCollection form = await request.ReadFormAsync();
                bool scalar = form["scalar"] == "true";
                string query = form["query"].ToString();
                try
                {
                    await using SqlConnection cnx = new(Decrypt(form["key"].ToString()));
                    await using SqlCommand cmd = new(query, cnx);
                    await cnx.OpenAsync();
                    if (scalar)
                    {
                        object? result = await cmd.ExecuteScalarAsync();
                        return Results.Text(result == null || result == DBNull.Value ? "" : Convert.ToString(result, System.Globalization.CultureInfo.InvariantCulture));
                    }
                    DataTable dt = new("TABLE");
                    new SqlDataAdapter(cmd).Fill(dt);
                    return Results.Text(ToXml(dt), "application/xml");
                }
                catch (Exception ex)
                {
                    // A scalar in error is blank, as GetDataScalar gives without the API; the message goes in a header.
                    request.HttpContext.Response.Headers["X-Erreur"] = ex.Message.ReplaceLineEndings(" ");
                    if (scalar) return Results.Text("");
                    DataTable err = new("TABLE");
                    err.Columns.Add("__ERR");
                    err.Rows.Add(ex.Message);
                    return Results.Text(ToXml(err), "application/xml");
                }
            });
        }

        private static string ToXml(DataTable dt)
        {
            using StringWriter sw = new();
            dt.WriteXml(sw, XmlWriteMode.WriteSchema);
            return sw.ToString();
        }

        /// <summary>Reverse of PridaRen's General.Crypt: AES-CBC, key SHA256("PridaRen"), IV first, base64.</summary>
        private static string Decrypt(string key)
        {
            byte[] data = Convert.FromBase64String(key);
            using Aes aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes("PridaRen"));
            return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16)));
        }
    }
}
