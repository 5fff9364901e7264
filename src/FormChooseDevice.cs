/*
 * Lists the names of the devices passed in and lets the user pick one. OK is enabled only once a
 * row is selected, and its click stores the matching DeviceInformation in selected_device and
 * closes with DialogResult.OK. Annuler closes with Cancel and leaves selected_device null.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Forms;
using Windows.Devices.Enumeration;

namespace SynoZa
{
    /// <summary>
    /// Plusieurs lecteurs trouvés : liste pour en choisir un. Après OK, selected_device est le
    /// lecteur choisi.
    /// </summary>
    public class FormChooseDevice : Form
    {
        private System.ComponentModel.IContainer components = null;
        private Label label_Choix;
        private ListBox listBox_Lecteurs;
        private Button button_OK;
        private Button button_Annuler;
        private readonly ObservableCollection<DeviceInformation> devices;

        public DeviceInformation selected_device = null;

        public FormChooseDevice(ObservableCollection<DeviceInformation> devices)
        {
            InitializeComponent();
            Text = NomAffichage.Service;
            this.devices = devices;
            // Names are added in the collection's order, so a list box index is also an index into
            // devices. Adding to or removing from the collection after this point would break that
            // match.
            foreach (DeviceInformation device in devices)
            {
                listBox_Lecteurs.Items.Add(device.Name);
            }
        }

        private void listBox_Lecteurs_SelectedIndexChanged(object sender, EventArgs e)
        {
            button_OK.Enabled = listBox_Lecteurs.SelectedIndex >= 0;
        }

        private void button_OK_Click(object sender, EventArgs e)
        {
            selected_device = devices[listBox_Lecteurs.SelectedIndex];
            DialogResult = DialogResult.OK;
            Close();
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
            this.label_Choix = new System.Windows.Forms.Label();
            this.listBox_Lecteurs = new System.Windows.Forms.ListBox();
            this.button_OK = new System.Windows.Forms.Button();
            this.button_Annuler = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // label_Choix
            // 
            this.label_Choix.AutoSize = true;
            this.label_Choix.Location = new System.Drawing.Point(20, 20);
            this.label_Choix.Name = "label_Choix";
            this.label_Choix.Size = new System.Drawing.Size(180, 13);
            this.label_Choix.TabIndex = 0;
            this.label_Choix.Text = "Choisissez le lecteur à utiliser :";
            // 
            // listBox_Lecteurs
            // 
            this.listBox_Lecteurs.Location = new System.Drawing.Point(20, 40);
            this.listBox_Lecteurs.Name = "listBox_Lecteurs";
            this.listBox_Lecteurs.Size = new System.Drawing.Size(278, 95);
            this.listBox_Lecteurs.TabIndex = 1;
            this.listBox_Lecteurs.SelectedIndexChanged += new System.EventHandler(this.listBox_Lecteurs_SelectedIndexChanged);
            // 
            // button_OK
            // 
            this.button_OK.Enabled = false;
            this.button_OK.Location = new System.Drawing.Point(142, 145);
            this.button_OK.Name = "button_OK";
            this.button_OK.Size = new System.Drawing.Size(75, 23);
            this.button_OK.TabIndex = 2;
            this.button_OK.Text = "OK";
            this.button_OK.UseVisualStyleBackColor = true;
            this.button_OK.Click += new System.EventHandler(this.button_OK_Click);
            // 
            // button_Annuler
            // 
            this.button_Annuler.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.button_Annuler.Location = new System.Drawing.Point(223, 145);
            this.button_Annuler.Name = "button_Annuler";
            this.button_Annuler.Size = new System.Drawing.Size(75, 23);
            this.button_Annuler.TabIndex = 3;
            this.button_Annuler.Text = "Annuler";
            this.button_Annuler.UseVisualStyleBackColor = true;
            // 
            // FormChooseDevice
            // 
            this.AcceptButton = this.button_OK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.button_Annuler;
            this.ClientSize = new System.Drawing.Size(318, 180);
            this.Controls.Add(this.button_Annuler);
            this.Controls.Add(this.button_OK);
            this.Controls.Add(this.listBox_Lecteurs);
            this.Controls.Add(this.label_Choix);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormChooseDevice";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "DSC-BLU Service";
            this.TopMost = true;
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
