/*
 * Tests that each check one rule. Some build the component directly: CCID reassembly, display-name
 * checks, version parsing, update-response parsing and driver failure counting. Reader settings
 * use a SimReader reached through BluetoothLEDevice and GATT lookups. Connection backoff and the
 * session filter launch FormMain through Programme and call its private members by reflection. The
 * search test runs a Discover enumeration against a three-reader neighbourhood.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Stubs.Ble;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Xunit;
using Etat = SynoZa.FormMain.ConnectionState;

namespace SynoZa.Tests
{
    /// <summary>Les règles sur lesquelles reposent les tâches, une par test.</summary>
    public class ReglesTests
    {
        /// <summary>Trame CCID : en-tête de 10 octets annonçant dwLength, puis dwLength octets.</summary>
        private static byte[] Trame(uint dwLength, int taille = -1)
        {
            // The cast to long keeps dwLength + 10 from wrapping as a uint.
            byte[] t = new byte[taille < 0 ? (long)dwLength + 10 : taille];
            t[0] = 0x80;
            BitConverter.GetBytes(dwLength).CopyTo(t, 1);
            for (int i = 5; i < t.Length; i++) { t[i] = (byte)i; }
            return t;
        }

        private static byte[] Part(byte[] t, int debut, int n) { return t.Skip(debut).Take(n).ToArray(); }

        [Fact]
        public void Reassembleur_rend_la_trame_entiere_au_dernier_paquet_et_ecarte_les_incoherences()
        {
            // "CV" is the name given to this reassembler.
            ReassembleurCcid r = new ReassembleurCcid("CV");
            byte[] vide = Trame(0);
            byte[] t = Trame(40);
            // Trame(40) is 50 bytes long, sent here as 20 + 20 + 10. The first two parts return
            // null, and the third returns the whole 50-byte frame.
            Assert.Null(r.Ajouter(Part(t, 0, 20)));
            Assert.Null(r.Ajouter(Part(t, 20, 20)));
            Assert.Equal(t, r.Ajouter(Part(t, 40, 10)));
            // An empty frame is 10 header bytes announcing 0, so it is complete in a single
            // packet.
            Assert.Equal(vide, r.Ajouter(vide));

            // en-têtes écartés : le paquet suivant commence une nouvelle trame
            foreach (byte[] ecarte in new[] { new byte[] { 0x80, 1, 0, 0 }, Trame(508, 20), Trame(0xFFFFFFFB, 5), Trame(0, 12) })
            {
                Assert.Null(r.Ajouter(ecarte));
                Assert.Equal(vide, r.Ajouter(vide));
            }

            // 517 octets annoncés : accepté, le paquet suivant est une continuation
            Assert.Null(r.Ajouter(Trame(507, 20)));
            Assert.Null(r.Ajouter(vide));

            // CommandeEmise : la trame partielle est abandonnée
            r.CommandeEmise();
            Assert.Equal(vide, r.Ajouter(vide));

            // continuation qui déborde : remise à zéro, le paquet suivant commence une trame
            byte[] t25 = Trame(15);
            Assert.Null(r.Ajouter(Part(t25, 0, 20)));
            Assert.Null(r.Ajouter(Trame(0)));
            Assert.Equal(vide, r.Ajouter(vide));
        }

        /// <summary>
        /// Settings bytes 0 to 3 hold a delay in seconds, little-endian, and byte 4 holds the USB
        /// switch flag.
        /// </summary>
        [Fact]
        public async Task ReaderSettings_decode_dans_les_bornes_et_verifie_l_ecriture_par_relecture()
        {
            Programme.Voisinage(Programme.Lecteur1);
            SimReader sim = Neighbourhood.Get(Programme.Id1);
            BluetoothLEDevice dev = await BluetoothLEDevice.FromIdAsync(Programme.Id1);
            try
            {
                GattDeviceServicesResult services = await dev.GetGattServicesAsync(BluetoothCacheMode.Uncached);
                // Uncached lookups find service 0xBBEA and then characteristic 0xBBF0 through
                // FormMain.ConvertUuidToShortId.
                GattDeviceService service = services.Services.First(s => FormMain.ConvertUuidToShortId(s.Uuid) == 0xBBEA);
                GattCharacteristicsResult car = await service.GetCharacteristicsAsync(BluetoothCacheMode.Uncached);
                GattCharacteristic bbf0 = car.Characteristics.First(c => FormMain.ConvertUuidToShortId(c.Uuid) == 0xBBF0);

                // 0x00015180 is 86400 s, and byte 4 = 1 gives BasculeUsb true.
                sim.Settings = new byte[] { 0x80, 0x51, 0x01, 0x00, 0x01 };
                ReaderSettings lu = await ReaderSettings.LireAsync(bbf0);
                Assert.Equal(86400u, lu.DelaiSecondes);
                Assert.True(lu.BasculeUsb);
                // 0x00015181 is 86401 s and reads as null, so 86400 is the highest accepted delay.
                sim.Settings = new byte[] { 0x81, 0x51, 0x01, 0x00, 0x00 };
                Assert.Null(await ReaderSettings.LireAsync(bbf0));
                // The delay 0x0E10 (3600 s) is valid, but a flag of 2 makes the whole read null;
                // only 0 and 1 are accepted.
                sim.Settings = new byte[] { 0x10, 0x0E, 0x00, 0x00, 0x02 };
                Assert.Null(await ReaderSettings.LireAsync(bbf0));

                sim.Settings = new byte[] { 0x10, 0x0E, 0x00, 0x00, 0x01 };
                // 86401 is refused and the bytes on the reader are left unchanged.
                Assert.False(await ReaderSettings.EcrireAsync(bbf0, 86401, false));
                Assert.Equal(new byte[] { 0x10, 0x0E, 0, 0, 1 }, sim.Settings);
                // A null flag keeps the current flag (1). 60 is 0x3C.
                Assert.True(await ReaderSettings.EcrireAsync(bbf0, 60, null));
                Assert.Equal(new byte[] { 0x3C, 0, 0, 0, 1 }, sim.Settings);
                // 7200 is 0x1C20, written little-endian as 20 1C, and false writes 0.
                Assert.True(await ReaderSettings.EcrireAsync(bbf0, 7200, false));
                Assert.Equal(new byte[] { 0x20, 0x1C, 0, 0, 0 }, sim.Settings);

                // relecture différente de ce qui a été écrit
                byte[] ecrit = { 0x78, 0, 0, 0, 1 };
                // The write of 120 (0x78) is started without being awaited. The loop waits up to
                // 150 ms for it to reach the reader, then the value is changed before the
                // read-back, so EcrireAsync must report false.
                Task<bool> ecriture = ReaderSettings.EcrireAsync(bbf0, 120, true);
                Stopwatch chrono = Stopwatch.StartNew();
                while (!sim.Settings.SequenceEqual(ecrit) && chrono.ElapsedMilliseconds < 150) { await Task.Delay(5); }
                Assert.Equal(ecrit, sim.Settings);
                sim.Settings = new byte[] { 0x79, 0, 0, 0, 1 };
                Assert.False(await ecriture);
            }
            finally
            {
                dev.Dispose();
            }
        }

        [Fact]
        public void NomAffichage_valide_le_prefixe_et_en_calcule_le_nom_produit()
        {
            // Valid names are 1 to 24 characters. Leading or trailing spaces, double spaces, tabs
            // and non-ASCII characters make a name invalid.
            Assert.False(NomAffichage.EstValide(""));
            Assert.False(NomAffichage.EstValide(new string('A', 25)));
            Assert.True(NomAffichage.EstValide(new string('A', 24)));
            Assert.False(NomAffichage.EstValide(" PRINOFEN"));
            Assert.False(NomAffichage.EstValide("PRINOFEN "));
            Assert.False(NomAffichage.EstValide("PRINOFEN  DSC"));
            Assert.False(NomAffichage.EstValide("PRINOFEN\tDSC"));
            Assert.False(NomAffichage.EstValide("PRINOFEN DSC\u00E9"));
            Assert.True(NomAffichage.EstValide("PRINOFEN DSC-BLU"));

            // Null and a name with a double space both give "DSC-BLU". Otherwise the result is
            // everything after the first space, or the whole name when it has no space.
            Assert.Equal("DSC-BLU", NomAffichage.Calculer(null));
            Assert.Equal("DSC-BLU", NomAffichage.Calculer("A  B"));
            Assert.Equal("B C", NomAffichage.Calculer("A B C"));
            Assert.Equal("LECTEUR", NomAffichage.Calculer("LECTEUR"));
        }

        [Fact]
        public void Versions_majeures_ne_prennent_que_les_chiffres_de_tete()
        {
            ReaderInformation ri = new ReaderInformation { VersionHardware = "12.3", VersionSoftware = "v2" };
            // "12.3" gives 12 from its leading digits. "v2" starts with a letter and gives 0, as
            // does null.
            Assert.Equal(12, ri.VersionHardwareMajeure);
            Assert.Equal(0, ri.VersionSoftwareMajeure);
            ri.VersionHardware = null;
            Assert.Equal(0, ri.VersionHardwareMajeure);
        }

        [Fact]
        public void Reponse_du_serveur_de_mise_a_jour_lue()
        {
            // In this JSON, "maj" is the string "true" and the URL uses escaped slashes; both come
            // back decoded.
            var oui = new FormMain.ReponseMaj("{\"code_erreur\":0,\"msg_erreur\":\"\",\"maj\":\"true\",\"url\":\"\\/firmware\\/2-1.60.bin\"}");
            Assert.Equal(0, oui.Code_erreur);
            Assert.True(oui.Maj);
            Assert.Equal("/firmware/2-1.60.bin", oui.Url);
            var non = new FormMain.ReponseMaj("{\"code_erreur\":0,\"msg_erreur\":\"\",\"maj\":\"false\",\"url\":\"\"}");
            Assert.False(non.Maj);
            // An empty or null body gives Code_erreur -1.
            Assert.Equal(-1, new FormMain.ReponseMaj("").Code_erreur);
            Assert.Equal(-1, new FormMain.ReponseMaj(null).Code_erreur);
        }

        [Fact]
        public void DllDriver_trois_echecs_declenchent_une_reprise_unique_et_Suspendu_ne_compte_pas()
        {
            Assert.NotNull(Programme.Journal); // SYNOZA_SIM_DIR avant le chargement du pont
            CallbackDelegate cb = (tampon, n) => { };
            DllDriver d = new DllDriver(cb, cb, true);
            try
            {
                // The driver is stopped first so every notification fails.
                d.DriverStopDriver(); // pont initialisé mais non démarré : appels refusés
                int reprises = 0;
                d.SurEchecsRepetes = () => reprises++;
                byte[] b = { 0x50, 0x02 };
                // The third failure in a row triggers one restart. The fourth does not trigger
                // another, but EchecsConsecutifs still counts it, reaching 4.
                for (int i = 1; i <= 3; i++) { Assert.False(d.DriverNotifySlotChangeCV(b, b.Length)); }
                Assert.Equal(1, reprises);
                Assert.False(d.DriverNotifySlotChangeCV(b, b.Length));
                Assert.Equal(1, reprises);
                Assert.Equal(4, d.EchecsConsecutifs);

                Assert.True(d.DriverStartDriver());
                d.Suspendu = true;
                // While Suspendu is set, a refused call leaves the counter at 4. The next success
                // sets it back to 0.
                Assert.False(d.DriverNotifySlotChangeCV(b, b.Length));
                Assert.Equal(4, d.EchecsConsecutifs);
                d.Suspendu = false;
                Assert.True(d.DriverNotifySlotChangeCV(b, b.Length));
                Assert.Equal(0, d.EchecsConsecutifs);

                // la série suivante réarme la reprise
                d.DriverStopDriver();
                // After that reset, three new failures in a row trigger a second restart.
                for (int i = 1; i <= 3; i++) { d.DriverNotifySlotChangeCV(b, b.Length); }
                Assert.Equal(2, reprises);
            }
            finally
            {
                // Liberer runs even when an assertion fails.
                d.Liberer();
            }
        }

        /// <summary>
        /// If the file is now shorter than the given offset, it has been truncated or replaced, so
        /// reading starts from the beginning.
        /// </summary>
        private static string TexteAjoute(string chemin, long depuis)
        {
            using (FileStream fs = new FileStream(chemin, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                fs.Seek(fs.Length < depuis ? 0 : depuis, SeekOrigin.Begin);
                return new StreamReader(fs).ReadToEnd();
            }
        }

        [Fact]
        public void Temporisation_des_exceptions_de_connexion_par_paliers_et_abandonnee_hors_session()
        {
            // The application log in the common application data folder, where the backoff message
            // is expected.
            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Prinofen", "synoza.log");
            FieldInfo compteur = typeof(FormMain).GetField("ExceptionsConnexion", BindingFlags.Instance | BindingFlags.NonPublic);
            Programme.Voisinage(Programme.Lecteur1);
            Programme.Memoriser("");
            using (Programme p = Programme.Lancer())
            {
                Assert.True(p.AttendreEtat(Etat.NOT_CONNECTED));
                // Each tuple gives the counter before the call, the count shown in the message,
                // and the announced delay in seconds: 0 and 1 give 2 s, 2 gives 10 s, and 5 (shown
                // as 6) gives 60 s.
                foreach (var palier in new[] { Tuple.Create(0, 1, 2), Tuple.Create(1, 2, 2), Tuple.Create(2, 3, 10), Tuple.Create(5, 6, 60) })
                {
                    // A Guid makes the exception message unique, so only the line written by this
                    // call can match.
                    string motif = "regle7-" + Guid.NewGuid().ToString("N");
                    long avant = File.Exists(log) ? new FileInfo(log).Length : 0;
                    compteur.SetValue(p.Form, palier.Item1);
                    Stopwatch chrono = Stopwatch.StartNew();
                    // Session -1 is not the current one, so the wait must be abandoned in under a
                    // second. The message must show the inner exception's text, not the
                    // AggregateException's.
                    p.Appeler("TemporiserExceptionConnexion", new AggregateException(new InvalidOperationException(motif)), -1);
                    Assert.True(chrono.ElapsedMilliseconds < 1000, "attente non abandonnee : " + chrono.ElapsedMilliseconds + " ms");
                    Assert.Contains("ConnectAsync exception : " + motif + " (" + palier.Item2 + " de suite) -> nouvelle tentative dans " + palier.Item3 + " s",
                        TexteAjoute(log, avant));
                }
            }
        }

        [Fact]
        public void Notifications_d_une_session_liberee_ignorees()
        {
            Programme.Voisinage(Programme.Lecteur1);
            Programme.Memoriser(Programme.Id1);
            using (Programme p = Programme.Lancer())
            {
                Assert.True(p.AttendreEtat(Etat.CONNECTED, 30000), "lecteur memorise non connecte");
                // GenerationSession is read by reflection. courante - 1 stands for a session
                // already released.
                int courante = (int)typeof(FormMain).GetField("GenerationSession", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(p.Form);
                // A slot notification tagged with the previous session must not reach the bridge,
                // and SessionCourante must reject that value.
                p.Appeler("PousserNotifFente", "CV", new byte[] { 0x50, 0x03 }, true, courante - 1);
                Assert.DoesNotContain(p.LignesJournal(), l => l.StartsWith("NotifySlotChangeCV") && l.EndsWith("50 03"));
                Assert.False((bool)p.Appeler("SessionCourante", courante - 1));

                // The same notification tagged with the current session is written to the log as
                // "NotifySlotChangeCV OK 50 03".
                p.Appeler("PousserNotifFente", "CV", new byte[] { 0x50, 0x03 }, true, courante);
                Assert.Contains("NotifySlotChangeCV OK 50 03", p.LignesJournal());
            }
        }

        [Fact]
        public void Recherche_ne_retient_que_les_noms_commencant_par_le_prefixe_exact()
        {
            string id3 = Programme.Id1.Replace("ee:01", "ee:03"), id4 = Programme.Id1.Replace("ee:01", "ee:04");
            // Three readers are in range: one with the exact prefix, one with the same name in
            // lower case, and one with a different name. Only the first is expected, so the prefix
            // check is case-sensitive.
            Programme.Voisinage(Programme.Lecteur1,
                id3 + "|prinofen dsc-blu 0003|yes|130277|DSC-BLU|SN0003|1.50|2.00|4.00|Prinofen|100E000000",
                id4 + "|AUTRE 0004|yes|130277|DSC-BLU|SN0004|1.50|2.00|4.00|Prinofen|100E000000");
            Discover d = new Discover();
            d.EnumerateBLEDevices("PRINOFEN DSC-BLU", true);
            // WaitForEnumerationBLECompleted blocks, so it runs on the thread pool and is given 10
            // s.
            Task<string[]> noms = Task.Run(() => d.WaitForEnumerationBLECompleted().Select(x => x.Name).ToArray());
            Assert.True(noms.Wait(10000), "enumeration non terminee");
            Assert.Equal(new[] { "PRINOFEN DSC-BLU 0001" }, noms.Result);
            d.SearchingAbort();
        }
    }
}
