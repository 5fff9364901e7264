/*
 * Downloads a firmware image over HTTP and pushes it to the reader through two GATT
 * characteristics, showing progress in a window with no close box. StartUpdate does the whole job
 * synchronously, waiting on every async call with .Result, and records success in resultat, which
 * GetResult reads afterward. Progress goes through Afficher, which posts to the UI thread.
 * StartUpdate is therefore meant to run on another thread so the window stays responsive.
 */
using System;
using System.Net.Http;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows.Forms;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace SynoZa
{
    /// <summary>
    /// Mise à jour du firmware : télécharge l'image puis l'envoie au lecteur par ses
    /// caractéristiques OTA. Protocole : OTA_ctrl 01 + longueur (4 octets little-endian),
    /// l'image par morceaux sur OTA_data, puis OTA_ctrl 02 ; le lecteur acquitte chaque
    /// écriture et refuse la fin si l'image reçue n'est pas complète.
    /// </summary>
    public class FormUpdate : Form
    {
        /// <summary>
        /// Bytes per OTA_data write; the last chunk carries whatever is left.
        /// </summary>
        private const int TailleMorceau = 240;
        private const byte OtaDebut = 0x01;
        private const byte OtaFin = 0x02;

        private System.ComponentModel.IContainer components = null;
        private Label label_Etat;
        private ProgressBar progressBar_Maj;
        private readonly string url;
        private readonly GattCharacteristic OTA_ctrl;
        private readonly GattCharacteristic OTA_data;
        private bool resultat;

        public FormUpdate(string url, GattCharacteristic OTA_ctrl, GattCharacteristic OTA_data)
        {
            InitializeComponent();
            Text = NomAffichage.Service;
            this.url = url;
            this.OTA_ctrl = OTA_ctrl;
            this.OTA_data = OTA_data;
        }

        /// <summary>Vrai si le lecteur a acquitté l'image entière.</summary>
        public bool GetResult()
        {
            return resultat;
        }

        /// <summary>Bloque le thread appelant jusqu'à la fin de la mise à jour.</summary>
        public void StartUpdate()
        {
            // Cleared first so that every early return below leaves GetResult false.
            resultat = false;
            if (OTA_ctrl == null || OTA_data == null)
            {
                TraceLog.Ligne("Mise a jour : caracteristiques OTA absentes");
                return;
            }
            byte[] image;
            try
            {
                Afficher("Téléchargement du firmware…", 0);
                using (HttpClient client = new HttpClient())
                {
                    image = client.GetByteArrayAsync(url).Result;
                }
            }
            catch (Exception ex)
            {
                TraceLog.Ligne("Mise a jour : telechargement impossible (" + ex.Message + ")");
                return;
            }
            try
            {
                Afficher("Envoi du firmware au lecteur…", 0);
                int taille = image.Length;
                // OtaDebut is followed by the length, lowest byte first. For 1000 bytes (0x3E8)
                // this gives 01 E8 03 00 00.
                byte[] debut = { OtaDebut, (byte)taille, (byte)(taille >> 8), (byte)(taille >> 16), (byte)(taille >> 24) };
                if (!Ecrire(OTA_ctrl, debut)) { return; }
                // With 1000 bytes the writes are 240, 240, 240, 240 and 40, and progress reads 24,
                // 48, 72, 96 and 100. An empty image skips the loop, so OtaFin follows OtaDebut
                // directly.
                for (int envoye = 0; envoye < taille; envoye += TailleMorceau)
                {
                    byte[] morceau = new byte[Math.Min(TailleMorceau, taille - envoye)];
                    Array.Copy(image, envoye, morceau, 0, morceau.Length);
                    if (!Ecrire(OTA_data, morceau)) { return; }
                    Afficher(null, (envoye + morceau.Length) * 100 / taille);
                }
                // Only an acknowledged end command sets resultat. Any failed write above returns
                // with it still false.
                resultat = Ecrire(OTA_ctrl, new byte[] { OtaFin });
                TraceLog.Ligne("Mise a jour : " + taille + " octets envoyes, fin " + (resultat ? "acquittee" : "refusee"));
            }
            catch (Exception ex)
            {
                TraceLog.Ligne("Mise a jour : envoi interrompu (" + ex.Message + ")");
            }
        }

        private static bool Ecrire(GattCharacteristic caracteristique, byte[] donnees)
        {
            // WriteWithResponse makes the reader acknowledge each write, and .Result blocks until
            // it does. Any status other than Success counts as a failure, while exceptions reach
            // the catch blocks in StartUpdate.
            GattCommunicationStatus statut = caracteristique.WriteValueAsync(donnees.AsBuffer(), GattWriteOption.WriteWithResponse).AsTask().Result;
            return statut == GattCommunicationStatus.Success;
        }

        private void Afficher(string etat, int pourcentage)
        {
            // BeginInvoke cannot be used before the window has a handle, so updates sent before
            // then are dropped.
            if (!IsHandleCreated) { return; }
            BeginInvoke((MethodInvoker)(() =>
            {
                // A null etat keeps the current label text and only moves the bar.
                if (etat != null) { label_Etat.Text = etat; }
                progressBar_Maj.Value = pourcentage;
            }));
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
            this.label_Etat = new System.Windows.Forms.Label();
            this.progressBar_Maj = new System.Windows.Forms.ProgressBar();
            this.SuspendLayout();
            // 
            // label_Etat
            // 
            this.label_Etat.AutoSize = true;
            this.label_Etat.Location = new System.Drawing.Point(20, 20);
            this.label_Etat.Name = "label_Etat";
            this.label_Etat.Size = new System.Drawing.Size(150, 13);
            this.label_Etat.TabIndex = 0;
            this.label_Etat.Text = "Mise à jour du lecteur…";
            // 
            // progressBar_Maj
            // 
            this.progressBar_Maj.Location = new System.Drawing.Point(20, 45);
            this.progressBar_Maj.Name = "progressBar_Maj";
            this.progressBar_Maj.Size = new System.Drawing.Size(278, 20);
            this.progressBar_Maj.TabIndex = 1;
            // 
            // FormUpdate
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(318, 85);
            this.ControlBox = false;
            this.Controls.Add(this.progressBar_Maj);
            this.Controls.Add(this.label_Etat);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "FormUpdate";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "DSC-BLU Service";
            this.TopMost = true;
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
