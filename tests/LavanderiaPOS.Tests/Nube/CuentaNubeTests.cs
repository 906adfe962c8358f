/*
 * This test covers a cloud owner account against the fixture's server. Local validation runs
 * first, then a registration that is confirmed by the emailed code, then login and a password
 * reset, each expected to keep the same account id. The fixture supplies the emailed codes and the
 * owner actions, and the test checks the status codes the server returns for a wrong code, a
 * duplicate account, and an old session or password after the reset.
 */
using System;
using System.Threading.Tasks;
using Dalrarel.Access.Backups;
using LavanderiaPOS.Services;
using Xunit;

namespace LavanderiaPOS.Tests.Nube
{
    [Collection(ColeccionNube.Nombre)]
    public class CuentaNubeTests
    {
        private readonly ServidorNubeFixture nube;
        public CuentaNubeTests(ServidorNubeFixture nube) { this.nube = nube; }

        [Fact]
        public async Task CreaLaCuentaEntraYCambiaLaContrasenaCadaVezConElCodigoDelCorreo()
        {
            var cliente = new CloudBackupClient();
            // A new GUID gives each run an unused address. The capitals in it let the test check
            // that the stored email is lowercased.
            string correo = "Duena-" + Guid.NewGuid().ToString("N") + "@Sol.mx", clave = "primera-clave-12", nueva = "segunda-clave-34";
            // Sin correo no se pide código.
            Assert.Throws<ArgumentException>(() => CloudAccountValidation.Validate("register", "  ", clave, clave));

            // Crear, como CloudBackupForm: un código equivocado no verifica; el del correo sí.
            string valido = CloudAccountValidation.Validate("register", correo, clave, clave);
            var reto = await cliente.Request("shared/account/register", null, new CloudAuthRequest { Email = valido, Password = clave, NewPassword = clave });
            Assert.Equal("challenge-requested", reto.State);
            string codigo = nube.Codigo(valido);
            var error = await Assert.ThrowsAsync<CloudRequestException>(() => cliente.Request("shared/account/confirm", null,
                new CloudAuthRequest { OperationId = reto.OperationId, Code = codigo == "000000" ? "111111" : "000000" }));
            Assert.Equal(400, error.StatusCode);
            var creada = await cliente.Request("shared/account/confirm", null, new CloudAuthRequest { OperationId = reto.OperationId, Code = codigo });
            Assert.Equal("verified", creada.State);
            Assert.Equal(correo.ToLowerInvariant(), creada.Email);
            Assert.True(Guid.TryParseExact(creada.AccountId, "N", out _));
            // Registering the same address again is refused with 409.
            Assert.Equal(409, (await Assert.ThrowsAsync<CloudRequestException>(() => nube.Dueno("register", correo, clave))).StatusCode);

            // Entrar y cambiar la contraseña dan la misma cuenta; después, la sesión y la contraseña anteriores ya no valen.
            var sesion = await nube.Dueno("login", correo, clave);
            Assert.Equal(creada.AccountId, sesion.AccountId);
            Assert.Empty((await cliente.Request("branches", sesion.Token)).Branches);
            var cambio = await nube.Dueno("reset", correo, nueva);
            Assert.Equal(creada.AccountId, cambio.AccountId);
            // After the reset, the earlier session token is refused with 401.
            Assert.Equal(401, (await Assert.ThrowsAsync<CloudRequestException>(() => cliente.Request("branches", sesion.Token))).StatusCode);
            Assert.Equal(401, (await Assert.ThrowsAsync<CloudRequestException>(() => nube.Dueno("login", correo, clave))).StatusCode);
            // The new password logs into the same account id.
            Assert.Equal(creada.AccountId, (await nube.Dueno("login", correo, nueva)).AccountId);
        }
    }
}
