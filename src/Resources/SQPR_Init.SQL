-- SQPR_Init.SQL: what a Sequoia PR database (name starting with SQPR) has beyond Update_DataBase.SQL.
-- Run before Update_DataBase.SQL by App.Update_DataBase and ConfigApplication.Update_DataBase,
-- through PolyData.ExecuteQueries (batches ending with a GO line, run again when the text changes).
-- PR keeps the e-mail of a document in ET_GLOBAL.EMAIL_AD1 (ConfigApplication.UpdatePolymorphDepotPlateform).
-- On a new database ET_GLOBAL does not exist yet at the first run: the column comes at the next
-- start, and Factur_x_PR.SQL, run after Update_DataBase.SQL, adds it as well.

IF EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'ET_GLOBAL' AND TABLE_TYPE = 'BASE TABLE')
    AND NOT EXISTS (SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'ET_GLOBAL' AND COLUMN_NAME = 'EMAIL_AD1')
    ALTER TABLE ET_GLOBAL ADD EMAIL_AD1 nvarchar(255) NULL
GO
