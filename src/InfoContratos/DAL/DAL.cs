/*
 * Reads and writes contract clients and their registered terminals on a central SQL Server, and
 * copies terminal UUIDs into a local database. Each public method first pings the server and stops
 * early when it does not answer. It then opens its own connection for that call. Reads report
 * failures through a Retorno object, while writes throw an Exception that carries only the
 * original message. After a central read or write for a client without unlimited terminals,
 * GravarTerminalLocal replaces the local TabelaUUID contents with that client's UUIDs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;

namespace InfoContratos
{
	/// <summary>
	/// Camada de Acesso a Dados
	/// </summary>
	public static class DAL
	{
		/// <summary>
		/// The server address comes from the INFOCONTRATOS_IPSERVER environment variable and falls
		/// back to a fixed address; the same value feeds both the ping check and the connection
		/// string.
		/// </summary>
		private static string IPServer { get => Environment.GetEnvironmentVariable("INFOCONTRATOS_IPSERVER") ?? "203.0.113.10"; }

		/// <summary>
		/// Rebuilt on every read, so a changed environment variable takes effect on the next
		/// connection.
		/// </summary>
		private static string Conexao { get => $"Server = {IPServer}; Database = InfoContratos; User Id = sqlserver; Password = <password>;"; }

		#region Leitura

		/// <summary>
		/// Buscar informações do cliente
		/// </summary>
		/// <param name="empresa">Dados da empresa</param>
		/// <returns>Retorna todas as informações da empresa</returns>
		public static Retorno BuscarCliente(Clientes empresa)
		{
			// With an unreachable server, IPServidorOk is false and Cliente is null, so
			// Retorno.Falhou is true.
			if (!Util.IsIpAccessible(IPServer)) { return new Retorno { IPServidorOk = false, Mensagem = "Servidor não encontrado." }; }

			SqlConnection Conn = new SqlConnection(Conexao);

			try { Conn.Open(); }
			catch (Exception ex)
			{
				Conn.Close(); Conn.Dispose();
				// IPServidorOk true together with ErroSQL true marks a server that answered the
				// ping but whose database could not be used.
				return new Retorno() { IPServidorOk = true, ErroSQL = true, Mensagem = ex.Message };
			}

			StringBuilder stb = new StringBuilder();
			stb.AppendLine("SELECT");
			stb.AppendLine("	c.CPFCNPJ,");
			stb.AppendLine("	c.Razao,");
			stb.AppendLine("	c.Fantasia,");
			stb.AppendLine("	c.TerminaisIlimitados,");
			stb.AppendLine("	c.QtdTerminais,");
			stb.AppendLine("	c.Cadastro");
			stb.AppendLine("FROM Clientes c");
			// Two statements run in one batch: the client row first, then its terminals, both
			// filtered by the same @CPFCNPJ parameter.
			stb.AppendLine("WHERE c.CPFCNPJ = @CPFCNPJ");

			stb.AppendLine("SELECT t.UUID, t.APP");
			stb.AppendLine("FROM Terminais t");
			stb.AppendLine("WHERE t.CPFCNPJ = @CPFCNPJ");

			SqlCommand cmd = new SqlCommand(stb.ToString(), Conn);
			cmd.Parameters.AddWithValue("@CPFCNPJ", empresa.CPFCNPJ);

			SqlDataReader dtr;
			// CloseConnection ties the connection to the reader, so dtr.Close() below also closes
			// Conn.
			try { dtr = cmd.ExecuteReader(CommandBehavior.CloseConnection); }
			catch (Exception ex)
			{
				Conn.Close(); Conn.Dispose();
				return new Retorno() { IPServidorOk = true, ErroSQL = true, Mensagem = ex.Message };
			}

			// When there is no client row, the caller's object is dropped and Cliente comes back
			// null, which Retorno reports as ClienteNaoEncontrado.
			if (dtr.HasRows)
			{
				while (dtr.Read())
				{
					empresa.CPFCNPJ = dtr["CPFCNPJ"].ToString();
					empresa.Razao = dtr["Razao"].ToString();
					empresa.Fantasia = dtr["Fantasia"].ToString();
					// Unlimited clients get QtdTerminais 65535, the value
					// Clientes.TerminaisIlimitados tests for, so the check below reads this result
					// back.
					empresa.QtdTerminais = Convert.ToBoolean(dtr["TerminaisIlimitados"]) ? ushort.MaxValue : Convert.ToUInt16(dtr["QtdTerminais"]);
					empresa.Cadastro = Convert.ToDateTime(dtr["Cadastro"]);
				}

				if (!empresa.TerminaisIlimitados)
				{
					// Moves to the terminal result set; for unlimited clients it is never read.
					dtr.NextResult();

					// Reset so that an empty terminal set leaves UUIDs null instead of keeping the
					// caller's list.
					empresa.UUIDs = null;
					if (dtr.HasRows)
					{
						empresa.UUIDs = new List<Terminais>();

						while (dtr.Read())
							empresa.UUIDs.Add(new Terminais { UUID = dtr["UUID"].ToString(), APP = dtr["APP"].ToString() });
					}
				}
			}
			else
				empresa = null;
			dtr.Close();

			// Copying to the local database runs after the reader is closed and uses the
			// caller-supplied OutrasInformacoes.ConexaoLocal; an exception there propagates out of
			// this method.
			if (empresa != null && !empresa.TerminaisIlimitados && empresa.UUIDsDistintos?.Any() == true)
			{
				GravarTerminalLocal(empresa.UUIDsDistintos, empresa.OutrasInformacoes.ConexaoLocal);
			}

			return new Retorno() { IPServidorOk = true, ErroSQL = false, Mensagem = "Sucesso!", Cliente = empresa };
		}

		#endregion

		#region Gravação

		/// <summary>
		/// Gravar informações do Cliente
		/// </summary>
		/// <param name="cliente">Informações do cliente</param>
		/// <returns>Em caso negativo, poderá ocorrer uma exceção</returns>
		public static bool GravarCliente(Clientes cliente)
		{
			// Unlike BuscarCliente, an unreachable server gives false here, and each later failure
			// throws.
			if (!Util.IsIpAccessible(IPServer)) return false;

			SqlConnection Conn = new SqlConnection(Conexao);
			try { Conn.Open(); }
			catch (Exception ex)
			{
				Conn.Close(); Conn.Dispose();
				throw new Exception(ex.Message);
			}

			StringBuilder stb = new StringBuilder();
			// An existing client row is left unchanged; only a missing one is inserted.
			stb.AppendLine("IF NOT EXISTS(SELECT * FROM Clientes WHERE CPFCNPJ = @CPFCNPJ)");
			stb.AppendLine("	INSERT INTO Clientes(");
			stb.AppendLine("		CPFCNPJ,");
			stb.AppendLine("		Razao,");
			stb.AppendLine("		Fantasia,");
			stb.AppendLine("		TerminaisIlimitados,");
			stb.AppendLine("		QtdTerminais)");
			stb.AppendLine("	VALUES(");
			stb.AppendLine("		@CPFCNPJ,");
			stb.AppendLine("		@Razao,");
			stb.AppendLine("		@Fantasia,");
			stb.AppendLine("		@TerminaisIlimitados,");
			stb.AppendLine("		@QtdTerminais)");

			// The client insert and the terminal inserts share this transaction, so a failure on
			// any terminal also rolls back the client insert.
			SqlTransaction Trn = Conn.BeginTransaction();
			SqlCommand cmd = Conn.CreateCommand();
			cmd.Transaction = Trn;
			cmd.CommandText = stb.ToString();
			cmd.Parameters.AddWithValue("@CPFCNPJ", cliente.CPFCNPJ);
			cmd.Parameters.AddWithValue("@Razao", cliente.Razao);
			cmd.Parameters.AddWithValue("@Fantasia", cliente.Fantasia);
			cmd.Parameters.AddWithValue("@TerminaisIlimitados", cliente.TerminaisIlimitados);
			cmd.Parameters.AddWithValue("@QtdTerminais", cliente.QtdTerminais);

			try { cmd.ExecuteNonQuery(); }
			catch (Exception ex)
			{
				Trn.Rollback();
				Conn.Close(); Conn.Dispose();
				throw new Exception(ex.Message);
			}

			if (cliente.UUIDs?.Any() == true)
			{
				stb.Clear();
				// A terminal is skipped if the same client, UUID and APP already exist, so saving
				// again does not duplicate rows.
				stb.AppendLine("IF NOT EXISTS(SELECT * FROM Terminais WHERE CPFCNPJ = @cpfcnpj AND UUID = @uuid AND APP = @app)");
				stb.AppendLine("	INSERT INTO Terminais(CPFCNPJ, UUID, APP) VALUES(@cpfcnpj, @uuid, @app)");

				foreach (var item in cliente.UUIDs)
				{
					cmd = Conn.CreateCommand();
					cmd.Transaction = Trn;
					cmd.CommandText = stb.ToString();
					cmd.Parameters.AddWithValue("@cpfcnpj", cliente.CPFCNPJ);
					cmd.Parameters.AddWithValue("@uuid", item.UUID);
					// Terminals without APP are stored under the calling application's Assembly
					// name.
					cmd.Parameters.AddWithValue("@app", string.IsNullOrEmpty(item.APP) ? cliente.OutrasInformacoes.Assembly : item.APP);

					try { cmd.ExecuteNonQuery(); }
					catch (Exception ex)
					{
						Trn.Rollback();
						Conn.Close(); Conn.Dispose();
						throw new Exception(ex.Message);
					}
				}
			}

			// The finally block closes the connection whether the commit succeeds or fails.
			try { Trn.Commit(); }
			catch (Exception ex)
			{
				Trn.Rollback();

				throw new Exception(ex.Message);
			}
			finally
			{
				Conn.Close();
				Conn.Dispose();
			}

			// The local copy is made only after the central commit, using distinct UUIDs; for
			// example, terminals (A,app1),(A,app2),(B,app1) leave rows A and B locally.
			if (!cliente.TerminaisIlimitados && cliente.UUIDs?.Any() == true)
				GravarTerminalLocal(cliente.UUIDsDistintos, cliente.OutrasInformacoes.ConexaoLocal);

			return true;
		}

		/// <summary>
		/// Adds one terminal for the client in a single-statement transaction, then copies it
		/// locally.
		/// </summary>
		public static bool GravarTerminal(Clientes empresa, Terminais Terminal)
		{
			if (!Util.IsIpAccessible(IPServer)) return false;

			SqlConnection Conn = new SqlConnection(Conexao);
			try { Conn.Open(); }
			catch (Exception ex)
			{
				Conn.Close(); Conn.Dispose();
				throw new Exception(ex.Message);
			}

			StringBuilder stb = new StringBuilder();
			stb.AppendLine("IF NOT EXISTS(SELECT * FROM Terminais WHERE CPFCNPJ = @cpfcnpj AND UUID = @uuid AND APP = @app)");
			stb.AppendLine("	INSERT INTO Terminais(CPFCNPJ, UUID, APP) VALUES(@cpfcnpj, @uuid, @app)");

			SqlTransaction Trn = Conn.BeginTransaction();
			SqlCommand cmd = Conn.CreateCommand();
			cmd.Transaction = Trn;
			cmd.CommandText = stb.ToString();
			cmd.Parameters.AddWithValue("@cpfcnpj", empresa.CPFCNPJ);
			cmd.Parameters.AddWithValue("@uuid", Terminal.UUID);
			cmd.Parameters.AddWithValue("@app", Terminal.APP);

			try
			{
				cmd.ExecuteNonQuery();
				Trn.Commit();
			}
			catch (Exception ex)
			{
				Trn.Rollback();
				throw new Exception(ex.Message);
			}
			finally
			{
				Conn.Close();
				Conn.Dispose();
			}

			// Goes through the Terminais overload, which passes a one-item list, so the local
			// table then holds only this UUID.
			if (!empresa.TerminaisIlimitados)
				GravarTerminalLocal(Terminal, empresa.OutrasInformacoes.ConexaoLocal);

			return true;
		}
		#endregion
		/// <summary>
		/// Replaces the whole local TabelaUUID content in one transaction: the delete and the
		/// insert commit together or roll back together.
		/// </summary>
		private static void GravarTerminalLocal(List<string> UUIDs, string ConexaoLocal)
		{
			SqlConnection Conn = new SqlConnection(ConexaoLocal);
			try { Conn.Open(); }
			catch (Exception ex)
			{
				Conn.Close(); Conn.Dispose();
				throw new Exception(ex.Message);
			}

			SqlTransaction Trn = Conn.BeginTransaction();
			SqlCommand cmd = new SqlCommand("DELETE TabelaUUID", Conn);
			cmd.Transaction = Trn;
			try { cmd.ExecuteNonQuery(); }
			catch (Exception ex)
			{
				Trn.Rollback();
				Conn.Close();
				Conn.Dispose();
				throw new Exception(ex.Message);
			}

			StringBuilder stb = new StringBuilder();
			stb.AppendLine("INSERT INTO TabelaUUID VALUES");
			// One numbered parameter per UUID; for two UUIDs the text becomes INSERT INTO
			// TabelaUUID VALUES followed by (@uuid0),(@uuid1).
			stb.AppendLine(string.Join(",", UUIDs.Select((uuid, indice) => $"(@uuid{indice})")));
			cmd = new SqlCommand(stb.ToString(), Conn);
			cmd.Transaction = Trn;
			// Parameter names use the same index as the VALUES list, and null UUIDs are stored as
			// empty strings.
			for (int indice = 0; indice < UUIDs.Count; indice++)
				cmd.Parameters.AddWithValue($"@uuid{indice}", UUIDs[indice] ?? string.Empty);
			try { cmd.ExecuteNonQuery(); }
			catch (Exception ex)
			{
				Trn.Rollback();
				Conn.Close();
				Conn.Dispose();
				throw new Exception(ex.Message);
			}

			try { Trn.Commit(); }
			catch (Exception ex)
			{
				Trn.Rollback();
				throw new Exception(ex.Message);
			}
			finally
			{
				Conn.Close();
				Conn.Dispose();
			}
		}

		/// <summary>
		/// Public entry that copies a single UUID locally, replacing whatever the local table held.
		/// </summary>
		public static void GravarTerminalLocal(string _UUID, string _ConexaoLocal) => GravarTerminalLocal(new List<string>() { _UUID }, _ConexaoLocal);
		private static void GravarTerminalLocal(Terminais _Terminal, string _ConexaoLocal) => GravarTerminalLocal(new List<string>() { _Terminal.UUID }, _ConexaoLocal);
	}
}
