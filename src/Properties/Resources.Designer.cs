namespace SynoZa.Properties {
    /// <summary>
    ///   Une classe de ressource fortement typée destinée, entre autres, à la consultation des chaînes localisées.
    /// </summary>
    // Cette classe a été générée automatiquement par la classe StronglyTypedResourceBuilder
    // à l'aide d'un outil, tel que ResGen ou Visual Studio.
    // Pour ajouter ou supprimer un membre, modifiez votre fichier .ResX, puis relancez ResGen
    // avec l'option /str ou régénérez votre projet VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   Retourne l'instance ResourceManager mise en cache utilisée par cette classe.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("SynoZa.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Remplace la propriété CurrentUICulture du thread actuel pour toutes
        ///   les recherches de ressources à l'aide de cette classe de ressource fortement typée.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Recherche une ressource localisée du type System.Drawing.Icon semblable à (Icône).
        /// </summary>
        internal static System.Drawing.Icon GALDALIN_icon_black_0 {
            get {
                object obj = ResourceManager.GetObject("GALDALIN_icon_black_0", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche une ressource localisée du type System.Drawing.Icon semblable à (Icône).
        /// </summary>
        internal static System.Drawing.Icon GALDALIN_icon_black_100 {
            get {
                object obj = ResourceManager.GetObject("GALDALIN_icon_black_100", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche une ressource localisée du type System.Drawing.Icon semblable à (Icône).
        /// </summary>
        internal static System.Drawing.Icon GALDALIN_icon_black_25 {
            get {
                object obj = ResourceManager.GetObject("GALDALIN_icon_black_25", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche une ressource localisée du type System.Drawing.Icon semblable à (Icône).
        /// </summary>
        internal static System.Drawing.Icon GALDALIN_icon_black_50 {
            get {
                object obj = ResourceManager.GetObject("GALDALIN_icon_black_50", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche une ressource localisée du type System.Drawing.Icon semblable à (Icône).
        /// </summary>
        internal static System.Drawing.Icon GALDALIN_icon_black_75 {
            get {
                object obj = ResourceManager.GetObject("GALDALIN_icon_black_75", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche une ressource localisée du type System.Drawing.Icon semblable à (Icône).
        /// </summary>
        internal static System.Drawing.Icon GALDALIN_icon_green {
            get {
                object obj = ResourceManager.GetObject("GALDALIN_icon_green", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche une ressource localisée du type System.Drawing.Icon semblable à (Icône).
        /// </summary>
        internal static System.Drawing.Icon GALDALIN_icon_grey {
            get {
                object obj = ResourceManager.GetObject("GALDALIN_icon_grey", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche une ressource localisée du type System.Drawing.Icon semblable à (Icône).
        /// </summary>
        internal static System.Drawing.Icon GALDALIN_icon_no_connect {
            get {
                object obj = ResourceManager.GetObject("GALDALIN_icon_no_connect", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche une ressource localisée du type System.Drawing.Icon semblable à (Icône).
        /// </summary>
        internal static System.Drawing.Icon GALDALIN_icon_orange {
            get {
                object obj = ResourceManager.GetObject("GALDALIN_icon_orange", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche une ressource localisée du type System.Drawing.Icon semblable à (Icône).
        /// </summary>
        internal static System.Drawing.Icon GALDALIN_icon_red {
            get {
                object obj = ResourceManager.GetObject("GALDALIN_icon_red", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche une ressource localisée du type System.Drawing.Icon semblable à (Icône).
        /// </summary>
        internal static System.Drawing.Icon IconPrinofenApp {
            get {
                object obj = ResourceManager.GetObject("IconPrinofenApp", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
    }
}
