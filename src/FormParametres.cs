/*
 * Builds the settings dialog. The constructor loads the communication mode and COM port from the
 * application settings. It then uses the reader's software and hardware versions to decide whether
 * the reader-settings section and its USB toggle appear, adjusts the layout, and starts an
 * asynchronous read of characteristic 0xBBF0. The read fills the sleep and USB controls only on
 * success, and stores what it read in reglagesLus. On OK the mode and port are saved first; the
 * reader settings are then written only if they differ from reglagesLus, with a retry prompt, and
 * the dialog stays open if the write is abandoned.
 */
using System;
using System.Linq;

using System.Windows.Forms;

using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace SynoZa
{
    /// <summary>
    /// Boîte de dialogue « Paramètres » : mode de communication, port COM et
    /// — sur les lecteurs récents (version logicielle >= 4) — les réglages
    /// du lecteur : bascule automatique en mode USB et temporisation de veille.
    /// Les réglages du lecteur sont appliqués à la validation s'ils ont changé.
    /// </summary>
    public class FormParametres : Form
    {
        private GattCharacteristic bbf0;       // caractéristique 0xBBF0 du lecteur
        private ReaderConnection connexion;    // connexion BLE à conserver pendant la boîte de dialogue
        private string lecteurOuverture;       // lecteur concerné au moment de l'ouverture
        private bool sectionReglages;          // lecteur récent : section des réglages affichée
        private bool avecModeUsb;              // matériel v2 : case à cocher "Mode USB" affichée
        private ReaderSettings reglagesLus;    // réglages lus dans le lecteur (null si indisponibles)
        private System.ComponentModel.IContainer components = null;
        private Label label1;
        private Label label2;
        private Button button1;
        private RadioButton radioButton1;
        private RadioButton radioButton2;
        private NumericUpDown numericUpDown_port_COM;
        private RadioButton radioButton3;

        // Réglages du lecteur
        private Label label_EtatReglages;
        private ToggleSwitch checkBox_ModeUSB;
        private Label label_ModeUSBInfo;
        private ToggleSwitch checkBox_Veille;
        private NumericUpDown numericUpDown_Veille;
        private Label label_VeilleSecondes;
        private Label label_VeilleHMS;

        public FormParametres(ReaderInformation info, ReaderConnection connection,
                              bool connecte, FormClosedEventHandler OnClose)
        {
            InitializeComponent();
            // The caller is told through FormClosed, however the dialog ends.
            FormClosed += new FormClosedEventHandler(OnClose);

            Console.WriteLine("FormParametres : mode=" + Properties.Settings.Default.Mode);

            connexion = connection;
            // Captured now and compared again before writing, so nothing is written once a
            // different DeviceId has been selected.
            lecteurOuverture = Properties.Settings.Default.DeviceId;
            bbf0 = (connection != null) ? connection.Settings_BBF0 : null;

            // Réglages du lecteur : uniquement sur un lecteur connecté récent
            // (version logicielle >= 4, autrement 0xBBF0 n'existe pas)
            sectionReglages = connecte && info != null && info.VersionSoftwareMajeure >= 4;
            // info is dereferenced only when sectionReglages is true, which already implies info
            // is non-null.
            avecModeUsb = sectionReglages && info.VersionHardwareMajeure >= 2;

            AppliquerDisposition();
            InitReglagesLecteur();

            // On ARM64 the COM choice and port field are hidden, HID takes the top slot of the COM
            // button, and the clipboard button moves up under it.
            if (ArchInfo.IsArm64OS)
            {
                radioButton2.Visible = false;
                label2.Visible = false;
                numericUpDown_port_COM.Visible = false;

                radioButton1.Location = new System.Drawing.Point(201, 18);
                radioButton3.Location = new System.Drawing.Point(201, 41);
            }

            // Set the current mode
            string mode = Properties.Settings.Default.Mode;
            // A stored COM mode is shown as HID on ARM64; it is saved as HID only if the user
            // presses OK.
            if (ArchInfo.IsArm64OS && mode == "COM")
            {
                mode = "HID";
            }
            // Any other stored value, including an empty one, selects the clipboard button, which
            // saves as COPY.
            if (mode == "HID") { radioButton1.Checked = true; }
            else if (mode == "COM") { radioButton2.Checked = true; }
            else { radioButton3.Checked = true; }

            // With an empty setting, the field keeps its designer value of 11.
            if (Properties.Settings.Default.PortQRCODE != "")
            {
                // Only digits are kept, and the field shows that number plus one: "COM10" gives 10
                // and displays 11, and button1_Click subtracts one again when saving.
                string num_str = string.Concat((Properties.Settings.Default.PortQRCODE).Where(char.IsDigit));
                try
                {
                    numericUpDown_port_COM.Value = Convert.ToInt32(num_str) + 1;
                }
                catch
                {
                    // Reached when there is no digit (converting an empty string throws) or when
                    // the value falls outside the field's 11 to 99 range, e.g. "COM5" gives 6; 51
                    // is then shown and saved as COM50 on OK.
                    numericUpDown_port_COM.Value = 51;
                }
            }
        }

        /// <summary>
        /// Ajuste les positions des contrôles (et la taille de la boîte de
        /// dialogue) selon la section des réglages : absente, sans case
        /// « Mode USB » (matériel v1) ou complète.
        /// </summary>
        private void AppliquerDisposition()
        {
            // The designer layout is the complete one; without the section, the button moves up
            // and the client height drops to 161.
            if (!sectionReglages)
            {
                // Lecteur ancien (ou déconnecté) : dispositif d'origine
                button1.Location = new System.Drawing.Point(120, 126);
                this.ClientSize = new System.Drawing.Size(318, 161);
            }
            else if (!avecModeUsb)
            {
                // Matériel v1 : pas de case « Mode USB »
                checkBox_Veille.Location = new System.Drawing.Point(20, 122);
                // The sleep block moves into the 122-pixel slot of the hidden USB toggle, so every
                // control below shifts up by 46 pixels (168 to 122, 245 to 199, 283 to 237).
                numericUpDown_Veille.Location = new System.Drawing.Point(37, 145);
                label_VeilleSecondes.Location = new System.Drawing.Point(127, 147);
                label_VeilleHMS.Location = new System.Drawing.Point(37, 170);
                button1.Location = new System.Drawing.Point(120, 199);
                this.ClientSize = new System.Drawing.Size(318, 237);
            }
        }

        /// <summary>
        /// Lance la lecture des réglages du lecteur (case « Mode USB » et
        /// veille masquées jusqu'à la réponse du lecteur).
        /// </summary>
        private void InitReglagesLecteur()
        {
            if (!sectionReglages) { return; }
            // With no characteristic there is nothing to read, and reglagesLus stays null, so OK
            // writes nothing to the reader.
            if (bbf0 == null)
            {
                label_EtatReglages.Text = "Réglages du lecteur indisponibles";
                label_EtatReglages.Visible = true;
                return;
            }
            label_EtatReglages.Text = "Lecture des réglages…";
            label_EtatReglages.Visible = true;
            // Not awaited: the constructor returns and the dialog appears while the read is still
            // pending.
            LireReglagesLecteur();
        }

        private async void LireReglagesLecteur()
        {
            ReaderSettings reglages = null;
            try
            {
                // Any exception leaves reglages null and is reported like a failed read.
                reglages = await ReaderSettings.LireAsync(bbf0);
            }
            catch { }
            // The user may have closed the dialog during the await; leaving here avoids touching
            // disposed controls.
            if (IsDisposed) { return; }

            if (reglages == null)
            {
                label_EtatReglages.Text = "Réglages du lecteur indisponibles";
                return;
            }

            // From here on reglagesLus is non-null, which allows the delay fields to show and
            // enables the write on OK.
            reglagesLus = reglages;
            label_EtatReglages.Visible = false;
            if (avecModeUsb)
            {
                checkBox_ModeUSB.Checked = reglages.BasculeUsb;
                checkBox_ModeUSB.Visible = true;
                label_ModeUSBInfo.Visible = true;
            }
            // Zero means sleep is off; the field then keeps its 3600 s default, so turning sleep
            // on proposes one hour.
            if (reglages.DelaiSecondes > 0)
            {
                // Délai courant du lecteur
                numericUpDown_Veille.Value = reglages.DelaiSecondes;
            }
            checkBox_Veille.Checked = (reglages.DelaiSecondes != 0);
            checkBox_Veille.Visible = true;
            // Called explicitly because Checked may keep its value, and the caption and fields
            // must still be refreshed.
            MettreAJourVeille();
        }

        /// <summary>
        /// Affiche ou masque les contrôles du délai de veille selon la case
        /// « Veille », avec le texte "= H h MM min SS s" du délai courant.
        /// </summary>
        private void MettreAJourVeille()
        {
            bool actif = checkBox_Veille.Checked;
            checkBox_Veille.Text = "Veille " + (actif ? "activée" : "désactivée");

            // The delay fields stay hidden until a read has succeeded, even when the toggle is on.
            bool visible = actif && reglagesLus != null;
            numericUpDown_Veille.Visible = visible;
            label_VeilleSecondes.Visible = visible;
            label_VeilleHMS.Visible = visible;
            label_VeilleHMS.Text = FormatHMS((uint)numericUpDown_Veille.Value);
        }

        /// <summary>
        /// Integer division splits the seconds: 3725 gives "= 1 h 2 min 5 s", and 86400 gives "= 24
        /// h 0 min 0 s".
        /// </summary>
        private static string FormatHMS(uint secondes)
        {
            return "= " + (secondes / 3600).ToString() + " h "
                + (secondes % 3600 / 60).ToString() + " min "
                + (secondes % 60).ToString() + " s";
        }

        private void checkBox_Veille_CheckedChanged(object sender, EventArgs e)
        {
            MettreAJourVeille();
        }

        private void numericUpDown_Veille_ValueChanged(object sender, EventArgs e)
        {
            label_VeilleHMS.Text = FormatHMS((uint)numericUpDown_Veille.Value);
        }

        /// <summary>
        /// Mode and port are saved before the reader write, so they persist even if the reader step
        /// is cancelled.
        /// </summary>
        private async void button1_Click(object sender, EventArgs e)
        {
            if (radioButton1.Checked) { Properties.Settings.Default.Mode = "HID"; }
            if (radioButton2.Checked) { Properties.Settings.Default.Mode = "COM"; }
            if (radioButton3.Checked) { Properties.Settings.Default.Mode = "COPY"; }
            // The field shows the port number plus one, so 11 is stored as COM10.
            Properties.Settings.Default.PortQRCODE = "COM" + ((Int32)(numericUpDown_port_COM.Value - 1)).ToString();
            try
            {
                // If saving fails, the error is ignored and the new values stay only in memory.
                Properties.Settings.Default.Save();
            }
            catch { }

            Console.WriteLine("OK: mode=" + Properties.Settings.Default.Mode
                + " port=" + Properties.Settings.Default.PortQRCODE);

            // Réglages du lecteur : appliqués seulement s'ils ont changé
            if (reglagesLus != null)
            {
                // 0 encodes sleep off, which the field cannot hold because its minimum is 1.
                uint delaiVoulu = checkBox_Veille.Checked ? (uint)numericUpDown_Veille.Value : 0;
                // null on v1 hardware, where the USB toggle is never shown; the log below reports
                // this case as kept.
                bool? basculeVoulue = avecModeUsb ? (bool?)checkBox_ModeUSB.Checked : null;

                // Compared with the last values known to be in the reader, so an unchanged dialog
                // sends nothing.
                if (delaiVoulu != reglagesLus.DelaiSecondes
                    || (avecModeUsb && checkBox_ModeUSB.Checked != reglagesLus.BasculeUsb))
                {
                    button1.Enabled = false;
                    bool ok;
                    do
                    {
                        try
                        {
                            // Fetched from the connection on each attempt instead of using bbf0,
                            // so a retry uses whatever characteristic the connection holds at that
                            // moment.
                            GattCharacteristic caract = (connexion != null) ? connexion.Settings_BBF0 : null;
                            // If another reader was selected since opening, && skips the write,
                            // and the attempt counts as failed.
                            ok = (Properties.Settings.Default.DeviceId == lecteurOuverture)
                                 && await ReaderSettings.EcrireAsync(caract, delaiVoulu, basculeVoulue);
                        }
                        catch
                        {
                            ok = false;
                        }
                        if (IsDisposed) { return; }
                    }
                    // Repeats until the write succeeds or the user picks Cancel in the prompt.
                    while (!ok && MessageBox.Show(
                        "Le lecteur n'a pas confirmé le réglage.\nRéessayer ?",
                        "Réglages du lecteur",
                        MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning) == DialogResult.Retry);

                    button1.Enabled = true;
                    // After Cancel the dialog stays open with the button enabled again; the mode
                    // and port already saved stay saved.
                    if (!ok) { return; }

                    // Updated so that pressing OK again without changes does not rewrite the
                    // reader.
                    reglagesLus.DelaiSecondes = delaiVoulu;
                    if (basculeVoulue != null) { reglagesLus.BasculeUsb = (bool)basculeVoulue; }
                    Console.WriteLine("OK: veille=" + delaiVoulu.ToString() + " s, bascule USB="
                        + (basculeVoulue != null ? ((bool)basculeVoulue).ToString() : "conservée"));
                }
            }

            DialogResult = System.Windows.Forms.DialogResult.OK;
            Close();
        }

        private void FormParametres_FormClosing(object sender, FormClosingEventArgs e)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormParametres));
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.button1 = new System.Windows.Forms.Button();
            this.radioButton1 = new System.Windows.Forms.RadioButton();
            this.radioButton2 = new System.Windows.Forms.RadioButton();
            this.numericUpDown_port_COM = new System.Windows.Forms.NumericUpDown();
            this.radioButton3 = new System.Windows.Forms.RadioButton();
            this.label_EtatReglages = new System.Windows.Forms.Label();
            this.checkBox_ModeUSB = new ToggleSwitch();
            this.label_ModeUSBInfo = new System.Windows.Forms.Label();
            this.checkBox_Veille = new ToggleSwitch();
            this.numericUpDown_Veille = new System.Windows.Forms.NumericUpDown();
            this.label_VeilleSecondes = new System.Windows.Forms.Label();
            this.label_VeilleHMS = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDown_port_COM)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDown_Veille)).BeginInit();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(20, 20);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(129, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Mode de communication :";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(20, 88);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(175, 13);
            this.label2.TabIndex = 1;
            this.label2.Text = "Numéro du port de communication :";
            // 
            // label_EtatReglages
            // 
            this.label_EtatReglages.AutoSize = true;
            this.label_EtatReglages.ForeColor = System.Drawing.SystemColors.GrayText;
            this.label_EtatReglages.Location = new System.Drawing.Point(20, 126);
            this.label_EtatReglages.Name = "label_EtatReglages";
            this.label_EtatReglages.Size = new System.Drawing.Size(107, 13);
            this.label_EtatReglages.TabIndex = 23;
            this.label_EtatReglages.Text = "Lecture des réglages…";
            this.label_EtatReglages.Visible = false;
            // 
            // checkBox_ModeUSB
            // 
            this.checkBox_ModeUSB.Location = new System.Drawing.Point(20, 122);
            this.checkBox_ModeUSB.Name = "checkBox_ModeUSB";
            this.checkBox_ModeUSB.Size = new System.Drawing.Size(250, 21);
            this.checkBox_ModeUSB.TabIndex = 24;
            this.checkBox_ModeUSB.Text = "Mode USB";
            this.checkBox_ModeUSB.UseVisualStyleBackColor = true;
            this.checkBox_ModeUSB.Visible = false;
            // 
            // label_ModeUSBInfo
            // 
            this.label_ModeUSBInfo.AutoSize = true;
            this.label_ModeUSBInfo.ForeColor = System.Drawing.SystemColors.GrayText;
            this.label_ModeUSBInfo.Location = new System.Drawing.Point(37, 145);
            this.label_ModeUSBInfo.Name = "label_ModeUSBInfo";
            this.label_ModeUSBInfo.Size = new System.Drawing.Size(240, 13);
            this.label_ModeUSBInfo.TabIndex = 25;
            this.label_ModeUSBInfo.Text = "(effectif dès que le câble USB est branché)";
            this.label_ModeUSBInfo.Visible = false;
            // 
            // checkBox_Veille
            // 
            this.checkBox_Veille.Location = new System.Drawing.Point(20, 168);
            this.checkBox_Veille.Name = "checkBox_Veille";
            this.checkBox_Veille.Size = new System.Drawing.Size(250, 21);
            this.checkBox_Veille.TabIndex = 26;
            this.checkBox_Veille.Text = "Veille désactivée";
            this.checkBox_Veille.UseVisualStyleBackColor = true;
            this.checkBox_Veille.Visible = false;
            this.checkBox_Veille.CheckedChanged += new System.EventHandler(this.checkBox_Veille_CheckedChanged);
            // 
            // numericUpDown_Veille
            // 
            this.numericUpDown_Veille.Location = new System.Drawing.Point(37, 191);
            this.numericUpDown_Veille.Maximum = new decimal(new int[] { 86400, 0, 0, 0 });
            this.numericUpDown_Veille.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.numericUpDown_Veille.Name = "numericUpDown_Veille";
            this.numericUpDown_Veille.Size = new System.Drawing.Size(84, 20);
            this.numericUpDown_Veille.TabIndex = 27;
            this.numericUpDown_Veille.ThousandsSeparator = true;
            this.numericUpDown_Veille.Value = new decimal(new int[] { 3600, 0, 0, 0 });
            this.numericUpDown_Veille.Visible = false;
            this.numericUpDown_Veille.ValueChanged += new System.EventHandler(this.numericUpDown_Veille_ValueChanged);
            // 
            // label_VeilleSecondes
            // 
            this.label_VeilleSecondes.AutoSize = true;
            this.label_VeilleSecondes.Location = new System.Drawing.Point(127, 193);
            this.label_VeilleSecondes.Name = "label_VeilleSecondes";
            this.label_VeilleSecondes.Size = new System.Drawing.Size(96, 13);
            this.label_VeilleSecondes.TabIndex = 28;
            this.label_VeilleSecondes.Text = "secondes d'inactivité";
            this.label_VeilleSecondes.Visible = false;
            // 
            // label_VeilleHMS
            // 
            this.label_VeilleHMS.AutoSize = true;
            this.label_VeilleHMS.ForeColor = System.Drawing.SystemColors.GrayText;
            this.label_VeilleHMS.Location = new System.Drawing.Point(37, 216);
            this.label_VeilleHMS.Name = "label_VeilleHMS";
            this.label_VeilleHMS.Size = new System.Drawing.Size(63, 13);
            this.label_VeilleHMS.TabIndex = 29;
            this.label_VeilleHMS.Text = "= 1 h 0 min 0 s";
            this.label_VeilleHMS.Visible = false;
            // 
            // button1
            // 
            this.button1.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.button1.Location = new System.Drawing.Point(120, 245);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(75, 23);
            this.button1.TabIndex = 18;
            this.button1.Text = "OK";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // radioButton1
            // 
            this.radioButton1.AutoSize = true;
            this.radioButton1.Location = new System.Drawing.Point(201, 41);
            this.radioButton1.Name = "radioButton1";
            this.radioButton1.Size = new System.Drawing.Size(44, 17);
            this.radioButton1.TabIndex = 19;
            this.radioButton1.Text = "HID";
            this.radioButton1.UseVisualStyleBackColor = true;
            // 
            // radioButton2
            // 
            this.radioButton2.AutoSize = true;
            this.radioButton2.Checked = true;
            this.radioButton2.Location = new System.Drawing.Point(201, 18);
            this.radioButton2.Name = "radioButton2";
            this.radioButton2.Size = new System.Drawing.Size(49, 17);
            this.radioButton2.TabIndex = 20;
            this.radioButton2.TabStop = true;
            this.radioButton2.Text = "COM";
            this.radioButton2.UseVisualStyleBackColor = true;
            // 
            // numericUpDown_port_COM
            // 
            this.numericUpDown_port_COM.Location = new System.Drawing.Point(201, 86);
            this.numericUpDown_port_COM.Maximum = new decimal(new int[] { 99, 0, 0, 0 });
            this.numericUpDown_port_COM.Minimum = new decimal(new int[] { 11, 0, 0, 0 });
            this.numericUpDown_port_COM.Name = "numericUpDown_port_COM";
            this.numericUpDown_port_COM.Size = new System.Drawing.Size(84, 20);
            this.numericUpDown_port_COM.TabIndex = 21;
            this.numericUpDown_port_COM.ThousandsSeparator = true;
            this.numericUpDown_port_COM.Value = new decimal(new int[] { 11, 0, 0, 0 });
            // 
            // radioButton3
            // 
            this.radioButton3.AutoSize = true;
            this.radioButton3.Location = new System.Drawing.Point(201, 64);
            this.radioButton3.Name = "radioButton3";
            this.radioButton3.Size = new System.Drawing.Size(89, 17);
            this.radioButton3.TabIndex = 22;
            this.radioButton3.Text = "Presse-papier";
            this.radioButton3.UseVisualStyleBackColor = true;
            // 
            // FormParametres
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(318, 283);
            this.Controls.Add(this.label_EtatReglages);
            this.Controls.Add(this.checkBox_ModeUSB);
            this.Controls.Add(this.label_ModeUSBInfo);
            this.Controls.Add(this.checkBox_Veille);
            this.Controls.Add(this.numericUpDown_Veille);
            this.Controls.Add(this.label_VeilleSecondes);
            this.Controls.Add(this.label_VeilleHMS);
            this.Controls.Add(this.radioButton3);
            this.Controls.Add(this.numericUpDown_port_COM);
            this.Controls.Add(this.radioButton2);
            this.Controls.Add(this.radioButton1);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormParametres";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Paramètres";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormParametres_FormClosing);
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDown_port_COM)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDown_Veille)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
