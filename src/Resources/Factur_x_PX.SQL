-- Factur_x_PX.SQL: Factur-X data of a Sequoia PX database, run by ConfigApplication.Update_DataBase
-- after Update_DataBase.SQL. The view Facture_X_Ligne_Adresse_Fact that Update_DataBase.SQL makes is
-- already the PX form (buyer e-mail from ET_GLOBAL.E_MAIL, else TIERS.E_MAIL): nothing to add.
GO
