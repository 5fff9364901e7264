/*
 * Tracks the Bluetooth LE reader session for the main form and mirrors it to the tray icon, the
 * form controls and a driver bridge (dllDriver). A background management thread,
 * ReaderMgmtProcess, wakes every 200 ms. It applies pending disconnect or reader-change requests
 * through TraiterDemandes and starts connections through ConnexionPilotee, which gives each
 * session a new number in GenerationSession. LibererSessionCourante is the shared close path: it
 * raises the generation so callbacks from the old session fail the SessionCourante and
 * ConnexionAAbandonner checks, and it records the released generation so the bridge is not told it
 * is connected. CV and CPS slot notifications reach the bridge under VerrouPont only while their
 * generation is still current. A refused notification triggers ReparerPont, which rebuilds the
 * bridge at most once a minute and announces the presences again. Retry waits grow from 2 s to 10
 * s to 60 s as consecutive failures accumulate.
 */
using System;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Foundation.Metadata;
using Windows.Storage;
using Windows.Storage.Streams;

namespace SynoZa
{
    public partial class FormMain : Form
    {
        /// <summary>
        /// Maps each ConnectionState to a tray icon and tooltip, a checked radio button and the
        /// enabled state of the disconnect and update-check controls. Values not listed in the
        /// switch return before anything is updated. In each state except CLOSING, exactly one
        /// radio button is checked.
        /// </summary>
        private void OnConnectionStateChanged(object sender, ConnectionState e)
        {
            NotifyIconPause();
            // The tray animation is paused on every state change and resumed here only while an
            // update search runs, so the search indicator outlives connection changes.
            if (RechercheEnCours)
            {
                NotifyIconResume();
            }
            switch (e)
            {
                default:
                    return;
                case ConnectionState.AIRPLANE_MODE:
                    // Every icon update sits in its own try with an empty catch, so a failure
                    // there does not stop the radio button and control updates that follow.
                    try
                    {
                        SetNotifyIcon(SynoZa.Properties.Resources.GALDALIN_icon_no_connect, "Bluetooth off");
                    }
                    catch { }
                    SetRadioButtonCheck(radioButton_AirPlaneMode, true);
                    SetRadioButtonCheck(radioButton_Connected, false);
                    SetRadioButtonCheck(radioButton_Connecting, false);
                    SetRadioButtonCheck(radioButton_NotConnected, false);
                    SetRadioButtonCheck(radioButton_Initializing, false);
                    SetRadioButtonCheck(radioButton_Searching, false);
                    // With Bluetooth off, the update check is disabled in both the form and the
                    // tray menu; the disconnect controls are left as they were.
                    SetButtonEnable(button_VerifierMAJ, false);
                    SetContextMenuStripEnable(contextMenuStrip_GALDALIN, verifierLesMisesÀJourToolStripMenuItem, false);
                    break;
                case ConnectionState.CONNECTED:
                    try
                    {
                        SetNotifyIcon(SynoZa.Properties.Resources.GALDALIN_icon_green, "Connecté");
                    }
                    catch { }
                    SetRadioButtonCheck(radioButton_AirPlaneMode, false);
                    SetRadioButtonCheck(radioButton_Connected, true);
                    SetRadioButtonCheck(radioButton_Connecting, false);
                    SetRadioButtonCheck(radioButton_NotConnected, false);
                    SetRadioButtonCheck(radioButton_Initializing, false);
                    SetRadioButtonCheck(radioButton_Searching, false);
                    SetButtonEnable(button_Deconnecter, true);
                    SetContextMenuStripEnable(contextMenuStrip_GALDALIN, deconnecterToolStripMenuItem, true);
                    // The update check is enabled only when no search is running; FinRecherche
                    // applies the same rule when a search ends.
                    SetButtonEnable(button_VerifierMAJ, !RechercheEnCours);
                    SetContextMenuStripEnable(contextMenuStrip_GALDALIN, verifierLesMisesÀJourToolStripMenuItem, !RechercheEnCours);
                    // The labels show whatever readerInformation holds at the moment this handler
                    // runs for CONNECTED.
                    SetLabelText(label_IDLecteur, reader.readerInformation.DeviceId);
                    SetLabelText(label_NomLecteur, reader.readerInformation.NomLecteur);
                    SetLabelText(label_NumeroModele, reader.readerInformation.NumeroModele);
                    SetLabelText(label_NumeroSerie, reader.readerInformation.NumeroSerie);
                    SetLabelText(label_VersionFirmware, reader.readerInformation.VersionFirmware);
                    SetLabelText(label_VersionSoftware, reader.readerInformation.VersionSoftware);
                    SetLabelText(label_VersionHardware, reader.readerInformation.VersionHardware);
                    SetLabelText(label_Fabricant, reader.readerInformation.NomFabricant);
                    // session courante pas encore libérée : le pont est informé de la connexion
                    lock (VerrouPont)
                    {
                        // Right after LibererSessionCourante, GenerationLiberee equals
                        // GenerationSession, so a CONNECTED event for a released session is not
                        // passed to the bridge. For example, if session 5 is released, both values
                        // read 5 and the call is skipped; the next ConnexionPilotee raises
                        // GenerationSession to 6, the values differ, and the bridge is told it is
                        // connected.
                        if (Volatile.Read(ref GenerationLiberee) != Volatile.Read(ref GenerationSession))
                        {
                            dllDriver.DriverSetConnectionState(true);
                        }
                    }
                    // vérification des mises à jour en arrière-plan
                    new Thread(() =>
                    {
                        // The update check runs on its own background thread with a new HttpClient
                        // and blocks on Wait. Failures are written only to the console.
                        // IsBackground keeps this thread from holding the process open.
                        try { using (HttpClient httpClient = new HttpClient()) { VerifierMiseAJourAsync(httpClient, false).Wait(); } }
                        catch (Exception ex) { Console.WriteLine("[MAJ] verification : " + ex.Message); }
                    })
                    { IsBackground = true }.Start();
                    break;
                case ConnectionState.CONNECTING:
                    try
                    {
                        SetNotifyIcon(SynoZa.Properties.Resources.GALDALIN_icon_orange, "Connection en cours");
                    }
                    catch { }
                    SetRadioButtonCheck(radioButton_AirPlaneMode, false);
                    SetRadioButtonCheck(radioButton_Connected, false);
                    SetRadioButtonCheck(radioButton_Connecting, true);
                    SetRadioButtonCheck(radioButton_NotConnected, false);
                    SetRadioButtonCheck(radioButton_Initializing, false);
                    SetRadioButtonCheck(radioButton_Searching, false);
                    SetButtonEnable(button_Deconnecter, true);
                    SetContextMenuStripEnable(contextMenuStrip_GALDALIN, deconnecterToolStripMenuItem, true);
                    SetButtonEnable(button_VerifierMAJ, false);
                    SetContextMenuStripEnable(contextMenuStrip_GALDALIN, verifierLesMisesÀJourToolStripMenuItem, false);
                    break;
                case ConnectionState.NOT_CONNECTED:
                    try
                    {
                        SetNotifyIcon(SynoZa.Properties.Resources.GALDALIN_icon_grey, "Non connecté");
                    }
                    catch { }
                    SetRadioButtonCheck(radioButton_AirPlaneMode, false);
                    SetRadioButtonCheck(radioButton_Connected, false);
                    SetRadioButtonCheck(radioButton_Connecting, false);
                    SetRadioButtonCheck(radioButton_NotConnected, true);
                    SetRadioButtonCheck(radioButton_Initializing, false);
                    SetRadioButtonCheck(radioButton_Searching, false);
                    // Disconnect stays available while a DeviceId is known, because a remembered
                    // reader can still be forgotten through DemanderDeconnexion even when it is
                    // not connected.
                    if (string.IsNullOrEmpty(reader.readerInformation.DeviceId))
                    {
                        SetButtonEnable(button_Deconnecter, false);
                        SetContextMenuStripEnable(contextMenuStrip_GALDALIN, deconnecterToolStripMenuItem, false);
                    }
                    else
                    {
                        SetButtonEnable(button_Deconnecter, true);
                        SetContextMenuStripEnable(contextMenuStrip_GALDALIN, deconnecterToolStripMenuItem, true);
                    }
                    SetButtonEnable(button_VerifierMAJ, false);
                    SetContextMenuStripEnable(contextMenuStrip_GALDALIN, verifierLesMisesÀJourToolStripMenuItem, false);
                    // The bridge is told it is disconnected here without the generation check used
                    // in the CONNECTED case.
                    dllDriver.DriverSetConnectionState(false);
                    break;
                // INIT updates only the icon and the radio buttons; the enabled state of the
                // buttons stays as it was.
                case ConnectionState.INIT:
                    try
                    {
                        SetNotifyIcon(SynoZa.Properties.Resources.GALDALIN_icon_grey, "Initialisation");
                    }
                    catch { }
                    SetRadioButtonCheck(radioButton_AirPlaneMode, false);
                    SetRadioButtonCheck(radioButton_Connected, false);
                    SetRadioButtonCheck(radioButton_Connecting, false);
                    SetRadioButtonCheck(radioButton_NotConnected, false);
                    SetRadioButtonCheck(radioButton_Initializing, true);
                    SetRadioButtonCheck(radioButton_Searching, false);
                    break;
                case ConnectionState.SEARCHING:
                    try
                    {
                        SetNotifyIcon(null, "Recherche en cours");
                    }
                    catch { }
                    SetRadioButtonCheck(radioButton_AirPlaneMode, false);
                    SetRadioButtonCheck(radioButton_Connected, false);
                    SetRadioButtonCheck(radioButton_Connecting, false);
                    SetRadioButtonCheck(radioButton_NotConnected, false);
                    SetRadioButtonCheck(radioButton_Initializing, false);
                    SetRadioButtonCheck(radioButton_Searching, true);
                    if (string.IsNullOrEmpty(reader.readerInformation.DeviceId))
                    {
                        SetButtonEnable(button_Deconnecter, false);
                        SetContextMenuStripEnable(contextMenuStrip_GALDALIN, deconnecterToolStripMenuItem, false);
                    }
                    else
                    {
                        SetButtonEnable(button_Deconnecter, true);
                        SetContextMenuStripEnable(contextMenuStrip_GALDALIN, deconnecterToolStripMenuItem, true);
                    }
                    SetButtonEnable(button_VerifierMAJ, false);
                    SetContextMenuStripEnable(contextMenuStrip_GALDALIN, verifierLesMisesÀJourToolStripMenuItem, false);
                    // The tray animation is resumed only if its thread is blocked in a wait, which
                    // is where NotifyIconPause leaves it.
                    if ((NotifyIconThread.ThreadState & System.Threading.ThreadState.WaitSleepJoin) == System.Threading.ThreadState.WaitSleepJoin)
                    {
                        NotifyIconResume();
                    }
                    break;
                // CLOSING changes only the icon; the radio buttons and the other controls keep
                // their last state.
                case ConnectionState.CLOSING:
                    try
                    {
                        SetNotifyIcon(SynoZa.Properties.Resources.GALDALIN_icon_grey, "Fermeture en cours");
                    }
                    catch { }
                    break;
            }
        }

        /* les mises à jour de firmware lancement et arrêt de la recherche */
        private void DebutRecherche()
        {
            // RechercheEnCours is set first, so an OnConnectionStateChanged that runs during the
            // search keeps the update check disabled and the animation running.
            RechercheEnCours = true;
            SetButtonEnable(button_VerifierMAJ, false);
            SetContextMenuStripEnable(contextMenuStrip_GALDALIN, verifierLesMisesÀJourToolStripMenuItem, false);
            try
            {
                SetNotifyIcon(null, "Recherche en cours");
            }
            catch { }
            NotifyIconResume();
        }
        private void FinRecherche()
        {
            // Clearing the flag lets later CONNECTED events enable the update check again.
            RechercheEnCours = false;
            // After a search, the update check is enabled again only if the reader is connected at
            // that moment.
            bool b = BLUConnectionState == ConnectionState.CONNECTED;
            SetButtonEnable(button_VerifierMAJ, b);
            SetContextMenuStripEnable(contextMenuStrip_GALDALIN, verifierLesMisesÀJourToolStripMenuItem, b);
            NotifyIconPause();
            // Restores the icon that matches the current connection state without re-enabling or
            // disabling the controls, which the two lines above have already set.
            AfficherIconeEtat(BLUConnectionState);
        }

        // affichage de l'icône d'état sans toucher aux boutons de contrôle
        // (utilisé pour revenir à l'état de connexion après la recherche)
        private void AfficherIconeEtat(ConnectionState e)
        {
            try
            {
                // The default branch covers NOT_CONNECTED, INIT, SEARCHING, CLOSING and any other
                // value, so all of these show the grey "Non connecté" icon.
                switch (e)
                {
                    case ConnectionState.CONNECTED:
                        SetNotifyIcon(SynoZa.Properties.Resources.GALDALIN_icon_green, "Connecté");
                        // The USB tooltip is updated only in the connected case, and any exception
                        // it throws is swallowed by the surrounding catch.
                        MettreAJourInfobulleUsb();
                        break;
                    case ConnectionState.CONNECTING:
                        SetNotifyIcon(SynoZa.Properties.Resources.GALDALIN_icon_orange, "Connection en cours");
                        break;
                    case ConnectionState.AIRPLANE_MODE:
                        SetNotifyIcon(SynoZa.Properties.Resources.GALDALIN_icon_no_connect, "Bluetooth off");
                        break;
                    default:
                        SetNotifyIcon(SynoZa.Properties.Resources.GALDALIN_icon_grey, "Non connecté");
                        break;
                }
            }
            catch { }
        }

        /// <summary>
        /// Can be called from any thread. Off the UI thread it re-posts itself with BeginInvoke and
        /// returns without waiting, so Checked changes later on the UI thread. A null radio button
        /// is ignored.
        /// </summary>
        private void SetRadioButtonCheck(RadioButton radioButton, bool value)
        {
            if (radioButton == null) { return; }
            if (radioButton.InvokeRequired)
            {
                Action action = () => { SetRadioButtonCheck(radioButton, value); };
                radioButton.BeginInvoke(action);
                return;
            }
            radioButton.Checked = value;
        }

        private void ReaderMgmtInit()
        {
            // The pause event starts set so the loop runs at once. The stop event starts unset.
            // Exit is an auto-reset event that the loop signals when it leaves. The thread is only
            // created here, not started.
            ReaderMgmtEventPause = new ManualResetEvent(true);
            ReaderMgmtEventStop = new ManualResetEvent(false);
            ReaderMgmtEventExit = new AutoResetEvent(false);
            ReaderMgmtThread = new Thread(ReaderMgmtProcess);
        }

        private void ReaderMgmtClose()
        {
            // Does nothing if ReaderMgmtInit has not created the thread.
            if (ReaderMgmtThread == null)
                return;
            // Stop is set before Pause so that a loop blocked on the pause event wakes up and then
            // sees the stop request at its 200 ms check.
            ReaderMgmtEventStop.Set();
            ReaderMgmtEventPause.Set();
            // Waits up to 500 ms for the loop to report its exit, and aborts the thread if it has
            // not.
            if (!ReaderMgmtEventExit.WaitOne(500))
                ReaderMgmtThread.Abort();
        }

        private void ReaderMgmtPause()
        {
            // Resetting the event only takes effect at the loop's next WaitOne. The polling below
            // returns once the thread reports WaitSleepJoin or has stopped. WaitSleepJoin also
            // covers the 200 ms loop wait and any blocking wait inside a connection attempt.
            ReaderMgmtEventPause.Reset();
            while ((ReaderMgmtThread.ThreadState & System.Threading.ThreadState.WaitSleepJoin) != System.Threading.ThreadState.WaitSleepJoin)
            {
                Thread.Sleep(50);
                if ((ReaderMgmtThread.ThreadState & System.Threading.ThreadState.Stopped) == System.Threading.ThreadState.Stopped)
                    return;
            }
        }

        private void ReaderMgmtResume()
        {
            // Sets the event again, which lets the management loop pass its next pause wait.
            ReaderMgmtEventPause.Set();
            Console.WriteLine("ReaderMgmtProcess running");
        }

        /// <summary>
        /// Blocks on the pause event and skips all work while closing. On each pass it applies
        /// pending requests and then chooses a path. If a device is chosen but no DeviceId is
        /// known, it makes a first connection. If neither is known, the state becomes
        /// NOT_CONNECTED. If a DeviceId is known but no device, it rebuilds the device from the id
        /// and reconnects. If both are known, it does nothing. The pass repeats every 200 ms until
        /// the stop event is set.
        /// </summary>
        private void ReaderMgmtProcess()
        {
            do
            {
                ReaderMgmtEventPause.WaitOne();
                // resume
                if (BLUConnectionState != ConnectionState.CLOSING)
                {
                    // Requests are applied first. A reader change leaves DeviceId empty and
                    // deviceInformation set to the target, so this same pass goes on to connect to
                    // the new reader.
                    TraiterDemandes();
                    if (string.IsNullOrEmpty(reader.readerInformation.DeviceId))
                    {
                        // lecteur choisi mais pas encore connecté
                        if (reader.deviceInformation != null)
                        {
                            BLUConnectionState = ConnectionState.CONNECTING;
                            ConnexionPilotee(reader.deviceInformation, false);
                        }
                        else
                        {
                            BLUConnectionState = ConnectionState.NOT_CONNECTED;
                        }
                    }
                    else if (reader.deviceInformation == null)
                    {
                        // reconnexion à un lecteur déjà utilisé
                        try
                        {
                            // Blocks this thread until the lookup finishes. A failure arrives as
                            // an exception, is logged, and leaves deviceInformation null, which
                            // gives NOT_CONNECTED below.
                            reader.deviceInformation = DeviceInformation.CreateFromIdAsync(reader.readerInformation.DeviceId).AsTask().Result;
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine("[SERV] CreateFromIdAsync exception: " + e.Message);
                            TraceLog.Ligne("CreateFromIdAsync exception : " + e.Message);
                            reader.deviceInformation = null;
                        }
                        if (reader.deviceInformation == null)
                        {
                            BLUConnectionState = ConnectionState.NOT_CONNECTED;
                        }
                        else
                        {
                            // With reconnexion set to true, a failed attempt clears
                            // deviceInformation, so a later pass looks the device up again from
                            // its id.
                            ConnexionPilotee(reader.deviceInformation, true);
                        }
                    }
                }
            } while (!ReaderMgmtEventStop.WaitOne(200));

            // Reached only once the stop event is set. Setting Exit lets ReaderMgmtClose return
            // without aborting the thread.
            Console.WriteLine("ReaderMgmtProcess stop");
            ReaderMgmtEventExit.Set();
            Console.WriteLine("ReaderMgmtProcess exit");
        }

        private string DemanderDebitMaximal(BluetoothLEDevice device)
        {
            try
            {
                // Checks for the type at run time, so older Windows builds get a status message
                // instead of a type-load failure. Any exception from the request becomes an "echec
                // (...)" status string.
                if (!ApiInformation.IsTypePresent("Windows.Devices.Bluetooth.BluetoothLEPreferredConnectionParameters"))
                    return "indisponible sur ce Windows";
                return DemanderDebitMaximalWindows11(device);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[SERV] RequestPreferredConnectionParameters: " + ex.Message);
                return "echec (" + ex.Message + ")";
            }
        }

        // appel isolé : les types de l'API ne sont chargés que si elle est présente
        [MethodImpl(MethodImplOptions.NoInlining)]
        private string DemanderDebitMaximalWindows11(BluetoothLEDevice device)
        {
            // The request object is also kept in _connParamRequest, so a reference to it outlives
            // this call. The status string is "null" when the request comes back null.
            BluetoothLEPreferredConnectionParametersRequest requete = device.RequestPreferredConnectionParameters(BluetoothLEPreferredConnectionParameters.ThroughputOptimized);
            _connParamRequest = requete;
            string statut = requete != null ? requete.Status.ToString() : "null";
            Console.WriteLine("[SERV] BLE ThroughputOptimized: " + statut);
            return statut;
        }

        private void TemporiserExceptionConnexion(Exception ex, int generation)
        {
            // When the failure comes from a blocking .Result, it is wrapped in an
            // AggregateException, so the inner exception is shown instead when there is one.
            Exception aff = ex is AggregateException && ex.InnerException != null ? ex.InnerException : ex;
            Console.WriteLine("[SERV] ConnectAsync exception: " + aff.Message);
            ExceptionsConnexion++;
            // Escalating backoff on consecutive connection exceptions: the 1st and 2nd wait 2 s,
            // the 3rd to 5th wait 10 s, and later ones wait 60 s. For example, the 7th exception
            // waits 60 s.
            int delaiMs = ExceptionsConnexion <= 2 ? 2000 : ExceptionsConnexion <= 5 ? 10000 : 60000;
            // To limit the trace, only exceptions 1, 2, 3 and 6 are logged, then every tenth (10,
            // 20, ...). The 7th is not logged; the 10th is.
            if (ExceptionsConnexion <= 3 || ExceptionsConnexion == 6 || ExceptionsConnexion % 10 == 0)
            {
                TraceLog.Ligne("ConnectAsync exception : " + aff.Message + " (" + ExceptionsConnexion + " de suite) -> nouvelle tentative dans " + (delaiMs / 1000) + " s");
            }
            // Blocks the management thread, but the wait ends early if the session is abandoned.
            AttendreSaufAbandon(delaiMs, generation).Wait();
        }

        // Vérification différée du pont : 4 s après la connexion, les présences CV et CPS
        // sont relues si aucune notification n'est arrivée depuis le début de la connexion
        // ou depuis la dernière déconnexion du pont ; en cas de refus, le pont est reconstruit.
        private void VerifierPontEtPresences(DateTime debutConnexion, int generation)
        {
            // Starts a task that is not awaited, so the caller returns at once. Any exception
            // inside it is only logged.
            System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    await System.Threading.Tasks.Task.Delay(4000);
                    // The connection is read once, so the null checks and the characteristics used
                    // below all refer to the same object.
                    ReaderConnection rc = reader.readerConnection;
                    // abandon si déconnexion (bluetoothLEDevice == null) ou état non connecté
                    if (rc == null || rc.bluetoothLEDevice == null || BLUConnectionState != ConnectionState.CONNECTED)
                        return;
                    bool okCV = true, okCPS = true;
                    // A presence is read again if its last accepted notification is older than the
                    // connection start or not later than the bridge's last disconnect. For
                    // example, with a connection at T, a CV notification at T+1 s and a bridge
                    // disconnect at T+2 s, the CV presence is read again.
                    if (rc.DerniereNotifCV < debutConnexion || rc.DerniereNotifCV <= DllDriver.DernierDeconnecteUtc)
                        okCV = await RelirePresenceConfirmee(rc.CV_data_it, "CV", cv: true, generation);
                    if (rc.DerniereNotifCPS < debutConnexion || rc.DerniereNotifCPS <= DllDriver.DernierDeconnecteUtc)
                        okCPS = await RelirePresenceConfirmee(rc.CPS_data_it, "CPS", cv: false, generation);
                    // If either read comes back false, the bridge is rebuilt. ReparerPont itself
                    // refuses to run more than once a minute.
                    if (!okCV || !okCPS)
                    {
                        ReparerPont("presence refusee par le pont");
                    }
                }
                catch (Exception e) { TraceLog.Ligne("Verification du pont : " + e.Message); }
            });
        }

        /// <summary>
        /// Reads the characteristic uncached, skips its first byte, and pushes the next 9 bytes to
        /// the bridge. It returns true on every path, including a failed read, an abandoned session
        /// and a caught exception. A value shorter than 10 bytes makes ReadBytes throw, which is
        /// logged here.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> RelirePresence(GattCharacteristic it, string nom, bool cv, int generation)
        {
            try
            {
                var r = await it.ReadValueAsync(BluetoothCacheMode.Uncached);
                // A failed read or an abandoned session pushes nothing.
                if (r.Status != GattCommunicationStatus.Success || ConnexionAAbandonner(generation))
                    return true;
                DataReader sdr = DataReader.FromBuffer(r.Value);
                sdr.ReadByte();
                byte[] b = new byte[9];
                sdr.ReadBytes(b);
                PousserNotifFente(nom, b, cv, generation);
                return true;
            }
            catch (Exception e)
            {
                TraceLog.Ligne("Lecture de repos " + nom + " : " + e.Message);
                return true;
            }
        }

        private void PousserNotifFente(string nom, byte[] b, bool cv, int gen)
        {
            DateTime avant;
            bool ok;
            // Pushes to the bridge under VerrouPont, the same lock LibererSessionCourante takes to
            // mark a session released. Once a generation is released, none of its notifications
            // can reach the bridge.
            lock (VerrouPont)
            {
                // notification d'une session déjà remplacée : état périmé, NON poussé au pont
                if (gen != Volatile.Read(ref GenerationSession))
                    return;
                // The time is taken before the bridge call and stored only if the bridge accepts.
                // VerifierPontEtPresences compares it with the connection start and the bridge's
                // last disconnect time.
                avant = DateTime.UtcNow;
                ok = cv ? dllDriver.DriverNotifySlotChangeCV(b, b.Length) : dllDriver.DriverNotifySlotChangeCPS(b, b.Length);
            }
            // Logs the payload as space-separated hex bytes, marked when the bridge refused it.
            TraceLog.Ligne("Notif " + nom + " : " + BitConverter.ToString(b).Replace("-", " ")
                            + (ok ? "" : " -> pont KO"));
            if (ok)
            {
                if (cv) reader.readerConnection.DerniereNotifCV = avant;
                else reader.readerConnection.DerniereNotifCPS = avant;
            }
            else
            {
                // notification refusée : on reconstruit le pont en arrière-plan
                System.Threading.Tasks.Task.Run(() => ReparerPont("notification " + nom + " refusee"));
            }
        }

        // Reconstruit la session ConDrv, au plus une fois par minute.
        // Retourne false si une réparation a eu lieu il y a moins d'une minute ou si l'ouverture échoue.
        private bool ReparerPont(string motif)
        {
            // Under VerrouPont, it stops and releases the old bridge and then opens a new one. It
            // resends the connection state using the same generation rule as the CONNECTED
            // handler. After the lock is released, it announces the presences again if the bridge
            // opened and a session is connected. The return value is whether the new bridge
            // opened.
            int generationRelecture = -1;
            bool ouvert, connecte;
            lock (VerrouPont)
            {
                // Throttling: if the last attempt was 40 s ago, DerniereReparationPont is later
                // than now minus 60 s, so this call only logs and returns false.
                if (DerniereReparationPont > DateTime.UtcNow.AddMinutes(-1))
                {
                    TraceLog.Ligne("Pont ConDrv : reparation deja tentee il y a moins d'une minute (" + motif + ")");
                    return false;
                }
                // The time is recorded before the attempt, so a failed repair also counts toward
                // the one-minute limit.
                DerniereReparationPont = DateTime.UtcNow;
                TraceLog.Ligne("Pont ConDrv : reinitialisation (" + motif + ")");
                DllDriver ancien = dllDriver;
                bool arrete = false, libere = false;
                try
                {
                    // arrêt et libération de l'ancien pont
                    ancien.Suspendu = true;
                    // Stop and release are tried in order. An exception is logged, and the new
                    // bridge is built anyway.
                    arrete = ancien.DriverStopDriver();
                    libere = ancien.Liberer();
                }
                catch (Exception e) { TraceLog.Ligne("Pont ConDrv : arret : " + e.Message); }
                // The new bridge gets the same CV and CPS callbacks as the old one.
                DllDriver neuf = new DllDriver(new CallbackDelegate(cb_RecvCV), new CallbackDelegate(cb_RecvCPS), true);
                neuf.SurEchecsRepetes = () =>
                {
                    // Repeated failures inside the new bridge schedule another repair, which is
                    // still subject to the one-minute limit.
                    System.Threading.Tasks.Task.Run(() => ReparerPont("3 echecs consecutifs"));
                };
                // Because of short-circuit evaluation, DriverStartDriver is called only if the new
                // bridge initialized.
                ouvert = neuf.IsInitialized && neuf.DriverStartDriver();
                // The new instance replaces the old one even if it failed to open, so every later
                // call goes to it.
                dllDriver = neuf;
                connecte = BLUConnectionState == ConnectionState.CONNECTED && Volatile.Read(ref GenerationLiberee) != Volatile.Read(ref GenerationSession);
                // Generation captured under the lock; if a newer session starts before the
                // re-announcement, RelirePresenceConfirmee drops its data.
                generationRelecture = Volatile.Read(ref GenerationSession);
                // The connection state is sent even if opening failed.
                dllDriver.DriverSetConnectionState(connecte);
                TraceLog.Ligne("Pont ConDrv : reinitialisation " + (ouvert ? "OK" : "ECHEC")
                               + " (arret " + (arrete ? "OK" : "KO") + ", liberation " + (libere ? "OK" : "KO")
                               + ", connexion transmise " + connecte.ToString() + ")");
            }
            // pont rouvert avec une session connectée : les présences lui sont réannoncées
            if (ouvert && connecte)
            {
                // The presences are announced again outside the lock. The captured generation
                // makes the reads drop their data if a newer session has started in the meantime.
                System.Threading.Tasks.Task.Run(async () =>
                {
                    try
                    {
                        ReaderConnection rc = reader.readerConnection;
                        if (rc == null)
                            return;
                        await RelirePresenceConfirmee(rc.CV_data_it, "CV", true, generationRelecture);
                        await RelirePresenceConfirmee(rc.CPS_data_it, "CPS", false, generationRelecture);
                    }
                    catch (Exception e) { TraceLog.Ligne("Re-annonce des presences : " + e.Message); }
                });
            }
            return ouvert;
        }

        // Vrai si la session courante est encore celle de l'abonnement ; une notification
        // d'une session périmée est ignorée et journalisée une seule fois par génération.
        private bool SessionCourante(int generationAbonnement)
        {
            // A match with the current generation returns true. A stale generation returns false
            // and is logged at most once, and only if it is higher than the last stale generation
            // logged.
            int courante = Volatile.Read(ref GenerationSession);
            if (generationAbonnement == courante)
                return true;
            int jtd = Volatile.Read(ref DerniereGenerationPerimeeJournalisee);
            // The compare-exchange lets only one thread log a given generation. For example, with
            // current generation 7 and the last logged value 0, the first callback for generation
            // 5 moves the value to 5 and logs. A second one sees 5 > 5 as false and stays silent,
            // and a later one for generation 4 is not logged either.
            if (generationAbonnement > jtd && Interlocked.CompareExchange(ref DerniereGenerationPerimeeJournalisee, generationAbonnement, jtd) == jtd)
                TraceLog.Ligne("Notification d'une session perimee ignoree (generation " + generationAbonnement + ", courante " + courante + ")");
            return false;
        }

        // session remplacée, déconnexion demandée, changement de lecteur demandé ou
        // fermeture en cours : inutile de continuer la mise en place de la session
        private bool ConnexionAAbandonner(int generation)
        {
            // True if any of the four conditions holds. Setup loops and waits use this check to
            // stop early.
            return generation != Volatile.Read(ref GenerationSession)
                   || Volatile.Read(ref DeconnexionDemandee) == 1
                   || Volatile.Read(ref LecteurDemande) != null
                   || FermetureEnCours;
        }

        // Changement de lecteur demandé depuis l'IHM
        private void DemanderLecteur(DeviceInformation cible)
        {
            // le lecteur actif est redemandé : la session est conservée
            if (cible.Id == reader.readerInformation.DeviceId
                && BLUConnectionState == ConnectionState.CONNECTED)
            {
                // Asking for the reader already connected queues nothing, and a disconnect request
                // that is already pending stays in place.
                TraceLog.Ligne("Lecteur choisi = lecteur actif (" + cible.Name + "), session conservee");
                return;
            }
            // Clears any pending disconnect before setting the target, so the reader change takes
            // precedence. A non-null LecteurDemande also makes ConnexionAAbandonner true, which
            // cuts short a connection attempt in progress. The request is only recorded here;
            // TraiterDemandes applies it on the management thread.
            Interlocked.Exchange(ref DeconnexionDemandee, 0);
            Interlocked.Exchange(ref LecteurDemande, cible);
            TraceLog.Ligne("Changement de lecteur demande : " + cible.Name);
        }

        // Déconnexion de la session courante
        private void DemanderDeconnexion()
        {
            // Clears a pending reader change and sets the flag. Like a reader change, this makes
            // any connection attempt in progress abandon.
            Interlocked.Exchange(ref LecteurDemande, null);
            Interlocked.Exchange(ref DeconnexionDemandee, 1);
            TraceLog.Ligne("Deconnexion demandee");
        }

        // Appliqué par le thread ReaderMgmtThread : traite la déconnexion ou le
        // changement de lecteur demandés, en libérant la session BLE courante.
        private void TraiterDemandes()
        {
            // During an update, requests stay pending with their flags untouched and are applied
            // on a later pass.
            if (MiseAJourEnCours)
                return;
            // Exchange reads and clears the flag in one step, so each request is handled once even
            // if it was set several times.
            if (Interlocked.Exchange(ref DeconnexionDemandee, 0) == 1)
            {
                LibererSessionCourante("Deconnecter");
                reader.deviceInformation = null;
                OublierLecteur();
                SetButtonEnable(button_Deconnecter, false);
                SetContextMenuStripEnable(contextMenuStrip_GALDALIN, deconnecterToolStripMenuItem, false);
                // With DeviceId and deviceInformation both cleared, later passes of
                // ReaderMgmtProcess keep the state at NOT_CONNECTED until a reader is chosen.
                BLUConnectionState = ConnectionState.NOT_CONNECTED;
                return;
            }
            // Takes the pending target and clears it in one step.
            DeviceInformation cible = Interlocked.Exchange(ref LecteurDemande, null);
            if (cible == null)
                return;
            // The same-reader check is repeated here because the connection state may have changed
            // since the request was made.
            if (cible.Id == reader.readerInformation.DeviceId
                && BLUConnectionState == ConnectionState.CONNECTED)
            {
                TraceLog.Ligne("Lecteur choisi = lecteur actif (" + cible.Name + "), session conservee");
                return;
            }
            LibererSessionCourante("changement de lecteur vers " + cible.Name);
            reader.deviceInformation = cible;
            // Leaving deviceInformation set to the target with an empty DeviceId makes
            // ReaderMgmtProcess follow its first-connection path with reconnexion set to false.
            reader.readerInformation.DeviceId = string.Empty;
        }

        // Déconnexion demandée : l'appareil est oublié, la prochaine connexion
        // passera par le scan comme au premier démarrage
        private void OublierLecteur()
        {
            try
            {
                // Each chained assignment clears both the runtime value and the saved setting.
                // Failures while saving are ignored, and the labels are reset to "..." in all
                // cases.
                reader.readerInformation.DeviceId = Properties.Settings.Default.DeviceId = "";
                reader.readerInformation.NomLecteur = Properties.Settings.Default.NomLecteur = "";
                reader.readerInformation.NumeroModele = Properties.Settings.Default.NumeroModele = "";
                reader.readerInformation.NumeroSerie = Properties.Settings.Default.NumeroSerie = "";
                reader.readerInformation.VersionFirmware = Properties.Settings.Default.VersionFirmware = "";
                reader.readerInformation.VersionSoftware = Properties.Settings.Default.VersionSoftware = "";
                reader.readerInformation.VersionHardware = Properties.Settings.Default.VersionHardware = "";
                reader.readerInformation.NomFabricant = Properties.Settings.Default.NomFabricant = "";
                Properties.Settings.Default.Save();
            }
            catch { }
            SetLabelText(label_IDLecteur, "...");
            SetLabelText(label_NomLecteur, "...");
            SetLabelText(label_NumeroModele, "...");
            SetLabelText(label_NumeroSerie, "...");
            SetLabelText(label_VersionFirmware, "...");
            SetLabelText(label_VersionSoftware, "...");
            SetLabelText(label_VersionHardware, "...");
            SetLabelText(label_Fabricant, "...");
        }

        // Temporisation interruptible : rend La main dès qu'un abandon est demandé
        private async Task AttendreSaufAbandon(int delaiMs, int generation)
        {
            // Checks every 200 ms, so the wait can run up to about 200 ms past delaiMs. A request,
            // a new session or shutdown ends it early.
            System.Diagnostics.Stopwatch chrono = System.Diagnostics.Stopwatch.StartNew();
            while (chrono.ElapsedMilliseconds < delaiMs && !ConnexionAAbandonner(generation))
                await Task.Delay(200);
        }

        /// <summary>
        /// Before publishing, waits until 2500 ms have passed since the bridge's last disconnect or
        /// the link-loss counter changes, and gives up if the session is abandoned. For example,
        /// 2100 ms gives a sleep of min(200, 400) + 1 = 201 ms, and 2400 ms gives 101 ms. Returns
        /// true only when CONNECTED is published.
        /// </summary>
        private bool PublierConnecte(int generation, DateTime debutConnexion, int pertesAvant)
        {
            while (true)
            {
                if (ConnexionAAbandonner(generation))
                {
                    TraceLog.Ligne("Connexion remplacee avant publication : etat non publie");
                    return false;
                }
                if (Volatile.Read(ref PertesLiaison) != pertesAvant)
                    break;
                double depuis = DllDriver.MsDepuisDernierDeconnecte;
                if (depuis >= 2500)
                    break;
                System.Threading.Thread.Sleep((int)Math.Min(200, 2500 - depuis) + 1);
            }
            if (Volatile.Read(ref PertesLiaison) != pertesAvant)
            {
                // Losses before publication use the same 2 s, 10 s, 60 s escalation as connection
                // exceptions, counted separately and reset once a publication succeeds.
                CoupuresAvantPublication++;
                int delaiMs = CoupuresAvantPublication <= 2 ? 2000 : CoupuresAvantPublication <= 5 ? 10000 : 60000;
                TraceLog.Ligne("Liaison BLE coupee avant publication (session " + generation + ", " + CoupuresAvantPublication + " de suite) : etat non publie, reconnexion complete dans " + (delaiMs/1000) + " s");
                LibererSessionCourante("liaison coupee avant publication");
                reader.deviceInformation = null;
                // With deviceInformation cleared, if a DeviceId is set, the next pass of
                // ReaderMgmtProcess looks the device up again from its id.
                BLUConnectionState = ConnectionState.CONNECTING;
                // The wait uses the generation read after the release. Passing the old one would
                // end the wait at once, because the release has already moved GenerationSession
                // past it.
                AttendreSaufAbandon(delaiMs, Volatile.Read(ref GenerationSession)).Wait();
                return false;
            }
            CoupuresAvantPublication = 0;
            TraceLog.Ligne("Etat connecte publie (session " + generation + ")");
            // CONNECTED is set only after the link has stayed up through the waiting period above.
            BLUConnectionState = ConnectionState.CONNECTED;
            ReaderSettingsRefresh();
            EvaluerBranchement();
            // vérification en filigrane du pont et rattrapage de présence (non bloquant)
            VerifierPontEtPresences(debutConnexion, generation);
            return true;
        }

        // Toute fermeture de session passe par ici
        private void LibererSessionCourante(string motif)
        {
            // The generation is raised first, so the old session's callbacks and any setup still
            // running fail their generation checks before the bridge is told the session is
            // disconnected.
            Interlocked.Increment(ref GenerationSession);
            DetacherEvenementConnexion();
            try
            {
                lock (VerrouPont)
                {
                    // Marks this generation as released. The CONNECTED handler and ReparerPont
                    // then do not announce a connection until ConnexionPilotee raises the
                    // generation again.
                    Volatile.Write(ref GenerationLiberee, Volatile.Read(ref GenerationSession));
                    if (dllDriver != null)
                        dllDriver.DriverSetConnectionState(false);
                }
            }
            catch { }
            // Local disconnect failures are ignored. The CV and CPS reassembly buffers are then
            // reset, so no partial data carries over to the next session.
            try { reader.readerConnection.DisconnectLocal(); } catch { }
            reader.ReassemblageCV.Reinitialiser();
            reader.ReassemblageCPS.Reinitialiser();
            LecteurWired = -1;
            TraceLog.Ligne("Session BLE liberee (" + motif + ")");
        }

        // cible : lecteur à connecter. reconnexion : session déjà connue (CreateFromIdAsync)
        // -> l'état passe à NOT_CONNECTED si la connexion échoue.
        private void ConnexionPilotee(DeviceInformation cible, bool reconnexion)
        {
            // nouvelle session, numérotée : tout abonnement de la session qui
            // se termine est alors rejeté à sa réception (SessionCourante)
            int generation = Interlocked.Increment(ref GenerationSession);
            Exception aTemporiser = null;
            // The start time and the link-loss count are recorded before connecting.
            // PublierConnecte and the background bridge check use them to spot losses and stale
            // notifications.
            ConnexionPiloteeEnCours = true;
            DateTime debutConnexion = DateTime.UtcNow;
            int pertesAvant = Volatile.Read(ref PertesLiaison);
            try
            {
                bool ok = false;
                try
                {
                    // Blocks the management thread until the connection attempt finishes. An
                    // exception is kept, and its backoff runs after the finally block so that
                    // ConnexionPiloteeEnCours is already false during the wait.
                    ok = ConnectAsync(cible, generation).Result;
                }
                catch (Exception ex)
                {
                    // temporisation après le finally, une fois ConnexionPiloteeEnCours retombé
                    aTemporiser = ex;
                }
                // A reconnection needs only success and a device object. A first connection also
                // needs the device to report Connected. A failed first connection changes nothing,
                // so the next pass tries the same device again.
                BluetoothLEDevice bled = reader.readerConnection.bluetoothLEDevice;
                if (ok && bled != null
                    && (reconnexion || bled.ConnectionStatus == BluetoothConnectionStatus.Connected))
                {
                    PublierConnecte(generation, debutConnexion, pertesAvant);
                }
                else if (reconnexion)
                {
                    // A failed reconnection clears deviceInformation, so the next pass looks the
                    // device up again from its DeviceId.
                    BLUConnectionState = ConnectionState.NOT_CONNECTED;
                    reader.deviceInformation = null;
                }
            }
            finally
            {
                ConnexionPiloteeEnCours = false;
            }
            // The exception backoff is applied with this attempt's generation, so a new request or
            // shutdown ends the wait early.
            if (aTemporiser != null)
                TemporiserExceptionConnexion(aTemporiser, generation);
        }
    }
}
