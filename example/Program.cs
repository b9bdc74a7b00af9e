/*
 * Builds a Clientes from three command-line arguments and a fixed local connection string, runs
 * Validar.BuscarInfoContrato on it and prints the Retorno that Validar leaves in Return.
 */
using System;
using InfoContratos;

namespace Exemplo
{
	// Programa que chama a biblioteca: dotnet run --project example -- <CPFCNPJ> <Razao> <Fantasia>
	public static class Program
	{
		public static void Main(string[] args)
		{
			// With fewer than three arguments, args[0..2] throws IndexOutOfRangeException before
			// Validar is created.
			Clientes empresa = new Clientes
			{
				CPFCNPJ = args[0],
				Razao = args[1],
				Fantasia = args[2],
				OutrasInformacoes = new OutrosDados { Assembly = "Exemplo", ConexaoLocal = "Server = 127.0.0.1; Database = Local; User Id = sqlserver; Password = <password>;" }
			};

			Validar validar = new Validar();
			validar.BuscarInfoContrato(empresa);

			Retorno resp = validar.Return;
			Console.WriteLine($"Ok: {resp.Ok}");
			Console.WriteLine($"Falhou: {resp.Falhou}");
			Console.WriteLine($"ClienteNaoEncontrado: {resp.ClienteNaoEncontrado}");
			Console.WriteLine($"LimiteAtingido: {resp.LimiteAtingido}");
			Console.WriteLine($"Mensagem: {resp.Mensagem}");
			Console.WriteLine($"Cliente: {resp.Cliente}");
			// The ?. prints an empty value when no Cliente came back.
			Console.WriteLine($"QtdTerminais: {resp.Cliente?.QtdTerminais}");
			Console.WriteLine($"QtdTerminaisRegistrados: {resp.Cliente?.QtdTerminaisRegistrados}");
			Console.WriteLine($"UUIDLocal: {resp.UUIDLocal}");
		}
	}
}
