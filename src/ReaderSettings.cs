using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Security.Cryptography;

namespace SynoZa
{
    // Réglages persistés par le capteur via la caractéristique BBF0
    // (5 octets en little-endian) :
    //   octets 0-3 : délai de gestion de la carte en secondes
    //   octet  4   : bascule USB, 1 = activée, 0 = désactivée
    internal class ReaderSettings
    {
        public const uint DelaiMaxSecondes = 24 * 3600;

        public uint DelaiSecondes;
        public bool BasculeUsb;

        public static async Task<ReaderSettings> LireAsync(GattCharacteristic bbf0)
        {
            if (bbf0 == null)
            {
                return null;
            }

            GattReadResult resultat = await bbf0.ReadValueAsync(Windows.Devices.Bluetooth.BluetoothCacheMode.Uncached);
            if (resultat.Status != GattCommunicationStatus.Success)
            {
                return null;
            }

            CryptographicBuffer.CopyToByteArray(resultat.Value, out byte[] octets);
            return Decoder(octets);
        }

        private static ReaderSettings Decoder(byte[] data)
        {
            // Anything other than exactly 5 bytes is treated as unreadable and gives null, as do
            // an over-range delay and a bad USB byte.
            if (data == null || data.Length != 5)
            {
                return null;
            }

            // Little-endian seconds; for example 80 51 01 00 gives 86400, the largest value
            // accepted.
            uint delai = (uint)data[0] | ((uint)data[1] << 8) | ((uint)data[2] << 16) | ((uint)data[3] << 24);
            if (delai > DelaiMaxSecondes)
            {
                return null;
            }

            // L'octet d'état est 0x00 (désactivé) ou 0x01 (activé) ; toute
            // autre valeur est rejetée.
            if (data[4] != 0x00 && data[4] != 0x01)
            {
                return null;
            }

            return new ReaderSettings { DelaiSecondes = delai, BasculeUsb = data[4] == 0x01 };
        }

        // delaiSecondes : nouveau delai (au plus 86400 s) ; basculeUsb : null pour
        // conserver le reglage courant. Apres l'ecriture, on relit la
        // caracteristique ; resultat = relecture egale a ce qui a ete envoye.
        public static async Task<bool> EcrireAsync(GattCharacteristic bbf0, uint delaiSecondes, bool? basculeUsb)
        {
            if (bbf0 == null || delaiSecondes > DelaiMaxSecondes)
            {
                return false;
            }

            // Reads the current value first, so a null basculeUsb keeps the USB setting the reader
            // actually holds.
            ReaderSettings courant = await LireAsync(bbf0);
            if (courant == null)
            {
                return false;
            }

            bool usb = basculeUsb ?? courant.BasculeUsb;
            // Same layout as Decoder: four little-endian delay bytes then the USB byte, so the
            // check read can compare field by field.
            byte[] data = new byte[] {
                (byte)(delaiSecondes & 0xFF),
                (byte)((delaiSecondes >> 8) & 0xFF),
                (byte)((delaiSecondes >> 16) & 0xFF),
                (byte)((delaiSecondes >> 24) & 0xFF),
                usb ? (byte)0x01 : (byte)0x00 };

            GattCommunicationStatus ecriture = await bbf0.WriteValueAsync(data.AsBuffer(), GattWriteOption.WriteWithResponse);
            if (ecriture != GattCommunicationStatus.Success)
            {
                return false;
            }

            // Pause avant la lecture de contrôle.
            await Task.Delay(200);

            ReaderSettings relu = await LireAsync(bbf0);
            // Success needs the write to be acknowledged and the read-back to match both fields; a
            // failed or differing read gives false.
            return relu != null && relu.DelaiSecondes == delaiSecondes && relu.BasculeUsb == usb;
        }

        public static async Task<bool> EcrireBasculeUsbAsync(GattCharacteristic bbf0, bool basculeUsb)
        {
            // Reads the current delay so only the USB byte changes; EcrireAsync then reads a
            // second time before writing.
            ReaderSettings courant = await LireAsync(bbf0);
            if (courant == null)
            {
                return false;
            }

            return await EcrireAsync(bbf0, courant.DelaiSecondes, basculeUsb);
        }
    }
}
