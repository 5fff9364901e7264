using System;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Headers;

namespace SynoZa
{
    public partial class FormMain : Form
    {
        // --- Fonction de connexion au périphérique Bluetooth ---
        private async Task<bool> ConnexionLBS(int generation, DeviceInformation cible)
        {
            if (cible == null) return false;

            BluetoothLEDevice device;

            try
            {
                device = await BluetoothLEDevice.FromIdAsync(cible.Id);

                // A newer connection attempt may have started during the await; if the generation
                // moved on, this attempt is abandoned so it cannot overwrite the newer one.
                if (ConnectedGeneration != generation)
                    return false;
            }
            catch
            {
                return false;
            }

            if (device == null)
            {
                return false;
            }

            bool connected = false;

            try
            {
                // Uncached forces a fresh query of the device instead of a possibly stale service
                // list from the Windows cache.
                var result = await device.GetGattServicesAsync(BluetoothCacheMode.Uncached);

                if (ConnectedGeneration != generation)
                    return false;

                if (result.Status != GattCommunicationStatus.Success)
                {
                    return false;
                }

                foreach (GattDeviceService service in result.Services)
                {
                    var characteristicsResult = await service.GetCharacteristicsAsync(BluetoothCacheMode.Uncached);

                    if (ConnectedGeneration != generation)
                        return false;

                    if (characteristicsResult.Status != GattCommunicationStatus.Success)
                    {
                        // A service whose characteristics cannot be read is skipped so the search
                        // continues in the remaining services.
                        continue;
                    }

                    foreach (GattCharacteristic c in characteristicsResult.Characteristics)
                    {
                        // Only the characteristic with this UUID is used; the first match ends the
                        // search, whether it succeeds or fails.
                        if (c.Uuid.ToString() == "0000ffe1-0000-1000-8000-00805f9b34fb")
                        {
                            var accessStatus = await device.RequestAccessAsync();

                            if (ConnectedGeneration != generation)
                                return false;

                            if (accessStatus != DeviceAccessStatus.Allowed)
                            {
                                return false;
                            }

                            // Lance la lecture initiale des compteurs en arrière-plan
                            _ = ReadInitialCountersAsync(c);

                            var status2 = await c.WriteClientCharacteristicConfigurationDescriptorAsync(
                                GattClientCharacteristicConfigurationDescriptorValue.Notify);

                            if (ConnectedGeneration != generation)
                                return false;

                            if (status2 != GattCommunicationStatus.Success)
                            {
                                return false;
                            }

                            var properties = c.CharacteristicProperties;

                            if (properties.HasFlag(GattCharacteristicProperties.Notify) == false)
                            {
                                return false;
                            }

                            // Attached only after notifications are enabled and the Notify
                            // property is confirmed.
                            c.ValueChanged += ValueChanged_CallBack;

                            connected = true;
                            return true;
                        }
                    }
                }
            }
            catch
            {
                // Any exception during discovery or subscription reports failure; the finally
                // block still disposes the device.
                return false;
            }
            finally
            {
                // The device is kept only once the handler is attached; every failed or abandoned
                // path releases it here.
                if (!connected)
                    device.Dispose();
            }

            // Reached when no service exposes the expected characteristic.
            return false;
        }
    }
}
