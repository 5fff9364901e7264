/*
 * End-to-end tests. Each one prepares a neighbourhood and the remembered settings, launches
 * FormMain through Programme and acts as a user would. It then checks the connection state,
 * control contents, Settings.Default, the Neighbourhood reader objects and the bridge log.
 * Connecte covers the common start with a remembered, connected reader. Fenetre<T>, Dans and
 * Bouton find dialogs by type and click their buttons on the dialog's own thread. The update tests
 * run a local UpdateServer and point AdresseServeurMaj at it. Settings.Default is static, so
 * values set by one test remain for the next.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Stubs.Ble;
using Stubs.Update;
using SynoZa.Properties;
using Xunit;
using Etat = SynoZa.FormMain.ConnectionState;

namespace SynoZa.Tests
{
    /// <summary>Un test par tâche du programme, de bout en bout avec les stand-ins.</summary>
    public class TachesTests
    {
        /// <summary>
        /// When no reader line is given, the neighbourhood holds Lecteur1 only, and Id1 is
        /// remembered with the requested mode. The caller must dispose the returned Programme.
        /// </summary>
        private static Programme Connecte(string mode = "HID", params string[] lecteurs)
        {
            Programme.Voisinage(lecteurs.Length > 0 ? lecteurs : new[] { Programme.Lecteur1 });
            Programme.Memoriser(Programme.Id1, mode);
            Programme p = Programme.Lancer();
            Assert.True(p.AttendreEtat(Etat.CONNECTED, 30000), "lecteur memorise non connecte");
            // Les boutons sont réactivés après l'état, sur le thread de la fenêtre
            Assert.True(Programme.Attendre(() => p.Controle<Button>("button_VerifierMAJ").Enabled));
            return p;
        }

        /// <summary>
        /// Returns the first visible open form of type T, polling for up to 20 s and failing the
        /// test if none appears.
        /// </summary>
        private static T Fenetre<T>() where T : Form
        {
            T trouvee = null;
            Programme.Attendre(() =>
            {
                try { trouvee = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible); }
                catch (InvalidOperationException) { }
                return trouvee != null;
            });
            Assert.NotNull(trouvee);
            return trouvee;
        }

        private static void Dans(Form f, Action<Form> action)
        {
            // Invoke on the dialog runs the action on that dialog's thread and waits for it to
            // finish.
            f.Invoke((MethodInvoker)(() => action(f)));
        }

        private static Button Bouton(Form f, string texte)
        {
            // Searches direct child buttons by exact text; First throws if none matches.
            return f.Controls.OfType<Button>().First(b => b.Text == texte);
        }

        [Fact]
        public void Demarrage_sans_lecteur_memorise_passe_de_INIT_a_NOT_CONNECTED()
        {
            Programme.Voisinage(Programme.Lecteur1);
            Programme.Memoriser("");
            using (Programme p = Programme.Lancer())
            {
                // The Initializing radio button was checked before the message loop started.
                Assert.True(p.EtatInitialCoche);
                Assert.True(p.AttendreEtat(Etat.NOT_CONNECTED));
                Assert.True(Programme.Attendre(() => p.Controle<RadioButton>("radioButton_NotConnected").Checked));
                // The driver is started even though no reader is remembered.
                Assert.True(p.AttendreJournal("StartDriver OK"));
            }
        }

        [Fact]
        public void Lecteur_memorise_reconnecte_avec_ses_informations_et_apres_une_coupure()
        {
            using (Programme p = Connecte())
            {
                // Reader information arrives after the CONNECTED state, so the serial number label
                // is polled; the later labels are then already filled.
                Assert.True(Programme.Attendre(() => p.Controle<Label>("label_NumeroSerie").Text == "SN0001"));
                Assert.Equal("1.50", p.Controle<Label>("label_VersionFirmware").Text);
                Assert.Equal("PRINOFEN DSC-BLU 0001", p.Controle<Label>("label_NomLecteur").Text);
                Assert.True(p.AttendreJournal("SetConnectionState 1"));

                // "drop" cuts the reader off and "restore" brings it back. The remembered reader
                // must pass through CONNECTING before reaching CONNECTED again.
                Programme.Evenement("drop " + Programme.Id1);
                Assert.True(p.AttendreEtat(Etat.NOT_CONNECTED));
                Programme.Evenement("restore " + Programme.Id1);
                Assert.True(p.AttendreEtat(Etat.CONNECTING));
                Assert.True(p.AttendreEtat(Etat.CONNECTED, 30000));
            }
        }

        [Fact]
        public void Rechercher_liste_les_lecteurs_appaires_et_connecte_celui_choisi()
        {
            Programme.Voisinage(Programme.Lecteur1, Programme.Lecteur2);
            Programme.Memoriser("");
            using (Programme p = Programme.Lancer())
            {
                Assert.True(p.AttendreEtat(Etat.NOT_CONNECTED));
                p.Cliquer("button_Rechecher");
                Dans(Fenetre<FormChooseDevice>(), f =>
                {
                    ListBox liste = f.Controls.OfType<ListBox>().First();
                    // Both paired readers are listed. The second one is selected by its displayed
                    // name and confirmed with OK.
                    Assert.Equal(2, liste.Items.Count);
                    liste.SelectedIndex = liste.Items.IndexOf("PRINOFEN DSC-BLU 0002");
                    Bouton(f, "OK").PerformClick();
                });
                Assert.True(p.AttendreEtat(Etat.CONNECTED, 30000));
                // Once connected, the chosen reader's Id becomes the remembered one.
                Assert.Equal(Programme.Id2, Settings.Default.DeviceId);
                Assert.True(Programme.Attendre(() => p.Controle<Button>("button_Rechecher").Enabled));
            }
        }

        [Fact]
        public void Recherche_elargie_appaire_le_lecteur_trouve_avec_son_code_puis_le_connecte()
        {
            // "|no|" makes the reader unpaired, so the search offers to look further.
            Programme.Voisinage(Programme.Lecteur1.Replace("|yes|", "|no|"));
            Programme.Memoriser("");
            using (Programme p = Programme.Lancer())
            {
                Assert.True(p.AttendreEtat(Etat.NOT_CONNECTED));
                // Le lecteur attend un autre code : l'appairage refusé est signalé, sans connexion
                Neighbourhood.Get(Programme.Id1).Pin = "000000";
                p.Cliquer("button_Rechecher");
                // Dialogs appear in this order: the offer to widen the search, answered Yes; the
                // found-reader dialog, confirmed with OK; then the pairing error.
                Programme.Repondre("Rechercher", "Aucun lecteur appairé", DialogResult.Yes);
                Dans(Fenetre<FormDeviceFound>(), f => Bouton(f, "OK").PerformClick());
                Programme.Repondre("Rechercher", "L'appairage du lecteur", DialogResult.OK);
                Assert.True(Programme.Attendre(() => p.Controle<Button>("button_Rechecher").Enabled));
                Assert.Equal(Etat.NOT_CONNECTED, p.Etat);

                // With the matching code, the same sequence started from the menu item ends
                // connected, and the reader is marked paired.
                Neighbourhood.Get(Programme.Id1).Pin = "130277";
                p.Cliquer("rechercherToolStripMenuItem");
                Programme.Repondre("Rechercher", "Aucun lecteur appairé", DialogResult.Yes);
                Dans(Fenetre<FormDeviceFound>(), f => Bouton(f, "OK").PerformClick());
                Assert.True(p.AttendreEtat(Etat.CONNECTED, 30000));
                Assert.True(Neighbourhood.Get(Programme.Id1).Paired);
            }
        }

        [Fact]
        public void Recherche_sans_lecteur_a_portee_le_signale()
        {
            // An empty neighbourhood: both messages come up and the state stays NOT_CONNECTED.
            Programme.Voisinage();
            Programme.Memoriser("");
            using (Programme p = Programme.Lancer())
            {
                Assert.True(p.AttendreEtat(Etat.NOT_CONNECTED));
                p.Cliquer("button_Rechecher");
                Programme.Repondre("Rechercher", "Aucun lecteur appairé", DialogResult.Yes);
                Programme.Repondre("Rechercher", "Aucun lecteur détecté", DialogResult.OK);
                Assert.True(Programme.Attendre(() => p.Controle<Button>("button_Rechecher").Enabled));
                Assert.Equal(Etat.NOT_CONNECTED, p.Etat);
            }
        }

        [Fact]
        public void Commandes_CCID_du_pont_repondues_par_le_lecteur_sur_CV_et_CPS()
        {
            using (Programme p = Connecte())
            {
                // ATR de 20 octets : la réponse arrive en deux notifications
                Programme.Evenement("insert " + Programme.Id1 + " CV 3B9F96801FC78031E073FE211B633A204C010100");
                // The command is a CCID header of type 0x62 with length 0, slot 0 and sequence 5.
                // The expected answer is type 0x80, length 0x14 = 20, the same slot and sequence,
                // then the 20 ATR bytes.
                Programme.Commande("CV 62 00 00 00 00 00 05 00 00 00");
                Assert.True(p.AttendreJournal("SendDataToDriverCV OK 80 14 00 00 00 00 05 00 00 00 3B 9F 96 80 1F C7 80 31 E0 73 FE 21 1B 63 3A 20 4C 01 01 00"));

                Programme.Evenement("insert " + Programme.Id1 + " CPS 3B7F");
                // Type 0x6F carries length 4, slot 1 and sequence 7, with the 4 data bytes 00 A4
                // 04 00. The answer keeps slot 1 and sequence 7, has length 6, and holds those
                // bytes followed by 90 00.
                Programme.Commande("CPS 6F 04 00 00 00 01 07 00 00 00 00 A4 04 00");
                Assert.True(p.AttendreJournal("SendDataToDriverCPS OK 80 06 00 00 00 01 07 00 00 00 00 A4 04 00 90 00"));
            }
        }

        [Fact]
        public void Carte_inseree_ou_retiree_notifiee_au_pont()
        {
            using (Programme p = Connecte())
            {
                Programme.Evenement("insert " + Programme.Id1 + " CV 3B00");
                // In a CCID slot change message 0x50, the bitmap 03 means a card is present and
                // the state changed.
                Assert.True(p.AttendreJournal("NotifySlotChangeCV OK 50 03"));
                Programme.Evenement("insert " + Programme.Id1 + " CPS 3B00");
                Programme.Evenement("remove " + Programme.Id1 + " CPS");
                // After the CPS card is removed, 02 means no card present and the state changed.
                Assert.True(p.AttendreJournal("NotifySlotChangeCPS OK 50 02"));
            }
        }

        [Fact]
        public void QR_code_envoye_au_clavier_en_HID()
        {
            using (Programme p = Connecte("HID"))
            {
                Programme.Evenement("qr " + Programme.Id1 + " AB12");
                // 41 42 31 32 are the ASCII codes of "AB12".
                Assert.True(p.AttendreJournal("SendAsciiBufferAsKeyboard OK 41 42 31 32"));
            }
        }

        [Fact]
        public void QR_code_copie_dans_le_presse_papiers_en_COPY()
        {
            using (Programme p = Connecte("COPY"))
            {
                Programme.Evenement("qr " + Programme.Id1 + " ordonnance 42");
                string texte = null;
                Assert.True(Programme.Attendre(() =>
                {
                    // The clipboard is read through Ui, on the form's STA thread, and the read is
                    // repeated until the text arrives.
                    p.Ui(() => texte = Clipboard.GetText());
                    return texte == "ordonnance 42";
                }));
                // In COPY mode, nothing is sent as keystrokes.
                Assert.DoesNotContain(p.LignesJournal(), l => l.StartsWith("SendAsciiBufferAsKeyboard"));
            }
        }

        [Fact]
        public void Deconnecter_oublie_le_lecteur()
        {
            using (Programme p = Connecte())
            {
                p.Cliquer("button_Deconnecter");
                Assert.True(p.AttendreEtat(Etat.NOT_CONNECTED));
                // Disconnecting clears the remembered Id. The Id label then shows "..." and the
                // bridge receives state 0.
                Assert.Equal("", Settings.Default.DeviceId);
                Assert.True(Programme.Attendre(() => p.Controle<Label>("label_IDLecteur").Text == "..."));
                Assert.True(p.AttendreJournal("SetConnectionState 0"));
            }
        }

        [Fact]
        public void Parametres_lit_et_ecrit_la_veille_et_la_bascule_USB_du_lecteur()
        {
            using (Programme p = Connecte())
            {
                p.Cliquer("paramètresToolStripMenuItem");
                Form f = Programme.Fenetre("Paramètres");
                // The menu item stays disabled while the dialog is open; the last assertion waits
                // for it to be enabled again.
                Assert.False(p.Controle<ToolStripMenuItem>("paramètresToolStripMenuItem").Enabled);
                NumericUpDown veille = (NumericUpDown)f.Controls.Find("numericUpDown_Veille", true)[0];
                // 100E0000 = 3600 s lus dans le lecteur
                Assert.True(Programme.Attendre(() => veille.Visible));
                Assert.Equal(3600m, veille.Value);
                Dans(f, x =>
                {
                    // 7200 is 0x1C20, written as 20 1C 00 00, and the ticked box sets the last
                    // byte to 1.
                    veille.Value = 7200;
                    ((CheckBox)x.Controls.Find("checkBox_ModeUSB", true)[0]).Checked = true;
                    Bouton(x, "OK").PerformClick();
                });
                // If the bytes never match, the failure message shows the bytes the reader holds
                // at that moment.
                Assert.True(Programme.Attendre(() => Neighbourhood.Get(Programme.Id1).Settings.SequenceEqual(new byte[] { 0x20, 0x1C, 0, 0, 1 })),
                    BitConverter.ToString(Neighbourhood.Get(Programme.Id1).Settings));
                Assert.True(Programme.Attendre(() => p.Controle<ToolStripMenuItem>("paramètresToolStripMenuItem").Enabled), "menu Parametres");
            }
        }

        [Fact]
        public void Cable_USB_branche_propose_le_mode_USB_et_Oui_active_la_bascule()
        {
            using (Programme p = Connecte())
            {
                // Unplugging and then plugging the cable in opens the USB mode question. Answering
                // Oui sets byte 4 of the reader settings to 1.
                Programme.Evenement("unplug " + Programme.Id1);
                Programme.Evenement("plug " + Programme.Id1);
                FormModeUsb question = Fenetre<FormModeUsb>();
                Dans(question, f => Bouton(f, "Oui").PerformClick());
                Assert.True(Programme.Attendre(() => Neighbourhood.Get(Programme.Id1).Settings[4] == 1));
            }
        }

        [Fact]
        public void Mise_a_jour_disponible_envoyee_au_lecteur_puis_reconnexion()
        {
            string dossier = Path.Combine(Programme.Dossier, "firmwares");
            Directory.CreateDirectory(dossier);
            byte[] image = new byte[1000];
            // A fixed seed of 7 gives 1000 reproducible bytes. The file name matches the URL the
            // server returns in ReglesTests.
            new Random(7).NextBytes(image);
            File.WriteAllBytes(Path.Combine(dossier, "2-1.60.bin"), image);
            UpdateServer serveur = new UpdateServer(dossier, 0);
            serveur.Start();
            try
            {
                // The base address points at the local server, and the path below it is used for
                // this check.
                Settings.Default["AdresseServeurMaj"] = serveur.BaseUrl + "/fichiers/dsc-blu";
                using (Programme p = Connecte())
                {
                    p.Cliquer("button_VerifierMAJ");
                    Programme.Repondre("Mise à jour du lecteur", "Une mise à jour est disponible", DialogResult.Yes);
                    Programme.Repondre("Mise à jour du lecteur", "Mise à jour réussie", DialogResult.OK);
                    // The reader must have received the exact file contents before reconnecting,
                    // within 60 s.
                    Assert.Equal(image, Neighbourhood.Get(Programme.Id1).OtaImage);
                    Assert.True(p.AttendreEtat(Etat.CONNECTING));
                    Assert.True(p.AttendreEtat(Etat.CONNECTED, 60000));
                }
            }
            finally
            {
                // The server is stopped even when the test fails.
                serveur.Stop();
            }
        }

        [Fact]
        public void Verifier_les_mises_a_jour_lecteur_a_jour_puis_serveur_arrete()
        {
            string dossier = Path.Combine(Programme.Dossier, "aucun-firmware");
            Directory.CreateDirectory(dossier);
            UpdateServer serveur = new UpdateServer(dossier, 0);
            serveur.Start();
            Settings.Default["AdresseServeurMaj"] = serveur.BaseUrl;
            using (Programme p = Connecte())
            {
                p.Cliquer("button_VerifierMAJ");
                // The folder has no firmware, so the reader is reported as up to date. Once the
                // server is stopped, the two error messages appear in this order.
                Programme.Repondre("Mise à jour du lecteur", "Le lecteur est à jour", DialogResult.OK);
                Assert.True(Programme.Attendre(() => p.Controle<Button>("button_VerifierMAJ").Enabled));

                serveur.Stop();
                p.Cliquer("button_VerifierMAJ");
                Programme.Repondre("Mise à jour du lecteur", "Serveur inaccessible.", DialogResult.OK);
                Programme.Repondre("Mise à jour du lecteur", "Impossible de vérifier la mise à jour", DialogResult.OK);

                // Réponse reçue en plusieurs morceaux : elle est lue en entier
                using (HttpClient client = new HttpClient(new ReponseParMorceaux(
                    "{\"code_erreur\":0,\"msg_erreur\":\"\",\"maj\":\"true\",\"url\":\"\\/firmware\\/2-1.60.bin\"}")))
                {
                    // VerifierMiseAJourAsync is given the HttpClient built on ReponseParMorceaux
                    // and runs on the thread pool, which leaves the test thread free to answer its
                    // dialog with No.
                    Task verification = Task.Run(() => ((Task)p.Appeler("VerifierMiseAJourAsync", client, true)).Wait());
                    Programme.Repondre("Mise à jour du lecteur", "Une mise à jour est disponible", DialogResult.No);
                    Assert.True(verification.Wait(20000));
                }
            }
        }

        /// <summary>Serveur dont la réponse arrive par morceaux de 16 octets.</summary>
        private sealed class ReponseParMorceaux : HttpMessageHandler
        {
            private readonly string corps;

            public ReponseParMorceaux(string corps) { this.corps = corps; }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage requete, CancellationToken annulation)
            {
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StreamContent(new Morceaux(Encoding.UTF8.GetBytes(corps))) });
            }

            private sealed class Morceaux : MemoryStream
            {
                public Morceaux(byte[] octets) : base(octets) { }

                /// <summary>
                /// Each Read returns at most 16 bytes, so the JSON body (about 78 bytes) arrives
                /// over several reads. Code that keeps only the first read would see truncated
                /// JSON.
                /// </summary>
                public override int Read(byte[] tampon, int debut, int nombre) { return base.Read(tampon, debut, Math.Min(nombre, 16)); }
            }
        }

        [Fact]
        public void Quitter_arrete_le_pilote_et_termine_le_programme()
        {
            Programme.Voisinage();
            Programme.Memoriser("");
            Programme p = Programme.Lancer();
            Assert.True(p.AttendreEtat(Etat.NOT_CONNECTED));
            // Dispose clicks the quit button and waits for the UI thread. The form must then be
            // disposed, and the log must show the driver stopped and then disposed.
            p.Dispose();
            Assert.True(p.Form.IsDisposed);
            Assert.True(p.AttendreJournal("StopDriver OK"));
            Assert.True(p.AttendreJournal("DisposeDriver OK"));
        }
    }
}
