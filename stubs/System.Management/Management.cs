// Substituto do WMI do Windows (System.Management) para Linux, que não o tem.
// Só o que Maquina chama: responde a classe de "SELECT * FROM <classe>" com o arquivo do Linux
// que guarda o mesmo dado; onde não há arquivo (e para Win32_Processor) não devolve objeto.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
	public class ManagementObjectSearcher
	{
		private readonly string Classe;

		public ManagementObjectSearcher(string query)
		{
			// Only the last word of the query is used, so a WHERE clause or column list is
			// ignored, unlike WMI.
			Classe = query.Split(' ', StringSplitOptions.RemoveEmptyEntries).Last();
		}

		public List<ManagementObject> Get()
		{
			string serial = null;
			if (Classe == "Win32_BaseBoard")
				serial = Ler("/sys/class/dmi/id/board_serial");
			else if (Classe == "Win32_DiskDrive" && Directory.Exists("/sys/block"))
				serial = Directory.GetDirectories("/sys/block").OrderBy(x => x)
					.Select(disco => Ler(Path.Combine(disco, "serial")) ?? Ler(Path.Combine(disco, "device", "serial")))
					.FirstOrDefault(x => x != null);

			var objetos = new List<ManagementObject>();
			if (serial != null)
				objetos.Add(new ManagementObject(new Dictionary<string, object> { ["SerialNumber"] = serial }));
			return objetos;
		}

		private static string Ler(string arquivo)
		{
			try { return File.Exists(arquivo) ? File.ReadAllText(arquivo) : null; }
			catch (UnauthorizedAccessException) { return null; }
		}
	}

	public class ManagementObject
	{
		private readonly Dictionary<string, object> Propriedades;

		public ManagementObject(Dictionary<string, object> propriedades)
		{
			Propriedades = propriedades;
		}

		public object this[string propertyName] { get => Propriedades.TryGetValue(propertyName, out var valor) ? valor : null; }
	}
}
