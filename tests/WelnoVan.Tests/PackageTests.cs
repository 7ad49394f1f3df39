using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ObdavoCommon.Core;
using ObdavoCommon.Models;
using WelnoVan.Core;
using Xunit;

namespace WelnoVan.Tests
{
    public class PackageTests : LauncherTest
    {
        // Paquete LBP1: "LBP1", longitud del manifiesto, manifiesto cifrado (IV + AES-CBC), contenido gzip de cada acción
        private string WritePackage(LbpManifest manifest, params byte[][] payloads)
        {
            string path = Path.Combine(Root, "update.lbp");
            using var aes = Aes.Create();
            aes.Key = CryptoService.Key;
            byte[] encrypted = aes.IV.Concat(aes.EncryptCbc(JsonSerializer.SerializeToUtf8Bytes(manifest), aes.IV)).ToArray();

            using var file = File.Create(path);
            file.Write("LBP1"u8);
            file.Write(BitConverter.GetBytes(encrypted.Length));
            file.Write(encrypted);
            using var gzip = new GZipStream(file, CompressionLevel.Fastest);
            foreach (var payload in payloads) gzip.Write(payload);
            return path;
        }

        private static LbpManifest Manifest(string versionFrom, params LbpAction[] actions) =>
            new LbpManifest { GameID = "welnovan", MinLauncherVer = "1.0.0.0", VersionFrom = versionFrom, Actions = actions.ToList() };

        // Delta: copiar del archivo viejo [offset, offset + count) y luego insertar los bytes dados
        private static byte[] Delta(long offset, long count, string insert)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write((byte)0); writer.Write(offset); writer.Write(count);
            writer.Write((byte)1); writer.Write((long)insert.Length); writer.Write(Encoding.ASCII.GetBytes(insert));
            return stream.ToArray();
        }

        private async Task<string> InstallPatchAsync(byte[] delta)
        {
            InstallGameExecutable();
            File.WriteAllText(Path.Combine(Game.GamePath, "data.bin"), "Hola mundo");
            File.WriteAllText(Path.Combine(Game.GamePath, "old.bin"), "obsoleto");
            byte[] added = Encoding.ASCII.GetBytes("nuevo archivo");

            string lbp = WritePackage(Manifest("1.0.0.0",
                new LbpAction { Action = "add", Path = "maps/new.bin", Size = added.Length, FinalSize = added.Length },
                new LbpAction { Action = "patch", Path = "data.bin", Size = delta.Length, FinalSize = 11, Source = "data.bin.delta" },
                new LbpAction { Action = "delete", Path = "old.bin" }), added, delta);

            var result = BinaryPatchMgr.Validate(lbp);
            Assert.Equal(PatchError.Success, result.Code);
            // Solo una instalación sin error permite seguir con el siguiente paso de la ruta
            bool installed = await UpdateHelper.ProcessPackage(lbp, result.Manifest!, LauncherCore.CurrentExePath);
            Assert.Equal(DialogTitles.Count == 0, installed);
            return File.ReadAllText(Path.Combine(Game.GamePath, "data.bin"));
        }

        [Fact]
        public async Task InstallsAddPatchAndDeleteActions()
        {
            Assert.Equal("Hola amigos", await InstallPatchAsync(Delta(0, 5, "amigos")));

            Assert.Equal("nuevo archivo", File.ReadAllText(Path.Combine(Game.GamePath, "maps", "new.bin")));
            Assert.False(File.Exists(Path.Combine(Game.GamePath, "old.bin")));
            Assert.Equal("Instalación completada correctamente.", StatusTexts.Last());
            Assert.Empty(DialogTitles);
        }

        [Fact]
        public async Task DeltaThatDoesNotFitItsFileFailsTheInstall()
        {
            Assert.Equal("Hola mundo", await InstallPatchAsync(Delta(5, 50, "amigos")));

            Assert.Equal(new[] { "Error al procesar el paquete" }, DialogTitles);
            Assert.Equal("REINTENTAR", ActionTexts.Last());
        }

        [Fact]
        public void ValidateReturnsTheCodeOfEachCase()
        {
            Assert.Equal(1, BinaryPatchMgr.Validate(Path.Combine(Root, "none.lbp")).Code);

            string notLbp = Path.Combine(Root, "other.lbp");
            File.WriteAllText(notLbp, "ZIP1 contenido");
            Assert.Equal(2, BinaryPatchMgr.Validate(notLbp).Code);

            var otherGeneration = Manifest("0.0.0.0");
            otherGeneration.MinLauncherVer = "2.0.0.0";
            Assert.Equal(3, BinaryPatchMgr.Validate(WritePackage(otherGeneration)).Code);

            var otherGame = Manifest("0.0.0.0");
            otherGame.GameID = "otro";
            Assert.Equal(4, BinaryPatchMgr.Validate(WritePackage(otherGame)).Code);

            string cleanInstall = WritePackage(Manifest("0.0.0.0"));
            Assert.Equal(0, BinaryPatchMgr.Validate(cleanInstall).Code);

            string gamePath = Game.GamePath;
            Game.GamePath = "";
            Assert.Equal(6, BinaryPatchMgr.Validate(cleanInstall).Code);
            Game.GamePath = gamePath;

            InstallGameExecutable();
            Assert.Equal(5, BinaryPatchMgr.Validate(cleanInstall).Code);
            Assert.Equal(5, BinaryPatchMgr.Validate(WritePackage(Manifest("0.9.0.0"))).Code);
            Assert.Equal(0, BinaryPatchMgr.Validate(WritePackage(Manifest("1.0.0.0"))).Code);
        }
    }
}
