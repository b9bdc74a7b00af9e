-- Banco local do programa que chama a biblioteca: espelho dos terminais do cliente
CREATE TABLE TabelaUUID (
	UUID nvarchar(64)
);
