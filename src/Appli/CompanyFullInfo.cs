/*
 * Holds a company's identity and address together with a VAT check result.
 * GetFullCompanyInfoFromSiren fills it from VIES and empties ZipCode, City and Country.
 */
namespace PridaRen.Appli;

using System;

public class CompanyFullInfo
{
    public string SIREN { get; set; } = "";
    public string VATNumber { get; set; } = "";
    public string Name { get; set; } = "";
    public string Address { get; set; } = "";
    public string ZipCode { get; set; } = "";
    public string City { get; set; } = "";
    public string Country { get; set; } = "FR";
    public bool IsVATValidated { get; set; }
    public DateTime? VATValidationDate { get; set; }
    public string? VATName { get; set; }
    public string? VATAddress { get; set; }
}
