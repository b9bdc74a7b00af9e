/*
 * Carries the outcome of a client lookup. Falhou means the server was unreachable or SQL failed,
 * ClienteNaoEncontrado means the query ran but found no client, and Ok means a client was loaded.
 */
namespace InfoContratos
{
	/// <summary>
	/// Resposta ao programa que está chamando a aplicação
	/// </summary>
	public class Retorno
	{
		public bool IPServidorOk { get; set; }
		public bool ErroSQL { get; set; }
		public bool LimiteAtingido { get; set; }
		public string Mensagem { get; set; }
		public Clientes Cliente { get; set; }
		public string UUIDLocal { get; set; }

		public bool ClienteNaoEncontrado { get => IPServidorOk && !ErroSQL && Cliente == null; }
		public bool Falhou { get => !IPServidorOk || ErroSQL; }
		public bool Ok { get => IPServidorOk && !ErroSQL && Cliente != null; }
	}
}
