namespace WelnoVan.Core
{
    public static class LauncherConfig
    {
        public const string OfficialWebsiteURL = "https://obdavo.com";

        // JSON de la versión del launcher: { "latest_version": "...", "download_url": "..." }
        public const string UpdateServerURL = "https://obdavo.com/api/v1/launcher/update/";

        // Minutos durante los que no se vuelve a validar la sesión con obdavo.com
        public const int AuthValidationThresholdMinutes = 10;

        public const string DefaultLogoImg = "pack://application:,,,/WelnoVan;component/Images/DefaultLogo.png";
        public const string DefaultBackgroundImg = "pack://application:,,,/WelnoVan;component/Images/DefaultBackground.png";
    }
}
