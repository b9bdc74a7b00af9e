using System;
using System.Management;
using System.Net.NetworkInformation;
using System.Text;
using System.Security.Cryptography;
using System.Linq;

namespace InfoContratos
{
	public static class Maquina
	{
		// Função para obter o endereço MAC de uma interface de rede
		private static string GetMacAddress()
		{
			// The first interface that is up and not loopback wins, in enumeration order. The
			// result can change when interfaces go up or down.
			foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
			{
				if (networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
					networkInterface.OperationalStatus == OperationalStatus.Up)
				{
					return networkInterface.GetPhysicalAddress().ToString();
				}
			}

			return string.Empty;
		}

		// Função para obter o número de série do HD usando WMI
		private static string GetDiskSerialNumber()
		{
			string serialNumber = string.Empty;

			ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");

			foreach (ManagementObject drive in searcher.Get())
			{
				// A missing serial gives null, which turns into an empty segment in the combined
				// string.
				serialNumber = drive["SerialNumber"]?.ToString().Trim();
				break; // Pegamos o primeiro HD encontrado
			}

			return serialNumber;
		}

		// Função para obter o número de série da placa-mãe usando WMI
		private static string GetMotherboardId()
		{
			string serialNumber = string.Empty;

			ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_BaseBoard");

			foreach (ManagementObject board in searcher.Get())
			{
				serialNumber = board["SerialNumber"]?.ToString().Trim();
				break; // Pegamos a primeira placa-mãe encontrada
			}

			return serialNumber;
		}

		// Função para obter o número de série do processador usando WMI
		private static string GetProcessorId()
		{
			string processorId = string.Empty;

			ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Processor");

			foreach (ManagementObject cpu in searcher.Get())
			{
				processorId = cpu["ProcessorId"]?.ToString().Trim();
				break; // Pegamos o primeiro processador encontrado
			}

			return processorId;
		}

		// Função para gerar um hash SHA256 a partir de uma string
		private static string ComputeSha256Hash(string rawData)
		{
			using (SHA256 sha256 = SHA256.Create())
			{
				// The digest is 32 bytes, so the result is 64 lowercase hex characters.
				byte[] bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(rawData));
				StringBuilder builder = new StringBuilder();
				for (int i = 0; i < bytes.Length; i++)
				{
					builder.Append(bytes[i].ToString("x2"));
				}
				return builder.ToString();
			}
		}

		// Função principal para obter um identificador exclusivo do computador
		public static string GetUniqueComputerId()
		{
			string macAddress = GetMacAddress();
			string diskSerialNumber = GetDiskSerialNumber();
			string motherboardId = GetMotherboardId();
			string processorId = GetProcessorId();

			// Combina todos os identificadores
			string combinedData = $"{macAddress}-{diskSerialNumber}-{motherboardId}-{processorId}";

			// Gera um identificador único usando SHA256
			string uniqueId = ComputeSha256Hash(combinedData);

			return uniqueId;
		}
	}
}
