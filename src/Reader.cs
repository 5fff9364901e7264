using System;
using System.Collections.Generic;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using System.Windows.Forms;

using System.Runtime.InteropServices;

namespace SynoZa
{
	/// <summary>
	/// Buffer is marshalled as 517 bytes, the same limit as ReassembleurCcid.TailleMaxTrame.
	/// </summary>
	public delegate void CallbackDelegate([In, Out, MarshalAs(UnmanagedType.LPArray, SizeConst = ReassembleurCcid.TailleMaxTrame)]byte[] buffer, int size);
	
	public class Reader
	{
		public DeviceInformation deviceInformation = null;
		public ReaderConnection readerConnection = new ReaderConnection();
		public ReaderInformation readerInformation = new ReaderInformation();

		// Flux de trames de chaque protocole : un par protocole pour qu'un
		// chaînage interrompu par l'autre n'en corrompe jamais un en cours.
		// Instance par lecteur, pas statique.
		public readonly ReassembleurCcid ReassemblageCV = new ReassembleurCcid("CV");
		public readonly ReassembleurCcid ReassemblageCPS = new ReassembleurCcid("CPS");
	}

	public class ReaderInformation
    {
		public string DeviceId;
		public string NomLecteur;
		public string NumeroModele;
		public string NumeroSerie;
		public string VersionFirmware;
		public string VersionSoftware;
		public string VersionHardware;
		public string NomFabricant;
		public string Mode;
		public string PortQRCODE;

		// Version majeure : chiffres en tête de VersionHardware/VersionSoftware,
		// 0 s'il n'y en a pas.
		public int VersionHardwareMajeure
		{
			get { return VersionMajeure(VersionHardware); }
		}

		public int VersionSoftwareMajeure
		{
			get { return VersionMajeure(VersionSoftware); }
		}

		/// <summary>
		/// Takes only leading decimal digits: "12.3" gives 12, "v2" gives 0; null or empty also
		/// gives 0.
		/// </summary>
		private static int VersionMajeure(string version)
		{
			if (string.IsNullOrEmpty(version))
			{
				return 0;
			}
			int resultat = 0;
			bool trouve = false;
			foreach (char c in version)
			{
				if (c < '0' || c > '9')
				{
					break;
				}
				// No overflow check; a very long digit run wraps without an exception.
				resultat = resultat * 10 + (c - '0');
				trouve = true;
			}
			return trouve ? resultat : 0;
		}
	}

	public class ReaderConnection
	{
		public BluetoothLEDevice bluetoothLEDevice = null;

		public IReadOnlyList<GattDeviceService> bluetoothLEService = null;

		public GattCharacteristic OTA_ctrl = null;
		public GattCharacteristic OTA_data = null;
		public GattCharacteristic CV_data_tx = null;
		public GattCharacteristic CV_data_rx = null;
		public GattCharacteristic CV_data_it = null;
		public GattCharacteristic CPS_data_tx = null;
		public GattCharacteristic CPS_data_rx = null;
		public GattCharacteristic CPS_data_it = null;
		public GattCharacteristic QRC_data_rx = null;
		public GattCharacteristic BatteryLevel = null;
		public GattCharacteristic Settings_BBF0 = null;
		public GattCharacteristic BatteryLevelStatus = null;

		// Instants des dernières notifications BLE reçues (CV et CPS), pour
		// diagnostic d'inactivité.
		public DateTime DerniereNotifCV = DateTime.MinValue;
		public DateTime DerniereNotifCPS = DateTime.MinValue;

		// Libere la connexion GATT cote PC : oublie les caracteristiques puis
		// libere les services et le device BLE. Les Dispose() tolerent un objet
		// deja libere.
		public void DisconnectLocal()
		{
			// Characteristics are cleared before their services are disposed, so nothing is left
			// pointing into a released service.
			CV_data_tx = null;
			CV_data_rx = null;
			CV_data_it = null;
			CPS_data_tx = null;
			CPS_data_rx = null;
			CPS_data_it = null;
			QRC_data_rx = null;
			BatteryLevel = null;
			Settings_BBF0 = null;
			BatteryLevelStatus = null;
			// DSCOTA
			OTA_ctrl = null;
			OTA_data = null;

			if (bluetoothLEService != null)
			{
				foreach (GattDeviceService service in bluetoothLEService)
				{
					// Each dispose is guarded on its own so one failure does not stop the other
					// services or the device from being released.
					try { service.Dispose(); }
					catch { /* ignore si deja libere */ }
				}
				bluetoothLEService = null;
			}
			if (bluetoothLEDevice != null)
			{
				try { bluetoothLEDevice.Dispose(); }
				catch { /* idem */ }
				bluetoothLEDevice = null;
			}
		}
	}
}
