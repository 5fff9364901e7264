/*
 * Rereads a presence characteristic of the CPS or CV slot and forwards its bytes to the driver
 * bridge. It also writes APDU commands to the reader over the matching transmit characteristic.
 * The presence path shares two things with the notification handling: the connection's
 * last-notification timestamps, and the session generation read under VerrouPont. Through them, a
 * reread that completes after a fresher notification, or after the session was released, is
 * dropped. Each APDU send first tells the slot's reassembly that a command went out, then writes a
 * copy of the caller's bytes.
 */
using System;
using System.Diagnostics.Eventing.Reader;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace SynoZa
{
    public partial class FormMain : System.Windows.Forms.Form
    {
        public enum ConnectionState 
        {
            INIT, AIRPLANE_MODE, NOT_CONNECTED, CONNECTING, CONNECTED, SEARCHING, CLOSING 
        }

        /// <summary>
        /// Relit la characteristic PRESENCE indiquee et la transmet au pont si aucune
        /// notification plus recente n'est arrivee et si la session n'a pas ete liberee
        /// entre-temps. Retourne false seulement si le pont refuse la valeur ; en cas de
        /// succes, met a jour DerniereNotifCPS/CV.
        /// </summary>
        private async Task<bool> RelirePresenceConfirmee(GattCharacteristic caracteristique, string nom, bool cv, int generation)
        {
            if (caracteristique == null)
            {
                TraceLog.Ligne("Presence " + nom + " : caracteristique absente (session liberee entre-temps ?)");
                return true;
            }
            // Taken before the GATT read, so any notification stamped at or after this instant
            // arrived during the read and is newer than the value read here.
            DateTime horo = DateTime.UtcNow;
            GattReadResult result = await caracteristique.ReadValueAsync(BluetoothCacheMode.Uncached);
            // A failed read, a null value or fewer than two bytes is logged and returns true,
            // because only a bridge refusal should report false.
            if (result.Status != GattCommunicationStatus.Success || result.Value == null || result.Value.Length < 2)
            {
                TraceLog.Ligne("Presence " + nom + " : relecture impossible (" + result.Status + ")");
                return true;
            }
            byte[] valeur = new byte[result.Value.Length];
            DataReader.FromBuffer(result.Value).ReadBytes(valeur);
            string hex = BitConverter.ToString(valeur).Replace("-", " ");
            // Only values whose first byte is ASCII 'P' are forwarded to the bridge.
            if (valeur[0] != (byte)'P')
            {
                TraceLog.Ligne("Presence " + nom + " : valeur inattendue " + hex + ", ignoree");
                return true;
            }
            ReaderConnection connexion = reader.readerConnection;
            DateTime derniereNotif = cv ? connexion.DerniereNotifCV : connexion.DerniereNotifCPS;
            if (derniereNotif >= horo)
            {
                // une notification fraiche est arrivee pendant la lecture GATT
                TraceLog.Ligne("Presence " + nom + " : notification recue entre-temps, relecture ignoree");
                return true;
            }
            DateTime horoNotif;
            bool ok;
            lock (VerrouPont)
            {
                // The generation is compared inside the lock so the session cannot be released
                // between this check and the driver call. A mismatch means the session changed
                // while the read was awaited.
                if (generation != Volatile.Read(ref GenerationSession))
                {
                    TraceLog.Ligne("Presence " + nom + " : session liberee pendant la relecture, ignoree");
                    return true;
                }
                // Captured inside the lock, just before the bridge call, and stored only when the
                // bridge accepts the value. A refused value therefore leaves the last-notification
                // time unchanged.
                horoNotif = DateTime.UtcNow;
                ok = cv ? dllDriver.DriverNotifySlotChangeCV(valeur, valeur.Length) : dllDriver.DriverNotifySlotChangeCPS(valeur, valeur.Length);
            }
            TraceLog.Ligne("Presence " + nom + " relue (fente muette) : " + hex + (ok ? "" : " -> pont KO"));
            if (ok)
            {
                if (cv)
                {
                    connexion.DerniereNotifCV = horoNotif;
                }
                else
                {
                    connexion.DerniereNotifCPS = horoNotif;
                }
            }
            return ok;
        }

        /// <summary>
        /// Emet la commande APDU vers le lecteur sur la caracteristique CPS.
        /// </summary>
        public async void EmettreAPDU_CPS(byte[] buffer, int length)
        {
            // Array.Copy throws if length exceeds buffer.Length, so nothing is sent or reassembled
            // in that case.
            byte[] comande = new byte[length];
            Array.Copy(buffer, comande, length);
            // Runs before the null check, so the reassembly is notified even when no transmit
            // characteristic exists and nothing is written.
            reader.ReassemblageCPS.CommandeEmise();
            GattCharacteristic gattCharacteristic = reader.readerConnection.CPS_data_tx;
            if(gattCharacteristic == null)
            {
                return;
            }
            try
            {
                // Failures are only logged; being async void, the method gives its caller no
                // result or exception to observe.
                GattCommunicationStatus statut = await gattCharacteristic.WriteValueAsync(comande.AsBuffer());
                if (statut != GattCommunicationStatus.Success)
                    TraceLog.Ligne("APDU CPS non emise (" + statut + ")");
            }
            catch (Exception ex)
            {
                TraceLog.Ligne("APDU CPS non emise (" + ex.Message + ")");
            }
        }

        public async void EmettreAPDU_CV(byte[] buffer, int length)
        {
            byte[] comande = new byte[length];
            Array.Copy(buffer, comande, length);
            // Same sequence as EmettreAPDU_CPS but on the CV slot's reassembly and characteristic.
            reader.ReassemblageCV.CommandeEmise();
            GattCharacteristic gattCharacteristic = reader.readerConnection.CV_data_tx;
            if(gattCharacteristic == null)
            {
                return;
            }
            try
            {
                GattCommunicationStatus statut = await gattCharacteristic.WriteValueAsync(comande.AsBuffer());
                if (statut != GattCommunicationStatus.Success)
                    TraceLog.Ligne("APDU CV non emise (" + statut + ")");
            }
            catch (Exception ex)
            {
                TraceLog.Ligne("APDU CV non emise (" + ex.Message + ")");
            }
        }
    }
}
