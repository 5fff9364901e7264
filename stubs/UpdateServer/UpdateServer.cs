// UpdateServer.cs - stand-in for the reader's firmware update server (the vendor's maj.php and
// the firmware images beside it), which SynoZa asks in FormMain.VerifierMiseAJourAsync. It
// answers on 127.0.0.1 only, from a folder of firmware images, so that an update check runs on a
// machine without that server.
//
//   GET <any prefix>/maj.php?hw=<hw>&fw=<fw>&sw=<sw>&sn=<sn>
//       {"code_erreur":0,"msg_erreur":"","maj":"true","url":"\/firmware\/2-1.60.bin"}
//       The compact form that ReponseMaj (FormMain.ModeUsbRecherche.cs) scans: keys in this
//       order, maj "true" or "false", url relative ("\/" as in the real server's JSON; the program
//       removes the backslashes and appends the url to its base address).
//       maj is "true" when the folder holds an image for the hardware major of hw (its leading
//       integer) whose version is greater than fw (decimals, invariant culture); url names the
//       newest one. Otherwise maj "false" and url "".
//       hw or fw missing: {"code_erreur":1,"msg_erreur":"parametres manquants","maj":"false","url":""}
//       fw not a number:  {"code_erreur":2,"msg_erreur":"parametres invalides","maj":"false","url":""}
//   GET <any prefix>/firmware/<name>
//       The bytes of <name> from the folder (only its file name is used: no path traversal), or 404.
//
// Firmware images are named <hardware major>-<firmware version>.bin, e.g. 2-1.60.bin; the folder
// is read again at each request.
//
// Run: mono UpdateServer.exe <folder> [port]   (port 0 or none: a free port). It prints the base
// address (http://127.0.0.1:<port>) and runs until Enter (or until killed when its input is not a
// terminal).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Stubs.Update
{
    public class UpdateServer
    {
        private static readonly Regex NomImage =
            new Regex(@"^(\d+)-(\d+(?:\.\d+)?)\.bin$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Encoding Utf8 = new UTF8Encoding(false);

        private readonly string dossier;
        private readonly int portDemande;
        private readonly object verrou = new object();
        private HttpListener listener;
        private Thread boucle;

        /// <summary>Folder of the firmware images; port 0 picks a free port.</summary>
        public UpdateServer(string firmwareFolder, int port)
        {
            if (firmwareFolder == null) throw new ArgumentNullException(nameof(firmwareFolder));
            if (port < 0 || port > 65535) throw new ArgumentOutOfRangeException(nameof(port));
            dossier = Path.GetFullPath(firmwareFolder);
            portDemande = port;
            Port = port != 0 ? port : PortLibre();
        }

        /// <summary>The port listened on (chosen in the constructor when 0 was asked).</summary>
        public int Port { get; private set; }

        /// <summary>http://127.0.0.1:&lt;port&gt;, without a trailing slash.</summary>
        public string BaseUrl
        {
            get { return "http://127.0.0.1:" + Port.ToString(CultureInfo.InvariantCulture); }
        }

        public string FirmwareFolder
        {
            get { return dossier; }
        }

        public void Start()
        {
            lock (verrou)
            {
                if (listener != null) return;
                HttpListener l = null;
                for (int essai = 0; ; essai++)
                {
                    l = new HttpListener();
                    l.Prefixes.Add(BaseUrl + "/");
                    try
                    {
                        l.Start();
                        break;
                    }
                    catch (Exception) when (portDemande == 0 && essai < 5)
                    {
                        // The free port was taken in between: take another one.
                        l.Close();
                        Port = PortLibre();
                    }
                }
                listener = l;
                boucle = new Thread(() => Ecouter(l)) { IsBackground = true, Name = "UpdateServer" };
                boucle.Start();
            }
        }

        public void Stop()
        {
            HttpListener l;
            Thread t;
            lock (verrou)
            {
                l = listener;
                t = boucle;
                listener = null;
                boucle = null;
            }
            if (l == null) return;
            try { l.Stop(); } catch (Exception) { }
            try { l.Close(); } catch (Exception) { }
            if (t != null && t != Thread.CurrentThread) t.Join(2000);
        }

        private static int PortLibre()
        {
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            int port = ((IPEndPoint)tcp.LocalEndpoint).Port;
            tcp.Stop();
            return port;
        }

        private void Ecouter(HttpListener l)
        {
            while (true)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = l.GetContext();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                ThreadPool.QueueUserWorkItem(_ => Traiter(ctx));
            }
        }

        private void Traiter(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            HttpListenerResponse rep = ctx.Response;
            int statut = 200;
            string detail = "";
            try
            {
                string chemin = req.Url.AbsolutePath;
                bool lecture = req.HttpMethod == "GET" || req.HttpMethod == "HEAD";
                int posFirmware = chemin.LastIndexOf("/firmware/", StringComparison.OrdinalIgnoreCase);
                if (!lecture)
                {
                    statut = 405;
                    Envoyer(rep, statut, "text/plain", Utf8.GetBytes("methode non permise\n"), false);
                }
                else if (chemin.EndsWith("maj.php", StringComparison.OrdinalIgnoreCase))
                {
                    string json = ReponseMaj(req.QueryString["hw"], req.QueryString["fw"]);
                    detail = json;
                    Envoyer(rep, statut, "application/json", Utf8.GetBytes(json), req.HttpMethod == "HEAD");
                }
                else if (posFirmware >= 0 && chemin.IndexOf('/', posFirmware + "/firmware/".Length) < 0)
                {
                    string nom = Path.GetFileName(Uri.UnescapeDataString(chemin.Substring(posFirmware + "/firmware/".Length)));
                    string fichier = nom.Length > 0 ? Path.Combine(dossier, nom) : null;
                    if (fichier != null && File.Exists(fichier))
                    {
                        byte[] octets = File.ReadAllBytes(fichier);
                        detail = nom + " (" + octets.Length + " octets)";
                        Envoyer(rep, statut, "application/octet-stream", octets, req.HttpMethod == "HEAD");
                    }
                    else
                    {
                        statut = 404;
                        detail = "image absente : " + nom;
                        Envoyer(rep, statut, "text/plain", Utf8.GetBytes("introuvable\n"), false);
                    }
                }
                else
                {
                    statut = 404;
                    Envoyer(rep, statut, "text/plain", Utf8.GetBytes("introuvable\n"), false);
                }
            }
            catch (Exception e)
            {
                statut = 500;
                detail = e.Message;
                try { Envoyer(rep, statut, "text/plain", Utf8.GetBytes("erreur\n"), false); } catch (Exception) { }
            }
            Console.WriteLine("{0} {1} -> {2} {3}", req.HttpMethod, req.Url.PathAndQuery, statut, detail);
        }

        private static void Envoyer(HttpListenerResponse rep, int statut, string type, byte[] corps, bool sansCorps)
        {
            rep.StatusCode = statut;
            rep.ContentType = type;
            rep.ContentLength64 = corps.Length;
            if (!sansCorps) rep.OutputStream.Write(corps, 0, corps.Length);
            rep.OutputStream.Close();
            rep.Close();
        }

        /// <summary>The maj.php reply for these parameters, in the compact form the program scans.</summary>
        public string ReponseMaj(string hw, string fw)
        {
            if (string.IsNullOrWhiteSpace(hw) || string.IsNullOrWhiteSpace(fw))
                return Json(1, "parametres manquants", false, "");
            decimal versionLecteur;
            if (!decimal.TryParse(fw.Trim(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out versionLecteur))
                return Json(2, "parametres invalides", false, "");
            Match m = Regex.Match(hw.Trim(), @"^\d+");
            if (!m.Success)
                return Json(0, "", false, "");
            string majeur = m.Value.TrimStart('0');

            string meilleur = null;
            decimal meilleureVersion = versionLecteur;
            foreach (KeyValuePair<string, decimal> image in Images(majeur))
            {
                if (image.Value > meilleureVersion)
                {
                    meilleureVersion = image.Value;
                    meilleur = image.Key;
                }
            }
            return meilleur == null
                ? Json(0, "", false, "")
                : Json(0, "", true, "\\/firmware\\/" + meilleur);
        }

        /// <summary>The images of the folder for one hardware major (leading zeros removed):
        /// file name and version.</summary>
        private IEnumerable<KeyValuePair<string, decimal>> Images(string majeur)
        {
            if (!Directory.Exists(dossier)) yield break;
            foreach (string chemin in Directory.GetFiles(dossier, "*.bin"))
            {
                string nom = Path.GetFileName(chemin);
                Match m = NomImage.Match(nom);
                if (!m.Success || m.Groups[1].Value.TrimStart('0') != majeur) continue;
                decimal version;
                if (decimal.TryParse(m.Groups[2].Value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out version))
                    yield return new KeyValuePair<string, decimal>(nom, version);
            }
        }

        private static string Json(int code, string message, bool maj, string url)
        {
            return "{\"code_erreur\":" + code.ToString(CultureInfo.InvariantCulture)
                + ",\"msg_erreur\":\"" + message
                + "\",\"maj\":\"" + (maj ? "true" : "false")
                + "\",\"url\":\"" + url + "\"}";
        }

        static void Main(string[] args)
        {
            if (args.Length < 1 || args.Length > 2)
            {
                Console.Error.WriteLine("usage: UpdateServer.exe <dossier des firmwares> [port]");
                Environment.ExitCode = 2;
                return;
            }
            int port = 0;
            if (args.Length == 2 && (!int.TryParse(args[1], NumberStyles.None, CultureInfo.InvariantCulture, out port) || port > 65535))
            {
                Console.Error.WriteLine("port invalide : " + args[1]);
                Environment.ExitCode = 2;
                return;
            }
            var serveur = new UpdateServer(args[0], port);
            if (!Directory.Exists(serveur.FirmwareFolder))
                Console.Error.WriteLine("attention : dossier absent : " + serveur.FirmwareFolder);
            serveur.Start();
            Console.WriteLine(serveur.BaseUrl);
            Console.Out.Flush();
            // Enter stops it; with no terminal (input at its end) it runs until killed.
            if (Console.ReadLine() == null)
                Thread.Sleep(Timeout.Infinite);
            serveur.Stop();
        }
    }
}
