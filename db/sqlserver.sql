-- SQL Server (srgprs): the tables the queries use and ProcP1.
CREATE TABLE rota (UnitID int, velocidade int)
GO
CREATE TABLE RotaHistorico (UnitID int, data datetime, latitude float, longitude float, velocidade int, rumo int, altitude float, satelites int, inputs int, outputs int, customInput_1 int, customInput_2 int, razaoSMSID int)
GO
CREATE TABLE resumo (UnitID int, velocidade int)
GO
-- Refreshes resumo with each unit's highest speed in rota.
CREATE PROCEDURE ProcP1 AS
BEGIN
	DELETE FROM resumo;
	INSERT INTO resumo (UnitID, velocidade) SELECT UnitID, MAX(velocidade) FROM rota GROUP BY UnitID;
END
GO
