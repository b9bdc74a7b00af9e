using System;
using System.Collections.Generic;
using System.Linq;

namespace InfoContratos
{
	//Verifica para o cliente informar a resposta dobre acesso
	public class Validar
	{
		private Retorno Resp { get; set; } = new Retorno();
		public Retorno Return { get => Resp; }

		public void BuscarInfoContrato(Clientes empresa)
		{
			try
			{
				// When the client is found, BuscarCliente fills and returns the same empresa
				// object, so Resp.Cliente and empresa are one instance.
				Resp = DAL.BuscarCliente(empresa);

				Resp.UUIDLocal = Util.UUIDPlacaMae;

				//Parte que grava os dados rápido
				if (Resp.Cliente != null)
				{
					//Caso não exista a identificação do terminal, tenta gravar um novo terminal
					if (Resp.Cliente.UUIDs?.Where(x => x.UUID == Resp.UUIDLocal && x.APP == empresa.OutrasInformacoes.Assembly)?.Any() != true)
					{
						//Caso exista espaço na sua licença grave o terminal
						if (Resp.Cliente.QtdTerminais > Resp.Cliente.QtdTerminaisRegistrados)
						{
							//Para Fins de responstividade faz isso local
							var term = new Terminais { UUID = Resp.UUIDLocal, APP = empresa.OutrasInformacoes.Assembly };
							// Because of that shared instance, adding here also raises
							// Resp.Cliente.QtdTerminaisRegistrados.
							if (empresa.UUIDs == null)
								empresa.UUIDs = new List<Terminais>();
							empresa.UUIDs.Add(term);

							DAL.GravarTerminal(empresa, term);
						}

						//Caso contrário informa que a licença atingiu o limite de terminais em uso
						else
						{
							// Cliente stays set, so Ok is still true. Callers must check
							// LimiteAtingido.
							Resp.LimiteAtingido = true;
							Resp.Mensagem = "Quantidade de terminais atingida!";

							return;
						}
					}
				}

				//Aqui cadastra o cliente caso o mesmo não exista
				//Prestar bastante atenção para evitar exceções de contratos invalidos
				else
				{
					// Cliente is also null after a failure. Registering only on a confirmed
					// not-found avoids creating clients when the server or query failed.
					if (Resp.ClienteNaoEncontrado)
					{
						Resp.Cliente = empresa;
						// New clients start unlimited, so GravarCliente skips the local TabelaUUID
						// copy.
						Resp.Cliente.QtdTerminais = 65535;
						// APP is left null so GravarCliente substitutes
						// OutrasInformacoes.Assembly.
						Resp.Cliente.UUIDs = new List<Terminais>() { new Terminais() { UUID = Resp.UUIDLocal } };
						DAL.GravarCliente(Resp.Cliente);

						//Parte Acima faz o processo de uma forma síncrona
					}
				}
			}
			catch (Exception ex)
			{
				// Only Mensagem changes here. The flags keep the values from the last response.
				Resp.Mensagem = ex.Message;
			}
		}
	}
}
