using System;

namespace SynoZa
{
    // Une notification NOTIFY ne transporte pas forcement un message CCID
    // complet : elle peut etre coupee. On retablit les trames a l'aide du
    // champ dwLength de l'en-tete (10 octets + dwLength).
    // Flux separes pour CV et CPS.
    // En-tete CCID : bMessageType(1) + dwLength(4) + bSlot + bSeq + 3 octets.
    // Une trame complete est limitee a 517 octets.
    public sealed class ReassembleurCcid
    {
        public const int TailleEnTete = 10;
        public const int TailleMaxTrame = 517;

        private readonly string nom;
        private byte[] trame;
        private int recu;
        private readonly object verrou = new object();

        // Vrai juste après l'émission d'une requête : le paquet suivant est le
        // premier paquet de la réponse, pas une continuation.
        private bool nouvelleCommande = true;

        public ReassembleurCcid(string nom)
        {
            this.nom = nom;
        }

        // À appeler avant l'écriture d'une commande : la série de paquets
        // qui va suivre est une nouvelle réponse, pas une continuation.
        public void CommandeEmise()
        {
            lock (verrou)
            {
                nouvelleCommande = true;
            }
        }

        // Efface l'état partiel : à appeler si l'écriture vers le lecteur a
        // échoué, pour qu'une trame à moitié reçue ne soit pas complétée par
        // la suivante.
        public void Reinitialiser()
        {
            lock (verrou)
            {
                trame = null;
                recu = 0;
                nouvelleCommande = true;
            }
        }

        // Renvoie une trame COMPLETE, ou null si la trame est encore incomplete
        // (ou si le paquet est ignore : trop court, desynchronise).
        public byte[] Ajouter(byte[] paquet)
        {
            if (paquet == null || paquet.Length == 0)
            {
                return null;
            }

            lock (verrou)
            {
                // A new frame starts when nothing is pending, the previous one is full, or a
                // command was just sent; any partial frame is dropped at that point.
                if (trame == null || recu >= trame.Length || nouvelleCommande)
                {
                    // Premier paquet de la trame.
                    nouvelleCommande = false;
                    trame = null;
                    recu = 0;

                    // Bytes 1 to 4 hold the length, so at least 5 bytes are needed before the size
                    // is known.
                    if (paquet.Length < 5)
                    {
                        Ecarter("en-tete tronque (" + paquet.Length + " o)");
                        return null; // paquet trop court : impossible de lire la longueur
                    }

                    // dwLength is little-endian in bytes 1 to 4; read as unsigned and widened to
                    // long so a high top byte cannot go negative or overflow. Example: 05 00 00 00
                    // gives 5, frame of 15 bytes.
                    long dwLength = (uint)paquet[1]
                                  | ((uint)paquet[2] << 8)
                                  | ((uint)paquet[3] << 16)
                                  | ((uint)paquet[4] << 24);
                    long tailleTrame = dwLength + TailleEnTete;

                    // Rejects lengths over 517 (dwLength above 507) and a first packet already
                    // longer than the whole frame it announces.
                    if (tailleTrame > TailleMaxTrame || paquet.Length > tailleTrame)
                    {
                        // dwLength invalide ou paquet plus long que la trame annoncee.
                        Ecarter("longueur annoncee " + dwLength + " o, paquet " + paquet.Length + " o");
                        return null;
                    }

                    trame = new byte[tailleTrame];
                }
                else
                {
                    // Continuation.
                    if (recu + paquet.Length > trame.Length)
                    {
                        // Paquet plus long que la trame en cours : flux desynchronise.
                        Ecarter("debordement (" + (recu + paquet.Length) + " o pour " + trame.Length + ")");
                        trame = null;
                        recu = 0;
                        return null;
                    }
                }

                Array.Copy(paquet, 0, trame, recu, paquet.Length);
                recu += paquet.Length;

                // A frame may end exactly on a packet boundary; a single packet of exactly
                // tailleTrame bytes completes at once.
                if (recu < trame.Length)
                {
                    return null; // il faut d'autres paquets
                }

                // Returns the buffer itself and releases the reference, so the caller owns it and
                // later packets cannot write into it.
                byte[] complete = trame;
                trame = null;
                recu = 0;
                return complete; // tous les octets de la trame sont arrivés
            }
        }

        // Trace une trame écartée dans synoza.log. Appelé sous verrou,
        // TraceLog a son propre verrou.
        private void Ecarter(string motif)
        {
            TraceLog.Ligne("Trame " + nom + " ecartee : " + motif);
        }
    }
}
