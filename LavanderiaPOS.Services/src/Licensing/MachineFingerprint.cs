using System;
using System.Security.Cryptography;
using System.Text;

namespace LavanderiaPOS.Services.Licensing
{
    /// <summary>
    /// Huella del equipo con TOLERANCIA a cambios parciales.
    ///
    /// El código de equipo se forma con 5 huellas INDEPENDIENTES, una por componente (MachineGuid, CPU,
    /// placa, BIOS y disco), y se considera el mismo equipo si coinciden al menos 4 de las 5. Si un
    /// componente cambia de valor, su huella deja de coincidir pero las otras 4 siguen, así que la licencia
    /// sigue siendo válida. Cambiar de equipo real altera todas las huellas.
    /// </summary>
    public static class MachineFingerprint
    {
        /// <summary>
        /// Changing any of these changes the code format, and codes issued before will no longer
        /// match.
        /// </summary>
        private const int NumComponentes = 5;
        private const int CoincidenciasMinimas = 4;
        private const int CharsPorComponente = 6;
        private const string B32 = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        /// <summary>Código de equipo COMPACTO y tolerante: "ABC123-DEF456-GHI789-JKL012-MNO345"
        /// (30 caracteres sin guiones).</summary>
        public static string CodigoEquipo()
        {
            var partes = new string[NumComponentes];
            var comps = Componentes();
            // Fixed order (MachineGuid, CPU, board, BIOS, disk), because groups are compared by
            // position.
            for (int i = 0; i < NumComponentes; i++) partes[i] = HashComponente(comps[i]);
            return string.Join("-", partes);
        }

        /// <summary>Código ANTERIOR (SHA256 del conjunto en base32) — se conserva para seguir aceptando
        /// las licencias y las firmas de estado de instalaciones previas.</summary>
        public static string CodigoEquipoLegacy()
        {
            // 20 bytes = 160 bits gives 32 base32 characters, grouped as 8 blocks of 4.
            using (var sha = SHA256.Create())
                return Agrupar4(Base32(sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("|", Componentes()))), 20));
        }

        /// <summary>Ancla ESTABLE de la máquina para firmar las fechas de estado. A diferencia del código de
        /// equipo completo, usa SOLO el MachineGuid del registro, así la firma del estado no se rompe cuando
        /// otro componente cambia. Base32 de 10 bytes (16 caracteres).</summary>
        public static string AnclaEstable()
        {
            // 10 bytes = 80 bits gives exactly 16 characters.
            using (var sha = SHA256.Create())
                return Base32(sha.ComputeHash(Encoding.UTF8.GetBytes("MG:" + MachineGuid())), 10);
        }

        public static string Normalizar(string codigo)
        {
            // Drops dashes and spaces and uppercases, so "abc123-def456" equals "ABC123DEF456".
            return (codigo ?? "").Replace("-", "").Replace(" ", "").Trim().ToUpperInvariant();
        }

        public static bool MismoEquipo(string codigoA, string codigoB)
        {
            var a = Normalizar(codigoA);
            var b = Normalizar(codigoB);

            int total = NumComponentes * CharsPorComponente; // 30
            // Any length other than 30 needs exact equality. Two empty codes never match.
            if (a.Length != total || b.Length != total)
                return a == b && a.Length > 0;               // código antiguo: igualdad estricta

            int coincidencias = 0;
            for (int i = 0; i < NumComponentes; i++)
            {
                var p = a.Substring(i * CharsPorComponente, CharsPorComponente);
                var q = b.Substring(i * CharsPorComponente, CharsPorComponente);
                if (p == q) coincidencias++;
            }
            // Example: only the disk group differs, 4 matches, same machine. Two groups differ, 3
            // matches, another machine.
            return coincidencias >= CoincidenciasMinimas;
        }

        #region Componentes de hardware

        // Cada valor lleva un PREFIJO distinto para que, al hashearlos por separado, nunca se confundan entre sí.
        private static string[] Componentes()
        {
            return new[]
            {
                "MG:"   + MachineGuid(),
                "CPU:"  + Wmi("Win32_Processor",  "ProcessorId"),
                "BB:"   + Wmi("Win32_BaseBoard",  "SerialNumber"),
                "BIOS:" + Wmi("Win32_BIOS",       "SerialNumber"),
                "DSK:"  + Wmi("Win32_DiskDrive",  "SerialNumber"),
            };
        }

        private static string HashComponente(string valor)
        {
            using (var sha = SHA256.Create())
            {
                // 4 bytes = 32 bits gives 7 characters. The first 6 (30 bits) are kept.
                var h = Base32(sha.ComputeHash(Encoding.UTF8.GetBytes(valor ?? "")), 4); // 32 bits → 7 chars
                return h.Length >= CharsPorComponente ? h.Substring(0, CharsPorComponente) : h;
            }
        }

        private static string MachineGuid()
        {
            try
            {
                // The 64-bit view makes a 32-bit process read the same key as a 64-bit one.
                using (var k = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine,
                    Microsoft.Win32.RegistryView.Registry64))
                using (var sk = k.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    var v = sk?.GetValue("MachineGuid");
                    // A missing value becomes "", which still hashes to a fixed group.
                    return v != null ? v.ToString() : "";
                }
            }
            catch { return ""; }
        }

        private static string Wmi(string clase, string propiedad)
        {
            try
            {
                using (var s = new System.Management.ManagementObjectSearcher("SELECT " + propiedad + " FROM " + clase))
                    foreach (System.Management.ManagementObject o in s.Get())
                    {
                        // Takes the first instance with a non-blank value, in the order WMI
                        // returns them.
                        var v = o[propiedad];
                        if (v != null && !string.IsNullOrWhiteSpace(v.ToString()))
                            return v.ToString().Trim();
                    }
            }
            catch { }
            // Errors and missing values both give "", as MachineGuid does.
            return "";
        }

        #endregion

        #region Codificación

        private static string Base32(byte[] data, int n)
        {
            var sb = new StringBuilder();
            int bits = 0, val = 0;
            for (int i = 0; i < n && i < data.Length; i++)
            {
                val = (val << 8) | data[i];
                bits += 8;
                while (bits >= 5) { sb.Append(B32[(val >> (bits - 5)) & 31]); bits -= 5; }
            }
            // Leftover bits are left-aligned and zero-padded. 4 bytes leave 2 bits, so one extra
            // character.
            if (bits > 0) sb.Append(B32[(val << (5 - bits)) & 31]);
            return sb.ToString();
        }

        private static string Agrupar4(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                // A dash before every fourth character. 32 characters become 8 groups.
                if (i > 0 && i % 4 == 0) sb.Append('-');
                sb.Append(s[i]);
            }
            return sb.ToString();
        }

        #endregion
    }
}
