/*
 * End-to-end test of the one-step owner setup against the cloud stub. It prepares a draft of
 * chosen services, starts a registration, confirms it twice with codes read from the stub's
 * mailbox, and then checks that the account, branch, reports, transfers and email access all
 * reflect that draft. It runs in the Nube collection, where the fixture's process-wide environment
 * variables hold for the whole run.
 */
using System.Threading.Tasks;
using LavanderiaPOS.Services;
using LavanderiaPOS.Tests.Servicios;
using Xunit;

namespace LavanderiaPOS.Tests.Nube
{
    [Collection(ColeccionNube.Nombre)]
    public class ServiciosCuentaTests
    {
        private readonly ServidorNubeFixture nube;
        public ServiciosCuentaTests(ServidorNubeFixture nube) { this.nube = nube; }

        [Fact]
        public async Task CreaLaCuentaAutorizaLaSucursalYActivaLosServiciosElegidosEnUnSoloPaso()
        {
            const string correo = "duena@lavanderia.test";
            using (var e = new Equipo())
            {
                e.Entrar();
                var servicios = e.App.CuentaCompartida;
                // Weekly reports and alerts are chosen off, so the report assertions below check
                // only that cuts and daily reports are on.
                var eleccion = new EmailServicesSetupDraft(correo, "Centro", recovery: true, cloud: true, cuts: true, daily: true, weekly: false,
                    alerts: false, hour: 8, transfers: true, branchPurpose: "new-business");
                var preparada = servicios.Prepare(eleccion, Equipo.Clave, null);
                var pedido = await servicios.Start(preparada, "register", "clave-de-la-nube", "clave-de-la-nube");
                // The first code confirms the email and moves the operation to the "recovery-code"
                // state. Codigo takes the newest mailbox file, so the second call reads the code
                // from the newer message.
                var paso = await servicios.Confirm(preparada, pedido.OperationId, nube.Codigo(correo));
                Assert.Equal("recovery-code", paso.State);
                paso = await servicios.Confirm(preparada, paso.OperationId, nube.Codigo(correo));
                Assert.Equal("complete", paso.State);
                // Finishing the flow hands back ten emergency codes.
                Assert.Equal(10, paso.EmergencyCodes.Length);

                Assert.Equal(correo, e.App.CuentaNube.Current(OwnerAccountSession.Cuenta).Email);
                Assert.Equal("Centro", e.App.Nube.State().Branch.Name);
                var informes = e.App.Informes.Settings();
                // IsPrimary must hold too: the reports settings written by the setup belong to
                // this computer's primary.
                Assert.True(informes.Enabled && informes.Cuts && informes.Daily && e.App.Informes.IsPrimary(informes));
                Assert.Equal(correo, informes.Email);
                Assert.True(e.App.Traspasos.Estado.Enabled);
                Assert.Equal(Equipo.Admin, Assert.Single(e.App.CorreoAcceso.Accounts(correo)).Username);
            }
        }
    }
}
