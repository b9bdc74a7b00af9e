using System;
using System.Collections.Generic;
using System.Linq;

namespace InfoContratos
{
	/// <summary>
	/// Classe de armazanemto dos dados dos clientes.
	/// </summary>
	public class Clientes
	{
		public string CPFCNPJ { get; set; }
		public string Razao { get; set; }
		public string Fantasia { get; set; }
		public int QtdTerminais { get; set; }
		/// <summary>
		/// Distinct by UUID only: one UUID registered under two APP values counts once.
		/// </summary>
		public List<string> UUIDsDistintos { get => UUIDs?.Select(x => x.UUID).Distinct().ToList(); }
		/// <summary>
		/// This is 0 when UUIDs is null.
		/// </summary>
		public int QtdTerminaisRegistrados { get => UUIDsDistintos?.Count() ?? 0; }
		public DateTime Cadastro { get; set; }
		public DateTime Atualizacao { get; set; }
		/// <summary>
		/// 65535 (ushort.MaxValue) is the "unlimited" marker written by BuscarCliente and Validar.
		/// </summary>
		public bool TerminaisIlimitados { get => QtdTerminais == 65535; }
		public List<Terminais> UUIDs { get; set; }
		public OutrosDados OutrasInformacoes { get; set; }
		public override string ToString()
		{
			return $"{CPFCNPJ} - {Razao}";
		}
	}

	/// <summary>
	/// Classe de armazanemto dos terminais de uso.
	/// </summary>
	public class Terminais
	{
		public string UUID { get; set; }
		public string APP { get; set; }
		public override string ToString()
		{
			return $"{UUID}|{APP}";
		}
	}

	public class OutrosDados
	{
		/// <summary>
		/// Nome da Aplicação - Para controle
		/// </summary>
		public string Assembly { get; set; }
		public string ConexaoLocal { get; set; }
	}
}
