using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Xunit;

namespace InfoContratos.Tests
{
	// Todos os testes numa classe: rodam em sequência, pois dividem a configuração e os bancos
	public class ValidarTestes
	{
		private const string Local = "Server = 127.0.0.1; Database = Local; User Id = sqlserver; Password = <password>;";

		static ValidarTestes()
		{
			// From tests/InfoContratos.Tests/bin/Debug/<framework>/, five levels up is the
			// repository root, so the schemas load from src/InfoContratos/DAL; at another output
			// depth no .sql file is found and every database starts empty.
			SqlServer.Servidor.Iniciar(Path.Combine(AppContext.BaseDirectory, "../../../../../src/InfoContratos/DAL"));
			Environment.SetEnvironmentVariable("INFOCONTRATOS_IPSERVER", "127.0.0.1");
		}

		private static Clientes Empresa(string cpfcnpj, string conexaoLocal = Local) => new Clientes
		{
			CPFCNPJ = cpfcnpj,
			Razao = "Razão " + cpfcnpj,
			Fantasia = "Fantasia " + cpfcnpj,
			OutrasInformacoes = new OutrosDados { Assembly = "Testes", ConexaoLocal = conexaoLocal }
		};

		private static Retorno Validar(Clientes empresa)
		{
			Validar validar = new Validar();
			validar.BuscarInfoContrato(empresa);
			return validar.Return;
		}

		private static List<string> Linhas(string banco, string sql, string cpfcnpj = "")
		{
			using SqlConnection conn = new SqlConnection(Local.Replace("Local", banco));
			conn.Open();
			SqlCommand cmd = new SqlCommand(sql, conn);
			cmd.Parameters.AddWithValue("@cpfcnpj", cpfcnpj);
			using SqlDataReader dtr = cmd.ExecuteReader();
			List<string> linhas = new List<string>();
			while (dtr.Read())
				linhas.Add(string.Join("|", Enumerable.Range(0, dtr.FieldCount).Select(i => dtr[i].ToString())));
			return linhas;
		}

		private static List<string> Terminais(string cpfcnpj) => Linhas("InfoContratos", "SELECT UUID, APP FROM Terminais WHERE CPFCNPJ = @cpfcnpj", cpfcnpj);

		[Fact]
		public void ClienteNovoEhCadastradoComTerminaisIlimitados()
		{
			Retorno resp = Validar(Empresa("10000000001"));

			Assert.True(resp.Ok);
			// 65535 is the quantity the last test shows TerminaisIlimitados treating as unlimited.
			Assert.Equal(65535, DAL.BuscarCliente(Empresa("10000000001")).Cliente.QtdTerminais);
			Assert.Equal(new[] { Util.UUIDPlacaMae + "|Testes" }, Terminais("10000000001"));
		}

		[Fact]
		public void ClienteComEspacoRegistraEsteTerminal()
		{
			Clientes cliente = Empresa("10000000002");
			cliente.QtdTerminais = 2;
			cliente.UUIDs = new List<Terminais> { new Terminais { UUID = "outro", APP = "Testes" } };
			Assert.True(DAL.GravarCliente(cliente));

			Retorno resp = Validar(Empresa("10000000002"));

			Assert.True(resp.Ok);
			Assert.False(resp.LimiteAtingido);
			// OrderBy on a bool puts false first, so the "outro" row leads whatever order the
			// database returns.
			Assert.Equal(new[] { "outro|Testes", resp.UUIDLocal + "|Testes" }, Terminais("10000000002").OrderBy(x => x != "outro|Testes"));
			Assert.Equal(new[] { resp.UUIDLocal }, Linhas("Local", "SELECT UUID FROM TabelaUUID"));
		}

		[Fact]
		public void ClienteNoLimiteNaoRegistraTerminal()
		{
			Clientes cliente = Empresa("10000000003");
			cliente.QtdTerminais = 1;
			cliente.UUIDs = new List<Terminais> { new Terminais { UUID = "outro", APP = "Testes" } };
			DAL.GravarCliente(cliente);

			Retorno resp = Validar(Empresa("10000000003"));

			Assert.True(resp.LimiteAtingido);
			Assert.Equal("Quantidade de terminais atingida!", resp.Mensagem);
			// Quantity 1 with one other terminal already stored is the limit, so no row is added
			// for this machine.
			Assert.Equal(new[] { "outro|Testes" }, Terminais("10000000003"));
		}

		[Fact]
		public void TerminalJaRegistradoEhOk()
		{
			Clientes cliente = Empresa("10000000004");
			cliente.QtdTerminais = 1;
			// The stored UUID is this machine's own, so validation finds it and neither adds a row
			// nor hits the limit, even at quantity 1.
			cliente.UUIDs = new List<Terminais> { new Terminais { UUID = Util.UUIDPlacaMae, APP = "Testes" } };
			DAL.GravarCliente(cliente);

			Retorno resp = Validar(Empresa("10000000004"));

			Assert.True(resp.Ok);
			Assert.False(resp.LimiteAtingido);
			Assert.Single(Terminais("10000000004"));
		}

		[Fact]
		public void FalhasDoServidorNaoCadastramCliente()
		{
			try
			{
				// Names under the reserved .invalid domain do not resolve, which the test expects
				// to end in the server-not-found message.
				Environment.SetEnvironmentVariable("INFOCONTRATOS_IPSERVER", "servidor.invalid");
				Retorno resp = Validar(Empresa("10000000005"));
				Assert.True(resp.Falhou);
				Assert.Equal("Servidor não encontrado.", resp.Mensagem);
				Assert.False(DAL.GravarCliente(Empresa("10000000005")));
				Assert.False(DAL.GravarTerminal(Empresa("10000000005"), new Terminais { UUID = "outro", APP = "Testes" }));

				// Responde ao ping, mas não há SQL Server nesse endereço
				Environment.SetEnvironmentVariable("INFOCONTRATOS_IPSERVER", "127.0.0.2");
				resp = Validar(Empresa("10000000005"));
				Assert.True(resp.ErroSQL);
				Assert.False(resp.ClienteNaoEncontrado);
			}
			finally
			{
				Environment.SetEnvironmentVariable("INFOCONTRATOS_IPSERVER", "127.0.0.1");
			}
			// After restoring the address, confirms that none of the failed calls created a
			// Clientes row.
			Assert.Empty(Linhas("InfoContratos", "SELECT CPFCNPJ FROM Clientes WHERE CPFCNPJ = @cpfcnpj", "10000000005"));
		}

		[Fact]
		public void ErroSQLChegaAoChamador()
		{
			Clientes cliente = Empresa("10000000006");
			cliente.QtdTerminais = 2;
			DAL.GravarCliente(cliente);

			// The Local database is replaced by SemTabelas, which the test expects to lack
			// TabelaUUID, so the SQLite error text must reach Mensagem.
			Retorno resp = Validar(Empresa("10000000006", Local.Replace("Local", "SemTabelas")));

			Assert.Contains("no such table: TabelaUUID", resp.Mensagem);
		}

		[Fact]
		public void GravarTerminalLocalDeixaSoEsseUUID()
		{
			DAL.GravarTerminalLocal("primeiro", Local);
			DAL.GravarTerminalLocal("segundo", Local);

			Assert.Equal(new[] { "segundo" }, Linhas("Local", "SELECT UUID FROM TabelaUUID"));
		}

		[Fact]
		public void UUIDPlacaMaeEhUmSHA256Estavel()
		{
			Assert.Matches("^[0-9a-f]{64}$", Util.UUIDPlacaMae);
			Assert.Equal(Util.UUIDPlacaMae, Util.UUIDPlacaMae);
		}

		[Fact]
		public void RegrasDeClientesERetorno()
		{
			Clientes cliente = new Clientes
			{
				QtdTerminais = 65535,
				UUIDs = new List<Terminais> { new Terminais { UUID = "a", APP = "X" }, new Terminais { UUID = "a", APP = "Y" }, new Terminais { UUID = "b", APP = "X" } }
			};
			// Three entries share two UUIDs ("a" twice under different APPs), and the count
			// expected is 2.
			Assert.Equal(2, cliente.QtdTerminaisRegistrados);
			Assert.True(cliente.TerminaisIlimitados);
			cliente.QtdTerminais = 65534;
			Assert.False(cliente.TerminaisIlimitados);

			// With the server reached, no SQL error and no Cliente, the result counts as
			// client-not-found; an SQL error turns that off, and a Cliente makes it Ok.
			Assert.True(new Retorno { IPServidorOk = true }.ClienteNaoEncontrado);
			Assert.False(new Retorno { IPServidorOk = true, ErroSQL = true }.ClienteNaoEncontrado);
			Assert.True(new Retorno { IPServidorOk = true, Cliente = cliente }.Ok);
		}
	}
}
