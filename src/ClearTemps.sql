-- Sets up a site's database for Tables.DeleteTemp: the procedure ClearTemps empties every table whose
-- name starts with Temp, one after another; the tables stay.
IF NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[ClearTemps]') AND type in (N'P', N'PC'))
BEGIN
EXEC dbo.sp_executesql @statement = N'
CREATE PROCEDURE [dbo].[ClearTemps]
AS
BEGIN
	DECLARE @Tabela varchar(128)
	SET @Tabela = ''''
	WHILE @Tabela IS NOT NULL
	BEGIN
		SET @Tabela = (SELECT MIN(name) FROM sys.tables WHERE name LIKE ''Temp%'' AND name > @Tabela)
		IF @Tabela IS NOT NULL
			EXEC (''DELETE FROM ['' + @Tabela + '']'')
	END
END'
END
GO
