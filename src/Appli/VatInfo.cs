/*
 * Holds the result of a successful VIES lookup, with IsValid set to true, a source tag and the
 * local check time.
 */
namespace PridaRen.Appli;

using System;

public class VATInfo
{
    public string VATNumber { get; set; } = "";
    public string CountryCode { get; set; } = "";
    public bool IsValid { get; set; }
    public string ValidationSource { get; set; } = "";
    public string? Name { get; set; }
    public string? Address { get; set; }
    public DateTime? ValidationDate { get; set; }
}
