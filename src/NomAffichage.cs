using Microsoft.Win32;

namespace SynoZa
{
    /// <summary>
    /// Nom commercial du lecteur, configurable sans recompilation.
    /// Lu dans la valeur NomLecteur de HKLM\SOFTWARE\Prinofen\GaldaLin, avec repli sur le
    /// nom par defaut si la cle ou la valeur est absente ou invalide.
    /// </summary>
    public static class NomAffichage
    {
        public const string PrefixeParDefaut = "PRINOFEN DSC-BLU";
        public const int LongueurMax = 24;
        private static string produit;

        /// <summary>Nom du produit, lu dans le registre (calcule a partir du prefixe).</summary>
        public static string Produit
        {
            get
            {
                // The registry is read once per process; later changes to NomLecteur are not seen
                // until restart.
                if (produit == null)
                {
                    string prefixe = LirePrefixe();
                    // A missing value stays silent; only a present but rejected value is logged
                    // before falling back.
                    if (prefixe != null && !EstValide(prefixe))
                    {
                        TraceLog.Ligne("NomLecteur invalide dans le registre -> nom par defaut " + PrefixeParDefaut);
                    }
                    produit = Calculer(prefixe);
                }
                return produit;
            }
        }

        public static string Service
        {
            get { return Produit + " Service"; }
        }

        /// <summary>
        /// Regles de validite du prefixe :
        /// - vide, espaces en bord interdits ;
        /// - pas d'espaces consecutifs ;
        /// - ASCII imprimable uniquement, 24 caracteres max.
        /// </summary>
        public static bool EstValide(string prefixe)
        {
            if (string.IsNullOrEmpty(prefixe) || prefixe.Length > LongueurMax)
            {
                return false;
            }
            foreach (char c in prefixe)
            {
                if (c < 0x20 || c > 0x7E)
                {
                    return false;
                }
            }
            // Checked after the character loop so index 0 and Length-1 exist; empty input already
            // returned false.
            return prefixe[0] != ' ' && prefixe[prefixe.Length - 1] != ' '
                && !prefixe.Contains("  ");
        }

        /// <summary>Nom produit : apres le premier espace si le prefixe en contient un,
        /// sinon le prefixe entier.</summary>
        public static string Calculer(string prefixe)
        {
            // An invalid or null prefix falls back to the default, so the result is never empty;
            // the default "PRINOFEN DSC-BLU" yields "DSC-BLU".
            string valeur = EstValide(prefixe) ? prefixe : PrefixeParDefaut;
            // Only the first space splits, so "A B C" gives "B C"; a prefix without spaces is
            // returned whole.
            int separateur = valeur.IndexOf(' ');
            return separateur < 0 ? valeur : valeur.Substring(separateur + 1);
        }

        private static string LirePrefixe()
        {
            try
            {
                // Forces the 64-bit view so a 32-bit process reads the same key as 64-bit tools
                // write.
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey cle = hklm.OpenSubKey("SOFTWARE\\Prinofen\\GaldaLin"))
                {
                    if (cle == null)
                    {
                        return null;
                    }
                    // Raw value without expansion, then only REG_SZ is accepted; REG_EXPAND_SZ or
                    // other kinds yield null.
                    object valeur = cle.GetValue("NomLecteur", null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    return valeur != null && cle.GetValueKind("NomLecteur") == RegistryValueKind.String ? valeur as string : null;
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
