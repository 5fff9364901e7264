/*
 * Main window of the service, kept alive in the tray. It restores the remembered reader from the
 * settings, starts the driver bridge and prepares the tray and reader-management threads, then
 * relays data both ways between the driver and the reader's GATT characteristics. Commands from
 * the driver come in through cb_RecvCV and cb_RecvCPS. Replies and card-presence notifications
 * return through the ValueChanged handlers, each of which drops events from a characteristic
 * outside the current connection. QR codes go out as keystrokes, to a serial port or to the
 * clipboard, and quitting tears everything down in FormClosed.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Security.Cryptography;
using SynoZa.Properties;

namespace SynoZa
{
    public partial class FormMain : Form
    {
        #region Contrôles
        private System.ComponentModel.IContainer components = null;
        private Button button_Rechecher;
        private Button button_Informations;
        private Button button_Deconnecter;
        private Button button_VerifierMAJ;
        private Button button_Quitter;
        private RadioButton radioButton_Initializing;
        private RadioButton radioButton_AirPlaneMode;
        private RadioButton radioButton_NotConnected;
        private RadioButton radioButton_Connecting;
        private RadioButton radioButton_Connected;
        private RadioButton radioButton_Searching;
        private NotifyIcon notifyIcon_GALDALIN;
        private ContextMenuStrip contextMenuStrip_GALDALIN;
        private ToolStripMenuItem rechercherToolStripMenuItem;
        private ToolStripMenuItem informationsToolStripMenuItem;
        private ToolStripMenuItem deconnecterToolStripMenuItem;
        private ToolStripMenuItem verifierLesMisesÀJourToolStripMenuItem;
        private ToolStripMenuItem paramètresToolStripMenuItem;
        private ToolStripMenuItem quitterToolStripMenuItem;
        private GroupBox groupBox1;
        private Label label_VersionService;
        private Label label_Fabricant;
        private Label label_VersionHardware;
        private Label label_VersionSoftware;
        private Label label_VersionFirmware;
        private Label label_NumeroSerie;
        private Label label_NumeroModele;
        private Label label_NomLecteur;
        private Label label_IDLecteur;
        private Label label9;
        private Label label8;
        private Label label7;
        private Label label6;
        private Label label5;
        private Label label4;
        private Label label3;
        private Label label2;
        private Label label1;
        #endregion

        #region État
        /// <summary>
        /// Holds the current connection, its per-channel reassemblers and the remembered reader
        /// information. The GATT handlers compare each sender with this connection's
        /// characteristics.
        /// </summary>
        private Reader reader;
        private DllDriver dllDriver;
        private Discover discover;
        private ConnectionState _ConnectionState = ConnectionState.INIT;
        // Requête ThroughputOptimized : gardée vivante jusqu'à la fin de la session
        private BluetoothLEPreferredConnectionParametersRequest _connParamRequest;
        private readonly object VerrouPont = new object();

        // Générations de session : toute notification ou connexion d'une session périmée est écartée
        private int GenerationSession;
        private int GenerationLiberee;
        private int DerniereGenerationPerimeeJournalisee;
        private int PertesLiaison;
        // Demandes de l'IHM appliquées par ReaderMgmtThread
        private int DeconnexionDemandee;
        private DeviceInformation LecteurDemande;

        private int ExceptionsConnexion;
        private int SessionsIncompletes;
        private int CoupuresAvantPublication;
        private DateTime DerniereReparationPont = DateTime.MinValue;
        private DateTime DernierFilet = DateTime.MinValue;
        private readonly List<DateTime> HistoriqueFilet = new List<DateTime>();

        // Mode USB : -1 = inconnu
        private int LecteurWired = -1;
        private int LecteurBasculeUsb = -1;
        private int DernierWiredConnu = -1;
        private int BranchementAEvaluer;
        private int QuestionModeUsbEnCours;
        private string LecteurQuestionModeUsb;
        private volatile bool BalloonUsbAffiche;

        /// <summary>
        /// These flags are written and read from several threads. volatile makes each write visible
        /// to the other threads without a lock.
        /// </summary>
        private volatile bool RechercheEnCours;
        private volatile bool MiseAJourEnCours;
        private volatile bool ConnexionPiloteeEnCours;
        private volatile bool FermetureEnCours;

        // Préfixe du nom annoncé par les lecteurs
        private readonly string PrefixeNomBluetooth = NomAffichage.PrefixeParDefaut;
        // Attente maximale d'une lecture ou d'une écriture des réglages (0xBBF0)
        private int DelaiLectureReglagesMs = 10000;
        private int DelaiEcritureReglagesMs = 10000;

        private Thread NotifyIconThread;
        private ManualResetEvent NotifyIconEventPause;
        private ManualResetEvent NotifyIconEventStop;
        private AutoResetEvent NotifyIconEventExit;
        private Thread ReaderMgmtThread;
        private ManualResetEvent ReaderMgmtEventPause;
        private ManualResetEvent ReaderMgmtEventStop;
        private AutoResetEvent ReaderMgmtEventExit;
        private Thread SearchingThread;
        private Thread UpdateThread;
        #endregion

        public FormMain()
        {
            InitializeComponent();

            // Lecteur mémorisé : reconnecté au démarrage
            reader = new Reader();
            // QRC_data_rx_ValueChanged reads Mode and PortQRCODE from Settings.Default, not from
            // the copies made here.
            reader.readerInformation.DeviceId = Settings.Default.DeviceId;
            reader.readerInformation.NomLecteur = Settings.Default.NomLecteur;
            reader.readerInformation.NumeroModele = Settings.Default.NumeroModele;
            reader.readerInformation.NumeroSerie = Settings.Default.NumeroSerie;
            reader.readerInformation.VersionFirmware = Settings.Default.VersionFirmware;
            reader.readerInformation.VersionSoftware = Settings.Default.VersionSoftware;
            reader.readerInformation.VersionHardware = Settings.Default.VersionHardware;
            reader.readerInformation.NomFabricant = Settings.Default.NomFabricant;
            reader.readerInformation.Mode = Settings.Default.Mode;
            reader.readerInformation.PortQRCODE = Settings.Default.PortQRCODE;

            // Each driver callback leads to the send method of its own channel: cb_RecvCV for CV
            // and cb_RecvCPS for CPS.
            dllDriver = new DllDriver(new CallbackDelegate(cb_RecvCV), new CallbackDelegate(cb_RecvCPS));
            // The repair runs on the thread pool, so the code that raises SurEchecsRepetes returns
            // without waiting for ReparerPont.
            dllDriver.SurEchecsRepetes = () =>
            {
                Task.Run(() => ReparerPont("3 echecs consecutifs"));
            };
            dllDriver.DriverStartDriver();

            NotifyIconInit();
            ReaderMgmtInit();

            label_VersionService.Text = Application.ProductVersion;
            // Reports the initial INIT state through the same path as later state changes.
            OnConnectionStateChanged(this, ConnectionState.INIT);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Fenêtre
        private void FormMain_Load(object sender, EventArgs e)
        {
        }

        private void FormMain_Shown(object sender, EventArgs e)
        {
            // Starting the threads here, not in the constructor, means they run only once the
            // window exists. Shown fires once, so each thread is started a single time.
            NotifyIconThread.Start();
            ReaderMgmtThread.Start();
        }

        private void FormMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            // La case de fermeture masque seulement la fenêtre : l'icône reste dans la barre
            if (!FermetureEnCours && e.CloseReason == CloseReason.UserClosing)
            {
                // Cancelling keeps the form alive, and Hide leaves only the tray icon; the
                // Informations entry shows the window again.
                e.Cancel = true;
                Hide();
            }
        }

        private void FormMain_FormClosed(object sender, FormClosedEventArgs e)
        {
            // The state and the flag are set before any shutdown call. Search, reader management
            // and tray are stopped before the session is released, and the driver is stopped and
            // disposed after that.
            BLUConnectionState = ConnectionState.CLOSING;
            FermetureEnCours = true;
            SearchingClose();
            ReaderMgmtClose();
            NotifyIconClose();
            LibererSessionCourante("fermeture de l'application");
            dllDriver.DriverStopDriver();
            dllDriver.Dispose();
            // The tray icon is hidden last, once everything behind it has stopped.
            notifyIcon_GALDALIN.Visible = false;
        }
        #endregion

        #region Boutons et menu
        private void button_Rechecher_Click(object sender, EventArgs e)
        {
            // The search button and its menu entry are disabled before SearchingInit, so a second
            // search cannot be launched while the first is starting.
            SetButtonEnable(button_Rechecher, false);
            SetContextMenuStripEnable(contextMenuStrip_GALDALIN, rechercherToolStripMenuItem, false);
            SearchingInit();
        }

        private void rechercherToolStripMenuItem_Click(object sender, EventArgs e)
        {
            button_Rechecher_Click(sender, e);
        }

        private void button_Informations_Click(object sender, EventArgs e)
        {
            // Show, Normal and Activate together bring the window back whether it was hidden or
            // minimized.
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        private void informationsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            button_Informations_Click(sender, e);
        }

        private void button_Deconnecter_Click(object sender, EventArgs e)
        {
            DemanderDeconnexion();
        }

        private void déconnecterToolStripMenuItem_Click(object sender, EventArgs e)
        {
            DemanderDeconnexion();
        }

        private void button_VerifierMAJ_Click(object sender, EventArgs e)
        {
            // UpdateProcess les réactive à la fin de la vérification
            SetContextMenuStripEnable(contextMenuStrip_GALDALIN, rechercherToolStripMenuItem, false);
            SetContextMenuStripEnable(contextMenuStrip_GALDALIN, deconnecterToolStripMenuItem, false);
            SetContextMenuStripEnable(contextMenuStrip_GALDALIN, verifierLesMisesÀJourToolStripMenuItem, false);
            SetButtonEnable(button_Rechecher, false);
            SetButtonEnable(button_Deconnecter, false);
            SetButtonEnable(button_VerifierMAJ, false);
            UpdateInit();
        }

        private void verifierLesMisesÀJourToolStripMenuItem_Click(object sender, EventArgs e)
        {
            button_VerifierMAJ_Click(sender, e);
        }

        private void paramètresToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Menu coupé tant que l'écran est ouvert (lu par PoserQuestionModeUsb)
            SetContextMenuStripEnable(contextMenuStrip_GALDALIN, paramètresToolStripMenuItem, false);
            // The connected state is passed as it stands when the screen opens.
            // FormParametres_FormClosed is handed in as a callback and re-enables the menu entry
            // when the screen closes.
            FormParametres formParametres = new FormParametres(reader.readerInformation, reader.readerConnection,
                BLUConnectionState == ConnectionState.CONNECTED, FormParametres_FormClosed);
            formParametres.Show();
        }

        private void FormParametres_FormClosed(object sender, FormClosedEventArgs e)
        {
            SetContextMenuStripEnable(contextMenuStrip_GALDALIN, paramètresToolStripMenuItem, true);
        }

        private void button_Quitter_Click(object sender, EventArgs e)
        {
            // The flag must be set before Close; otherwise FormMain_FormClosing would cancel the
            // close and only hide the window.
            FermetureEnCours = true;
            Close();
        }

        private void quitterToolStripMenuItem_Click(object sender, EventArgs e)
        {
            button_Quitter_Click(sender, e);
        }
        #endregion

        #region Pont du pilote et notifications du lecteur
        // Commande CCID reçue du pilote : émise vers le lecteur
        private void cb_RecvCV(byte[] buffer, int size)
        {
            EmettreAPDU_CV(buffer, size);
        }

        /// <summary>
        /// Same path as cb_RecvCV, for the CPS channel through EmettreAPDU_CPS.
        /// </summary>
        private void cb_RecvCPS(byte[] buffer, int size)
        {
            EmettreAPDU_CPS(buffer, size);
        }

        // Réponse CCID du lecteur, éventuellement en plusieurs paquets
        private void CV_data_rx_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            // Caractéristique d'une session libérée : ignorée
            if (sender != reader.readerConnection.CV_data_rx) { return; }
            CryptographicBuffer.CopyToByteArray(args.CharacteristicValue, out byte[] paquet);
            // Packets accumulate in the channel's own reassembler, which returns null until a
            // whole frame is present. Only complete frames reach the driver.
            byte[] trame = reader.ReassemblageCV.Ajouter(paquet);
            if (trame != null)
            {
                dllDriver.DriverSendDataToDriverCV(trame, trame.Length);
            }
        }

        private void CPS_data_rx_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            // Same filtering and reassembly as the CV handler, using the CPS characteristic,
            // reassembler and driver entry point.
            if (sender != reader.readerConnection.CPS_data_rx) { return; }
            CryptographicBuffer.CopyToByteArray(args.CharacteristicValue, out byte[] paquet);
            byte[] trame = reader.ReassemblageCPS.Ajouter(paquet);
            if (trame != null)
            {
                dllDriver.DriverSendDataToDriverCPS(trame, trame.Length);
            }
        }

        // Présence carte (NotifySlotChange) : transmise au pont
        private void CV_data_it_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            // The session generation is read with Volatile.Read as soon as the notification
            // arrives. It travels with the value to PousserNotifFente, so the value is tagged with
            // the session that was current on arrival.
            int generation = Volatile.Read(ref GenerationSession);
            if (sender != reader.readerConnection.CV_data_it) { return; }
            CryptographicBuffer.CopyToByteArray(args.CharacteristicValue, out byte[] valeur);
            PousserNotifFente("CV", valeur, true, generation);
        }

        private void CPS_data_it_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            int generation = Volatile.Read(ref GenerationSession);
            if (sender != reader.readerConnection.CPS_data_it) { return; }
            CryptographicBuffer.CopyToByteArray(args.CharacteristicValue, out byte[] valeur);
            // Same as the CV handler, except that the CPS channel passes false as the third
            // argument.
            PousserNotifFente("CPS", valeur, false, generation);
        }

        // QR code lu : clavier (HID), port série (COM) ou presse-papiers (COPY)
        private void QRC_data_rx_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            if (sender != reader.readerConnection.QRC_data_rx) { return; }
            CryptographicBuffer.CopyToByteArray(args.CharacteristicValue, out byte[] donnees);
            if (donnees == null || donnees.Length == 0) { return; }
            try
            {
                // Mode is read from the settings for each QR code. "COM" opens the port named by
                // PortQRCODE, writes the raw bytes and closes the port again. "COPY" decodes the
                // bytes as UTF-8 text, and any other value types them as keyboard input through
                // the driver.
                switch (Settings.Default.Mode)
                {
                    case "COM":
                        using (SerialPort port = new SerialPort(Settings.Default.PortQRCODE))
                        {
                            port.Open();
                            port.Write(donnees, 0, donnees.Length);
                        }
                        break;
                    case "COPY":
                        string texte = Encoding.UTF8.GetString(donnees);
                        // Le presse-papiers n'est accessible que depuis le thread de l'IHM
                        BeginInvoke((MethodInvoker)(() => { Clipboard.SetText(texte); }));
                        break;
                    default:
                        dllDriver.DriverSendAsciiBufferAsKeyboard(donnees, donnees.Length);
                        break;
                }
            }
            catch (Exception ex)
            {
                // An exception thrown here, such as from a port that cannot be opened, is logged
                // and that QR code is dropped without retry.
                TraceLog.Ligne("QR code (" + Settings.Default.Mode + ") non transmis : " + ex.Message);
            }
        }

        private void DetacherEvenementConnexion()
        {
            // Unsubscribes from the current device's ConnectionStatusChanged. With no device
            // object there is nothing to detach.
            BluetoothLEDevice device = reader.readerConnection.bluetoothLEDevice;
            if (device != null)
            {
                device.ConnectionStatusChanged -= BluetoothLEDevice_ConnectionStatusChanged;
            }
        }
        #endregion
    }
}
