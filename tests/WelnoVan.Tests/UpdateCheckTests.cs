using System.Net;
using System.Net.Sockets;
using System.Text;
using ObdavoCommon.Core;
using WelnoVan.Core;
using Xunit;

namespace WelnoVan.Tests
{
    public class UpdateCheckTests : LauncherTest
    {
        private string _json = "";

        // Servidor de actualizaciones local que responde el JSON de cada caso
        private HttpListener StartUpdateServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Game.UpdateServerURL = $"http://127.0.0.1:{port}/update/";
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    byte[] body = Encoding.UTF8.GetBytes(_json);
                    await context.Response.OutputStream.WriteAsync(body);
                    context.Response.Close();
                }
            });
            return listener;
        }

        private async Task<string> CheckAsync(string json)
        {
            _json = json;
            ActionTexts.Clear();
            await UpdateHelper.CheckForGameUpdates();
            return ActionTexts.Single();
        }

        private static string Patch(string from, string to) =>
            $"{{\"version_from\":\"{from}\",\"version_to\":\"{to}\",\"download_url\":\"http://127.0.0.1/{to}.lbp\",\"type\":\"INSTALL\"}}";

        [Fact]
        public async Task ChecksTheGameVersionAgainstTheUpdateServer()
        {
            var listener = StartUpdateServer();

            // La carpeta sin ejecutable es la v0.0.0.0
            Assert.Equal("JUGAR", await CheckAsync("{\"latest_version\":\"0.0.0.0\",\"patches\":[]}"));
            Assert.True(LauncherCore.IsReadyToPlay);

            Assert.Equal("ACTUALIZAR", await CheckAsync($"{{\"latest_version\":\"2.0.0.0\",\"patches\":[{Patch("1.0.0.0", "2.0.0.0")},{Patch("0.0.0.0", "1.0.0.0")}]}}"));
            Assert.StartsWith("Hay 2 actualizaciones disponibles", StatusTexts.Last());
            Assert.False(LauncherCore.IsReadyToPlay);

            Assert.Equal("NAVEGAR", await CheckAsync($"{{\"latest_version\":\"2.0.0.0\",\"patches\":[{Patch("1.0.0.0", "2.0.0.0")}]}}"));

            listener.Stop();
            Assert.Equal("JUGAR", await CheckAsync(""));
            Assert.Equal("No se pudo conectar al servidor de actualizaciones.", StatusTexts.Last());
        }
    }
}
