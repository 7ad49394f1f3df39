using System.Windows;

namespace WelnoVan
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // El primer argumento es el paquete .lbp abierto con la asociación de archivos
            var mainWindow = new MainWindow();
            if (e.Args.Length > 0)
            {
                mainWindow.BinaryPatchPathCLI = e.Args[0];
            }
            mainWindow.Show();
        }
    }
}
