/*
 * Exposes the exports of ConDrv.dll through one instance that owns the two callbacks handed to the
 * native side. The constructor probes the library with DllLoaded, then passes both callbacks to
 * InitializeDriver and records the outcome in IsInitialized. The CV and CPS wrappers return false
 * without calling the DLL while Suspendu is set, and otherwise pass the native result through
 * Resultat, which counts consecutive failures and invokes SurEchecsRepetes on the third.
 * DriverSetConnectionState stores the moment of each disconnection in static fields, which
 * DernierDeconnecteUtc and MsDepuisDernierDeconnecte read across all instances.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace SynoZa
{
    internal class DllDriver : IDisposable
    {
        /// <summary>
        /// Keeping the delegates in fields keeps them reachable for as long as this instance lives,
        /// which native code that calls them back relies on.
        /// </summary>
        private CallbackDelegate cb_ReceiveCV;
        private CallbackDelegate cb_ReceiveCPS;

        [DllImport("ConDrv.dll", ExactSpelling = false, EntryPoint = "InitializeDriver", CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool InitializeDriver(CallbackDelegate cb_RecvCV, CallbackDelegate cb_RecvCPS);
        [DllImport("ConDrv.dll", ExactSpelling = false, EntryPoint = "DllLoaded", CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool DllLoaded();
        [DllImport("ConDrv.dll", ExactSpelling = false, EntryPoint = "DisposeDriver", CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool DisposeDriver();
        [DllImport("ConDrv.dll", ExactSpelling = false, EntryPoint = "SetConnectionState", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void SetConnectionState(bool state);
        [DllImport("ConDrv.dll", ExactSpelling = false, EntryPoint = "StartDriver", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool StartDriver();
        [DllImport("ConDrv.dll", EntryPoint = "StopDriver", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool StopDriver();
        [DllImport("ConDrv.dll", ExactSpelling = false, EntryPoint = "NotifySlotChangeCV", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool NotifySlotChangeCV(byte[] data, int length);
        [DllImport("ConDrv.dll", ExactSpelling = false, EntryPoint = "NotifySlotChangeCPS", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool NotifySlotChangeCPS(byte[] data, int length);
        [DllImport("ConDrv.dll", ExactSpelling = false, EntryPoint = "SendDataToDriverCV", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool SendDataToDriverCV(byte[] data, int length);
        [DllImport("ConDrv.dll", ExactSpelling = false, EntryPoint = "SendDataToDriverCPS", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool SendDataToDriverCPS(byte[] data, int length);
        [DllImport("ConDrv.dll", ExactSpelling = false, EntryPoint = "SendAsciiBufferAsKeyboard", CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool SendAsciiBufferAsKeyboard(byte[] data, int length);
        /// Indique alors que la DLL est correctement chargé et que l'on peut appeler la fonction "InitializeDriver"
        public bool IsInitialized { get; private set; }

        /// <summary>
        /// Echecs d'appel consecutifs a la DLL (resultat false).
        /// Apres 3 : on invoque SurEchecsRepetes pour provoquer la reprise.
        /// </summary>
        public int EchecsConsecutifs { get; private set; }
        /// <summary>Invoque une fois quand 3 echecs consecutifs sont atteints (reprise DLL)</summary>
        public Action SurEchecsRepetes { get; set; }
        /// <summary>Suspend les appels a la DLL</summary>
        public volatile bool Suspendu;
        /// <summary>
        /// Guards EchecsConsecutifs and DernierJournal, which Resultat updates from whichever
        /// thread makes the failing call.
        /// </summary>
        private readonly object Verrou = new object();
        /// <summary>
        /// Time of the last failure log line for each operation name, so that each operation is
        /// logged at most once per minute.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, DateTime> DernierJournal =
            new System.Collections.Generic.Dictionary<string, DateTime>();

        // Instant du dernier "driver en deconnexion" (UTC et stopwatch).
        private static long dernierDeconnecteTicks;
        /// <summary>
        /// Stopwatch timestamp of the last disconnection; zero means no disconnection has been
        /// recorded yet.
        /// </summary>
        private static long dernierDeconnecteStopwatch;
        public static DateTime DernierDeconnecteUtc
        {
            // Before any disconnection the ticks are zero, so this returns DateTime with zero
            // ticks rather than a real time.
            get { return new DateTime(Interlocked.Read(ref dernierDeconnecteTicks), DateTimeKind.Utc); }
        }
        public static double MsDepuisDernierDeconnecte
        {
            get
            {
                long sw = Interlocked.Read(ref dernierDeconnecteStopwatch);
                if (sw == 0) return double.MaxValue; // jamais deconnecte
                // Example: with a Frequency of 10,000,000 and 25,000,000 elapsed timestamp units,
                // this gives 2500 ms.
                return (Stopwatch.GetTimestamp() - sw) * 1000.0 / Stopwatch.Frequency;
            }
        }

        /// <summary>
        /// silencieux suppresses only the message boxes; every outcome is still written through
        /// TraceLog.
        /// </summary>
        public DllDriver(CallbackDelegate cb_RecvCV, CallbackDelegate cb_RecvCPS, bool silencieux = false)
        {
            try
            {
                // The return value is ignored; only an exception, such as the library failing to
                // load, is treated as missing.
                DllLoaded();
            }
            catch
            {
                TraceLog.Ligne("Pont ConDrv : librairie introuvable");
                if (!silencieux)
                    MessageBox.Show("La librairie est introuvable", "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            cb_ReceiveCV = cb_RecvCV;
            cb_ReceiveCPS = cb_RecvCPS;
            // This runs even after DllLoaded failed; InitializeDriver then normally throws as well
            // and lands in the catch below.
            try
            {
                // Tentative de chargement de la librairie
                IsInitialized = InitializeDriver(cb_ReceiveCV, cb_ReceiveCPS);
                TraceLog.Ligne("Pont ConDrv : initialisation " + (IsInitialized ? "OK" : "ECHEC (interfaces du driver introuvables)"));
                if (!IsInitialized && !silencieux)
                    MessageBox.Show("Interfaces du driver introuvables - le driver " + NomAffichage.Produit + " est-il installé ?", "Initialisation", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                // Any exception from the native call leaves the instance uninitialized rather than
                // propagating out of the constructor.
                IsInitialized = false;
                TraceLog.Ligne("Pont ConDrv : chargement impossible : " + ex.Message);
                if (!silencieux)
                    MessageBox.Show("Impossible de charger la librairie", "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        public void Dispose()
        {
            Liberer();
        }
        /// <summary>
        /// Unlike Dispose, which discards it, this returns the result of DisposeDriver.
        /// </summary>
        public bool Liberer()
        {
            return DisposeDriver();
        }

        /// <summary>Comptabilise le resultat d'un appel - 3 echecs consecutifs declenchent la reprise.
        /// Quand ok = false, lit aussi le code d'erreur : Marshal.GetLastWin32Error doit etre evalue
        /// entre la fonction DllImport et tout autre appel .NET.</summary>
        private bool Resultat(string op, bool ok)
        {
            // The handler is copied out under the lock and invoked after the lock is released, so
            // the recovery code never runs while Verrou is held.
            Action surEchecs = null;
            lock (Verrou)
            {
                if (ok)
                {
                    EchecsConsecutifs = 0;
                    return true;
                }
                // Read before any other call in this method, while the error code still belongs to
                // the failed import.
                int err = Marshal.GetLastWin32Error();
                EchecsConsecutifs++;
                DateTime dernier;
                // Example: if the previous line for this op was logged at 10:00:00, a failure at
                // 10:00:30 is counted but not logged, and one at 10:01:10 is logged.
                if (!DernierJournal.TryGetValue(op, out dernier) || dernier < DateTime.Now.AddMinutes(-1))
                {
                    DernierJournal[op] = DateTime.Now;
                    TraceLog.Ligne("Pont ConDrv : " + op + " en echec (init=" + IsInitialized
                        + (err != 0 ? ", err=" + err : "") + ", consecutifs=" + EchecsConsecutifs + ")");
                }
                // Equality rather than >= fires the handler once per streak: false three times
                // fires it, a fourth false reaches 4 without firing, and a later success resets
                // the count to 0.
                if (EchecsConsecutifs == 3)
                    surEchecs = SurEchecsRepetes;
            }
            // Exceptions from the handler are swallowed, so the caller still receives false.
            if (surEchecs != null) try { surEchecs(); } catch { }
            return false;
        }

        /// <summary>Informe la DLL de la connexion BLE du lecteur</summary>
        public void DriverSetConnectionState(bool state)
        {
            // While suspended the DLL is not told, but a disconnection is still timestamped below.
            if (!Suspendu)
                SetConnectionState(state);
            // A la perte de connexion : horodater l'instant (UTC et stopwatch).
            if (!state)
            {
                // Interlocked keeps each 64-bit value written and read whole, even in a 32-bit
                // process.
                Interlocked.Exchange(ref dernierDeconnecteTicks, DateTime.UtcNow.Ticks);
                Interlocked.Exchange(ref dernierDeconnecteStopwatch, Stopwatch.GetTimestamp());
            }
        }

        /// <summary>Demarre le driver depuis le service.
        /// Journalise l'echec avec le code Win32.</summary>
        public bool DriverStartDriver()
        {
            // The error code is read right after the import and only on failure; zero is left out
            // of the log line.
            bool ok = StartDriver();
            int err = ok ? 0 : Marshal.GetLastWin32Error();
            TraceLog.Ligne("Pont ConDrv : demarrage " + (ok ? "OK" : "ECHEC" + (err != 0 ? " (err=" + err + ")" : "")));
            return ok;
        }

        /// <summary>Arrete le driver depuis le service</summary>
        public bool DriverStopDriver()
        {
            // Not routed through Resultat, so its failures neither count toward the streak nor
            // trigger recovery.
            return StopDriver();
        }

        /// <summary>Notifie le serveur BLU V.Connect</summary>
        public bool DriverNotifySlotChangeCV(byte[] data, int length)
        {
            // A suspended call returns false without touching the failure count or the log.
            if (Suspendu) return false;
            return Resultat("NotifySlotChangeCV", NotifySlotChangeCV(data, length));
        }

        /// <summary>Notifie le serveur BLU Precision</summary>
        public bool DriverNotifySlotChangeCPS(byte[] data, int length)
        {
            if (Suspendu) return false;
            return Resultat("NotifySlotChangeCPS", NotifySlotChangeCPS(data, length));
        }

        /// <summary>Envoyer une donnee serveur -> BLU V.Connect</summary>
        public bool DriverSendDataToDriverCV(byte[] data, int length)
        {
            if (Suspendu) return false;
            return Resultat("SendDataToDriverCV", SendDataToDriverCV(data, length));
        }

        /// <summary>Envoyer une donnee serveur -> BLU Precision</summary>
        public bool DriverSendDataToDriverCPS(byte[] data, int length)
        {
            if (Suspendu) return false;
            return Resultat("SendDataToDriverCPS", SendDataToDriverCPS(data, length));
        }

        /// <summary>Envoie un tampon ascii comme saisie clavier</summary>
        public bool DriverSendAsciiBufferAsKeyboard(byte[] data, int length)
        {
            // Ignores Suspendu and is not counted by Resultat.
            return SendAsciiBufferAsKeyboard(data, length);
        }
    }
}
