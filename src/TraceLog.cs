using System;
using System.IO;

namespace SynoZa
{
    // Journal de diagnostic (trames CCID écartées, etc.) dans
    // C:\ProgramData\Prinofen\synoza.log. Rotation sur taille : au-delà
    // d'1 Mo, le fichier courant devient .old.
    internal static class TraceLog
    {
        private static readonly object Verrou = new object();

        public static void Ligne(string message)
        {
            try
            {
                // One process-wide lock so rotation and append from several threads never
                // interleave on the same file.
                lock (Verrou)
                {
                    string dir = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        "Prinofen");
                    string chemin = Path.Combine(dir, "synoza.log");
                    Directory.CreateDirectory(Path.GetDirectoryName(chemin));
                    FileInfo info = new FileInfo(chemin);
                    // Above 1048576 bytes the log is rotated: any older .old file is deleted
                    // first, since File.Move fails if the target exists.
                    if (info.Exists && info.Length > 1048576)
                    {
                        string ancien = chemin + ".old";
                        if (File.Exists(ancien)) { File.Delete(ancien); }
                        File.Move(chemin, ancien);
                    }
                    File.AppendAllText(chemin, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + message + Environment.NewLine);
                }
            }
            catch
            {
                // Journal purement informatif : une écriture qui échoue
                // (disque plein, fichier verrouillé) ne doit jamais faire
                // tomber l'application.
            }
        }
    }
}
