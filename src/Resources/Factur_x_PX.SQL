-- Factur_x_PX.SQL: Factur-X data of a Sequoia PX database, run by ConfigApplication.Update_DataBase
-- after Update_DataBase.SQL (which makes the views Factur_X_Entete, Factur_X_Ligne and Factur_X_TVA).
-- Seller and buyer of a document, as ConfigApplication.ControlFacturesX and EFacture read them;
-- the buyer e-mail is the one of the document (ET_GLOBAL.E_MAIL), else the one of the third party.

IF EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'Facture_X_Ligne_Adresse_Fact' AND TABLE_TYPE = 'VIEW') DROP VIEW Facture_X_Ligne_Adresse_Fact
GO

CREATE VIEW Facture_X_Ligne_Adresse_Fact
AS
SELECT E.ID,
    S.TIERS AS SOCIETE, S.DESIGNATION AS DESIGNATION_SOCIETE, S.ADRESSE AS ADRESSE_SOCIETE, S.CP AS CP_SOCIETE,
    S.VILLE AS VILLE_SOCIETE, ISNULL(S.CODE_PAYS, 'FR') AS PAYS_SOCIETE, S.E_MAIL AS E_MAIL_SOCIETE,
    S.NO_SIRET AS NO_SIRET_SOCIETE, S.NO_SIREN AS NO_SIREN_SOCIETE,
    S.NO_TVA_INTRACOMMUNAUTAIRE AS NO_TVA_SOCIETE,
    T.TIERS, T.DESIGNATION, T.ADRESSE, T.CP, T.VILLE, ISNULL(T.CODE_PAYS, 'FR') AS PAYS,
    ISNULL(E.E_MAIL, T.E_MAIL) AS E_MAIL,
    T.NO_SIRET, T.NO_SIREN, T.NO_TVA_INTRACOMMUNAUTAIRE AS NO_TVA_INTRA
FROM ET_GLOBAL E
LEFT JOIN TIERS S ON S.TIERS = E.SOCIETE
LEFT JOIN TIERS T ON T.TIERS = ISNULL(E.PAYEUR, E.TIERS)
GO
