using System;
using System.Drawing.Printing;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using PridaRen.Appli;

namespace PridaRen.PolyReport;

/// <summary>
/// Sérialisable object representing preserved PrinterSettings fields.
/// </summary>
[Serializable]
public class PrinterSettingsData
{
    public string? PrinterName { get; set; }
    public short Copies { get; set; }
    public bool Collate { get; set; }
    /// <summary>
    /// Enums are stored as their int values so the object serializes to plain JSON numbers.
    /// </summary>
    public int Duplex { get; set; }
    public int FromPage { get; set; }
    public int ToPage { get; set; }

    // PaperSource
    public string? PaperSourceName { get; set; }
    public int PaperSourceKind { get; set; }

    // PaperSize
    public string? PaperSizeName { get; set; }
    /// <summary>
    /// Same units as PaperSize, hundredths of an inch.
    /// </summary>
    public int PaperWidth { get; set; }
    public int PaperHeight { get; set; }

    // Page orientation
    public bool Landscape { get; set; }

    // Marges (en 1/100 pouce, comme dans Margins)
    public int MarginLeft { get; set; }
    public int MarginRight { get; set; }
    public int MarginTop { get; set; }
    public int MarginBottom { get; set; }

    // Color
    public bool Color { get; set; }

    // Printer resolution
    public int PrinterResolutionX { get; set; }
    public int PrinterResolutionY { get; set; }
    public int PrinterResolutionKind { get; set; }

    // DefaultPageSettings.Color
    public bool DefaultPageSettingsColor { get; set; }

    // ScaleFactor for PrintController
    public float ScaleFactor { get; set; } = 1.0f;

    // Raw serialization buffer for complex scenario
    public byte[]? RawPrinterSettings { get; set; }
}

/// <summary>
/// Utility to capture and restore the state of a PrinterSettings.
/// Stratégie :
///   1. Essai de sérialisation binaire du PrinterSettings (complete but may fail).
///   2. Fallback : capture def explicite of the useful fields ans to  recrée the settings
///      en reconstituant of the PrintDocument.PrinterSettings avec the propriétés.
/// </summary>
public static class PrinterSettingsSerializer
{
    /// <summary>
    /// Captures the properties of a PrinterSettings in a serializable PrinterSettingsData.
    /// </summary>
    public static PrinterSettingsData Capture(PrinterSettings ps)
    {
        // Any exception below leaves the remaining fields at their defaults. A partly filled
        // object is still returned, never null.
        var data = new PrinterSettingsData();
        try
        {
            data.PrinterName = ps.PrinterName;
            data.Copies = ps.Copies;
            data.Collate = ps.Collate;
            data.Duplex = (int)ps.Duplex;
            data.FromPage = ps.FromPage;
            data.ToPage = ps.ToPage;

            // These sub-objects are null-checked; their fields stay 0 or null when missing.
            if (ps.DefaultPageSettings.PaperSource != null)
            {
                data.PaperSourceName = ps.DefaultPageSettings.PaperSource.SourceName;
                data.PaperSourceKind = (int)ps.DefaultPageSettings.PaperSource.Kind;
            }

            if (ps.DefaultPageSettings.PaperSize != null)
            {
                data.PaperSizeName = ps.DefaultPageSettings.PaperSize.PaperName;
                data.PaperWidth = ps.DefaultPageSettings.PaperSize.Width;
                data.PaperHeight = ps.DefaultPageSettings.PaperSize.Height;
            }

            data.Landscape = ps.DefaultPageSettings.Landscape;
            data.MarginLeft = ps.DefaultPageSettings.Margins.Left;
            data.MarginRight = ps.DefaultPageSettings.Margins.Right;
            data.MarginTop = ps.DefaultPageSettings.Margins.Top;
            data.MarginBottom = ps.DefaultPageSettings.Margins.Bottom;
            data.Color = ps.DefaultPageSettings.Color;

            if (ps.DefaultPageSettings.PrinterResolution != null)
            {
                data.PrinterResolutionX = ps.DefaultPageSettings.PrinterResolution.X;
                data.PrinterResolutionY = ps.DefaultPageSettings.PrinterResolution.Y;
                data.PrinterResolutionKind = (int)ps.DefaultPageSettings.PrinterResolution.Kind;
            }

            // Try serializing the complete PrinterSettings
            try
            {
                // The raw bytes hold only name, copies, collate and duplex, the same four fields
                // SerializeToBytes writes.
                data.RawPrinterSettings = SerializeToBytes(ps);
            }
            catch (Exception ex)
            {
                // Binary serialization failed, the explicit properties will have to do.
                // Done to avoid warning.
                ex.ToString();
            }
        }
        catch (Exception ex)
        {
        }

        return data;
    }

    /// <summary>
    /// Restores a printDocument's printerSettings from preserved settings datas.
    /// </summary>
    public static void Restore(PrintDocument printDoc, PrinterSettingsData? data)
    {
        // A null data leaves the document's settings unchanged.
        if (data == null)
        {
            return;
        }

        try
        {
            // Create a new PrinterSettings instance and Set basic properties 
            var newPs = new PrinterSettings();

            // An unknown or empty name falls back to the system default printer that a new
            // PrinterSettings reports.
            if (PrinterExists(data.PrinterName ?? ""))
            {
                newPs.PrinterName = data.PrinterName ?? "";
            }
            else
            {
                newPs.PrinterName = new System.Drawing.Printing.PrinterSettings().PrinterName;
            }

            // If any setter from here on throws, control goes to the raw-bytes fallback in the
            // catch.
            newPs.Copies = data.Copies;
            newPs.Collate = data.Collate;
            newPs.Duplex = (Duplex)data.Duplex;

            // Zero means no page range was captured, so the printer defaults are kept.
            if (data.FromPage > 0)
            {
                newPs.FromPage = data.FromPage;
            }
            if (data.ToPage > 0)
            {
                newPs.ToPage = data.ToPage;
            }

            // PaperSource
            if (!string.IsNullOrEmpty(data.PaperSourceName))
            {
                // The first matching tray wins; when none matches, the printer default stays.
                foreach (PaperSource src in newPs.PaperSources)
                {
                    // every user-defined tray has kind Custom: only its name tells them apart
                    if (src.SourceName == data.PaperSourceName || (src.Kind != PaperSourceKind.Custom && (int)src.Kind == data.PaperSourceKind))
                    {
                        newPs.DefaultPageSettings.PaperSource = src;
                        break;
                    }
                }
            }

            // PaperSize
            if (!string.IsNullOrEmpty(data.PaperSizeName))
            {
                foreach (PaperSize ps in newPs.PaperSizes)
                {
                    // A size matches by name or by exact width and height, first match wins.
                    if (ps.PaperName == data.PaperSizeName
                        || (ps.Width == data.PaperWidth && ps.Height == data.PaperHeight))
                    {
                        newPs.DefaultPageSettings.PaperSize = ps;
                        break;
                    }
                }
            }

            newPs.DefaultPageSettings.Landscape = data.Landscape;
            newPs.DefaultPageSettings.Margins = new Margins(
                data.MarginLeft, data.MarginRight,
                data.MarginTop, data.MarginBottom);
            newPs.DefaultPageSettings.Color = data.Color;

            // PrinterResolution
            if (data.PrinterResolutionX > 0 || data.PrinterResolutionY > 0)
            {
                foreach (PrinterResolution res in newPs.PrinterResolutions)
                {
                    if (res.X == data.PrinterResolutionX && res.Y == data.PrinterResolutionY)
                    {
                        newPs.DefaultPageSettings.PrinterResolution = res;
                        break;
                    }
                }
            }
            // Assign the reconstructed PrinterSettings to the PrintDocument.
            printDoc.PrinterSettings = newPs;
            // PrintDocument holds its own DefaultPageSettings, so the restored page setup is
            // assigned explicitly as well.
            printDoc.DefaultPageSettings = newPs.DefaultPageSettings;
        }
        catch (Exception)
        {
            // Fallback: binary approach if encode approach fails
            if (data.RawPrinterSettings != null)
            {
                try
                {
                    // This fallback restores only printer name, copies, collate and duplex.
                    var ps = DeserializeFromBytes(data.RawPrinterSettings);
                    if (ps != null)
                    {
                        printDoc.PrinterSettings = ps;
                        printDoc.DefaultPageSettings = ps.DefaultPageSettings;
                    }
                }
                catch (Exception ex2)
                {
                    ex2.ToString();
                }
            }
        }
    }

    // JSON API
    /// <summary>
    /// Serializes of the PrinterSettingsData en JSON (string).
    /// </summary>
    public static string ToJson(PrinterSettingsData data)
    {
        // Null properties are omitted, so missing names round-trip as absent rather than null.
        var options = new JsonSerializerOptions
        {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };
        return JsonSerializer.Serialize(data, options);
    }

    /// <summary>
    /// Deserializes a JSON to a PrinterSettingsData object.
    /// </summary>
    public static PrinterSettingsData? FromJson(string json)
    {
        // Properties absent from the JSON keep their defaults, for example ScaleFactor 1.0. A JSON
        // "null" literal returns null.
        return JsonSerializer.Deserialize<PrinterSettingsData>(json);
    }

    /// <summary>
    /// Serializes to JSON and  encode Base64 for a string (stored in config).
    /// </summary>
    public static string ToBase64(PrinterSettingsData data)
    {
        var json = ToJson(data);
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
    }

    /// <summary>
    /// Decodes Base64 and deserializes from JSON.
    /// </summary>
    public static PrinterSettingsData? FromBase64(string base64)
    {
        // Throws FormatException when the input is not valid Base64.
        var bytes = Convert.FromBase64String(base64);
        var json = Encoding.UTF8.GetString(bytes);
        return FromJson(json);
    }

    /// <summary>
    /// Vérifie if an impression name exsists on the system.
    /// </summary>
    public static bool PrinterExists(string printerName)
    {
        // Printer names are compared ignoring case.
        foreach (string installed in PrinterSettings.InstalledPrinters)
        {
            if (installed.Equals(printerName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    // Internal methods for binary serialization

    private static byte[]? SerializeToBytes(PrinterSettings ps)
    {
        // The write order must match the read order in DeserializeFromBytes: length-prefixed
        // string, Int16 copies, bool collate, Int32 duplex.
        using var ms = new MemoryStream();
        // Serialization of the preserved properties in a byte flow
        using var w = new BinaryWriter(ms);
        // Main properties
        w.Write(ps.PrinterName ?? "");
        w.Write(ps.Copies);
        w.Write(ps.Collate);
        w.Write((int)ps.Duplex);
        return ms.ToArray();
    }

    /// <summary>
    /// If the data is truncated, reading stops at the failing field. Fields already read are kept,
    /// the rest keep their defaults, and a settings object is always returned.
    /// </summary>
    private static PrinterSettings? DeserializeFromBytes(byte[] bytes)
    {
        using var ms = new MemoryStream(bytes);
        using var r = new BinaryReader(ms);
        var ps = new PrinterSettings();
        try
        {
            ps.PrinterName = r.ReadString();
            ps.Copies = r.ReadInt16();
            ps.Collate = r.ReadBoolean();
            ps.Duplex = (Duplex)r.ReadInt32();
        }
        catch (Exception ex)
        {
            ex.ToString();
        }
        return ps;
    }


    /// <summary>
    /// The stored value is looked up under the key from PDF.GetStringIdPrint(id). An empty or
    /// unreadable value yields a default PrinterSettings.
    /// </summary>
    public static PrinterSettings GetMyPrinterSettings(string id)
    {
        var base64 = App.GetConfigElement(PDF.GetStringIdPrint(id), "");
        if (base64 == "")
        {
            return new PrinterSettings();
        }
        try
        {
            var ps = FromBase64(base64);
            if (ps != null)
            {
                var doc = new System.Drawing.Printing.PrintDocument();
                Restore(doc, ps);
                return doc.PrinterSettings;
            }
        }
        catch
        {
            //ignored
        }
        return new PrinterSettings();
    }
}
