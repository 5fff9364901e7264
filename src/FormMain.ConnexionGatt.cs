/*
 * Connects to one Bluetooth LE reader and builds its GATT session inside FormMain. ConnectAsync
 * resolves the device, stores its id in the settings, refuses readers that Windows has not paired,
 * then walks the uncached services. Device-information strings are read and persisted, battery,
 * OTA and COM characteristics are kept on reader.readerConnection, and the COM receive channels
 * get notification or indication handlers. A session missing any of the six CV or CPS channels, or
 * an exception during discovery, is released and followed by a growing wait before false is
 * returned. The generation number lets a connection that was replaced meanwhile be dropped instead
 * of attached.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Security.Cryptography;

namespace SynoZa
{
    partial class FormMain
        {
        /// <summary>
        /// Returns true only when the device was obtained, is paired, exposes all six CV and CPS
        /// COM characteristics, and its generation was not abandoned; every other path returns
        /// false. The generation argument is checked through ConnexionAAbandonner right after the
        /// device is obtained and again just before it is attached. It is also captured by the
        /// battery-status handler and handed to AttendreSaufAbandon for the recovery waits.
        /// </summary>
        private async Task<bool> ConnectAsync(DeviceInformation cible, int generation)
            {
            Console.WriteLine("[SERV] ConnectAsync (Start)");

            // Reset at the start of every attempt, before any await; it is set to -1 again once
            // the battery level status subscription succeeds.
            LecteurWired = -1;

            // Declared outside the first try so that the pairing test, the recovery catch and the
            // final attach all work on the same instance.
            BluetoothLEDevice bleDevice = null;
            // Only one HResult is caught for this block, and it returns false with no recovery
            // wait and no counter change. Any other exception from FromIdAsync or from the
            // settings save is not handled in this method and reaches the caller.
            try
                {
                // A null result ends the attempt at once, with nothing to dispose, no wait and no
                // counter change.
                bleDevice = await BluetoothLEDevice.FromIdAsync(cible.Id);
                if (bleDevice == null)
                    return false;

                // Défausse d'une connexion abandonnée pendant l'obtention
                if (ConnexionAAbandonner(generation))
                    {
                    // The device was resolved, but ConnexionAAbandonner reports this generation as
                    // abandoned, so the device is released instead of stored; the Dispose is
                    // wrapped so that a failure there does not replace the false result with an
                    // exception.
                    try { bleDevice.Dispose(); } catch { }
                    return false;
                    }
                // A target different from the stored DeviceId means the state kept for the
                // previous reader no longer applies: ProposerModeUsb is set, DernierWiredConnu
                // goes back to -1 and BranchementAEvaluer is cleared. When the ids match, none of
                // these values change.
                if (Properties.Settings.Default.DeviceId != cible.Id)
                    {
                    // Autre lecteur que celui mémorisé : identité périmée
                    Properties.Settings.Default.ProposerModeUsb = true;
                    DernierWiredConnu = -1;
                    // Cleared with Interlocked.Exchange, which is an atomic write with a full
                    // memory barrier, rather than with a plain assignment.
                    Interlocked.Exchange(ref BranchementAEvaluer, 0);
                    }
                // The id is stored and saved on every attempt, whether or not it matched. This
                // happens before the pairing check, so an unpaired reader is still written to the
                // settings at this point.
                Properties.Settings.Default.DeviceId = cible.Id;
                Properties.Settings.Default.Save();
                }
            catch (Exception ex) when (ex.HResult == unchecked((int)0x800710DF))
                {
                // Lecteur indisponible
                return false;
                }

            // Everything from the pairing test through service discovery runs under one catch,
            // which counts ExceptionsConnexion and applies the recovery wait. bleDevice is
            // non-null here, because the null case has already returned.
            try
                {
                // La couche GATT n'initie aucune transaction sur un appareil
                // non appaire : "appareil deja connu" ne vaut pas appairage.
                if (!bleDevice.DeviceInformation.Pairing.IsPaired)
                    {
                    // Refusal is final for this attempt: there is no recovery wait and no counter
                    // update, unlike the incomplete-session path.
                    TraceLog.Ligne("Connexion a " + bleDevice.Name + " refusee : lecteur non appaire dans Windows");
                    try { bleDevice.Dispose(); } catch { }
                    // After the device is disposed, OublierLecteur runs and
                    // reader.deviceInformation is cleared before false is returned.
                    OublierLecteur();
                    reader.deviceInformation = null;
                    return false;
                    }

                // getgattservices in the device
                GattDeviceServicesResult result = await bleDevice.GetGattServicesAsync(BluetoothCacheMode.Uncached);
                // Services were queried with BluetoothCacheMode.Uncached, so the list comes from
                // the device rather than from the Windows cache. Any status other than Success
                // goes to the else branch, which disposes the device and returns false without a
                // wait.
                if (result.Status == GattCommunicationStatus.Success)
                    {
                    // The advertised name goes into readerInformation and then into the settings.
                    // In this method it is saved only by the save that follows the
                    // device-information reads, and only when that service's characteristics were
                    // obtained.
                    reader.readerInformation.NomLecteur = bleDevice.Name;
                    try { Properties.Settings.Default.NomLecteur = reader.readerInformation.NomLecteur; } catch { }
                    // Counts successful descriptor writes on the COM receive channels. A channel
                    // that supports both Notify and Indicate can add two, so with five subscribing
                    // channels the count ranges from 0 to 10. It only feeds the trace line and
                    // never decides success.
                    int ComSubscriptions = 0;

                    // The full service list returned by the device is kept on readerConnection,
                    // and the loop then walks that same list.
                    reader.readerConnection.bluetoothLEService = result.Services;
                    foreach (var service in reader.readerConnection.bluetoothLEService)
                        {
                        // Declared inside the loop, so each service starts with null. A service
                        // whose access or characteristic query fails is skipped rather than
                        // reusing the previous service's list.
                        IReadOnlyList<GattCharacteristic> characteristics = null;
                        // Services are matched on the short id that ConvertUuidToShortId returns;
                        // services with any other id fall through the switch untouched.
                        switch (ConvertUuidToShortId(service.Uuid))
                            {
                            // Device information Service
                            case 0x180A:
                                {
                                // This try covers only the access request and the characteristic
                                // query, and its failures are logged and leave characteristics
                                // null. The reads below sit outside it, so a failed read goes to
                                // the outer catch and ends the whole attempt.
                                try
                                    {
                                    // RequestAccessAsync can report a status other than Allowed
                                    // without throwing, so both that status and an exception are
                                    // handled.
                                    var accessStatus = await service.RequestAccessAsync();
                                    if (accessStatus == DeviceAccessStatus.Allowed)
                                        {
                                        var characteristicsResult = await service.GetCharacteristicsAsync(BluetoothCacheMode.Uncached);
                                        if (characteristicsResult.Status == GattCommunicationStatus.Success)
                                            characteristics = characteristicsResult.Characteristics;
                                        else
                                            Console.WriteLine("[SERV] Impossible d'accéder aux services");
                                        }
                                    else
                                        {
                                        Console.WriteLine("[SERV] Impossible d'accéder aux services");
                                        }
                                    }
                                catch
                                    {
                                    Console.WriteLine("[SERV] Accés aux services réfusé");
                                    }
                                if (characteristics != null)
                                    {
                                    // Characteristics are matched by short id, as services are.
                                    // Each string below is read uncached, decoded as UTF-8 and
                                    // stored both in readerInformation and in the settings.
                                    foreach (var characteristic in characteristics)
                                        {
                                        switch (ConvertUuidToShortId(characteristic.Uuid))
                                            {
                                            case 0x2A24:
                                                {
                                                // A read that does not return Success throws. The
                                                // exception bypasses the access try above and lands
                                                // in the outer catch, which counts it in
                                                // ExceptionsConnexion and applies the recovery wait.
                                                GattReadResult lecture = await characteristic.ReadValueAsync(BluetoothCacheMode.Uncached);
                                                if (lecture.Status != GattCommunicationStatus.Success)
                                                    throw new Exception("Echec de lecture du numéro de modele");
                                                // CopyToByteArray turns the WinRT IBuffer returned
                                                // by the read into a byte array for Encoding.UTF8.
                                                CryptographicBuffer.CopyToByteArray(lecture.Value, out byte[] donnees);
                                                reader.readerInformation.NumeroModele = Encoding.UTF8.GetString(donnees);
                                                // Each settings assignment has its own empty catch,
                                                // so a settings failure never stops the reads; the
                                                // value in readerInformation is already set by then.
                                                try { Properties.Settings.Default.NumeroModele = reader.readerInformation.NumeroModele; } catch { }
                                                Console.WriteLine("[SERV] NumeroModele: Success");
                                                }
                                            break;
                                            // The serial number follows the same read, decode and
                                            // store steps as the model number, and a failed read
                                            // likewise aborts the attempt.
                                            case 0x2A25:
                                                {
                                                GattReadResult lecture = await characteristic.ReadValueAsync(BluetoothCacheMode.Uncached);
                                                if (lecture.Status != GattCommunicationStatus.Success)
                                                    throw new Exception("Echec de lecture du numéro de série");
                                                CryptographicBuffer.CopyToByteArray(lecture.Value, out byte[] donnees);
                                                reader.readerInformation.NumeroSerie = Encoding.UTF8.GetString(donnees);
                                                try { Properties.Settings.Default.NumeroSerie = reader.readerInformation.NumeroSerie; } catch { }
                                                Console.WriteLine("[SERV] NumeroSerie: Success");
                                                }
                                            break;
                                            case 0x2A26:
                                                {
                                                GattReadResult lecture = await characteristic.ReadValueAsync(BluetoothCacheMode.Uncached);
                                                if (lecture.Status != GattCommunicationStatus.Success)
                                                    throw new Exception("Echec de lecture de la version du firmware");
                                                CryptographicBuffer.CopyToByteArray(lecture.Value, out byte[] donnees);
                                                // The text is parsed with the invariant culture, so
                                                // '.' is the decimal separator whatever the Windows
                                                // locale, then reformatted with two decimals: "1.5"
                                                // becomes "1.50" and "2" becomes "2.00". Text that
                                                // is not a number makes float.Parse throw, which the
                                                // outer catch treats like any other connection
                                                // exception.
                                                float version = float.Parse(Encoding.UTF8.GetString(donnees), CultureInfo.InvariantCulture.NumberFormat);
                                                reader.readerInformation.VersionFirmware = version.ToString("0.00", CultureInfo.InvariantCulture.NumberFormat);
                                                try { Properties.Settings.Default.VersionFirmware = reader.readerInformation.VersionFirmware; } catch { }
                                                Console.WriteLine("[SERV] VersionFirmware: Success");
                                                }
                                            break;
                                            case 0x2A27:
                                                {
                                                GattReadResult lecture = await characteristic.ReadValueAsync(BluetoothCacheMode.Uncached);
                                                if (lecture.Status != GattCommunicationStatus.Success)
                                                    throw new Exception("Echec de lecture de la version hardware");
                                                CryptographicBuffer.CopyToByteArray(lecture.Value, out byte[] donnees);
                                                // Uses the same parse and two-decimal format as the
                                                // firmware version, so a hardware text of "3" is
                                                // stored as "3.00".
                                                float version = float.Parse(Encoding.UTF8.GetString(donnees), CultureInfo.InvariantCulture.NumberFormat);
                                                reader.readerInformation.VersionHardware = version.ToString("0.00", CultureInfo.InvariantCulture.NumberFormat);
                                                try { Properties.Settings.Default.VersionHardware = reader.readerInformation.VersionHardware; } catch { }
                                                Console.WriteLine("[SERV] VersionHardware: Success");
                                                }
                                            break;
                                            case 0x2A28:
                                                {
                                                GattReadResult lecture = await characteristic.ReadValueAsync(BluetoothCacheMode.Uncached);
                                                if (lecture.Status != GattCommunicationStatus.Success)
                                                    throw new Exception("Echec de lecture de la version software");
                                                CryptographicBuffer.CopyToByteArray(lecture.Value, out byte[] donnees);
                                                // The software version also goes through
                                                // float.Parse, so non-numeric text here aborts the
                                                // attempt just as a failed read does.
                                                float version = float.Parse(Encoding.UTF8.GetString(donnees), CultureInfo.InvariantCulture.NumberFormat);
                                                reader.readerInformation.VersionSoftware = version.ToString("0.00", CultureInfo.InvariantCulture.NumberFormat);
                                                try { Properties.Settings.Default.VersionSoftware = reader.readerInformation.VersionSoftware; } catch { }
                                                Console.WriteLine("[SERV] VersionSoftware: Success");
                                                }
                                            break;
                                            case 0x2A29:
                                                {
                                                GattReadResult lecture = await characteristic.ReadValueAsync(BluetoothCacheMode.Uncached);
                                                if (lecture.Status != GattCommunicationStatus.Success)
                                                    throw new Exception("Echec de lecture du fabricant");
                                                CryptographicBuffer.CopyToByteArray(lecture.Value, out byte[] donnees);
                                                // The manufacturer is stored as read, with no
                                                // numeric parsing, like the model and serial
                                                // strings.
                                                reader.readerInformation.NomFabricant = Encoding.UTF8.GetString(donnees);
                                                try { Properties.Settings.Default.NomFabricant = reader.readerInformation.NomFabricant; } catch { }
                                                Console.WriteLine("[SERV] NomFabricant: Success");
                                                }
                                            break;
                                            }
                                        }
                                    // One save after the loop persists every device-information
                                    // value, along with the reader name set earlier; its failures
                                    // are swallowed.
                                    try { Properties.Settings.Default.Save(); } catch { }
                                    }
                                }
                            break;
                            // Battery Service
                            case 0x180F:
                                {
                                // Uses the same access pattern as the device information service,
                                // with battery-specific messages. A failure leaves characteristics
                                // null and skips both battery characteristics.
                                try
                                    {
                                    var accessStatus = await service.RequestAccessAsync();
                                    if (accessStatus == DeviceAccessStatus.Allowed)
                                        {
                                        var characteristicsResult = await service.GetCharacteristicsAsync(BluetoothCacheMode.Uncached);
                                        if (characteristicsResult.Status == GattCommunicationStatus.Success)
                                            characteristics = characteristicsResult.Characteristics;
                                        else
                                            Console.WriteLine("[SERV] Impossible d'accéder aux services Battery");
                                        }
                                    else
                                        {
                                        Console.WriteLine("[SERV] Impossible d'accéder aux services Battery");
                                        }
                                    }
                                catch
                                    {
                                    Console.WriteLine("[SERV] Accés aux services Battery réfusé");
                                    }
                                if (characteristics != null)
                                    {
                                    foreach (var characteristic in characteristics)
                                        {
                                        switch (ConvertUuidToShortId(characteristic.Uuid))
                                            {
                                            case 0x2A19:
                                                {
                                                Console.Write("[SERV] Battery level: ");
                                                // The battery level characteristic is stored
                                                // whatever its properties; the property checks only
                                                // add words to the console line.
                                                reader.readerConnection.BatteryLevel = characteristic;
                                                if (characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Read))
                                                    {
                                                    Console.Write(" Read");
                                                    }
                                                if (characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.WriteWithoutResponse))
                                                    {
                                                    Console.Write(" WriteWithoutResponse");
                                                    }
                                                if (characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify))
                                                    {
                                                    Console.Write(" Notify");
                                                    // The Notify descriptor write is awaited, but its
                                                    // status is not checked and no ValueChanged handler
                                                    // is attached here. This await is outside any inner
                                                    // try, so if it throws, the whole attempt goes to
                                                    // the outer catch.
                                                    await reader.readerConnection.BatteryLevel.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
                                                    }
                                                Console.WriteLine(" Success");
                                                }
                                            break;
                                            case 0x2BED:
                                                {
                                                Console.Write("[SERV] Battery level status: ");
                                                // Unlike the battery level, this block has its own
                                                // catch: any failure with the battery level status
                                                // characteristic is logged as ignored, and the
                                                // connection continues.
                                                try
                                                    {
                                                    reader.readerConnection.BatteryLevelStatus = characteristic;
                                                    if (characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify))
                                                        {
                                                        var resultStatus = await characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
                                                        if (resultStatus == GattCommunicationStatus.Success)
                                                            {
                                                            // Set back to -1 only when status notifications were
                                                            // enabled; this is the same value given at the start
                                                            // of the attempt.
                                                            LecteurWired = -1;
                                                            // The generation is copied into a local that the
                                                            // lambda captures. Each notification first asks
                                                            // ConnexionAAbandonner about that generation and is
                                                            // dropped when it reports true, so this handler
                                                            // stops forwarding once its generation is abandoned.
                                                            int generationAbonnement = generation;
                                                            characteristic.ValueChanged += (sender, args) =>
                                                                {
                                                                if (!ConnexionAAbandonner(generationAbonnement))
                                                                    OnBatteryLevelStatusChanged(generationAbonnement, args);
                                                                };
                                                            }
                                                        }
                                                    Console.WriteLine(" Success");
                                                    }
                                                catch
                                                    {
                                                    Console.WriteLine(" ECHEC (ignore)");
                                                    }
                                                }
                                            break;
                                            }
                                        }
                                    }
                                }
                            break;
                            // OTA Service
                            case 0xBCEA:
                                {
                                // Uses the same access pattern again. The OTA characteristics
                                // found are only stored on readerConnection, with no descriptor
                                // write and no handler.
                                try
                                    {
                                    var accessStatus = await service.RequestAccessAsync();
                                    if (accessStatus == DeviceAccessStatus.Allowed)
                                        {
                                        var characteristicsResult = await service.GetCharacteristicsAsync(BluetoothCacheMode.Uncached);
                                        if (characteristicsResult.Status == GattCommunicationStatus.Success)
                                            characteristics = characteristicsResult.Characteristics;
                                        else
                                            Console.WriteLine("[SERV] Impossible d'accéder aux services OTA");
                                        }
                                    else
                                        {
                                        Console.WriteLine("[SERV] Impossible d'accéder aux services OTA");
                                        }
                                    }
                                catch
                                    {
                                    Console.WriteLine("[SERV] Accés aux services OTA réfusé");
                                    }
                                if (characteristics != null)
                                    {
                                    foreach (var characteristic in characteristics)
                                        {
                                        switch (ConvertUuidToShortId(characteristic.Uuid))
                                            {
                                            // OTA_ctrl and OTA_data are not part of the
                                            // completeness check below, so a session can succeed
                                            // without them.
                                            case 0xBCEB:
                                                {
                                                Console.WriteLine("[SERV] OTA Ctrl: Success");
                                                reader.readerConnection.OTA_ctrl = characteristic;
                                                }
                                            break;

                                            case 0xBCEC:
                                                {
                                                Console.WriteLine("[SERV] OTA Data: Success");
                                                reader.readerConnection.OTA_data = characteristic;
                                                }
                                            break;
                                            }
                                        }
                                    }
                                }
                            break;

                            // COM Service
                            case 0xBBEA:
                                {
                                // For the COM service, access failures are also written to
                                // TraceLog with the returned status or the exception message,
                                // because every CV and CPS channel comes from this service.
                                try
                                    {
                                    var accessStatus = await service.RequestAccessAsync();
                                    if (accessStatus == DeviceAccessStatus.Allowed)
                                        {
                                        var characteristicsResult = await service.GetCharacteristicsAsync(BluetoothCacheMode.Uncached);
                                        if (characteristicsResult.Status == GattCommunicationStatus.Success)
                                            {
                                            characteristics = characteristicsResult.Characteristics;
                                            }
                                        else
                                            {
                                            Console.WriteLine("[SERV] Impossible d'accéder aux services COM");
                                            TraceLog.Ligne("GATT : caracteristiques du service COM inaccessibles (" + characteristicsResult.Status.ToString() + ")");
                                            }
                                        }
                                    else
                                        {
                                        Console.WriteLine("[SERV] Impossible d'accéder aux services COM");
                                        TraceLog.Ligne("GATT : acces au service COM refuse (" + accessStatus.ToString() + ")");
                                        }
                                    }
                                catch (Exception ex)
                                    {
                                    Console.WriteLine("[SERV] Accés aux services COM réfusé");
                                    TraceLog.Ligne("GATT : exception sur le service COM : " + ex.Message);
                                    }
                                // If characteristics is still null here, none of the COM
                                // references is assigned in this attempt.
                                if (characteristics != null)
                                    {
                                    foreach (var characteristic in characteristics)
                                        {
                                        switch (ConvertUuidToShortId(characteristic.Uuid))
                                            {
                                            // CV Data Tx is only stored; its properties are
                                            // logged, but no descriptor is written and no handler
                                            // is attached.
                                            case 0xBBEB:
                                            {
                                                Console.Write("[SERV] CV Data Tx: ");
                                                reader.readerConnection.CV_data_tx = characteristic;

                                                if (characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Read))
                                                    {
                                                    Console.Write(" Read");
                                                    }
                                                if (characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.WriteWithoutResponse))
                                                    {
                                                    Console.Write(" WriteWithoutResponse");
                                                    }
                                                if (characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify))
                                                    {
                                                    Console.Write(" Notify");
                                                    }
                                                Console.WriteLine(" Success");
                                            }
                                            break;
                                            case 0xBBEC:
                                            {
                                                Console.Write("[SERV] CV Data Rx: ");
                                                reader.readerConnection.CV_data_rx = characteristic;
                                                if (characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Read))
                                                    {
                                                    Console.Write(" Read");
                                                    }
                                                if (characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.WriteWithoutResponse))
                                                    {
                                                    Console.Write(" WriteWithoutResponse");
                                                    }
                                                // Notify is tried first; on Success the handler is
                                                // attached and one subscription is counted.
                                                if (characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify))
                                                    {
                                                    Console.Write(" Notify");
                                                    var result2 = (await reader.readerConnection.CV_data_rx.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify));
                                                    if (result2 == GattCommunicationStatus.Success)
                                                        {
                                                        reader.readerConnection.CV_data_rx.ValueChanged += CV_data_rx_ValueChanged;
                                                        ComSubscriptions++;
                                                        }
                                                    }
                                                if (characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Indicate))
                                                    {
                                                    Console.Write(" Indicate");
                                                    // Tried separately from Notify, so a characteristic
                                                    // that offers only Indicate is still subscribed. The
                                                    // handler is detached first, so one that Notify
                                                    // attached is not attached twice.
                                                    var result1 = (await reader.readerConnection.CV_data_rx.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Indicate));
                                                    // If a characteristic offers both modes, both writes
                                                    // succeed and the second leaves the descriptor set
                                                    // to Indicate. In that case ComSubscriptions rises
                                                    // by 2 while CV_data_rx_ValueChanged stays attached
                                                    // once.
                                                    if (result1 == GattCommunicationStatus.Success)
                                                        {
                                                        reader.readerConnection.CV_data_rx.ValueChanged -= CV_data_rx_ValueChanged;
                                                        reader.readerConnection.CV_data_rx.ValueChanged += CV_data_rx_ValueChanged;
                                                        ComSubscriptions++;
                                                        }
                                                    }
                                                Console.WriteLine(" Success");
                                            }
                                            break;
                                            // Follows the same Notify-then-Indicate pattern as CV
                                            // Data Rx, with CV_data_it_ValueChanged as the
                                            // handler. These descriptor writes are outside the COM
                                            // access try, so an exception from them reaches the
                                            // outer catch.
                                            case 0xBBFC:
                                            {
                                                Console.Write("[SERV] CV Data It: ");
                                                reader.readerConnection.CV_data_it = characteristic;
                                                if (characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Read))
                                                    {
                                                    Console.Write(" Read");
                                                    }
                                                if (characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.WriteWithoutResponse))
                                                    {
                                                    Console.Write(" WriteWithoutResponse");
                                                    }
                                                if (characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify))
                                                    {
                                                    Console.Write(" Notify");
                                                    var result2 = (await reader.readerConnection.CV_data_it.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify));
                                                    if (result2 == GattCommunicationStatus.Success)
                                                        {
                                                        reader.readerConnection.CV_data_it.ValueChanged += CV_data_it_ValueChanged;
                                                        ComSubscriptions++;
                                                        }
                                                    }
                                                if (characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Indicate))
                                                    {
                                                    Console.Write(" Indicate");
                                                    var result1 = (await reader.readerConnection.CV_data_it.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Indicate));
                                                    if (result1 == GattCommunicationStatus.Success)
                                                        {
                                                        reader.readerConnection.CV_data_it.ValueChanged -= CV_data_it_ValueChanged;
                                                        reader.readerConnection.CV_data_it.ValueChanged += CV_data_it_ValueChanged;
                                                        ComSubscriptions++;
                                                        }
                                                    }
                                                Console.WriteLine(" Success");
                                            }
                                            break;
                                            // CPS Data Tx is stored only, like CV Data Tx, and
                                            // takes no part in the subscription count.
                                            case 0xBBED:
                                            {
                                                Console.Write("[SERV] CPS Data Tx: ");
                                                reader.readerConnection.CPS_data_tx = characteristic;
                                                if (characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Read))
                                                    {
                                                    Console.Write(" Read");
                                                    }
                                                if (characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.WriteWithoutResponse))
                                                    {
                                                    Console.Write(" WriteWithoutResponse");
                                                    }
                                                if (characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify))
                                                    {
                                                    Console.Write(" Notify");
                                                    }
                                                Console.WriteLine(" Success");
                                            }
                                            break;
                                            // If only Notify is offered, there is one write, one
                                            // count and one handler. If only Indicate is offered,
                                            // the removal finds nothing attached and does nothing,
                                            // and the add then registers CPS_data_rx_ValueChanged.
                                            case 0xBBEE:
                                            {
                                                Console.Write("[SERV] CPS Data Rx: ");
                                                reader.readerConnection.CPS_data_rx = characteristic;
                                                if (characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Read))
                                                    {
                                                    Console.Write(" Read");
                                                    }
                                                if (characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.WriteWithoutResponse))
                                                    {
                                                    Console.Write(" WriteWithoutResponse");
                                                    }
                                                if (characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify))
                                                    {
                                                    Console.Write(" Notify");
                                                    var result2 = (await reader.readerConnection.CPS_data_rx.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify));
                                                    if (result2 == GattCommunicationStatus.Success)
                                                        {
                                                        reader.readerConnection.CPS_data_rx.ValueChanged += CPS_data_rx_ValueChanged;
                                                        ComSubscriptions++;
                                                        }
                                                    }
                                                if (characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Indicate))
                                                    {
                                                    Console.Write(" Indicate");
                                                    var result1 = (await reader.readerConnection.CPS_data_rx.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Indicate));
                                                    if (result1 == GattCommunicationStatus.Success)
                                                        {
                                                        reader.readerConnection.CPS_data_rx.ValueChanged -= CPS_data_rx_ValueChanged;
                                                        reader.readerConnection.CPS_data_rx.ValueChanged += CPS_data_rx_ValueChanged;
                                                        ComSubscriptions++;
                                                        }
                                                    }
                                                Console.WriteLine(" Success");
                                            }
                                            break;
                                            // Follows the same pattern with
                                            // CPS_data_it_ValueChanged; each successful write adds
                                            // one to ComSubscriptions.
                                            case 0xBBFE:
                                            {
                                                Console.Write("[SERV] CPS Data It: ");
                                                reader.readerConnection.CPS_data_it = characteristic;
                                                if (characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Read))
                                                    {
                                                    Console.Write(" Read");
                                                    }
                                                if (characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.WriteWithoutResponse))
                                                    {
                                                    Console.Write(" WriteWithoutResponse");
                                                    }
                                                if (characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify))
                                                    {
                                                    Console.Write(" Notify");
                                                    var result2 = (await reader.readerConnection.CPS_data_it.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify));
                                                    if (result2 == GattCommunicationStatus.Success)
                                                        {
                                                        reader.readerConnection.CPS_data_it.ValueChanged += CPS_data_it_ValueChanged;
                                                        ComSubscriptions++;
                                                        }
                                                    }
                                                if (characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Indicate))
                                                    {
                                                    Console.Write(" Indicate");
                                                    var result1 = (await reader.readerConnection.CPS_data_it.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Indicate));
                                                    if (result1 == GattCommunicationStatus.Success)
                                                        {
                                                        reader.readerConnection.CPS_data_it.ValueChanged -= CPS_data_it_ValueChanged;
                                                        reader.readerConnection.CPS_data_it.ValueChanged += CPS_data_it_ValueChanged;
                                                        ComSubscriptions++;
                                                        }
                                                    }
                                                Console.WriteLine(" Success");
                                            }
                                            break;
                                            // QRC Data Rx subscribes like the other receive
                                            // channels and counts toward ComSubscriptions, but it
                                            // is not among the six references the completeness
                                            // check requires.
                                            case 0xBBEF:
                                            {
                                                Console.Write("[SERV] QRC Data Rx: ");
                                                reader.readerConnection.QRC_data_rx = characteristic;
                                                if (characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Read))
                                                    {
                                                    Console.Write(" Read");
                                                    }
                                                if (characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.WriteWithoutResponse))
                                                    {
                                                    Console.Write(" WriteWithoutResponse");
                                                    }
                                                if (characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify))
                                                    {
                                                    Console.Write(" Notify");
                                                    var result2 = (await reader.readerConnection.QRC_data_rx.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify));
                                                    if (result2 == GattCommunicationStatus.Success)
                                                        {
                                                        reader.readerConnection.QRC_data_rx.ValueChanged += QRC_data_rx_ValueChanged;
                                                        ComSubscriptions++;
                                                        }
                                                    }
                                                if (characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Indicate))
                                                    {
                                                    Console.Write(" Indicate");
                                                    var result1 = (await reader.readerConnection.QRC_data_rx.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Indicate));
                                                    if (result1 == GattCommunicationStatus.Success)
                                                        {
                                                        reader.readerConnection.QRC_data_rx.ValueChanged -= QRC_data_rx_ValueChanged;
                                                        reader.readerConnection.QRC_data_rx.ValueChanged += QRC_data_rx_ValueChanged;
                                                        ComSubscriptions++;
                                                        }
                                                    }
                                                Console.WriteLine(" Success");
                                            }
                                            break;
                                            // BBF0 is only stored. The summary trace notes whether
                                            // it was found, and its absence does not fail the
                                            // session.
                                            case 0xBBF0:
                                            {
                                                Console.WriteLine("[SERV] Reglages lecteur (BBF0): Success");
                                                reader.readerConnection.Settings_BBF0 = characteristic;
                                            }
                                            break;
                                            }
                                        }
                                    }
                                }
                            break;
                            }
                        }

                    // Des caractéristiques COM manquantes ne sont pas une session utilisable
                    string comManquants = "";
                    // Each missing CV or CPS reference appends its label. A session lacking both
                    // CPS Rx and CPS It yields " CPS.rx CPS.it", while an empty string means the
                    // COM set is complete.
                    if (reader.readerConnection.CV_data_tx == null) comManquants += " CV.tx";
                    if (reader.readerConnection.CV_data_rx == null) comManquants += " CV.rx";
                    if (reader.readerConnection.CV_data_it == null) comManquants += " CV.it";
                    if (reader.readerConnection.CPS_data_tx == null) comManquants += " CPS.tx";
                    if (reader.readerConnection.CPS_data_rx == null) comManquants += " CPS.rx";
                    if (reader.readerConnection.CPS_data_it == null) comManquants += " CPS.it";
                    // Defaults to true so that a complete session always writes the summary line;
                    // only runs of incomplete sessions are thinned out.
                    bool echecGattJournalise = true;
                    int delaiRecouvrement = 0;
                    if (comManquants.Length > 0)
                        {
                        // Counts incomplete sessions in a row. It is reset only after a complete
                        // session; refusals, discovery failures and exceptions leave it unchanged.
                        SessionsIncompletes++;
                        // The wait depends on the run length: the 1st and 2nd incomplete sessions
                        // wait 2000 ms, the 3rd to 5th wait DelaiLectureReglagesMs, and the 6th
                        // and later wait 60000 ms.
                        delaiRecouvrement = SessionsIncompletes <= 2 ? 2000
                            : (SessionsIncompletes <= 5 ? DelaiLectureReglagesMs : 60000);
                        // Trace lines are written for runs 1, 2 and 3, for run 6 where the wait
                        // becomes a minute, and then for 10, 20, 30 and so on. Runs 4, 5, 7 to 9
                        // and 11 to 19 stay silent, so a reader that keeps failing does not flood
                        // the log.
                        echecGattJournalise = SessionsIncompletes <= 3
                            || SessionsIncompletes == 6
                            || SessionsIncompletes % 10 == 0;
                        }
                    // The summary gives the service count, the missing labels or "COM complet",
                    // the subscription count, and whether BBF0 and the battery level status
                    // characteristic were found.
                    if (echecGattJournalise)
                        TraceLog.Ligne("GATT : " + result.Services.Count + " services"
                            + (comManquants.Length == 0 ? ", COM complet" : ", COM incomplet :" + comManquants)
                            + ", abonnements " + ComSubscriptions
                            + (reader.readerConnection.Settings_BBF0 != null ? ", BBF0" : "")
                            + (reader.readerConnection.BatteryLevelStatus != null ? ", 2BED" : ""));
                    // The trace shows the wait in whole seconds by integer division, so 2000 ms
                    // appears as 2 s and 60000 ms as 60 s.
                    if (comManquants.Length > 0)
                        {
                        if (echecGattJournalise)
                            TraceLog.Ligne("Session GATT incomplete (" + SessionsIncompletes
                                + " de suite) -> liberee, nouvelle tentative dans "
                                + (delaiRecouvrement / 1000) + " s");
                        // DisconnectLocal and Dispose each have their own try, so a failure in the
                        // first still lets the device be disposed.
                        try { reader.readerConnection.DisconnectLocal(); } catch { }
                        try { bleDevice.Dispose(); } catch { }
                        // The false result is returned only after AttendreSaufAbandon, given this
                        // generation, has finished.
                        await AttendreSaufAbandon(delaiRecouvrement, generation);
                        return false;
                        }
                    // A complete session clears both failure counters, so the next failure of
                    // either kind starts again at the 2000 ms wait and writes its trace line.
                    SessionsIncompletes = 0;
                    ExceptionsConnexion = 0;
                    }
                else
                    {
                    // A service discovery that does not succeed is neither counted nor delayed:
                    // the device is disposed and false is returned at once.
                    Console.WriteLine("[SERV] Le lecteur ne répond pas (" + result.Status.ToString() + ")");
                    try { bleDevice.Dispose(); } catch { }
                    return false;
                    }
                }
            catch (Exception ex)
                {
                // ExceptionsConnexion is counted separately from SessionsIncompletes but follows
                // the same schedule: 2000 ms for the 1st and 2nd exception in a row,
                // DelaiLectureReglagesMs for the 3rd to 5th, and 60000 ms from the 6th on.
                ExceptionsConnexion++;
                int delaiRecouvrement = ExceptionsConnexion <= 2 ? 2000
                    : (ExceptionsConnexion <= 5 ? DelaiLectureReglagesMs : 60000);
                // The trace is written on the 1st to 3rd exception, the 6th, and every 10th in a
                // row; for example, the 4th and 7th are silent while the 20th is written.
                if (ExceptionsConnexion <= 3 || ExceptionsConnexion == 6
                    || ExceptionsConnexion % 10 == 0)
                    TraceLog.Ligne("ConnectAsync : exception " + ex.Message + " (" + ExceptionsConnexion
                        + " de suite) -> session liberee, nouvelle tentative dans "
                        + (delaiRecouvrement / 1000) + " s");
                // Cleanup follows the incomplete-session path: DisconnectLocal is called for the
                // partly built session, the device is disposed, and then the wait runs.
                try { reader.readerConnection.DisconnectLocal(); } catch { }
                try { bleDevice.Dispose(); } catch { }
                await AttendreSaufAbandon(delaiRecouvrement, generation);
                return false;
                }

            // Discovery awaits many device round trips, so the generation is checked once more
            // before anything is attached. A session abandoned meanwhile is disconnected and
            // disposed without a recovery wait and without touching the failure counters.
            if (ConnexionAAbandonner(generation))
                {
                TraceLog.Ligne("Connexion a " + bleDevice.Name + " abandonnee : session remplacee pendant la connexion");
                try { reader.readerConnection.DisconnectLocal(); } catch { }
                try { bleDevice.Dispose(); } catch { }
                return false;
                }

            // The device is kept only from here on: it is stored on readerConnection and its
            // ConnectionStatusChanged handler is attached. None of the failure paths above reach
            // this point, so a rejected attempt never leaves that handler on a disposed device.
            reader.readerConnection.bluetoothLEDevice = bleDevice;
            reader.readerConnection.bluetoothLEDevice.ConnectionStatusChanged += BluetoothLEDevice_ConnectionStatusChanged;
            // readerInformation.DeviceId takes the target id only on success, whereas the settings
            // DeviceId was written at the start of every attempt.
            reader.readerInformation.DeviceId = cible.Id;
            // DemanderDebitMaximal is called after the device is stored, and the string it returns
            // only appears in the trace line that announces the connection.
            string modeLiaison = DemanderDebitMaximal(bleDevice);
            TraceLog.Ligne("Connexion pilotee etablie : " + bleDevice.Name + " (ThroughputOptimized " + modeLiaison + ")");
            return true;
            }
        }
    }
