/*
 * Test harness shared by the test classes. The static constructor creates a temporary folder for
 * this process, points SYNOZA_SIM_DIR at it and sets the Neighbourhood timings, so every later
 * Voisinage, Memoriser and Lancer call works against that folder and the static Settings.Default.
 * Because that state is static, test parallelization is turned off for the whole assembly. Lancer
 * blocks until the form is shown or has failed to start. Tests then drive the form through
 * reflection (Controle, Appeler), through Ui and Cliquer, which run on the form thread, and
 * through the Attendre polling loop. Output is read from the bridge log, starting at the offset
 * recorded at launch.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Stubs.Ble;
using SynoZa.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SynoZa.Tests
{
    /// <summary>
    /// Lance FormMain comme Program.Main (Application.Run sur un thread STA) avec les stand-ins
    /// de stubs/, puis le pilote comme un utilisateur : clics, réponses aux boîtes de dialogue,
    /// journal du pont ConDrv et fichier de commandes de l'application carte à puce.
    /// </summary>
    internal sealed class Programme : IDisposable
    {
        /// <summary>
        /// Id1 and Id2 differ only in the last byte of the second address, so they name two readers
        /// that can sit side by side in one neighbourhood.
        /// </summary>
        public const string Id1 = "BluetoothLE#BluetoothLE00:11:22:33:44:55-aa:bb:cc:dd:ee:01";
        public const string Id2 = "BluetoothLE#BluetoothLE00:11:22:33:44:55-aa:bb:cc:dd:ee:02";
        /// <summary>
        /// Pipe-separated reader line that starts with the device Id and the display name.
        /// TachesTests sets a reader's Pin to the "130277" field to make pairing succeed. The final
        /// hex field holds the settings that the Paramètres test reads back as 3600 s.
        /// </summary>
        public const string Lecteur1 = Id1 + "|PRINOFEN DSC-BLU 0001|yes|130277|DSC-BLU|SN0001|1.50|2.00|4.00|Prinofen|100E000000";
        public const string Lecteur2 = Id2 + "|PRINOFEN DSC-BLU 0002|yes|130277|DSC-BLU|SN0002|1.50|2.00|4.00|Prinofen|100E000000";

        /// <summary>
        /// Including the process Id in the folder name keeps two test processes from sharing files,
        /// while all tests inside one process reuse the same folder and log.
        /// </summary>
        public static readonly string Dossier;
        /// <summary>
        /// Incremented before use, so the files are named lecteurs-1.txt, lecteurs-2.txt and so on,
        /// and each Load reads a fresh file.
        /// </summary>
        private static int numero;

        public FormMain Form;
        private Thread ui;
        /// <summary>
        /// Byte length of the log at launch; LignesJournal seeks past it so lines written by
        /// earlier tests in the same folder are never seen.
        /// </summary>
        private long debutJournal;

        static Programme()
        {
            Dossier = Path.Combine(Path.GetTempPath(), "synoza-tests-" + Process.GetCurrentProcess().Id);
            Directory.CreateDirectory(Dossier);
            // This must be set before any component reads the variable. ReglesTests touches
            // Programme.Journal for the sole purpose of running this constructor first.
            Environment.SetEnvironmentVariable("SYNOZA_SIM_DIR", Dossier);
            Neighbourhood.InquiryMs = 300;
            Neighbourhood.RestartMs = 300;
            // Serveur de mise à jour : jamais l'adresse de production pendant les tests
            Settings.Default["AdresseServeurMaj"] = "http://127.0.0.1:1";
        }

        /// <summary>
        /// Recomputed on each access from Dossier; the file may not exist until the bridge first
        /// writes to it.
        /// </summary>
        public static string Journal { get { return Path.Combine(Dossier, "condrv.log"); } }

        /// <summary>Voisinage décrit par des lignes du fichier des lecteurs.</summary>
        public static void Voisinage(params string[] lecteurs)
        {
            // Calling Voisinage with no argument writes an empty file, which gives a neighbourhood
            // with no reader in range.
            string fichier = Path.Combine(Dossier, "lecteurs-" + (++numero) + ".txt");
            File.WriteAllLines(fichier, lecteurs);
            Neighbourhood.Load(fichier);
        }

        /// <summary>Réglages de l'utilisateur : aucun lecteur mémorisé, ou celui donné.</summary>
        public static void Memoriser(string deviceId, string mode = "HID")
        {
            // Memoriser only changes the in-memory Settings.Default. An empty deviceId means no
            // remembered reader, and the cleared fields force the name, serial and version labels
            // to come from the reader itself.
            Settings.Default.DeviceId = deviceId;
            Settings.Default.NomLecteur = "";
            Settings.Default.NumeroModele = "";
            Settings.Default.NumeroSerie = "";
            Settings.Default.VersionFirmware = "";
            Settings.Default.VersionSoftware = "";
            Settings.Default.VersionHardware = "";
            Settings.Default.NomFabricant = "";
            Settings.Default.Mode = mode;
            Settings.Default.ProposerModeUsb = true;
        }

        public static Programme Lancer()
        {
            Programme p = new Programme();
            // If the log already exists, its current length becomes the starting point for
            // LignesJournal and AttendreJournal.
            p.debutJournal = File.Exists(Journal) ? new FileInfo(Journal).Length : 0;
            ManualResetEvent pret = new ManualResetEvent(false);
            Exception erreur = null;
            // The thread signals pret in exactly two cases: after the Shown event, or after
            // catching an exception. WaitOne therefore ends on success or failure as well as on
            // timeout.
            p.ui = new Thread(() =>
            {
                try
                {
                    // Mono ne sert le contexte de synchronisation Windows Forms qu'au premier
                    // thread d'IHM du processus : chaque lancement a le sien, posté à sa fenêtre.
                    WindowsFormsSynchronizationContext.AutoInstall = false;
                    // Creating the form on this thread ties its window handle, message loop and
                    // Invoke target to this thread.
                    p.Form = new FormMain();
                    // This runs after the form exists because ContexteFenetre needs a control
                    // whose handle it can create.
                    SynchronizationContext.SetSynchronizationContext(new ContexteFenetre(p.Form));
                    // The radio button is sampled before Application.Run, so the value reflects
                    // the state before any Load or Shown handler changes it.
                    p.EtatInitialCoche = p.Controle<RadioButton>("radioButton_Initializing").Checked;
                    p.Form.Shown += (s, e) => pret.Set();
                    Application.Run(p.Form);
                }
                catch (Exception ex) { erreur = ex; pret.Set(); }
            });
            // Windows Forms and the clipboard calls made through Ui require a single-threaded
            // apartment.
            p.ui.SetApartmentState(ApartmentState.STA);
            // As a background thread, a window that never closes cannot keep the test process
            // alive.
            p.ui.IsBackground = true;
            p.ui.Start();
            // Failing with a 20-second timeout: any exception caught in the thread is then
            // reported by the next assertion.
            Assert.True(pret.WaitOne(20000), "fenetre principale non affichee");
            Assert.Null(erreur);
            return p;
        }

        public bool EtatInitialCoche;

        /// <summary>
        /// Read directly from the test thread, without Invoke.
        /// </summary>
        public FormMain.ConnectionState Etat { get { return Form.BLUConnectionState; } }

        public T Controle<T>(string nom)
        {
            // Only instance fields declared on FormMain are found. An unknown name makes GetField
            // return null and ends in NullReferenceException, and a wrong T ends in
            // InvalidCastException.
            return (T)typeof(FormMain).GetField(nom, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Form);
        }

        public object Appeler(string methode, params object[] args)
        {
            // The method runs on the calling thread, not on the form thread. Exceptions it throws
            // arrive wrapped in TargetInvocationException.
            return typeof(FormMain).GetMethod(methode, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Form, args);
        }

        public void Ui(Action action)
        {
            // Invoke blocks until the action has run on the form thread, and an exception raised
            // there is rethrown to the caller.
            Form.Invoke((MethodInvoker)(() => action()));
        }

        public void Cliquer(string bouton)
        {
            Ui(() =>
            {
                object controle = Controle<object>(bouton);
                // Menu items and buttons are both clicked through PerformClick; any other control
                // type fails with InvalidCastException.
                if (controle is ToolStripMenuItem item) { item.PerformClick(); }
                else { ((Button)controle).PerformClick(); }
            });
        }

        /// <summary>
        /// Polls every 50 ms until the time limit. The final check after the loop still counts a
        /// condition that became true at the last moment. With ms = 0, the condition is checked
        /// once.
        /// </summary>
        public static bool Attendre(Func<bool> condition, int ms = 20000)
        {
            Stopwatch chrono = Stopwatch.StartNew();
            while (chrono.ElapsedMilliseconds < ms)
            {
                if (condition()) { return true; }
                Thread.Sleep(50);
            }
            return condition();
        }

        public bool AttendreEtat(FormMain.ConnectionState etat, int ms = 20000)
        {
            return Attendre(() => Etat == etat, ms);
        }

        /// <summary>Fenêtre ouverte (boîte de message comprise) dont le titre et le texte conviennent.</summary>
        public static Form Fenetre(string titre, string texte = null, int ms = 20000)
        {
            Form trouvee = null;
            Attendre(() =>
            {
                try
                {
                    // ToArray takes a snapshot of OpenForms. If the collection changes on a UI
                    // thread during that copy, InvalidOperationException is treated as not found
                    // yet and the search retries.
                    trouvee = Application.OpenForms.Cast<Form>().ToArray().FirstOrDefault(f =>
                        f.Text == titre && f.Visible && (texte == null || TexteDe(f).Contains(texte)));
                }
                catch (InvalidOperationException) { trouvee = null; }
                return trouvee != null;
            }, ms);
            // Reached only after Attendre's time limit has passed without a match; the message
            // names the title and text searched for.
            Assert.True(trouvee != null, "fenetre absente : " + titre + " / " + texte);
            return trouvee;
        }

        public static void Repondre(string titre, string texte, DialogResult reponse)
        {
            Form f = Fenetre(titre, texte);
            // Setting DialogResult on a modal form closes it and makes ShowDialog return that
            // value. This is done on the dialog's own thread through Invoke.
            f.Invoke((MethodInvoker)(() => f.DialogResult = reponse));
        }

        /// <summary>Textes d'une fenêtre : ceux de ses contrôles et ses champs de type string.</summary>
        private static string TexteDe(Form f)
        {
            StringBuilder sb = new StringBuilder();
            // Walks from the concrete type up to Form, excluding Form itself. String fields
            // declared by the dialog classes are read, so text a message box keeps in a field is
            // matched too.
            for (Type t = f.GetType(); t != null && t != typeof(Form); t = t.BaseType)
            {
                foreach (FieldInfo champ in t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                {
                    if (champ.FieldType == typeof(string)) { sb.Append(champ.GetValue(f)).Append('\n'); }
                }
            }
            // Only the Text of top-level controls is added; nested controls are not visited.
            foreach (Control c in f.Controls) { sb.Append(c.Text).Append('\n'); }
            return sb.ToString();
        }

        /// <summary>Lignes du journal du pont écrites depuis le lancement.</summary>
        public string[] LignesJournal()
        {
            if (!File.Exists(Journal)) { return new string[0]; }
            // FileShare.ReadWrite lets the bridge keep the file open for writing while it is read
            // here.
            using (FileStream fs = new FileStream(Journal, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                fs.Seek(debutJournal, SeekOrigin.Begin);
                // A trailing newline in the log produces a final empty element.
                return new StreamReader(fs).ReadToEnd().Split('\n');
            }
        }

        public bool AttendreJournal(string debut, int ms = 20000)
        {
            // Matches on a line prefix, so the caller can check only the start of a log line.
            return Attendre(() => LignesJournal().Any(l => l.StartsWith(debut)), ms);
        }

        /// <summary>Commande CCID de l'application carte à puce, reçue par le pont.</summary>
        public static void Commande(string ligne)
        {
            // Each call appends one line to condrv-cmd.txt in Dossier, for example "CV 62 00 00 00
            // 00 00 05 00 00 00".
            File.AppendAllText(Path.Combine(Dossier, "condrv-cmd.txt"), ligne + "\n");
        }

        public static void Evenement(string ligne)
        {
            // Passes an event line such as "insert <id> CV <atr>", "drop <id>" or "qr <id> <text>"
            // to Neighbourhood.
            Neighbourhood.Apply(ligne);
        }

        /// <summary>
        /// Sends continuations to the window owned by this launch: Post queues them with
        /// BeginInvoke, and Send runs them with Invoke and waits.
        /// </summary>
        private sealed class ContexteFenetre : SynchronizationContext
        {
            private readonly Control fenetre;

            public ContexteFenetre(Control fenetre)
            {
                this.fenetre = fenetre;
                // Reading Handle creates the window handle now, on the UI thread; BeginInvoke and
                // Invoke need that handle.
                IntPtr handle = fenetre.Handle;
            }

            public override void Post(SendOrPostCallback d, object state) { fenetre.BeginInvoke(d, state); }

            public override void Send(SendOrPostCallback d, object state) { fenetre.Invoke(d, state); }

            /// <summary>
            /// Returns this same instance, since the object holds only the window reference.
            /// </summary>
            public override SynchronizationContext CreateCopy() { return this; }
        }

        public void Dispose()
        {
            // Quitting is attempted only while the UI thread is running. Exceptions from a form
            // already disposed, or one without a handle, are swallowed. Join waits up to 20 s and
            // does not fail if the thread is still running.
            if (ui.IsAlive)
            {
                try { Cliquer("button_Quitter"); } catch (ObjectDisposedException) { } catch (InvalidOperationException) { }
                ui.Join(20000);
            }
        }
    }
}
