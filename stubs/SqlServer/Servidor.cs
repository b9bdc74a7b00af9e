// Substituto do SQL Server, que não roda nestas máquinas Linux. Escuta em 127.0.0.1:1433, fala a parte
// do TDS que o System.Data.SqlClient usa nas chamadas do DAL e repassa o SQL ao SQLite: cada banco
// pedido no login é um banco SQLite em memória, criado no primeiro uso a partir de <Banco>.sql da pasta
// dada. Guarda e responde o que recebe; começa sem nenhum cliente. Sem usuário, senha nem TLS.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
	public static class Servidor
	{
		private static readonly Dictionary<string, SqliteConnection> Bancos = new Dictionary<string, SqliteConnection>();
		private static readonly byte[] Colacao = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
		private static string PastaEsquemas;

		public static void Main(string[] args)
		{
			Iniciar(args.Length > 0 ? args[0] : ".");
			Console.WriteLine("SQL Server (substituto) ouvindo em 127.0.0.1:1433");
			Thread.Sleep(Timeout.Infinite);
		}

		/// <summary>
		/// Começa a atender em segundo plano
		/// </summary>
		/// <param name="pastaEsquemas">Pasta dos arquivos <Banco>.sql</param>
		public static void Iniciar(string pastaEsquemas)
		{
			PastaEsquemas = pastaEsquemas;
			TcpListener ouvinte = new TcpListener(IPAddress.Loopback, 1433);
			ouvinte.Start();
			Task.Run(async () =>
			{
				while (true)
				{
					TcpClient cliente = await ouvinte.AcceptTcpClientAsync();
					_ = Task.Run(() => Atender(cliente));
				}
			});
		}

		private static void Atender(TcpClient cliente)
		{
			SqliteConnection banco = null;
			try
			{
				using (cliente)
				using (NetworkStream rede = cliente.GetStream())
				{
					while (true)
					{
						byte tipo = LerMensagem(rede, out byte[] dados);
						MemoryStream resposta = new MemoryStream();
						BinaryWriter w = new BinaryWriter(resposta);
						switch (tipo)
						{
							case 0x12: PreLogin(w); break;
							case 0x10: banco = Login(dados, w); break;
							case 0x01: Executar(banco, Encoding.Unicode.GetString(dados.AsSpan(BitConverter.ToInt32(dados, 0))), new Dictionary<string, object>(), w); break;
							case 0x03: Rpc(banco, dados, w); break;
							case 0x0E: Transacao(banco, dados, w); break;
						}
						Enviar(rede, resposta.ToArray());
					}
				}
			}
			catch (IOException) { }
			finally { banco?.Dispose(); }
		}

		#region Pacotes

		private static byte LerMensagem(Stream rede, out byte[] dados)
		{
			MemoryStream mensagem = new MemoryStream();
			byte[] cabecalho = new byte[8];
			do
			{
				rede.ReadExactly(cabecalho);
				byte[] corpo = new byte[(cabecalho[2] << 8 | cabecalho[3]) - 8];
				rede.ReadExactly(corpo);
				mensagem.Write(corpo);
			}
			while ((cabecalho[1] & 0x01) == 0);

			dados = mensagem.ToArray();
			return cabecalho[0];
		}

		private static void Enviar(Stream rede, byte[] dados)
		{
			int inicio = 0;
			do
			{
				int tamanho = Math.Min(4088, dados.Length - inicio);
				byte[] pacote = new byte[tamanho + 8];
				pacote[0] = 0x04;
				pacote[1] = (byte)(inicio + tamanho >= dados.Length ? 0x01 : 0x00);
				pacote[2] = (byte)((tamanho + 8) >> 8);
				pacote[3] = (byte)(tamanho + 8);
				pacote[6] = 1;
				Array.Copy(dados, inicio, pacote, 8, tamanho);
				rede.Write(pacote);
				inicio += tamanho;
			}
			while (inicio < dados.Length);
		}

		#endregion

		#region Login e transações

		private static void PreLogin(BinaryWriter w)
		{
			// VERSION no deslocamento 11 (6 bytes), ENCRYPTION no 17 (1 byte: 0x02 = sem criptografia)
			w.Write(new byte[] { 0x00, 0x00, 0x0B, 0x00, 0x06, 0x01, 0x00, 0x11, 0x00, 0x01, 0xFF, 16, 0, 0, 0, 0, 0, 0x02 });
		}

		private static SqliteConnection Login(byte[] dados, BinaryWriter w)
		{
			string nome = Encoding.Unicode.GetString(dados, BitConverter.ToUInt16(dados, 68), BitConverter.ToUInt16(dados, 70) * 2);
			string conexao = $"Data Source={nome};Mode=Memory;Cache=Shared";
			lock (Bancos)
			{
				if (!Bancos.ContainsKey(nome))
				{
					// Conexão que mantém o banco em memória enquanto o programa roda
					SqliteConnection guarda = new SqliteConnection(conexao);
					guarda.Open();
					Bancos[nome] = guarda;

					string esquema = Path.Combine(PastaEsquemas, nome + ".sql");
					// A database name with no matching .sql file still logs in and gets an empty
					// SQLite database, whereas SQL Server refuses a login to a database that does
					// not exist.
					if (File.Exists(esquema))
					{
						using SqliteCommand cmd = guarda.CreateCommand();
						cmd.CommandText = File.ReadAllText(esquema);
						cmd.ExecuteNonQuery();
					}
				}
			}
			SqliteConnection banco = new SqliteConnection(conexao);
			banco.Open();

			MemoryStream troca = new MemoryStream();
			BinaryWriter t = new BinaryWriter(troca);
			t.Write((byte)1); BVarChar(t, nome); BVarChar(t, "");
			Token(w, 0xE3, troca.ToArray());

			byte[] colacao = new byte[8];
			colacao[0] = 7; colacao[1] = 5;
			Colacao.CopyTo(colacao, 2);
			Token(w, 0xE3, colacao);

			MemoryStream ack = new MemoryStream();
			BinaryWriter a = new BinaryWriter(ack);
			a.Write(new byte[] { 1, 0x74, 0x00, 0x00, 0x04 }); BVarChar(a, "SQL Server (substituto)"); a.Write(new byte[] { 16, 0, 0, 0 });
			Token(w, 0xAD, ack.ToArray());

			Done(w, 0x00, 0);
			return banco;
		}

		private static void Transacao(SqliteConnection banco, byte[] dados, BinaryWriter w)
		{
			int pedido = BitConverter.ToUInt16(dados, BitConverter.ToInt32(dados, 0));
			string sql = pedido == 5 ? "BEGIN" : pedido == 7 ? "COMMIT" : "ROLLBACK";
			try
			{
				using SqliteCommand cmd = banco.CreateCommand();
				cmd.CommandText = sql;
				cmd.ExecuteNonQuery();
			}
			catch (SqliteException ex)
			{
				Erro(w, ex);
				return;
			}

			// ENVCHANGE 8 (início: id novo), 9 (confirmação) ou 10 (reversão: id antigo)
			byte[] troca = new byte[11];
			troca[0] = (byte)(pedido == 5 ? 8 : pedido == 7 ? 9 : 10);
			// The transaction descriptor written here is always 1, unlike SQL Server, which gives
			// each transaction its own descriptor.
			troca[pedido == 5 ? 1 : 2] = 8;
			troca[pedido == 5 ? 2 : 3] = 1;
			Token(w, 0xE3, troca);
			Done(w, 0x00, 0);
		}

		#endregion

		#region Comandos

		private static void Rpc(SqliteConnection banco, byte[] dados, BinaryWriter w)
		{
			BinaryReader r = new BinaryReader(new MemoryStream(dados));
			r.ReadBytes(r.ReadInt32() - 4);
			ushort procedimento = r.ReadUInt16();
			// The procedure name or id is skipped, so every RPC runs as sp_executesql with its
			// first value as the text and its second (the declaration) ignored, unlike SQL Server,
			// which runs the procedure named.
			r.ReadBytes(procedimento == 0xFFFF ? 2 : procedimento * 2);
			r.ReadUInt16();

			// sp_executesql: comando, declaração dos parâmetros, depois um valor por parâmetro
			List<string> nomes = new List<string>();
			List<object> valores = new List<object>();
			while (r.BaseStream.Position < r.BaseStream.Length)
			{
				nomes.Add(Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2)));
				r.ReadByte();
				byte tipo = r.ReadByte();
				if (tipo == 0xE7)
				{
					r.ReadBytes(7);
					ushort tamanho = r.ReadUInt16();
					valores.Add(tamanho == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(tamanho)));
				}
				else
				{
					r.ReadByte();
					byte tamanho = r.ReadByte();
					byte[] valor = r.ReadBytes(tamanho);
					valores.Add(tamanho == 0 ? null : tipo == 0x68 ? valor[0] != 0 : BitConverter.ToInt32(valor));
				}
			}

			Dictionary<string, object> parametros = new Dictionary<string, object>();
			for (int i = 2; i < nomes.Count; i++)
				parametros[nomes[i]] = valores[i];
			Executar(banco, (string)valores[0], parametros, w);
		}

		private static void Executar(SqliteConnection banco, string sql, Dictionary<string, object> parametros, BinaryWriter w)
		{
			// Formas do T-SQL que o SQLite não tem: comandos separados só por linha, IF NOT EXISTS e DELETE sem FROM
			sql = Regex.Replace(sql, @"\n(?=SELECT\b)", ";\n");
			sql = Regex.Replace(sql, @"IF\s+NOT\s+EXISTS\s*\((.*?)\)\s*INSERT\s+INTO\s+(\w+)\s*\((.*?)\)\s*VALUES\s*\((.*)\)",
				"INSERT INTO $2($3) SELECT $4 WHERE NOT EXISTS($1)", RegexOptions.Singleline | RegexOptions.IgnoreCase);
			sql = Regex.Replace(sql, @"\bDELETE\s+(?!FROM\b)(\w+)", "DELETE FROM $1", RegexOptions.IgnoreCase);

			try
			{
				using SqliteCommand cmd = banco.CreateCommand();
				cmd.CommandText = sql;
				foreach (var parametro in parametros)
					cmd.Parameters.AddWithValue(parametro.Key, parametro.Value ?? DBNull.Value);

				using SqliteDataReader dtr = cmd.ExecuteReader();
				do
				{
					if (dtr.FieldCount == 0)
						continue;

					char[] tipos = new char[dtr.FieldCount];
					w.Write((byte)0x81); w.Write((ushort)dtr.FieldCount);
					for (int i = 0; i < dtr.FieldCount; i++)
					{
						// Only declared types starting with bit, int or datetime keep a typed
						// column; any other type, INTEGER and REAL included, is sent as nvarchar
						// text, where SQL Server sends the column's real type.
						tipos[i] = Regex.Match(dtr.GetDataTypeName(i).ToLowerInvariant(), @"^\w*").Value switch { "bit" => 'b', "int" => 'i', "datetime" => 'd', _ => 'n' };
						w.Write(0); w.Write((ushort)0x0001);
						switch (tipos[i])
						{
							case 'b': w.Write(new byte[] { 0x68, 1 }); break;
							case 'i': w.Write(new byte[] { 0x26, 4 }); break;
							case 'd': w.Write(new byte[] { 0x6F, 8 }); break;
							default: w.Write((byte)0xE7); w.Write((ushort)8000); w.Write(Colacao); break;
						}
						BVarChar(w, dtr.GetName(i));
					}

					int linhas = 0;
					while (dtr.Read())
					{
						w.Write((byte)0xD1);
						for (int i = 0; i < tipos.Length; i++)
						{
							bool nulo = dtr.IsDBNull(i);
							switch (tipos[i])
							{
								case 'b': w.Write((byte)(nulo ? 0 : 1)); if (!nulo) w.Write((byte)(dtr.GetInt64(i) != 0 ? 1 : 0)); break;
								case 'i': w.Write((byte)(nulo ? 0 : 4)); if (!nulo) w.Write(dtr.GetInt32(i)); break;
								case 'd':
									w.Write((byte)(nulo ? 0 : 8));
									if (nulo) break;
									DateTime data = dtr.GetDateTime(i);
									w.Write((data.Date - new DateTime(1900, 1, 1)).Days);
									w.Write((int)Math.Round(data.TimeOfDay.TotalMilliseconds * 0.3));
									break;
								default:
									byte[] texto = nulo ? null : Encoding.Unicode.GetBytes(dtr.GetValue(i).ToString());
									w.Write((ushort)(texto?.Length ?? 0xFFFF)); if (!nulo) w.Write(texto);
									break;
							}
						}
						linhas++;
					}
					Done(w, 0x11, linhas);
				}
				while (dtr.NextResult());

				Done(w, 0x10, Math.Max(dtr.RecordsAffected, 0));
			}
			catch (SqliteException ex)
			{
				Erro(w, ex);
			}
		}

		#endregion

		#region Tokens

		private static void BVarChar(BinaryWriter w, string texto)
		{
			w.Write((byte)texto.Length);
			w.Write(Encoding.Unicode.GetBytes(texto));
		}

		private static void Token(BinaryWriter w, byte token, byte[] corpo)
		{
			w.Write(token);
			w.Write((ushort)corpo.Length);
			w.Write(corpo);
		}

		private static void Done(BinaryWriter w, ushort status, long linhas)
		{
			w.Write((byte)0xFD); w.Write(status); w.Write((ushort)0); w.Write(linhas);
		}

		private static void Erro(BinaryWriter w, SqliteException ex)
		{
			// Classe 16: o SqlClient lança SqlException com a mensagem do SQLite
			MemoryStream erro = new MemoryStream();
			BinaryWriter e = new BinaryWriter(erro);
			// Every failure gets error number 50000 and state 1 with the SQLite message, not the
			// SQL Server error number for that failure.
			e.Write(50000); e.Write((byte)1); e.Write((byte)16);
			e.Write((ushort)ex.Message.Length); e.Write(Encoding.Unicode.GetBytes(ex.Message));
			BVarChar(e, ""); BVarChar(e, ""); e.Write(1);
			Token(w, 0xAA, erro.ToArray());
			Done(w, 0x02, 0);
		}

		#endregion
	}
}
