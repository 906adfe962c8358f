using System;
using System.IO;
using LavanderiaPOS.Core.Licensing;
using LavanderiaPOS.Core.Models;
using Microsoft.Win32;

namespace LavanderiaPOS.Services.Licensing
{
    /// <summary>
    /// Decides the license state from a stored key or, without one, from the signed trial dates.
    /// The machine code is cached per instance.
    /// </summary>
    public class LicenseService
    {
        public const int DiasDemo = 15;

        private const string PublicKeyXml =
            "<RSAKeyValue><Modulus>poJ9bxy+8WA2rIuoFMSHGvftBXPKS+8T+dqFahHnoJVrpFjdRN9jNSqUSquCgr/JH050d8usytG1tbDuhdZnNr7Y7fWj5yucoi+2UDkSktGba8gXk13peay3gywMSo46TwH2v1Rx5wUE40sQbGc747tXBjGJaQwUbZYaP26bYj9BJMbl2/5P/rYeAjX1wDaTCJWGZ132TYQv3vcPNdfNNFOkJagSc1qPqtIhqRCRf3kYi3qZd6m8FX2FDZVkWCLfk5qqYi6r6LLWC7VmehZSotTkzT4z/Qx0H+dDnNwYdyDtRJpaK0I5xJwMLJOAJisefdSqRY44fiYdDjqbbfTceQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        // Clave pública ECDSA para las claves cortas. Solo la pública está en el programa.
        private const string PublicKeyEc =
            "wr0ITdAgCv42X4OfhhtId6nxd_K7VpnDqgM9rdu9jXpAJAtL2Z-lVFbmSXn5nqPfO8i8Hdgi5-ned6ysS1HZFg";

        // Copia de la licencia y del estado en el Registro del usuario actual (HKCU).
        private const string RegPath = @"Software\LavanderiaPOS";

        private string _codigo;

        /// <summary>
        /// Parsed once and shared by every instance. PublicaEc fills it on first use.
        /// </summary>
        private static System.Security.Cryptography.ECParameters? _publicaEc;

        #region Verificación dual (ECDSA "clave corta" + RSA heredado)

        /// <summary>
        /// Verifica una clave/token aceptando dos formatos:
        ///  1) Clave corta ECDSA.
        ///  2) Token RSA — formato histórico, se sigue aceptando.
        /// </summary>
        private static bool VerificarClave(string clave, out LicenciaDatos d)
        {
            // Assigned first because out requires it before any return.
            d = null;
            // 1) Clave corta ECDSA. Si la verificación lanza, se prueba con el verificador RSA de abajo.
            try
            {
                // Only text shaped like a short key reaches the ECDSA verifier. Anything else, a
                // failed check or an exception falls through to the RSA token check.
                if (ClaveCorta.PareceClaveCorta(clave) && ClaveCorta.Verificar(clave, PublicaEc(), out d))
                    return true;
            }
            catch { /* no-EC en este equipo → probar RSA */ }

            // 2) RSA heredado — respaldo para licencias más antiguas o si ECDSA falló.
            return LicenseToken.Verificar(clave, PublicKeyXml, out d);
        }

        internal static System.Security.Cryptography.ECParameters PublicaEc()
        {
            // Not locked, so two threads on first use may both parse the text. Each stores the
            // parsed key.
            if (!_publicaEc.HasValue)
                _publicaEc = ClaveCorta.PublicaDesdeTexto(PublicKeyEc);
            return _publicaEc.Value;
        }

        /// <summary>Código de equipo (5 grupos de 6 caracteres base32 separados por guiones).</summary>
        public string CodigoEquipo()
        {
            // The fingerprint reads the registry and WMI, so it is computed once per instance.
            if (_codigo == null) _codigo = MachineFingerprint.CodigoEquipo();
            return _codigo;
        }

        /// <summary>Acepta el código actual (30 caracteres) y como respaldo el de versiones anteriores (32).</summary>
        private bool EsEsteEquipo(string equipoLicencia)
        {
            // Licencia de clave corta: el equipo viene con el prefijo C:.
            if (equipoLicencia != null && equipoLicencia.StartsWith("C:", StringComparison.Ordinal))
                return ClaveCorta.CoincideEquipo(equipoLicencia, CodigoEquipo());

            // The 30-character code matches with one group changed. The comparison after it needs
            // exact equality with the older grouped code.
            if (MachineFingerprint.MismoEquipo(equipoLicencia, CodigoEquipo())) return true;
            return MachineFingerprint.Normalizar(equipoLicencia) ==
                   MachineFingerprint.Normalizar(MachineFingerprint.CodigoEquipoLegacy());
        }

        #endregion

        #region Estado de la licencia

        public EstadoLicenciaInfo Estado()
        {
            var ahora = DateTime.Now;
            bool retroceso;
            // Dates are loaded even when a key exists, so every call also refreshes the stored
            // last-seen date.
            CargarEstadoFechas(ahora, out var inicio, out var hoy, out retroceso);

            string token = LeerLicencia();
            if (!string.IsNullOrEmpty(token))
            {
                LicenciaDatos d;
                if (!VerificarClave(token, out d))
                    return Info(EstadoLicencia.Invalida, null, 0, "La licencia no es válida o fue modificada.");

                if (!EsEsteEquipo(d.Equipo))
                    return Info(EstadoLicencia.OtroEquipo, d, 0, "Esta licencia pertenece a otro equipo. Solicite una clave para este equipo.");

                // Uses hoy rather than the raw clock. hoy never falls below the last date seen, so
                // setting the clock back does not revive an expired key.
                if (d.Vence.HasValue && hoy.Date > d.Vence.Value.Date)
                    return Info(EstadoLicencia.Vencida, d, 0,
                        "La licencia venció el " + d.Vence.Value.ToString("dd/MM/yyyy") + ".");

                string vig = d.Vence.HasValue ? "Vence: " + d.Vence.Value.ToString("dd/MM/yyyy") : "Licencia perpetua";
                // «Activado a nombre de» lo define SOLO la clave generada para el cliente. Si no viene
                // nombre, se dice «Producto activado».
                var titular = string.IsNullOrWhiteSpace(d.Cliente) ? "Producto activado" : "Activado a nombre de " + d.Cliente;
                var msg = titular + ". " + vig + ".";
                return Info(EstadoLicencia.Activa, d, 0, msg);
            }

            // Sin licencia: si hubo manipulado de fecha, se pide activar.
            if (retroceso)
                return Info(EstadoLicencia.DemoVencida, null, 0,
                    "Se detectó un cambio de fecha del sistema. Active el producto para continuar.");

            // Counts whole calendar days. Installed at 23:00 and checked the next day at 08:00
            // gives 1 elapsed and 14 remaining.
            int transcurridos = (int)(hoy.Date - inicio.Date).TotalDays;
            int restantes = DiasDemo - transcurridos;
            // Zero counts as expired, so on day 15 after installation the trial is over.
            if (restantes <= 0)
                return Info(EstadoLicencia.DemoVencida, null, 0,
                    "El periodo de prueba de " + DiasDemo + " días terminó.");

            return Info(EstadoLicencia.Demo, null, restantes,
                "Versión de prueba: " + restantes + " día(s) restantes.");
        }

        public bool Activar(string token, out string mensaje)
        {
            // Null becomes empty. Surrounding whitespace from pasting is removed before verifying
            // and is not stored.
            token = (token ?? "").Trim();

            LicenciaDatos d;
            if (!VerificarClave(token, out d))
            {
                mensaje = "La clave no es válida. Revise que la haya copiado completa.";
                return false;
            }
            if (!EsEsteEquipo(d.Equipo))
            {
                mensaje = "La clave es de otro equipo. Use la clave generada para el Código de equipo de esta máquina.";
                return false;
            }
            // Expiry here uses the raw clock, not the last date seen as Estado does.
            if (d.Vence.HasValue && DateTime.Now.Date > d.Vence.Value.Date)
            {
                mensaje = "La clave ya está vencida (venció el " + d.Vence.Value.ToString("dd/MM/yyyy") + ").";
                return false;
            }

            // Saved only after all three checks pass. A rejected key leaves the stored one
            // untouched.
            GuardarLicencia(token);
            // El mensaje se limita a la activación: el aviso "Activado a nombre de…" lo da Estado()
            // a partir de la licencia guardada.
            mensaje = string.IsNullOrWhiteSpace(d.Cliente) ? "¡Activación exitosa! Gracias por su compra." : "¡Activación exitosa! Gracias, " + d.Cliente + ".";
            return true;
        }
        #endregion

        #region Persistencia

        private string Carpeta()
        {
            string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                    "LavanderiaPOS");
            // Created on every call so reads and writes find the folder. Failures here are not
            // caught.
            Directory.CreateDirectory(p);
            return p;
        }

        private string CarpetaCompartida()
        {
            string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                    "LavanderiaPOS");
            // The machine-wide folder may not be writable for this user. The path is still
            // returned, and the callers' own try blocks absorb write failures.
            try { Directory.CreateDirectory(p); } catch { }
            return p;
        }

        private string RutaEstadoCompartida()
        {
            return Path.Combine(CarpetaCompartida(), "estado.dat");
        }

        private string RutaLicencia()
        {
            return Path.Combine(Carpeta(), "licencia.dat");
        }

        private string RutaLicenciaCompartida()
        {
            return Path.Combine(CarpetaCompartida(), "licencia.dat");
        }

        private string LeerLicencia()
        {
            // Varias copias: archivo local, registro y archivo compartido. Si una se borra,
            // las otras la recuperan.
            string t1 = null, t2 = null, t3 = null;
            try { if (File.Exists(RutaLicencia())) t1 = File.ReadAllText(RutaLicencia()).Trim(); } catch { }
            try { using (var k = Registry.CurrentUser.OpenSubKey(RegPath)) t2 = k?.GetValue("Lic") as string; } catch { }
            try { if (File.Exists(RutaLicenciaCompartida())) t3 = File.ReadAllText(RutaLicenciaCompartida()).Trim(); } catch { }
            // Priority is local file, then registry, then shared file. The first non-empty copy
            // wins even if the others hold a different key.
            var t = FirstNonEmpty(t1, t2, t3);
            // Runs when any copy is empty, and rewrites all three with the winning key.
            if (!string.IsNullOrEmpty(t) && (string.IsNullOrEmpty(t1) || string.IsNullOrEmpty(t2) || string.IsNullOrEmpty(t3)))
                GuardarLicencia(t); // reestablecer las copias faltantes
            return t;
        }

        private static string FirstNonEmpty(params string[] valores)
        {
            foreach (var v in valores)
                if (!string.IsNullOrEmpty(v)) return v;
            return null;
        }

        /// <summary>
        /// Each location is written on its own. One failing does not stop the others, and nothing
        /// is reported.
        /// </summary>
        private void GuardarLicencia(string token)
        {
            try { File.WriteAllText(RutaLicencia(), token); } catch { }
            try { File.WriteAllText(RutaLicenciaCompartida(), token); } catch { }
            try { using (var k = Registry.CurrentUser.CreateSubKey(RegPath)) k?.SetValue("Lic", token, RegistryValueKind.String); } catch { }
        }

        private void CargarEstadoFechas(DateTime ahora, out DateTime inicio, out DateTime hoy, out bool retroceso)
        {
            retroceso = false;

            DateTime iArch, vArch, iReg, vReg, iShared, vShared;
            // hay* means present and correctly signed. d* means merely present (non-blank).
            bool hayArch = LeerEstadoDe(LeerTextoArchivo(RutaEstado()), out iArch, out vArch, out var dArch);
            bool hayReg = LeerEstadoDe(LeerTextoReg("Est"), out iReg, out vReg, out var dReg);
            bool hayShared = LeerEstadoDe(LeerTextoArchivo(RutaEstadoCompartida()), out iShared, out vShared, out var dShared);

            // Ninguna copia → primera ejecución.
            if (!dArch && !dReg && !dShared)
            {
                // First run: the trial starts now.
                inicio = ahora; hoy = ahora;
                GuardarEstado(inicio, hoy);
                return;
            }

            // Alguna copia existe pero no es válida (fue manipulada) → NO se regala la demo:
            // se exige activación.
            if ((dArch && !hayArch) || (dReg && !hayReg) || (dShared && !hayShared))
            {
                // Start is set a year back, so the day count also reads as expired.
                inicio = ahora.AddYears(-1); hoy = ahora; retroceso = true;
                return;
            }

            // Día de la instalación = la fecha de inicio guardada más antigua.
            var limInferior1 = MinFecha(hayArch ? iArch : (DateTime?)null, hayReg ? iReg : (DateTime?)null, ahora);
            // The oldest start among valid copies wins. Removing the newer copies does not restart
            // the trial.
            if (hayShared && iShared < limInferior1) limInferior1 = iShared;
            // The newest last-seen date among valid copies, never earlier than the start.
            DateTime minVisto = MaxFecha(hayArch ? vArch : (DateTime?)null, hayReg ? vReg : (DateTime?)null, limInferior1);
            if (hayShared && vShared > minVisto) minVisto = vShared;
            // La fecha de Windows se compara con la última fecha vista. Si es de un día anterior
            // (con una tolerancia de 5 minutos), se marca retroceso.
            if (ahora.AddMinutes(-5) < minVisto && ahora.Date < minVisto.Date)
                retroceso = true;
            // The stored last-seen date only moves forward. With the clock behind it, hoy stays at
            // the stored date.
            var limSuperior = ahora > minVisto ? ahora : minVisto;
            hoy = limSuperior;
            inicio = limInferior1;

            // Every call rewrites all three copies, which also restores any that were missing.
            GuardarEstado(inicio, limSuperior);
        }
        #endregion

        private string RutaEstado() => Path.Combine(Carpeta(), "estado.dat");

        private void GuardarEstado(DateTime inicio, DateTime visto)
        {
            // Fixed-width local time with seconds, the same pattern TryFecha parses.
            string cuerpo = inicio.ToString("yyyyMMddHHmmss") + "|" + visto.ToString("yyyyMMddHHmmss");
            string texto = cuerpo + "|" + Hmac(cuerpo);
            try { File.WriteAllText(RutaEstado(), texto); } catch { }
            try { File.WriteAllText(RutaEstadoCompartida(), texto); } catch { }
            try { using (var k = Registry.CurrentUser.CreateSubKey(RegPath)) k?.SetValue("Est", texto, RegistryValueKind.String); } catch { }
        }

        private bool LeerEstadoDe(string texto, out DateTime inicio, out DateTime visto, out bool habia)
        {
            inicio = DateTime.MinValue;
            visto = DateTime.MinValue;
            habia = !string.IsNullOrWhiteSpace(texto);
            if (!habia) return false;

            var p = texto.Trim().Split('|');
            // Anything other than exactly start|seen|signature counts as present but invalid,
            // which demands activation.
            if (p.Length != 3) return false;
            var cuerpo = p[0] + "|" + p[1];
            // Acepta la firma con ancla estable (nueva) y con el código completo (instalaciones anteriores).
            if (Hmac(cuerpo) != p[2] && HmacLegacy(cuerpo) != p[2]) return false;
            if (!TryFecha(p[0], out inicio)) return false;
            if (!TryFecha(p[1], out visto)) return false;
            return true;
        }

        private string LeerTextoArchivo(string ruta)
        {
            try { return File.Exists(ruta) ? File.ReadAllText(ruta) : null; } catch { return null; }
        }

        private string LeerTextoReg(string valor)
        {
            try { using (var k = Registry.CurrentUser.OpenSubKey(RegPath)) return k?.GetValue(valor) as string; } catch { return null; }
        }

        // Las fechas se firman con un ancla estable (solo el MachineGuid) en lugar del código completo,
        // para que la firma no se invalide cuando cambia otro componente del código de equipo.
        private string Hmac(string cuerpo)
        {
            // The key is SHA-256 of a fixed prefix plus the stable anchor. Changing either
            // invalidates every saved state, which then demands activation.
            using (var sha = System.Security.Cryptography.SHA256.Create())
            using (var mac = new System.Security.Cryptography.HMACSHA256(
                sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes("LZP-state-key-2026|" + MachineFingerprint.AnclaEstable()))))
                return Convert.ToBase64String(mac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(cuerpo)));
        }

        /// <summary>Firma anterior (con el código completo) — compatibilidad con instalaciones previas.</summary>
        private string HmacLegacy(string cuerpo)
        {
            // Same prefix as Hmac, but keyed on the older grouped machine code, normalized.
            using (var sha = System.Security.Cryptography.SHA256.Create())
            using (var mac = new System.Security.Cryptography.HMACSHA256(
                sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes("LZP-state-key-2026|" +
                    MachineFingerprint.Normalizar(MachineFingerprint.CodigoEquipoLegacy())))))
                return Convert.ToBase64String(mac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(cuerpo)));
        }

        private static bool TryFecha(string s, out DateTime dt)
        {
            // Exact pattern with invariant culture, so regional settings do not affect parsing.
            return DateTime.TryParseExact(s, "yyyyMMddHHmmss",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out dt);
        }

        /// <summary>
        /// The fallback is used only when a is absent. Then b replaces it only if b is earlier.
        /// </summary>
        private static DateTime MinFecha(DateTime? a, DateTime? b, DateTime fallback)
        {
            var m = fallback;
            if (a.HasValue) m = a.Value;
            if (b.HasValue && b.Value < m) m = b.Value;
            if (a.HasValue && a.Value < m) m = a.Value;
            return m;
        }

        /// <summary>
        /// The fallback acts as a floor: the result is never earlier than it.
        /// </summary>
        private static DateTime MaxFecha(DateTime? a, DateTime? b, DateTime fallback)
        {
            var m = fallback;
            if (a.HasValue && a.Value > m) m = a.Value;
            if (b.HasValue && b.Value > m) m = b.Value;
            return m;
        }

        private static EstadoLicenciaInfo Info(EstadoLicencia e, LicenciaDatos d, int dias, string msg)
        {
            return new EstadoLicenciaInfo { Estado = e, Licencia = d, DiasDemoRestantes = dias, Mensaje = msg };
        }
    }
}
