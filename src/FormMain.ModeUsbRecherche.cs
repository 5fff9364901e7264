/*
 * Tracks the Bluetooth LE link to the card reader, offers and writes the reader's automatic USB
 * mode, and runs the reader search on a worker thread. Connection events and power-status
 * notifications carry a session generation, which is checked against GenerationSession and
 * GenerationLiberee so events from a released or replaced session are dropped. A cable plug-in
 * sets BranchementAEvaluer; EvaluerBranchement and ProposerModeUsb read settings 0xbbf0 in the
 * background, then PoserQuestionModeUsb asks the user on the window thread and ActiverModeUsb
 * writes the switch with retries. LecteurWired and LecteurBasculeUsb together decide the tray
 * tooltip text. Helpers move control, label, menu and dialog updates onto the window thread, and
 * ReponseMaj parses a small update reply by string search.
 */
using System;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Windows.Storage.Streams;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Security.Cryptography;
using Microsoft.Win32;
using SynoZa.Properties;

namespace SynoZa
{
    public partial class FormMain : Form
    {
        #region FormMain

        /// <summary>
        /// Handles the stack's connection-status events for the current BLE device: it drops stale
        /// events, passes the state to the driver bridge under VerrouPont, and turns a reconnection
        /// the software did not request into a full reconnection.
        /// </summary>
        private void BluetoothLEDevice_ConnectionStatusChanged(BluetoothLEDevice sender, object args)
        {
            try
            {
                // Protection contre les exceptions ConnectionStatus lors du switch bluetooth/USB.
                if (sender == null) { return; }
                // With no reader or no connection object, the event cannot be matched to a
                // session, so it is dropped before anything is read from it.
                if (reader == null || reader.readerConnection == null) { return; }

                // The generation is read before taking the lock, so a session change that happens
                // while waiting for VerrouPont shows up as a mismatch inside the lock.
                int genEvenement = Volatile.Read(ref GenerationSession);
                bool connecte = (sender.ConnectionStatus == BluetoothConnectionStatus.Connected);

                // Évènement d'un objet déjà libéré (session migrée) : ignoré.
                if (sender != reader.readerConnection.bluetoothLEDevice)
                {
                    TraceLog.Ligne("BLE " + (connecte ? "connecte" : "deconnecte")
                        + " : evenement d'un objet perime, ignore");
                    return;
                }

                // Connexion détectée en plein pilotage logiciel : ce n'est pas une
                // reconnexion spontanée, pas de filet ; on s'en remet au pilotage logiciel.
                if (connecte && ConnexionPiloteeEnCours)
                {
                    TraceLog.Ligne("BLE connecte pendant une connexion pilotee, ignore (pas de filet)");
                    return;
                }

                // Verrou partagé avec la libération de session.
                lock (VerrouPont)
                {
                    // Re-read under the same lock that session release takes, so the counter and
                    // DriverSetConnectionState can never act on a session released in between.
                    int genCourante = Volatile.Read(ref GenerationSession);

                    // Session transformée ou déjà libérée entre-temps : ni compteur, ni déconnexion.
                    if (genEvenement != genCourante || Volatile.Read(ref GenerationLiberee) == genCourante)
                    {
                        TraceLog.Ligne("BLE " + (connecte ? "connecte" : "deconnecte")
                            + " : session liberee, evenement ignore");
                        return;
                    }

                    // Each disconnect event that passes the generation checks counts as one
                    // observed link loss.
                    if (!connecte)
                    {
                        Interlocked.Increment(ref PertesLiaison);   // perte de liaison observée par le stack
                    }
                    // Transmet l'état de connexion au pont du pilote.
                    if (dllDriver != null) { dllDriver.DriverSetConnectionState(connecte); }
                }

                // The state change, button update and safety-net reconnection run outside the
                // lock, so RelancerConnexionComplete can release the session without already
                // holding VerrouPont.
                if (connecte)
                {
                    Console.WriteLine("[SERV] BluetoothLEDevice Connected");
                    TraceLog.Ligne("BLE connecte (reconnexion spontanee du stack, etat " + BLUConnectionState.ToString() + ")");
                    BLUConnectionState = ConnectionState.CONNECTED;
                    SetButtonEnable(button_Deconnecter, true);

                    // Reconnexion complète from scratch, plafonnée par HistoriqueFilet
                    // (10 min / 4 max) pour ne pas boucler si le lecteur est hors de portée.
                    RelancerConnexionComplete();
                }
                else
                {
                    Console.WriteLine("[SERV] BluetoothLEDevice Disconnected");
                    TraceLog.Ligne("BLE deconnecte (etat " + BLUConnectionState.ToString() + ")");
                    BLUConnectionState = ConnectionState.NOT_CONNECTED;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[SERV] BluetoothLEDevice_ConnectionStatusChanged exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the low 16 bits of the first Guid field, which Guid.ToByteArray stores
        /// little-endian; for 0000bbf0-0000-1000-8000-00805f9b34fb, bytes[0]=0xF0 and bytes[1]=0xBB
        /// give 0xBBF0.
        /// </summary>
        public static UInt16 ConvertUuidToShortId(Guid uuid)
        {
            // Get the short Uuid
            byte[] bytes = uuid.ToByteArray();
            return (UInt16)((bytes[1] << 8) | bytes[0]);
        }

        /// <summary>
        /// Safety-net reconnection: it tears the current session down and lets reader management
        /// start again from the device lookup, throttled through HistoriqueFilet and DernierFilet.
        /// </summary>
        private void RelancerConnexionComplete()
        {
            try
            {
                lock (HistoriqueFilet)
                {
                    // A trigger within 5 s of the last accepted one is a duplicate. After that
                    // come a 10-minute window and a cap of 4: accepted triggers at 0, 2, 4 and 6
                    // min block one at 8 min, and one at 10 min 01 s passes once the 0-min entry
                    // is pruned. Refused triggers do not move DernierFilet.
                    if (DernierFilet > DateTime.Now.AddSeconds(-5)) { TraceLog.Ligne("Filet : evenement duplique ignore"); return; }
                    HistoriqueFilet.RemoveAll(t => t < DateTime.Now.AddMinutes(-10));
                    if (HistoriqueFilet.Count >= 4) { TraceLog.Ligne("Filet reconnexion SUSPENDU (4 declenchements en 10 min) - etat degrade conserve"); return; }
                    HistoriqueFilet.Add(DateTime.Now);
                    DernierFilet = DateTime.Now;
                }
                TraceLog.Ligne("Filet : reconnexion complete from scratch");
                // Management is paused while the session is released, the device information
                // cleared and the state set to CONNECTING, so it resumes from that reset state.
                ReaderMgmtPause();
                this.LibererSessionCourante("filet de reconnexion");
                reader.deviceInformation = null;
                BLUConnectionState = ConnectionState.CONNECTING;
                ReaderMgmtResume();
            }
            catch (Exception ex)
            {
                TraceLog.Ligne("RelancerConnexionComplete : " + ex.Message);
            }
        }

        /// <summary>Relit les réglages du lecteur (caractéristique 0xbbf0), notamment
        /// la bascule « mode USB automatique ».</summary>
        private void ReaderSettingsRefresh()
        {
            // LecteurBasculeUsb holds -1 for unknown, 0 for inactive and 1 for active. Only 1 lets
            // the tooltip switch to USB mode.
            GattCharacteristic cSet = reader.readerConnection.Settings_BBF0;

            // -1 tant que la lecture n'a pas abouti : la bascule ne doit pas s'armer sur
            // une valeur par défaut.
            LecteurBasculeUsb = -1;

            if (cSet == null)
            {
                return;
            }

            // The read runs on the thread pool and the method returns at once. If the read fails
            // or yields null, LecteurBasculeUsb stays at -1.
            Task.Run(async () =>
            {
                try
                {
                    ReaderSettings reglages = await ReaderSettings.LireAsync(cSet);

                    if (reglages != null)
                    {
                        LecteurBasculeUsb = reglages.BasculeUsb ? 1 : 0;
                        Console.WriteLine("[SERV] Reglages lecteur : veille=" + reglages.DelaiSecondes
                            + " s, bascule USB=" + (reglages.BasculeUsb ? "active" : "inactive"));
                    }
                    else
                    {
                        Console.WriteLine("[SERV] Reglages lecteur : lecture impossible");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[SERV] Reglages lecteur : " + ex.Message);
                }

                // Called after success and after failure alike, so the tooltip drops out of USB
                // mode when the switch state is unknown.
                MettreAJourInfobulleUsb();
            });
        }

        /// <summary>CVI AlimentationLecteur : le lecteur signale l'état de son câble USB.
        /// Donnée relayée, conservée pour la question de bascule et l'infobulle.</summary>
        private void OnBatteryLevelStatusChanged(int generationAbonnement, GattValueChangedEventArgs args)
        {
            try
            {
                // Session transformée ou libérée : notification ignorée.
                if (!SessionCourante(generationAbonnement)) { return; }

                byte[] valeur;
                CryptographicBuffer.CopyToByteArray(args.CharacteristicValue, out valeur);

                // The status needs bytes 1 and 2. It is bits 1-2 of their little-endian 16-bit
                // value: byte 1 = 0x02 and byte 2 = 0x00 give (0x0002 >> 1) & 3 = 1, and byte 1 =
                // 0x06 gives 3, so the value lies in 0..3.
                if (valeur == null || valeur.Length < 3) { return; }

                // Octets 1-2 : présence de sources d'alimentation en mode little-endian.
                int statutAlimentation = ((valeur[1] | (valeur[2] << 8)) >> 1) & 0b11;

                // Repeated notifications with an unchanged value are dropped before anything is
                // logged or evaluated.
                if (statutAlimentation == this.LecteurWired) { return; }   // déjà traité

                this.LecteurWired = statutAlimentation;

                // Unplugging cancels any plug-in still waiting to be evaluated.
                if (statutAlimentation == 0)
                {
                    Interlocked.Exchange(ref this.BranchementAEvaluer, 0);   // débranché : plus de branchement à évaluer
                }

                Console.WriteLine("[SERV] Alimentation lecteur : wired=" + statutAlimentation);
                MettreAJourInfobulleUsb();

                // La première valeur reçue n'est pas traitée comme un branchement.
                bool branche = (statutAlimentation == 1) && (DernierWiredConnu == 0);

                // Values 2 and 3 are stored in LecteurWired but leave DernierWiredConnu alone, so
                // a later 1 counts as a plug-in only when the last 0-or-1 value seen was 0.
                if (statutAlimentation == 0 || statutAlimentation == 1)
                {
                    DernierWiredConnu = statutAlimentation;
                }

                // The flag is set before EvaluerBranchement runs, and that method consumes it
                // atomically, so one plug-in leads to at most one question.
                if (branche)
                {
                    Interlocked.Exchange(ref this.BranchementAEvaluer, 1);
                }

                // Evaluation also runs when no new plug-in was flagged; a flag left by
                // ReArmerBranchement then gets its retry here.
                if (statutAlimentation == 1)
                {
                    EvaluerBranchement();
                }
            }
            catch { }
        }

        /// <summary>
        /// Marshals itself onto the window thread, then sets the tray text from LecteurWired and
        /// LecteurBasculeUsb; outside CONNECTED it leaves the text as it is.
        /// </summary>
        private void MettreAJourInfobulleUsb()
        {
            try
            {
                if (this.InvokeRequired)
                {
                    this.BeginInvoke((MethodInvoker)MettreAJourInfobulleUsb);
                    return;
                }
                if (BLUConnectionState != ConnectionState.CONNECTED) { return; }

                // USB mode needs both the cable status 1 and a switch confirmed active (1); an
                // unknown switch (-1) counts as not in USB mode.
                if (LecteurWired == 1 && LecteurBasculeUsb == 1)
                {
                    // En USB les cartes ne passent plus par le BLE : infobulle distincte
                    // et un avertissement unique à l'état « branché ».
                    notifyIcon_GALDALIN.Text = "Connecté - lecteur en mode USB";

                    // Bulle explicative unique au passage en mode USB.
                    if (!BalloonUsbAffiche)
                    {
                        BalloonUsbAffiche = true;
                        notifyIcon_GALDALIN.ShowBalloonTip(3000, NomAffichage.Service,
                            "Mode USB, les cartes ne sont plus disponibles en bluetooth.", ToolTipIcon.Info);
                    }
                }
                else
                {
                    // The balloon is re-armed here, so each new move into USB mode shows it once.
                    notifyIcon_GALDALIN.Text = "Connecté";
                    // Réarme la bulle pour re-signaler si l'USB se rebranche
                    BalloonUsbAffiche = false;
                }
            }
            catch { }
        }

        /// <summary>
        /// Consumes the pending plug-in flag and asks the question when the reader is connected and
        /// powered by cable. Without a pending flag it does nothing.
        /// </summary>
        private void EvaluerBranchement()
        {
            if (BLUConnectionState != ConnectionState.CONNECTED) { return; }
            if (LecteurWired != 1) { return; }   // non branché : rien
            // The exchange clears the flag and returns its old value in one step, so two threads
            // cannot both proceed for the same plug-in.
            if (Interlocked.Exchange(ref this.BranchementAEvaluer, 0) == 0) { return; }   // déjà évalué
            this.ProposerModeUsb();
        }

        /// <summary>
        /// Puts the pending plug-in back after an evaluation that could not finish. This happens
        /// for the configured reader only and while the last status was not unplugged, so a later
        /// status notification of 1 tries again.
        /// </summary>
        private void ReArmerBranchement(string idLecteur)
        {
            if (idLecteur != Settings.Default.DeviceId) { return; }
            if (LecteurWired == 0) { return; }
            Interlocked.Exchange(ref this.BranchementAEvaluer, 1);
            TraceLog.Ligne("Mode USB : evaluation impossible pour l'instant (session ou BBF0 indisponible) -> branchement garde");
        }

        /// <summary>Propose d'activer la bascule « mode USB automatique » du lecteur quand
        /// son câble USB est branché et que la bascule est inactive.
        /// Pré-requis : matériel ≥ 2 et logiciel ≥ 4 (versions majeures).</summary>
        private void ProposerModeUsb()
        {
            // The device id is captured here so every later step, including the asynchronous read
            // and the dialog, can detect a reader change.
            string lecteurLu = Settings.Default.DeviceId;

            if (BLUConnectionState != ConnectionState.CONNECTED)
            {
                ReArmerBranchement(lecteurLu);
                return;
            }

            if (!Settings.Default.ProposerModeUsb) { return; }   // case déjà cochée

            ReaderInformation ri = reader.readerInformation;
            // Reader information is compared on major versions only; an older reader gets no
            // question and the plug-in flag is not restored.
            if (ri.VersionHardwareMajeure < 2 || ri.VersionSoftwareMajeure < 4) { return; }   // lecteur trop ancien

            GattCharacteristic cSet = reader.readerConnection.Settings_BBF0;
            if (cSet == null)
            {
                ReArmerBranchement(lecteurLu);
                return;
            }

            // Une seule question à la fois
            if (Interlocked.CompareExchange(ref this.QuestionModeUsbEnCours, 1, 0) != 0) { return; }

            // Checked again after QuestionModeUsbEnCours is taken: a disconnect in between must
            // release the flag and restore the plug-in, or the question would be blocked.
            if (BLUConnectionState != ConnectionState.CONNECTED)
            {
                Interlocked.Exchange(ref this.QuestionModeUsbEnCours, 0);
                ReArmerBranchement(lecteurLu);
                return;
            }

            // Reads the reader settings with a timeout. It asks the question only when the switch
            // reads as inactive; a null result, a timeout or an exception counts as a failure.
            Task.Run(async () =>
            {
                bool poser = false;
                bool echec = false;

                try
                {
                    // Pas de blocage interminable si le lecteur reste muet sur l'interrogation
                    Task<ReaderSettings> lecture = ReaderSettings.LireAsync(cSet);

                    if (await Task.WhenAny(lecture, Task.Delay(DelaiLectureReglagesMs)) != lecture)
                    {
                        echec = true;
                        TraceLog.Ligne("Mode USB : reglages du lecteur sans reponse en "
                            + (DelaiLectureReglagesMs / 1000) + " s -> question non posee");
                    }
                    else if (await lecture is ReaderSettings reglages)
                    {
                        // The cached switch state is updated only while the same reader is
                        // configured, so a reply for an older reader cannot overwrite the new
                        // one's state.
                        if (Settings.Default.DeviceId == lecteurLu)
                        {
                            LecteurBasculeUsb = reglages.BasculeUsb ? 1 : 0;
                        }
                        poser = !reglages.BasculeUsb;
                    }
                    else
                    {
                        echec = true;
                        TraceLog.Ligne("Mode USB : reglages du lecteur illisibles -> question non posee");
                    }
                }
                catch (Exception ex)
                {
                    echec = true;
                    TraceLog.Ligne("Mode USB : lecture des reglages impossible (" + ex.Message + ")");
                }

                // Every path that asks no question releases QuestionModeUsbEnCours; a successful
                // read of an active switch just refreshes the tooltip.
                if (!poser)
                {
                    // Echec de lecture sur perte de liaison ou changement de caractéristique :
                    // le branchement reste à évaluer.
                    Interlocked.Exchange(ref this.QuestionModeUsbEnCours, 0);
                    if (echec)
                    {
                        // After a failure the plug-in is restored only when the link dropped or
                        // the 0xbbf0 characteristic object was replaced; a plain failure on a
                        // stable link leaves it consumed.
                        if (BLUConnectionState != ConnectionState.CONNECTED
                            || cSet != reader.readerConnection.Settings_BBF0)
                        {
                            ReArmerBranchement(lecteurLu);
                        }
                    }
                    MettreAJourInfobulleUsb();
                    return;
                }

                try
                {
                    // The reader may have changed during the read; the flag is then released and
                    // no question is asked.
                    if (Settings.Default.DeviceId != lecteurLu)
                    {
                        Interlocked.Exchange(ref this.QuestionModeUsbEnCours, 0);
                        TraceLog.Ligne("Mode USB : lecteur change pendant la lecture des reglages -> question non posee");
                        return;
                    }

                    // The device id goes to a field because the dialog runs later on the window
                    // thread through BeginInvoke and needs it there.
                    this.LecteurQuestionModeUsb = lecteurLu;
                    this.BeginInvoke((MethodInvoker)PoserQuestionModeUsb);
                }
                catch (Exception ex)
                {
                    Interlocked.Exchange(ref this.QuestionModeUsbEnCours, 0);
                    TraceLog.Ligne("Mode USB : question non affichee (" + ex.Message + ")");
                }
            });
        }

        /// <summary>
        /// Shows the USB mode dialog on the window thread and applies the answer. The finally block
        /// releases QuestionModeUsbEnCours on every path, after the await on ActiverModeUsb, so no
        /// second question can open during the write retries.
        /// </summary>
        private async void PoserQuestionModeUsb()
        {
            // Records whether this call disabled the Parametres item, so the finally block
            // re-enables it only in that case and never re-enables an item the open settings
            // screen disabled.
            bool menuParametresCoupe = false;

            try
            {
                // Menu Parametres coupe : ecran Parametres ouvert, ne pas empiler la question.
                if (!this.paramètresToolStripMenuItem.Enabled)
                {
                    TraceLog.Ligne("Mode USB : ecran Parametres ouvert -> question non posee");
                    return;
                }

                // Le périphérique lu peut avoir changé pendant la lecture async
                if (Settings.Default.DeviceId != this.LecteurQuestionModeUsb)
                {
                    TraceLog.Ligne("Mode USB : lecteur change avant la question -> question non posee");
                    return;
                }

                // The Parametres item is disabled while the modal dialog is open, so the settings
                // screen cannot open on top of it.
                SetContextMenuStripEnable(contextMenuStrip_GALDALIN, paramètresToolStripMenuItem, false);
                menuParametresCoupe = true;

                TraceLog.Ligne("Mode USB : cable branche, bascule inactive -> question posee");
                bool accepter;
                bool neJamaisDemander;

                // The answer and the check box are read before the form is disposed at the end of
                // the using block.
                using (FormModeUsb formulaire = new FormModeUsb())
                {
                    accepter = formulaire.ShowDialog() == DialogResult.Yes;
                    neJamaisDemander = formulaire.NePlusDemander;
                }

                TraceLog.Ligne("Mode USB : reponse " + (accepter ? "Oui" : "Non") + (neJamaisDemander ? ", ne plus demander" : ""));

                // Le lecteur a changé de périphérique pendant que la question était affichée :
                // la réponse concerne l'ancien lecteur et ne doit ni toucher les réglages
                // du nouveau, ni écraser son choix mémorisé (case à cocher globale)
                if (Settings.Default.DeviceId != this.LecteurQuestionModeUsb)
                {
                    TraceLog.Ligne("Mode USB : lecteur change pendant la question -> reponse ignoree");
                    return;
                }

                // "Never ask again" is applied whether the answer was yes or no. If Save fails,
                // the in-memory setting still stops questions until the application restarts.
                if (neJamaisDemander)
                {
                    Settings.Default.ProposerModeUsb = false;

                    try
                    {
                        Settings.Default.Save();
                    }
                    catch (Exception ex)
                    {
                        TraceLog.Ligne("Mode USB : « ne plus demander » non enregistre (" + ex.Message + ")");
                    }
                }

                // Awaited inside the try, so the finally block runs only after activation has
                // ended, whether it succeeded, was abandoned or was cancelled.
                if (accepter)
                {
                    await this.ActiverModeUsb();
                }
            }
            catch (Exception ex)
            {
                TraceLog.Ligne("Mode USB : " + ex.Message);
            }
            finally
            {
                // Re-enabling goes through SetContextMenuStripEnable, which marshals to the window
                // thread if the continuation after the await runs elsewhere.
                if (menuParametresCoupe)
                {
                    SetContextMenuStripEnable(contextMenuStrip_GALDALIN, paramètresToolStripMenuItem, true);
                }
                Interlocked.Exchange(ref this.QuestionModeUsbEnCours, 0);
            }
        }

        /// <summary>
        /// Writes the automatic USB switch and loops until the reader confirms it, the user
        /// cancels, or the configured reader changes. Each pass reads the connection state and the
        /// 0xbbf0 characteristic again.
        /// </summary>
        private async Task ActiverModeUsb()
        {
            while (true)
            {
                // Lecteur changé entre deux tentatives : abandon
                if (Settings.Default.DeviceId != this.LecteurQuestionModeUsb)
                {
                    TraceLog.Ligne("Mode USB : lecteur change -> activation abandonnee");
                    return;
                }

                bool confirme = false;
                // Without a connection or a characteristic no write is attempted; the pass falls
                // through to the retry dialog with the "not connected" reason.
                GattCharacteristic cSet = reader.readerConnection.Settings_BBF0;
                bool connecte = (BLUConnectionState == ConnectionState.CONNECTED) && (cSet != null);

                if (connecte)
                {
                    try
                    {
                        Task<bool> ecriture = ReaderSettings.EcrireBasculeUsbAsync(cSet, true);

                        // A write that exceeds DelaiEcritureReglagesMs counts as not confirmed, so
                        // the user is offered a retry while the write task may still finish.
                        if (await Task.WhenAny(ecriture, Task.Delay(DelaiEcritureReglagesMs)) == ecriture)
                        {
                            confirme = await ecriture;
                        }
                        else
                        {
                            TraceLog.Ligne("Mode USB : ecriture du reglage sans reponse en "
                                + (DelaiEcritureReglagesMs / 1000) + " s");

                            // Observation sans blocage : la relecture rattrape un écart
                            // d'acquittement réel plus tard, la retentative non.
                            _ = ecriture.ContinueWith(t =>
                            {
                                // Reading Exception marks a fault on the abandoned write as
                                // observed. The settings are then read again so LecteurBasculeUsb
                                // reflects what the reader actually holds.
                                _ = t.Exception;

                                if (BLUConnectionState == ConnectionState.CONNECTED)
                                {
                                    this.ReaderSettingsRefresh();
                                }
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        TraceLog.Ligne("Mode USB : ecriture du reglage impossible (" + ex.Message + ")");
                    }
                }

                // Confirmation means EcrireBasculeUsbAsync returned true.
                if (confirme)
                {
                    // Mise à jour optimiste : la bascule est armée sans attendre de relecture,
                    // pour que l'infobulle passe en mode USB si le câble est déjà branché.
                    LecteurBasculeUsb = 1;
                    TraceLog.Ligne("Mode USB : bascule activee sur le lecteur (relecture OK)");

                    if (LecteurWired == 1)
                    {
                        // Câble déjà branché au moment de l'écriture : passer direct en mode USB,
                        // pas de bulle conditionnelle.
                        MettreAJourInfobulleUsb();
                    }
                    else
                    {
                        notifyIcon_GALDALIN.ShowBalloonTip(5000, NomAffichage.Service,
                            "Mode USB activé : les cartes passeront par le câble USB dès qu'il sera branché.",
                            ToolTipIcon.Info);
                    }

                    return;
                }

                string raison = connecte ? "Le lecteur n'a pas confirmé le réglage." : "Le lecteur n'est pas connecté.";
                TraceLog.Ligne("Mode USB : " + (connecte ? "le lecteur n'a pas confirme le reglage" : "lecteur non connecte"));

                DialogResult choix;
                // A hidden TopMost form is used as owner so the message box is not buried behind
                // other windows; the using block disposes it afterwards.
                using (Form parent = new Form { TopMost = true })
                {
                    choix = MessageBox.Show(parent, raison + "\nRéessayer ?", "Mode USB",
                        MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning);
                }

                // Cancel ends the loop. While connected, a settings read replaces any guess about
                // the switch state.
                if (choix != DialogResult.Retry)
                {
                    if (BLUConnectionState == ConnectionState.CONNECTED)
                    {
                        // Echec/annulation : reconfirmer l'etat réel, jamais deviner.
                        this.ReaderSettingsRefresh();
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Creates a fresh Discover and starts SearchingProcess on a dedicated thread.
        /// SearchingClose and recherche_Abort use the same discover field to stop it.
        /// </summary>
        private void SearchingInit()
        {
            discover = new Discover();

            SearchingThread = new Thread(SearchingProcess);
            SearchingThread.Start();
        }

        /// <summary>
        /// Asks the discovery to stop, aborts the thread if it is still running, then polls every
        /// 200 ms until it has ended.
        /// </summary>
        private void SearchingClose()
        {
            if (SearchingThread != null)
            {
                if (discover != null)
                {
                    discover.SearchingAbort();
                }

                if (SearchingThread.IsAlive)
                {
                    SearchingThread.Abort();
                }

                while (SearchingThread.IsAlive)
                {
                    Thread.Sleep(200);
                }
            }
        }


        /// <summary>
        /// Called when the searching window closes, so closing it by hand stops a discovery still
        /// in progress.
        /// </summary>
        private void recherche_Abort(object sender, EventArgs e)
        {
            if (discover != null)
            {
                discover.SearchingAbort();
            }
        }

        /// <summary>
        /// Runs the search: first among paired readers, then, if the user agrees, among all nearby
        /// readers, pairing the chosen one if needed before DemanderLecteur. Both exits set
        /// discover to null, restore the search button and menu item, and call FinRecherche.
        /// </summary>
        private async void SearchingProcess()
        {
            FormSearching frm_searching = new FormSearching(new FormClosedEventHandler(recherche_Abort));

            try
            {
                Console.WriteLine("SearchingProcess starting");
                DebutRecherche();
                // The second argument is true here and false in the wider pass below; this pass
                // produces the list the code treats as paired readers.
                discover.EnumerateBLEDevices(PrefixeNomBluetooth, true);

                ObservableCollection<DeviceInformation> paired_devices = discover.WaitForEnumerationBLECompleted();

                bool poursuivre = false;

                if (paired_devices.Count > 0)
                {
                    DeviceInformation device_selected = null;
                    DialogResult dlg_result;

                    // With one paired reader that is already the one in use, nothing is offered;
                    // the user can only choose to scan further.
                    if (paired_devices.Count == 1)
                    {
                        // Le seul lecteur appairé est celui déjà utilisé : proposer d'en rechercher un autre.
                        if (paired_devices[0].Id == reader.readerInformation.DeviceId)
                        {
                            poursuivre = AfficherDialogue(() => MessageBox.Show("Lecteur en cours d'utilisation, Rechercher un autre lecteur ?",
                                "Rechercher", MessageBoxButtons.YesNo, MessageBoxIcon.Question)) != DialogResult.No;
                        }
                        else
                        {
                            FormDeviceFound dev_found = new FormDeviceFound(paired_devices[0]);
                            dlg_result = AfficherDialogue(dev_found);

                            if (dlg_result == DialogResult.OK)
                            {
                                DemanderLecteur(paired_devices[0]);
                            }
                            else
                            {
                                poursuivre = AfficherDialogue(() => MessageBox.Show("Poursuivre la recherche ?",
                                    "Rechercher", MessageBoxButtons.YesNo, MessageBoxIcon.Question)) != DialogResult.No;
                            }
                        }
                    }
                    else
                    {

                        // The selection is read back from the form after AfficherDialogue has
                        // shown and disposed it.
                        FormChooseDevice frm_choose_device = new FormChooseDevice(paired_devices);
                        dlg_result = AfficherDialogue(frm_choose_device);
                        device_selected = frm_choose_device.selected_device;

                        if (dlg_result == DialogResult.OK)
                        {
                            DemanderLecteur(device_selected);
                        }
                        else
                        {
                            poursuivre = AfficherDialogue(() => MessageBox.Show("Poursuivre la recherche ?",
                                 "Rechercher", MessageBoxButtons.YesNo, MessageBoxIcon.Question)) != DialogResult.No;
                        }

                    }
                }
                else
                {

                    poursuivre = AfficherDialogue(() => MessageBox.Show("Aucun lecteur appairé, continuer la recherche ?",
                       "Rechercher", MessageBoxButtons.YesNo, MessageBoxIcon.Question)) != DialogResult.No;
                }

                // The wider pass starts only when the user said yes, or when a dialog returned
                // anything other than No.
                if (poursuivre)
                {
                    // The searching window is shown and closed through BeginInvoke, so the worker
                    // thread is not blocked while enumeration runs.
                    this.BeginInvoke((MethodInvoker)(() => { frm_searching.Show(this); }));

                    discover.EnumerateBLEDevices(PrefixeNomBluetooth, false);

                    ObservableCollection<DeviceInformation> all_devices = discover.WaitForEnumerationBLECompleted();

                    this.BeginInvoke((MethodInvoker)(() => { frm_searching.Close(); }));

                    if (all_devices.Count > 0)
                    {
                        // Un lecteur detecte non encore appaire est appaire avant d'etre demande.
                        DialogResult dlg_result;
                        DeviceInformation device_selected;

                        if (all_devices.Count == 1)
                        {
                            FormDeviceFound dev_found = new FormDeviceFound(all_devices[0]);
                            dlg_result = AfficherDialogue(dev_found);
                            device_selected = all_devices[0];
                        }
                        else
                        {
                            FormChooseDevice frm_choose_device = new FormChooseDevice(all_devices);
                            dlg_result = AfficherDialogue(frm_choose_device);
                            device_selected = frm_choose_device.selected_device;
                        }

                        // OK without a selection counts as a cancel and skips pairing.
                        if (dlg_result == DialogResult.OK && device_selected != null)
                        {
                            // Readers found in the wider pass are paired first; if pairing fails,
                            // DemanderLecteur is not called and the user gets advice instead.
                            bool bDevicePaired = device_selected.Pairing.IsPaired;
                            if (bDevicePaired == false)
                            {
                                Pairing pairing = new Pairing();
                                bDevicePaired = await pairing.PairDevice(device_selected);
                                TraceLog.Ligne("Appairage de " + device_selected.Name + " : "
                                    + (bDevicePaired ? "OK" : "ECHEC (lecteur hors de portee, deja appaire ailleurs, ou refus)"));
                            }

                            if (bDevicePaired == true)
                            {
                                DemanderLecteur(device_selected);
                            }
                            else
                            {
                                AfficherDialogue(() => MessageBox.Show("L'appairage du lecteur " + device_selected.Name + " a echoue." + Environment.NewLine +
                                    "Rapprochez le lecteur, verifiez qu'il est allume, puis relancez la recherche.",
                                    "Rechercher", MessageBoxButtons.OK, MessageBoxIcon.Warning));
                            }
                        }
                    }
                    else
                    {
                        AfficherDialogue(() => MessageBox.Show("Aucun lecteur détecté", "Rechercher", MessageBoxButtons.OK, MessageBoxIcon.Warning));
                    }
                }

                discover = null;

                SetButtonEnable(button_Rechecher, true);
                SetContextMenuStripEnable(contextMenuStrip_GALDALIN, rechercherToolStripMenuItem, true);
                FinRecherche();

                Console.WriteLine("SearchingProcess exit");

            }
            catch
            {
                // Closes the searching window only if it still exists, then restores the same
                // state as the normal exit, so the search can be started again.
                if (!frm_searching.IsDisposed)
                {
                    this.BeginInvoke((MethodInvoker)(() => { frm_searching.Close(); }));
                }
                SetButtonEnable(button_Rechecher, true);
                SetContextMenuStripEnable(contextMenuStrip_GALDALIN, rechercherToolStripMenuItem, true);
                discover = null;
                FinRecherche();

                Console.WriteLine("SearchingProcess aborted");
            }
        }

        /// <summary>
        /// Sets a label's text, re-posting itself to the label's thread when called from a worker;
        /// a null label is ignored.
        /// </summary>
        private void SetLabelText(Label label, string value)
        {
            if (label == null) { return; }
            if (label.InvokeRequired)
            {
                Action action = () => { SetLabelText(label, value); };
                label.BeginInvoke(action);
                return;
            }
            label.Text = value;
        }

        // L'icône de notification n'est modifiée que sur le thread de la fenêtre ;
        // null laisse l'icône ou le texte inchangé.
        private void SetNotifyIcon(System.Drawing.Icon icon, string text)
        {
            if (this.InvokeRequired)
            {
                Action action = () => { SetNotifyIcon(icon, text); };
                this.BeginInvoke(action);
                return;
            }
            if (icon != null) { notifyIcon_GALDALIN.Icon = icon; }
            if (text != null) { notifyIcon_GALDALIN.Text = text; }
        }

        // Les boîtes de dialogue des threads de travail s'ouvrent sur le thread de la fenêtre,
        // comme la fenêtre de recherche : sous Mono, deux threads qui peignent en même temps
        // corrompent libgdiplus.
        private DialogResult AfficherDialogue(Func<DialogResult> dialogue)
        {
            // Invoke waits for the dialog to close, so the worker thread gets the DialogResult
            // back as a return value.
            return this.InvokeRequired ? (DialogResult)this.Invoke(dialogue) : dialogue();
        }

        // Fenêtre modale affichée sur le thread de la fenêtre, puis libérée.
        private DialogResult AfficherDialogue(Form dialogue)
        {
            // The form is disposed on the window thread right after ShowDialog returns, so callers
            // must not show it again.
            return AfficherDialogue(() => { using (dialogue) { return dialogue.ShowDialog(); } });
        }

        /// <summary>
        /// Enables or disables a button from any thread by re-posting to the button's thread; a
        /// null button is ignored.
        /// </summary>
        private void SetButtonEnable(Button button, bool value)
        {
            if (button == null) { return; }
            if (button.InvokeRequired)
            {
                Action action = () => { SetButtonEnable(button, value); };
                button.BeginInvoke(action);
                return;
            }
            button.Enabled = value;
        }

        /// <summary>
        /// BeginInvoke does not wait, so the item state may change after this method has returned
        /// to a worker thread.
        /// </summary>
        private void SetContextMenuStripEnable(ContextMenuStrip menu, ToolStripMenuItem item, bool value)
        {
            if (menu == null) { return; }
            if (item == null) { return; }

            // Le menu peut etre modifie depuis un thread non-UI :
            // on rebascule sur l'UI avant de toucher au ToolStripMenuItem.
            if (menu.InvokeRequired)
            {
                Action action = () => { SetContextMenuStripEnable(menu, item, value); };
                menu.BeginInvoke(action); 

                return;
            }

            item.Enabled = value;
        }

       /// <summary>
       /// Holds an update reply parsed by plain string search in a fixed order: code_erreur,
       /// msg_erreur, maj, url. Each step cuts the text after the next comma, so a key that appears
       /// before one already parsed is no longer found.
       /// </summary>
       public class ReponseMaj
       {
            public int Code_erreur
            {
                get; set;
            }
            public string Msg_erreur
            {
                get; set;
            }
            public bool Maj
            {
                get; set;
            }
            public string Url
            {
                get; set;
            }
            public ReponseMaj(string str)
            {
                Code_erreur = 0;
                Msg_erreur = "";
                Maj = false;
                Url = "";

                // A null or empty reply gives Code_erreur -1; a reply without braces keeps the
                // defaults, with code 0.
                if (str == null || str.Length == 0)
                {
                    Code_erreur = -1;
                    return;
                }

                if (str.Contains("{") == true && str.Contains("}") == true)
                {
                    int pos;

                    // Keeps the text from just after the first "{" up to and including the first
                    // "}", so the url step can end at "}". The same example is traced through the
                    // steps below: {"code_erreur":0,"msg_erreur":"abc","maj":"true","url":"a\/b"}.
                    string s = str.Substring(str.IndexOf("{") + 1, str.IndexOf("}") - str.IndexOf("{"));

                    if (s.Contains("\"code_erreur\":") == true)
                    {
                        pos = s.IndexOf("\"code_erreur\":");

                        if (pos >= 0)
                        {
                            // "code_erreur": spans 14 characters, so the value runs from there to
                            // the first comma, giving "0". Int32.Parse throws if that text is not
                            // an integer.
                            string s_val = s.Substring(pos + 14, s.IndexOf(",") - (pos + 14));
                            Console.WriteLine("code_erreur " + s_val);
                            this.Code_erreur = Int32.Parse(s_val);

                            s = s.Substring(s.IndexOf(",") + 1);
                            Console.WriteLine("code_erreur " + this.Code_erreur);
                        }
                    }

                    if (s.Contains("\"msg_erreur\":") == true)
                    {
                        pos = s.IndexOf("\"msg_erreur\":");

                        if (pos >= 0)
                        {
                            // "msg_erreur": spans 13 characters; starting at +14 skips the opening
                            // quote and the length drops the closing quote, so "abc" gives abc.
                            string s_val = s.Substring(pos + 14, s.IndexOf(",") - (pos + 15));
                            this.Msg_erreur = s_val;

                            s = s.Substring(s.IndexOf(",") + 1);
                            Console.WriteLine("msg_erreur " + this.Msg_erreur);
                        }
                    }

                    if (s.Contains("\"maj\":") == true)
                    {
                        // The test looks for a quoted "true" anywhere in the remaining text, not
                        // just after "maj":.
                        if (s.Contains("\"true\"") == true)
                        {
                            this.Maj = true;
                            Console.WriteLine("Maj = true");
                        }
                        else
                        {
                            this.Maj = false;
                            Console.WriteLine("Maj = false");
                        }

                        // The cut happens whenever "maj": is present, moving the text on to the
                        // url entry.
                        s = s.Substring(s.IndexOf(",") + 1);
                    }

                    if (s.Contains("\"url\":") == true)
                    {
                        pos = s.IndexOf("\"url\":");

                        if (pos >= 0)
                        {
                            // Starting at +7 skips "url": and the opening quote; ending one before
                            // "}" drops the closing quote. Removing backslashes turns a\/b into
                            // a/b.
                            string s_val = s.Substring(pos + 7, s.IndexOf("}") - (pos + 8));
                            this.Url = s_val.Replace(@"\", "");

                            Console.WriteLine("Url " + this.Url);
                        }
                    }
                }
            }
        }    

        #endregion
    }
}
