/*
 * Lays out the main window (action buttons, state radio buttons, tray icon with context menu,
 * reader information labels), then runs the reader firmware update check and the tray icon
 * animation on worker threads. UpdateInit starts UpdateProcess, which, only when the state is
 * CONNECTED, blocks on VerifierMiseAJourAsync and then re-enables the update, disconnect and
 * search controls. VerifierMiseAJourAsync queries the update server with four reader fields, may
 * run FormUpdate, and after a successful update hands off to ReconnectAfterUpdate on a background
 * thread. NotifyIconInit must run before NotifyIconPause, NotifyIconResume or NotifyIconClose,
 * since they use the events it creates.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Net.Http;
using System.Runtime.CompilerServices;

using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Foundation;

using Windows.Storage.Streams;



namespace SynoZa
{
 	public partial class FormMain : Form
    {
        #region InitializeComponent
        /// <summary>
        /// Méthode requise pour la prise en charge du concepteur - ne modifiez pas
        /// le contenu de cette méthode avec l'éditeur de code.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormMain));
            this.button_Rechecher = new System.Windows.Forms.Button();
            this.button_Informations = new System.Windows.Forms.Button();
            this.button_Deconnecter = new System.Windows.Forms.Button();
            this.button_VerifierMAJ = new System.Windows.Forms.Button();
            this.radioButton_Initializing = new System.Windows.Forms.RadioButton();
            this.radioButton_AirPlaneMode = new System.Windows.Forms.RadioButton();
            this.radioButton_NotConnected = new System.Windows.Forms.RadioButton();
            this.radioButton_Connecting = new System.Windows.Forms.RadioButton();
            this.radioButton_Connected = new System.Windows.Forms.RadioButton();
            this.button_Quitter = new System.Windows.Forms.Button();
            this.radioButton_Searching = new System.Windows.Forms.RadioButton();
            this.notifyIcon_GALDALIN = new System.Windows.Forms.NotifyIcon(this.components);
            this.contextMenuStrip_GALDALIN = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.rechercherToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.informationsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.deconnecterToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.verifierLesMisesÀJourToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.paramètresToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.quitterToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.label_VersionService = new System.Windows.Forms.Label();
            this.label_Fabricant = new System.Windows.Forms.Label();
            this.label_VersionHardware = new System.Windows.Forms.Label();
            this.label_VersionSoftware = new System.Windows.Forms.Label();
            this.label_VersionFirmware = new System.Windows.Forms.Label();
            this.label_NumeroSerie = new System.Windows.Forms.Label();
            this.label_NumeroModele = new System.Windows.Forms.Label();
            this.label_NomLecteur = new System.Windows.Forms.Label();
            this.label_IDLecteur = new System.Windows.Forms.Label();
            this.label9 = new System.Windows.Forms.Label();
            this.label8 = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.contextMenuStrip_GALDALIN.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // button_Rechecher
            // 
            this.button_Rechecher.Location = new System.Drawing.Point(13, 13);
            this.button_Rechecher.Name = "button_Rechecher";
            this.button_Rechecher.Size = new System.Drawing.Size(202, 23);
            this.button_Rechecher.TabIndex = 0;
            this.button_Rechecher.Text = "Rechercher";
            this.button_Rechecher.UseVisualStyleBackColor = true;
            this.button_Rechecher.Click += new System.EventHandler(this.button_Rechecher_Click);
            // 
            // button_Informations
            // 
            this.button_Informations.Location = new System.Drawing.Point(13, 42);
            this.button_Informations.Name = "button_Informations";
            this.button_Informations.Size = new System.Drawing.Size(202, 23);
            this.button_Informations.TabIndex = 1;
            this.button_Informations.Text = "Informations";
            this.button_Informations.UseVisualStyleBackColor = true;
            this.button_Informations.Click += new System.EventHandler(this.button_Informations_Click);
            // 
            // button_Deconnecter
            // 
            this.button_Deconnecter.Enabled = false;
            this.button_Deconnecter.Location = new System.Drawing.Point(13, 71);
            this.button_Deconnecter.Name = "button_Deconnecter";
            this.button_Deconnecter.Size = new System.Drawing.Size(202, 23);
            this.button_Deconnecter.TabIndex = 2;
            this.button_Deconnecter.Text = "Déconnecter";
            this.button_Deconnecter.UseVisualStyleBackColor = true;
            this.button_Deconnecter.Click += new System.EventHandler(this.button_Deconnecter_Click);
            // 
            // button_VerifierMAJ
            // 
            this.button_VerifierMAJ.Enabled = false;
            this.button_VerifierMAJ.Location = new System.Drawing.Point(13, 100);
            this.button_VerifierMAJ.Name = "button_VerifierMAJ";
            this.button_VerifierMAJ.Size = new System.Drawing.Size(202, 23);
            this.button_VerifierMAJ.TabIndex = 3;
            this.button_VerifierMAJ.Text = "Vérifier les mises à jour";
            this.button_VerifierMAJ.UseVisualStyleBackColor = true;
            this.button_VerifierMAJ.Click += new System.EventHandler(this.button_VerifierMAJ_Click);
            // 
            // radioButton_Initializing
            // 
            this.radioButton_Initializing.AutoCheck = false;
            this.radioButton_Initializing.Location = new System.Drawing.Point(221, 16);
            this.radioButton_Initializing.Name = "radioButton_Initializing";
            this.radioButton_Initializing.Size = new System.Drawing.Size(104, 24);
            this.radioButton_Initializing.TabIndex = 4;
            this.radioButton_Initializing.TabStop = true;
            this.radioButton_Initializing.Text = "INITIALIZING";
            this.radioButton_Initializing.UseVisualStyleBackColor = true;
            // 
            // radioButton_AirPlaneMode
            // 
            this.radioButton_AirPlaneMode.AutoCheck = false;
            this.radioButton_AirPlaneMode.AutoSize = true;
            this.radioButton_AirPlaneMode.Location = new System.Drawing.Point(221, 45);
            this.radioButton_AirPlaneMode.Name = "radioButton_AirPlaneMode";
            this.radioButton_AirPlaneMode.Size = new System.Drawing.Size(116, 17);
            this.radioButton_AirPlaneMode.TabIndex = 5;
            this.radioButton_AirPlaneMode.Text = "AIRPLANE_MODE";
            this.radioButton_AirPlaneMode.UseVisualStyleBackColor = true;
            // 
            // radioButton_NotConnected
            // 
            this.radioButton_NotConnected.AutoCheck = false;
            this.radioButton_NotConnected.AutoSize = true;
            this.radioButton_NotConnected.Location = new System.Drawing.Point(221, 74);
            this.radioButton_NotConnected.Name = "radioButton_NotConnected";
            this.radioButton_NotConnected.Size = new System.Drawing.Size(121, 17);
            this.radioButton_NotConnected.TabIndex = 6;
            this.radioButton_NotConnected.Text = "NOT_CONNECTED";
            this.radioButton_NotConnected.UseVisualStyleBackColor = true;
            // 
            // radioButton_Connecting
            // 
            this.radioButton_Connecting.AutoCheck = false;
            this.radioButton_Connecting.AutoSize = true;
            this.radioButton_Connecting.Location = new System.Drawing.Point(221, 103);
            this.radioButton_Connecting.Name = "radioButton_Connecting";
            this.radioButton_Connecting.Size = new System.Drawing.Size(96, 17);
            this.radioButton_Connecting.TabIndex = 7;
            this.radioButton_Connecting.Text = "CONNECTING";
            this.radioButton_Connecting.UseVisualStyleBackColor = true;
            // 
            // radioButton_Connected
            // 
            this.radioButton_Connected.AutoCheck = false;
            this.radioButton_Connected.AutoSize = true;
            this.radioButton_Connected.Location = new System.Drawing.Point(221, 132);
            this.radioButton_Connected.Name = "radioButton_Connected";
            this.radioButton_Connected.Size = new System.Drawing.Size(92, 17);
            this.radioButton_Connected.TabIndex = 8;
            this.radioButton_Connected.Text = "CONNECTED";
            this.radioButton_Connected.UseVisualStyleBackColor = true;
            // 
            // button_Quitter
            // 
            this.button_Quitter.Location = new System.Drawing.Point(13, 158);
            this.button_Quitter.Name = "button_Quitter";
            this.button_Quitter.Size = new System.Drawing.Size(202, 23);
            this.button_Quitter.TabIndex = 10;
            this.button_Quitter.Text = "Quitter";
            this.button_Quitter.UseVisualStyleBackColor = true;
            this.button_Quitter.Click += new System.EventHandler(this.button_Quitter_Click);
            // 
            // radioButton_Searching
            // 
            this.radioButton_Searching.AutoCheck = false;
            this.radioButton_Searching.AutoSize = true;
            this.radioButton_Searching.Location = new System.Drawing.Point(221, 161);
            this.radioButton_Searching.Name = "radioButton_Searching";
            this.radioButton_Searching.Size = new System.Drawing.Size(88, 17);
            this.radioButton_Searching.TabIndex = 11;
            this.radioButton_Searching.Text = "SEARCHING";
            this.radioButton_Searching.UseVisualStyleBackColor = true;
            // 
            // notifyIcon_GALDALIN
            // 
            this.notifyIcon_GALDALIN.ContextMenuStrip = this.contextMenuStrip_GALDALIN;
            this.notifyIcon_GALDALIN.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon_GALDALIN.Icon")));
            this.notifyIcon_GALDALIN.Text = "Initialisation";
            this.notifyIcon_GALDALIN.Visible = true;
            // 
            // contextMenuStrip_GALDALIN
            // 
            this.contextMenuStrip_GALDALIN.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.rechercherToolStripMenuItem,
            this.informationsToolStripMenuItem,
            this.deconnecterToolStripMenuItem,
            this.verifierLesMisesÀJourToolStripMenuItem,
            this.paramètresToolStripMenuItem,
            this.quitterToolStripMenuItem});
            this.contextMenuStrip_GALDALIN.Name = "contextMenuStrip_GALDALIN";
            this.contextMenuStrip_GALDALIN.Size = new System.Drawing.Size(194, 158);
            // 
            // rechercherToolStripMenuItem
            // 
            this.rechercherToolStripMenuItem.Name = "rechercherToolStripMenuItem";
            this.rechercherToolStripMenuItem.Size = new System.Drawing.Size(193, 22);
            this.rechercherToolStripMenuItem.Text = "Rechercher";
            this.rechercherToolStripMenuItem.Click += new System.EventHandler(this.rechercherToolStripMenuItem_Click);
            // 
            // informationsToolStripMenuItem
            // 
            this.informationsToolStripMenuItem.Name = "informationsToolStripMenuItem";
            this.informationsToolStripMenuItem.Size = new System.Drawing.Size(193, 22);
            this.informationsToolStripMenuItem.Text = "Informations";
            this.informationsToolStripMenuItem.Click += new System.EventHandler(this.informationsToolStripMenuItem_Click);
            // 
            // deconnecterToolStripMenuItem
            // 
            this.deconnecterToolStripMenuItem.Enabled = false;
            this.deconnecterToolStripMenuItem.Name = "deconnecterToolStripMenuItem";
            this.deconnecterToolStripMenuItem.Size = new System.Drawing.Size(193, 22);
            this.deconnecterToolStripMenuItem.Text = "Déconnecter";
            this.deconnecterToolStripMenuItem.Click += new System.EventHandler(this.déconnecterToolStripMenuItem_Click);
            // 
            // verifierLesMisesÀJourToolStripMenuItem
            // 
            this.verifierLesMisesÀJourToolStripMenuItem.Enabled = false;
            this.verifierLesMisesÀJourToolStripMenuItem.Name = "verifierLesMisesÀJourToolStripMenuItem";
            this.verifierLesMisesÀJourToolStripMenuItem.Size = new System.Drawing.Size(193, 22);
            this.verifierLesMisesÀJourToolStripMenuItem.Text = "Vérifier les mises à jour";
            this.verifierLesMisesÀJourToolStripMenuItem.Click += new System.EventHandler(this.verifierLesMisesÀJourToolStripMenuItem_Click);
            // 
            // paramètresToolStripMenuItem
            // 
            this.paramètresToolStripMenuItem.Name = "paramètresToolStripMenuItem";
            this.paramètresToolStripMenuItem.Size = new System.Drawing.Size(193, 22);
            this.paramètresToolStripMenuItem.Text = "Paramètres";
            this.paramètresToolStripMenuItem.Click += new System.EventHandler(this.paramètresToolStripMenuItem_Click);
            // 
            // quitterToolStripMenuItem
            // 
            this.quitterToolStripMenuItem.Name = "quitterToolStripMenuItem";
            this.quitterToolStripMenuItem.Size = new System.Drawing.Size(193, 22);
            this.quitterToolStripMenuItem.Text = "Quitter";
            this.quitterToolStripMenuItem.Click += new System.EventHandler(this.quitterToolStripMenuItem_Click);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.label_VersionService);
            this.groupBox1.Controls.Add(this.label_Fabricant);
            this.groupBox1.Controls.Add(this.label_VersionHardware);
            this.groupBox1.Controls.Add(this.label_VersionSoftware);
            this.groupBox1.Controls.Add(this.label_VersionFirmware);
            this.groupBox1.Controls.Add(this.label_NumeroSerie);
            this.groupBox1.Controls.Add(this.label_NumeroModele);
            this.groupBox1.Controls.Add(this.label_NomLecteur);
            this.groupBox1.Controls.Add(this.label_IDLecteur);
            this.groupBox1.Controls.Add(this.label9);
            this.groupBox1.Controls.Add(this.label8);
            this.groupBox1.Controls.Add(this.label7);
            this.groupBox1.Controls.Add(this.label6);
            this.groupBox1.Controls.Add(this.label5);
            this.groupBox1.Controls.Add(this.label4);
            this.groupBox1.Controls.Add(this.label3);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Location = new System.Drawing.Point(348, 12);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(440, 303);
            this.groupBox1.TabIndex = 13;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Informations";
            // 
            // label_VersionService
            // 
            this.label_VersionService.AutoSize = true;
            this.label_VersionService.Location = new System.Drawing.Point(130, 267);
            this.label_VersionService.Name = "label_VersionService";
            this.label_VersionService.Size = new System.Drawing.Size(16, 13);
            this.label_VersionService.TabIndex = 17;
            this.label_VersionService.Text = "...";
            // 
            // label_Fabricant
            // 
            this.label_Fabricant.AutoSize = true;
            this.label_Fabricant.Location = new System.Drawing.Point(130, 238);
            this.label_Fabricant.Name = "label_Fabricant";
            this.label_Fabricant.Size = new System.Drawing.Size(16, 13);
            this.label_Fabricant.TabIndex = 16;
            this.label_Fabricant.Text = "...";
            // 
            // label_VersionHardware
            // 
            this.label_VersionHardware.AutoSize = true;
            this.label_VersionHardware.Location = new System.Drawing.Point(130, 209);
            this.label_VersionHardware.Name = "label_VersionHardware";
            this.label_VersionHardware.Size = new System.Drawing.Size(16, 13);
            this.label_VersionHardware.TabIndex = 15;
            this.label_VersionHardware.Text = "...";
            // 
            // label_VersionSoftware
            // 
            this.label_VersionSoftware.AutoSize = true;
            this.label_VersionSoftware.Location = new System.Drawing.Point(130, 180);
            this.label_VersionSoftware.Name = "label_VersionSoftware";
            this.label_VersionSoftware.Size = new System.Drawing.Size(16, 13);
            this.label_VersionSoftware.TabIndex = 14;
            this.label_VersionSoftware.Text = "...";
            // 
            // label_VersionFirmware
            // 
            this.label_VersionFirmware.AutoSize = true;
            this.label_VersionFirmware.Location = new System.Drawing.Point(130, 151);
            this.label_VersionFirmware.Name = "label_VersionFirmware";
            this.label_VersionFirmware.Size = new System.Drawing.Size(16, 13);
            this.label_VersionFirmware.TabIndex = 13;
            this.label_VersionFirmware.Text = "...";
            // 
            // label_NumeroSerie
            // 
            this.label_NumeroSerie.AutoSize = true;
            this.label_NumeroSerie.Location = new System.Drawing.Point(130, 122);
            this.label_NumeroSerie.Name = "label_NumeroSerie";
            this.label_NumeroSerie.Size = new System.Drawing.Size(16, 13);
            this.label_NumeroSerie.TabIndex = 12;
            this.label_NumeroSerie.Text = "...";
            // 
            // label_NumeroModele
            // 
            this.label_NumeroModele.AutoSize = true;
            this.label_NumeroModele.Location = new System.Drawing.Point(130, 93);
            this.label_NumeroModele.Name = "label_NumeroModele";
            this.label_NumeroModele.Size = new System.Drawing.Size(16, 13);
            this.label_NumeroModele.TabIndex = 11;
            this.label_NumeroModele.Text = "...";
            // 
            // label_NomLecteur
            // 
            this.label_NomLecteur.AutoSize = true;
            this.label_NomLecteur.Location = new System.Drawing.Point(130, 64);
            this.label_NomLecteur.Name = "label_NomLecteur";
            this.label_NomLecteur.Size = new System.Drawing.Size(16, 13);
            this.label_NomLecteur.TabIndex = 10;
            this.label_NomLecteur.Text = "...";
            // 
            // label_IDLecteur
            // 
            this.label_IDLecteur.AutoSize = true;
            this.label_IDLecteur.Location = new System.Drawing.Point(130, 35);
            this.label_IDLecteur.Name = "label_IDLecteur";
            this.label_IDLecteur.Size = new System.Drawing.Size(16, 13);
            this.label_IDLecteur.TabIndex = 9;
            this.label_IDLecteur.Text = "...";
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point(6, 267);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(100, 13);
            this.label9.TabIndex = 8;
            this.label9.Text = "Version du service :";
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(6, 238);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(57, 13);
            this.label8.TabIndex = 7;
            this.label8.Text = "Fabricant :";
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(6, 209);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(110, 13);
            this.label7.TabIndex = 6;
            this.label7.Text = "Version du hardware :";
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(6, 180);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(106, 13);
            this.label6.TabIndex = 5;
            this.label6.Text = "Version du software :";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(6, 151);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(105, 13);
            this.label5.TabIndex = 4;
            this.label5.Text = "Version du firmware :";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(6, 122);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(90, 13);
            this.label4.TabIndex = 3;
            this.label4.Text = "Numéro de série :";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(6, 93);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(102, 13);
            this.label3.TabIndex = 2;
            this.label3.Text = "Numéro du modèle :";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(6, 64);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(85, 13);
            this.label2.TabIndex = 1;
            this.label2.Text = "Nom du lecteur :";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(6, 35);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(59, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "ID lecteur :";
            // 
            // FormMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 327);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.radioButton_Searching);
            this.Controls.Add(this.button_Quitter);
            this.Controls.Add(this.radioButton_Connected);
            this.Controls.Add(this.radioButton_Connecting);
            this.Controls.Add(this.radioButton_NotConnected);
            this.Controls.Add(this.radioButton_AirPlaneMode);
            this.Controls.Add(this.radioButton_Initializing);
            this.Controls.Add(this.button_VerifierMAJ);
            this.Controls.Add(this.button_Deconnecter);
            this.Controls.Add(this.button_Informations);
            this.Controls.Add(this.button_Rechecher);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Location = new System.Drawing.Point(150, 400);
            this.Name = "FormMain";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "DSC BLU";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormMain_FormClosing);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.FormMain_FormClosed);
            this.Load += new System.EventHandler(this.FormMain_Load);
            this.Shown += new System.EventHandler(this.FormMain_Shown);
            this.contextMenuStrip_GALDALIN.ResumeLayout(false);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
        #region UpdateInit, UpdateProcess
        /// <summary>
        /// Each call starts a new foreground thread, because IsBackground is left false, and
        /// replaces the previous reference in UpdateThread.
        /// </summary>
        private void UpdateInit()
        {
            UpdateThread = new Thread(new ThreadStart(UpdateProcess));
            UpdateThread.Start();
        }
        private void UpdateProcess()
        {
            // When not connected, no server request is made and the method goes straight to
            // re-enabling the controls.
            if (BLUConnectionState == ConnectionState.CONNECTED)
            {
                using (HttpClient httpClient = new HttpClient())
                {
                    // Wait() blocks this worker for the whole check, including any dialogs and the
                    // complete firmware transfer; failures arrive wrapped in an
                    // AggregateException, so the logged message is that wrapper's.
                    try { VerifierMiseAJourAsync(httpClient, true).Wait(); }
                    catch (Exception ex) { Console.WriteLine("[MAJ] verification : " + ex.Message); }
                }
            }
            // Called from this worker thread rather than by setting Enabled directly; the search
            // entries stay disabled while RechercheEnCours is true, whatever the outcome of the
            // check.
            SetContextMenuStripEnable(contextMenuStrip_GALDALIN, rechercherToolStripMenuItem, !RechercheEnCours);
            // Disconnect and update-check entries are enabled even if the check was skipped or
            // failed.
            SetContextMenuStripEnable(contextMenuStrip_GALDALIN, deconnecterToolStripMenuItem, true);
            SetContextMenuStripEnable(contextMenuStrip_GALDALIN, verifierLesMisesÀJourToolStripMenuItem, true);
            SetButtonEnable(button_Rechecher, !RechercheEnCours);
            SetButtonEnable(button_Deconnecter, true);
            SetButtonEnable(button_VerifierMAJ, true);
        }
        // Apres une mise a jour reussie, le lecteur redemarre.
        // On (re)connecte toujours explicitement.
        private void ReconnectAfterUpdate()
        {
            // Sequence after a firmware update: pause reader management, release the session,
            // clear deviceInformation, then set CONNECTING, which notifies listeners through the
            // property setter if the state differed.
            ReaderMgmtPause();
            LibererSessionCourante("mise a jour du firmware"); // le lecteur a redemarre
            reader.deviceInformation = null;
            BLUConnectionState = ConnectionState.CONNECTING;
            // Unpair puis re-pair, avec plusieurs essais pour le re-pair.
            string deviceId = reader.readerInformation.DeviceId;
            // Without a device id there is nothing to unpair or re-pair, so the method only waits
            // 5 s before resuming.
            if (!string.IsNullOrEmpty(deviceId))
            {
                try
                {
                    // AsTask().Result blocks this background thread on the WinRT call; any failure
                    // here is caught below and unpairing is simply skipped.
                    DeviceInformation dev = DeviceInformation.CreateFromIdAsync(deviceId).AsTask().Result;
                    if (dev.Pairing.IsPaired)
                    {
                        DeviceUnpairingResult unpair = dev.Pairing.UnpairAsync().AsTask().Result;
                        System.Console.WriteLine("[MAJ] Unpair : " + unpair.Status.ToString());
                        TraceLog.Ligne("Post-MAJ : unpair " + unpair.Status.ToString());
                    }
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine("[MAJ] Unpair exception : " + ex.Message);
                }
                // Gives the restarting reader 5 s after unpairing before the first pairing
                // attempt.
                Thread.Sleep(5000);
                Pairing pr = new Pairing();
                bool pairOk = false;
                // Up to 12 attempts with a 5 s pause after each failure, so a reader that never
                // returns costs 5 s plus 12 × 5 s = 65 s of sleeping, plus call time.
                // DeviceInformation is fetched again on each attempt.
                for (int tries = 0; tries < 12 && !pairOk; tries++)
                {
                    try
                    {
                        DeviceInformation dev = DeviceInformation.CreateFromIdAsync(deviceId).AsTask().Result;
                        // An exception from either call leaves pairOk false, so it counts as a
                        // failed attempt.
                        pairOk = pr.PairDevice(dev).Result;
                    }
                    catch (Exception ex)
                    {
                        System.Console.WriteLine("[MAJ] Re-pair exception : " + ex.Message);
                    }
                    // No sleep after a success; the loop condition then ends the retries at once.
                    if (!pairOk)
                    {
                        Thread.Sleep(5000);
                    }
                }
                System.Console.WriteLine("[MAJ] Re-pair : " + (pairOk ? "OK" : "ECHEC (lecteur absent ?)"));
                TraceLog.Ligne("Post-MAJ : re-pair " + (pairOk ? "OK" : "ECHEC"));
            }
            else
            {
                Thread.Sleep(5000);
            }
            // Reached whether re-pairing succeeded or not, so reader management always restarts
            // after the unpair and pairing attempts.
            ReaderMgmtResume();
        }
        /// <summary>
        /// Returns silently, with no dialog even when displayMessage is true, if any of the four
        /// reader fields is null or empty. displayMessage picks interactive dialogs; when false,
        /// only an available update is reported, as a tray balloon.
        /// </summary>
        private async Task VerifierMiseAJourAsync(HttpClient httpClient, bool displayMessage)
        {
            bool bSuccess = false;
            ReponseMaj reponse = null;
            if (string.IsNullOrEmpty(reader.readerInformation.VersionHardware))
            {
                // impossible de recuperer la version hardware
                return;
            }
            if (string.IsNullOrEmpty(reader.readerInformation.VersionFirmware))
            {
                // impossible de recuperer la version firmware
                return;
            }
            if (string.IsNullOrEmpty(reader.readerInformation.VersionSoftware))
            {
                // impossible de recuperer la version software
                return;
            }
            if (string.IsNullOrEmpty(reader.readerInformation.NumeroSerie))
            {
                // impossible de recuperer le numero de serie
                return;
            }
            // The logged URL is the same string requested below: the server base address followed
            // by "/maj.php" and the hw, fw, sw and sn query values.
            Console.WriteLine(Properties.Settings.Default.AdresseServeurMaj + "/maj.php?hw=" + reader.readerInformation.VersionHardware + "&fw=" + $"{reader.readerInformation.VersionFirmware}" + "&sw=" + $"{reader.readerInformation.VersionSoftware}" + "&sn=" + $"{reader.readerInformation.NumeroSerie}");
            try
            {
                // The whole reply is read and parsed by ReponseMaj inside the try, so request,
                // read and parse errors all end in the catch, and bSuccess is set only after
                // parsing.
                using (var streamTask = await httpClient.GetStreamAsync(Properties.Settings.Default.AdresseServeurMaj + "/maj.php?hw=" + reader.readerInformation.VersionHardware + "&fw=" + $"{reader.readerInformation.VersionFirmware}" + "&sw=" + $"{reader.readerInformation.VersionSoftware}" + "&sn=" + $"{reader.readerInformation.NumeroSerie}"))
                using (var data = new System.IO.StreamReader(streamTask, System.Text.Encoding.Default))
                {
                    string sData = data.ReadToEnd();
                    // Parse the reply
                    reponse = new ReponseMaj(sData);
                }
                bSuccess = true;
            }
            catch (Exception e)
            {
                if (displayMessage)
                {
                    // With displayMessage true, a failure produces two dialogs in turn: this one
                    // with the exception text, then the generic one in the failure branch below.
                    AfficherDialogue(() => MessageBox.Show("Serveur inaccessible.\n" + $"{e.Message}", "Mise à jour du lecteur", MessageBoxButtons.OK));
                }
            }
            if (bSuccess)
            {
                //Display
                if (reponse.Maj)
                {
                    if (displayMessage)
                    {
                        // Answering No ends the method with no further action.
                        if (AfficherDialogue(() => MessageBox.Show("Une mise à jour est disponible, voulez-vous mettre à jour votre lecteur ?", "Mise à jour du lecteur", MessageBoxButtons.YesNo)) == DialogResult.Yes)
                        {
                            // reponse.Url is appended directly to the base address to form the
                            // firmware download address.
                            string strUpdateUrl = Properties.Settings.Default.AdresseServeurMaj + reponse.Url;
                            FormUpdate formUpdate = new FormUpdate(strUpdateUrl, reader.readerConnection.OTA_ctrl, reader.readerConnection.OTA_data);
                            // The form is shown on the UI thread through BeginInvoke, while
                            // StartUpdate runs synchronously on this worker thread.
                            this.BeginInvoke(new Action(() => { formUpdate.Show(); }));
                            Console.WriteLine(strUpdateUrl);
                            // The finally block clears MiseAJourEnCours even if StartUpdate or
                            // GetResult throws.
                            MiseAJourEnCours = true;
                            bool bResult;
                            try
                            {
                                formUpdate.StartUpdate();
                                Console.WriteLine("StartUpdate finished");
                                bResult = formUpdate.GetResult();
                            }
                            finally
                            {
                                MiseAJourEnCours = false;
                            }
                            // Only a successful update triggers reconnection; after a failure the
                            // form is just closed.
                            bool bNeedsReconnect = false;
                            if (bResult == true)
                            {
                                AfficherDialogue(() => MessageBox.Show("Mise à jour réussie", "Mise à jour du lecteur", MessageBoxButtons.OK, MessageBoxIcon.Asterisk));
                                bNeedsReconnect = true;
                            }
                            else
                            {
                                AfficherDialogue(() => MessageBox.Show("Mise à jour échouée", "Mise à jour du lecteur", MessageBoxButtons.OK, MessageBoxIcon.Exclamation));
                            }
                            // Reconnecter : apres une MAJ reussie, le lecteur redemarre ;
                            // il faut donc declencher explicitement une reconnexion.
                            this.BeginInvoke(new Action(() => { formUpdate.Close(); }));
                            if (bNeedsReconnect)
                            {
                                // A separate background thread lets this method and UpdateProcess
                                // return while the reader restarts, and does not keep the process
                                // alive at exit.
                                Thread reconnectThread = new Thread(new ThreadStart(ReconnectAfterUpdate));
                                reconnectThread.IsBackground = true;
                                reconnectThread.Start();
                            }
                        }
                    }
                    else
                    {
                        // Without displayMessage, an available update only raises a 1000 ms
                        // balloon tip, marshalled to the UI thread.
                        this.BeginInvoke((MethodInvoker)(() => { notifyIcon_GALDALIN.ShowBalloonTip(1000, NomAffichage.Service, "Une mise à jour est disponible", ToolTipIcon.None); }));
                    }
                }
                else
                {
                    if (displayMessage)
                    {
                        AfficherDialogue(() => MessageBox.Show("Le lecteur est à jour", "Mise à jour du lecteur", MessageBoxButtons.OK, MessageBoxIcon.Asterisk));
                    }
                }
            }
            else
            {
                if (displayMessage)
                {
                    AfficherDialogue(() => MessageBox.Show("Impossible de vérifier la mise à jour", "Mise à jour du lecteur", MessageBoxButtons.OK, MessageBoxIcon.Hand));
                }
            }
        }

        #endregion

        //
        // Display Connection State
        //
        public ConnectionState BLUConnectionState
        {
            set
            {
                // Listeners are notified only on an actual change; assigning the current state
                // again raises nothing.
                if (_ConnectionState != value)
                {
                    _ConnectionState = value;
                    OnConnectionStateChanged(this, value);
                }
                else
                {
                    _ConnectionState = value;
                }
            }
            get
            {
                return _ConnectionState;
            }
        }
        //
        // NotifyIcon
        //
        #region NotifyIcon
        private void NotifyIconInit()
        {
            // The pause event starts unsignaled, so NotifyIconProcess blocks at its first wait
            // until NotifyIconResume is called. The thread is created and marked background here,
            // but not started.
            NotifyIconEventPause = new ManualResetEvent(false);
            NotifyIconEventStop = new ManualResetEvent(false);
            NotifyIconEventExit = new AutoResetEvent(false);
            NotifyIconThread = new Thread(new ThreadStart(NotifyIconProcess));
            NotifyIconThread.IsBackground = true;
        }
        private void NotifyIconClose()
        {
            if (NotifyIconThread == null)
            {
                return;
            }
            // Stop is set before Pause is released, so a thread woken from the pause wait runs its
            // body once and then sees Stop immediately at the loop test. If the exit signal does
            // not come within 500 ms, the thread is aborted.
            NotifyIconEventStop.Set();
            NotifyIconEventPause.Set();
            if (!NotifyIconEventExit.WaitOne(500))
            {
                NotifyIconThread.Abort();
            }
        }
        private void NotifyIconPause()
        {
            NotifyIconEventPause.Reset();
        }
        private void NotifyIconResume()
        {
            NotifyIconEventPause.Set();
        }
        /// <summary>
        /// While RechercheEnCours is true, each pass of roughly 200 ms shows the next of five
        /// frames (0, 25, 50, 75, 100) and wraps with modulo 5, so a full cycle takes about 1 s.
        /// When no search is running, the counter resets, so the next search starts at frame 0.
        /// </summary>
        private void NotifyIconProcess()
        {
            try
            {
                int iProcessCount = 0;
                do
                {
                    NotifyIconEventPause.WaitOne();
                    if (RechercheEnCours)
                    {
                        try
                        {
                            switch (iProcessCount)
                            {
                                case 0:
                                    SetNotifyIcon(Properties.Resources.GALDALIN_icon_black_0, null);
                                    break;
                                case 1:
                                    SetNotifyIcon(Properties.Resources.GALDALIN_icon_black_25, null);
                                    break;
                                case 2:
                                    SetNotifyIcon(Properties.Resources.GALDALIN_icon_black_50, null);
                                    break;
                                case 3:
                                    SetNotifyIcon(Properties.Resources.GALDALIN_icon_black_75, null);
                                    break;
                                case 4:
                                    SetNotifyIcon(Properties.Resources.GALDALIN_icon_black_100, null);
                                    break;
                                default:
                                    break;
                            }
                        }
                        catch
                        {
                        }
                        // If the search ended during this frame, the state icon is restored
                        // immediately instead of leaving an animation frame on the tray.
                        if (!RechercheEnCours)
                        {
                            AfficherIconeEtat(BLUConnectionState);
                        }
                        iProcessCount++;
                        iProcessCount %= 5;
                    }
                    else
                    {
                        iProcessCount = 0;
                    }
                }
                while (!NotifyIconEventStop.WaitOne(200));
                Console.WriteLine("NotifyIconProcess stop");
            }
            catch
            {
            }
            Console.WriteLine("NotifyIconProcess exit");
            // Set after the outer try, so both a normal stop and a swallowed exception release
            // NotifyIconClose's 500 ms wait.
            NotifyIconEventExit.Set();
        }
        #endregion
    }
}
