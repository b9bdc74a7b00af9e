-- Banco InfoContratos (SQL Server da empresa): clientes e seus terminais
CREATE TABLE Clientes (
	CPFCNPJ nvarchar(18) NOT NULL PRIMARY KEY,
	Razao nvarchar(100),
	Fantasia nvarchar(100),
	TerminaisIlimitados bit,
	QtdTerminais int,
	Cadastro datetime NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE Terminais (
	CPFCNPJ nvarchar(18) NOT NULL,
	UUID nvarchar(64) NOT NULL,
	APP nvarchar(100)
);
