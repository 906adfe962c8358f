/*
 * Tests the updater against the substitute cloud server fixture. The first test signs manifests
 * with the server's own private key and checks that UpdateTrust accepts only a valid signature, a
 * newer version and an installer whose SHA-256 matches. The second publishes two installers in the
 * server's data folder and checks that the search returns the highest version. Both tests share
 * the fixture through the collection, so the second test's opening Assert.Null expects no
 * installer to be in that folder yet.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using LavanderiaPOS.Tests.Nube;
using LavanderiaPOS.UI.Forms;
using LavanderiaPOS.Updates;
using Xunit;

namespace LavanderiaPOS.Tests.Actualizaciones
{
    /// <summary>Contra el servidor sustituto: su llave firma las versiones y LAVANDERIAPOS_NUBE_LLAVE la nombra.</summary>
    [Collection(ColeccionNube.Nombre)]
    public class ActualizacionesTests
    {
        private readonly ServidorNubeFixture nube;
        public ActualizacionesTests(ServidorNubeFixture nube) { this.nube = nube; }

        [Fact]
        public void ElActualizadorAceptaSoloUnaVersionMayorFirmadaConSuInstalador()
        {
            var carpeta = Path.Combine(Path.GetTempPath(), "lavpos-act-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(carpeta);
            using (var llave = new RSACryptoServiceProvider())
                try
                {
                    // Loads the private key the server saved as llave.xml, so signatures made here
                    // must verify against the public key the updater is given.
                    llave.FromXmlString(File.ReadAllText(Path.Combine(nube.Datos, "llave.xml")));
                    var setup = Path.Combine(carpeta, "LavanderiaPOS-Setup-1.2.0.exe");
                    File.WriteAllBytes(setup, new byte[] { 1, 2, 3 });
                    string sha;
                    // Lowercase hex of the installer's SHA-256, written into the manifest and
                    // covered by the signature.
                    using (var sha256 = SHA256.Create()) sha = string.Concat(sha256.ComputeHash(File.ReadAllBytes(setup)).Select(b => b.ToString("x2")));
                    // The signature covers the text firmada + "\n" + sha, and firmada can differ
                    // from the Version written into the JSON. This lets a test build a manifest
                    // whose claimed version is not the one that was signed.
                    byte[] Release(string version, string firmada) => Encoding.UTF8.GetBytes("{\"Version\":\"" + version + "\",\"Sha256\":\"" + sha + "\",\"Signature\":\"" +
                        Convert.ToBase64String(llave.SignData(Encoding.UTF8.GetBytes(firmada + "\n" + sha), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) + "\"}");

                    // Las comprobaciones del actualizador, contra la versión instalada 1.0.0.0.
                    var manifest = UpdateTrust.Verify(Release("1.2.0", "1.2.0"));
                    UpdateTrust.RequireUpgrade(manifest, new Version(1, 0, 0, 0));
                    UpdateTrust.VerifyFile(manifest, setup);

                    // Claims 9.0.0 but was signed over 1.2.0, so Verify must reject it.
                    Assert.ThrowsAny<Exception>(() => UpdateTrust.Verify(Release("9.0.0", "1.2.0")));
                    Assert.ThrowsAny<Exception>(() => UpdateTrust.RequireUpgrade(manifest, new Version(1, 2, 0, 0)));
                    // Changing one byte changes the hash, so VerifyFile must fail against the
                    // Sha256 in the manifest.
                    File.WriteAllBytes(setup, new byte[] { 1, 2, 4 });
                    Assert.ThrowsAny<Exception>(() => UpdateTrust.VerifyFile(manifest, setup));
                }
                finally { Directory.Delete(carpeta, true); }
        }

        [Fact]
        public void LaBusquedaEncuentraLaVersionMasAltaPublicadaEnElServidor()
        {
            // No installer has been published in the server's folder yet, so the search finds
            // nothing.
            Assert.Null(UpdateCoordinator.Buscar());

            var canal = Path.Combine(nube.Datos, "actualizaciones");
            Directory.CreateDirectory(canal);
            // By string order "1.9.0" sorts above "1.10.0". The test expects numeric version
            // order, in which 1.10.0 wins.
            File.WriteAllBytes(Path.Combine(canal, "LavanderiaPOS-Setup-1.10.0.exe"), new byte[] { 1 });
            File.WriteAllBytes(Path.Combine(canal, "LavanderiaPOS-Setup-1.9.0.exe"), new byte[] { 2 });

            // The manifest the search returns must also pass signature verification with the
            // server's key.
            var manifest = UpdateTrust.Verify(UpdateCoordinator.Buscar());
            Assert.Equal("1.10.0", manifest.Version);
            UpdateTrust.RequireUpgrade(manifest, new Version(1, 0, 0, 0));
        }
    }
}
