namespace SynoZa.Properties
{
    // Réglages de l'application : le lecteur mémorisé et le mode du QR code sont propres à
    // l'utilisateur ; l'adresse du serveur de mise à jour se lit dans SynoZa.exe.config.
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string DeviceId
        {
            get { return ((string)(this["DeviceId"])); }
            set { this["DeviceId"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string NomLecteur
        {
            get { return ((string)(this["NomLecteur"])); }
            set { this["NomLecteur"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string NumeroModele
        {
            get { return ((string)(this["NumeroModele"])); }
            set { this["NumeroModele"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string NumeroSerie
        {
            get { return ((string)(this["NumeroSerie"])); }
            set { this["NumeroSerie"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string VersionFirmware
        {
            get { return ((string)(this["VersionFirmware"])); }
            set { this["VersionFirmware"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string VersionSoftware
        {
            get { return ((string)(this["VersionSoftware"])); }
            set { this["VersionSoftware"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string VersionHardware
        {
            get { return ((string)(this["VersionHardware"])); }
            set { this["VersionHardware"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string NomFabricant
        {
            get { return ((string)(this["NomFabricant"])); }
            set { this["NomFabricant"] = value; }
        }

        /// <summary>Envoi du QR code : "HID" (clavier), "COM" (port série) ou "COPY" (presse-papiers).</summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("HID")]
        public string Mode
        {
            get { return ((string)(this["Mode"])); }
            set { this["Mode"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string PortQRCODE
        {
            get { return ((string)(this["PortQRCODE"])); }
            set { this["PortQRCODE"] = value; }
        }

        /// <summary>Faux une fois « Ne plus demander » coché dans la question du mode USB.</summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ProposerModeUsb
        {
            get { return ((bool)(this["ProposerModeUsb"])); }
            set { this["ProposerModeUsb"] = value; }
        }

        /// <summary>Adresse de base du serveur de mise à jour (maj.php et les firmwares).</summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://www.vendor-updates.example/fichiers/dsc-blu")]
        public string AdresseServeurMaj
        {
            get { return ((string)(this["AdresseServeurMaj"])); }
        }
    }
}
