/*
 * A three-step first-run wizard. Step 0 collects administrator credentials, step 1 collects
 * business data plus an optional logo, printer and ticket width, and step 2 embeds an
 * AccountServicesForm. Mostrar rebuilds the body for the current paso, Continue validates before
 * it advances, and Back steps backwards. The embedded form calls EnsureLocal, which creates the
 * local installation once and signs in the new administrator, and FreshLocalPassword, which
 * releases the password only after that sign-in. Finish and GuardClosing set DialogResult to OK
 * once the local account exists and to Cancel otherwise, and closing is blocked while the embedded
 * form is busy.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
using LavanderiaPOS.Core.Models;
using LavanderiaPOS.Services;
using LavanderiaPOS.UI.Controls;

namespace LavanderiaPOS.UI.Forms
{
    public sealed class AsistenteInicialForm : Form
    {
        readonly AppServices _app;
        readonly Func<IAccountServicesFlow> flowFactory;
        /// <summary>
        /// Built lazily on the first visit to step 2 and kept afterwards, so the choices made in it
        /// survive a Back and a return. Mostrar only detaches it, and it is disposed in Dispose.
        /// </summary>
        AccountServicesForm? account;
        /// <summary>
        /// Created once and reused across steps, so typed values are still there when the user goes
        /// back. Mostrar detaches them before it disposes the page.
        /// </summary>
        readonly TextBox nombre = Input(120), usuario = Input(80), clave = Input(128), confirmar = Input(128);
        readonly TextBox negocio = Input(150), direccion = Input(250), telefono = Input(30);
        readonly Panel body = new() { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.White };
        readonly Panel footer = new() { Dock = DockStyle.Bottom, Height = 72, BackColor = AccessStyle.Soft };
        readonly Label step = new() { Dock = DockStyle.Top, Height = 25, ForeColor = AccessStyle.Accent, Font = AccessStyle.Font(10, FontStyle.Bold) };
        readonly Label title = new() { Dock = DockStyle.Top, Height = 43, ForeColor = AccessStyle.Ink, Font = AccessStyle.Font(22, FontStyle.Bold) };
        readonly Label error = new() { Dock = DockStyle.Bottom, AutoSize = true, ForeColor = Color.FromArgb(170,34,34), Padding = new(24,6,24,6) };
        readonly FlatActionButton next = AccessStyle.Action("Continuar"), back = AccessStyle.Action("Volver"), exit = AccessStyle.Action("Salir");
        readonly LinkLabel backToBusiness = new() { Name = "VolverInicial", Text="Volver al negocio", AutoSize=true, Anchor=AnchorStyles.Top|AnchorStyles.Right };
        readonly TextBox logoPath = new() { Name = "LogoInicial", Dock=DockStyle.Top };
        readonly ComboBox printer = new() { Name = "ImpresoraInicial", DropDownStyle=ComboBoxStyle.DropDownList, Dock=DockStyle.Top };
        readonly ComboBox paper = new() { Name = "TamanoTicketInicial", DropDownStyle=ComboBoxStyle.DropDownList, Dock=DockStyle.Top };
        /// <summary>
        /// Ranges from 0 to 2 and indexes the step and title arrays in Mostrar.
        /// </summary>
        int paso;
        int createdUserId;
        /// <summary>
        /// created is set once the local account has been committed, after which Back is refused
        /// and the result becomes OK. finishing stops GuardClosing from overwriting the result that
        /// Finish chose.
        /// </summary>
        bool created, finishing;
        readonly bool addBranch;
        /// <summary>
        /// Credentials captured when the account is committed, and used for sign-in on every later
        /// call of EnsureLocal.
        /// </summary>
        string? committedUser;
        string? committedPassword;
        public bool ConfigurarServiciosAlEntrar => false;
        public bool ConfigurarInformesAlEntrar => false;
        public bool ConfigurarNubeAlEntrar => false;
        /// <summary>
        /// True only when the session user is the same user that EnsureLocal signed in after
        /// creating it.
        /// </summary>
        public bool AutenticadoEnEstaInstalacion => created && createdUserId > 0 && _app.UsuarioActual is not null && _app.UsuarioActual.Id == createdUserId;
        
        public AsistenteInicialForm(AppServices services,
            Func<IAccountServicesFlow>? flowFactory = null,
            bool addBranch = false)
        {
            this.addBranch = addBranch;
            _app = services ?? throw new ArgumentNullException(nameof(services));
            this.flowFactory = flowFactory ?? (() => _app.CuentaCompartida);
            Text = "Mi Lavandería · Configuración inicial";
            Name = "AsistenteInicial";
            Font = AccessStyle.Font(10);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(850, 650); MinimumSize = new(700, 540); StartPosition=FormStartPosition.CenterScreen; BackColor=Color.White;
            clave.UseSystemPasswordChar=confirmar.UseSystemPasswordChar=true;
            nombre.Name="NombreAdministradorInicial"; usuario.Name="UsuarioAdministradorInicial";
            clave.Name="PasswordAdministradorInicial"; confirmar.Name="ConfirmarPasswordAdministradorInicial";
            negocio.Name="NombreNegocioInicial"; direccion.Name="DireccionNegocioInicial"; telefono.Name="TelefonoNegocioInicial";
            var header = new Panel { Dock=DockStyle.Top, Height=100, Padding=new(24,17,24,8), BackColor = AccessStyle.Soft };
            var mark = IntegratedLogo.Create(155, 58); mark.Dock=DockStyle.Right;
            var titles = new Panel { Dock=DockStyle.Fill }; titles.Controls.Add(title); titles.Controls.Add(step);
            header.Controls.Add(titles); header.Controls.Add(mark);
            header.Controls.Add(backToBusiness);
            backToBusiness.Location=new(Width-180,76);
            // Keeps the link 26 px from the right edge but at least 24 px from the left. For
            // example, with a header 300 wide and a link 110 wide, x = 300-110-26 = 164.
            header.Resize += (_,_) => backToBusiness.Location=new(Math.Max(24, header.Width-backToBusiness.Width-26), 76);
            backToBusiness.LinkClicked += (_,_) => Back();
            next.Name="ContinuarInicial"; back.Name="VolverPasoInicial"; exit.Name="SalirAsistenteInicial";
            next.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            next.Width = 200; back.Width = 100; exit.Width = 100;
            back.BackColor = exit.BackColor = Color.White;
            back.ForeColor = exit.ForeColor = AccessStyle.Ink;
            footer.Controls.Add(next); footer.Controls.Add(back); footer.Controls.Add(exit);
            footer.Resize += (_,_) => { next.Location = new(footer.Width - next.Width - 24, 13); back.Location=new(24,13); exit.Location=new(134,13); };
            next.Click += (_,_) => Continue(); back.Click += (_,_) => Back(); exit.Click += (_,_) => Close();
            // The Fill body is added first so it is docked last and takes the space that header,
            // footer and error leave.
            Controls.Add(body); Controls.Add(error); Controls.Add(footer); Controls.Add(header);
            FormClosing += GuardClosing;
            // The error label shows only while it has text, so assigning "" hides it.
            error.Visible=false; error.TextChanged += (_,_) => error.Visible=!string.IsNullOrEmpty(error.Text);
            // A zero maximum height with the client width as the limit lets the auto-sized label
            // wrap long messages.
            Resize += (_,_) => error.MaximumSize = new(ClientSize.Width,0);
            // If no printers are installed the list stays empty, and EnsureLocal passes a null
            // printer.
            foreach (string p in PrinterSettings.InstalledPrinters) printer.Items.Add(p);
            paper.Items.AddRange(new object[]{"80 mm","58 mm"}); paper.SelectedIndex=0;
            Mostrar(); UiTheme.AjustarAlMonitor(this);
        }
        void Mostrar()
        {
            error.Text="";
            // Detaching the reusable inputs first keeps them from being disposed together with the
            // old page.
            foreach (var c in new Control[]{nombre,usuario,clave,confirmar,negocio,direccion,telefono,logoPath,printer,paper})
                c.Parent?.Controls.Remove(c);
            if (account is not null) body.Controls.Remove(account);
            while (body.Controls.Count>0) body.Controls[0].Dispose();
            step.Text=new[]{"1 de 3 · Administrador","2 de 3 · Negocio","3 de 3 · Servicios opcionales"}[paso];
            title.Text=new[]{"Tu acceso a esta computadora","Los datos de tu negocio","Todo en una sola cuenta"}[paso];
            // The footer is hidden on step 2, and Volver is hidden on step 0.
            footer.Visible=paso<2; back.Visible=paso>0;
            backToBusiness.Visible = paso==2 && !created;
            // Enter and Esc map to Continuar and Salir only on steps 0 and 1.
            AcceptButton = paso < 2 ? next : null; CancelButton = paso < 2 ? exit : null;
            if (paso == 2)
            {
                if (account is null)
                {
                    // The new-branch mode sends an empty branch with the "new-branch" purpose
                    // instead of "Principal". EnsureLocal and FreshLocalPassword are handed over
                    // as callbacks.
                    account = new(_app, flowFactory, new()
                        { Branch = addBranch ? "" : "Principal", BranchPurpose = addBranch ? "new-branch" : null, NeedsLocalPassword=true, Summary="Elige los servicios que quieres activar. El respaldo local automático queda disponible aunque los omitas." },
                        EnsureLocal, FreshLocalPassword);
                    account.TopLevel=false; account.FormBorderStyle=FormBorderStyle.None; account.Dock=DockStyle.Fill;
                    // While an operation runs the link is disabled. When it ends, stale errors are
                    // cleared, and the link stays disabled if the account was created.
                    account.BusyChanged += busy => { backToBusiness.Enabled = !busy && !created; if(!busy) error.Text=""; };
                    account.Finished += Finish;
                }
                // Step 2 returns here, so the stacked page below is built only for steps 0 and 1.
                body.Controls.Add(account); account.Show(); return;
            }
            var p = AccessStyle.Stack(); p.Padding=new(30,24,30,12); body.Controls.Add(p);
            AccessStyle.Add(p, AccessStyle.Copy(paso==0
                ? "Este usuario y contraseña permiten trabajar sin internet. Guarda tus datos para volver a entrar."
                : "Escríbelos una sola vez. Podrás modificarlos desde Ajustes.", 10, false));
            if (paso == 0)
            {
                Pair(p, "Tu nombre", nombre, "Usuario para entrar", usuario);
                Pair(p, "Contraseña local", clave, "Confirmar contraseña local", confirmar);
                AccessStyle.Add(p, AccessStyle.Copy("Mínimo 4 caracteres. Elige una contraseña que puedas guardar de forma segura.", 10, false));
                return;
            }
            else
            {
                Field(p, "Nombre del negocio", negocio);
                Field(p, "Dirección (opcional)", direccion);
                Field(p, "Teléfono (opcional)", telefono);
                var optional = AccessStyle.Stack();
                optional.Padding = new Padding(12); optional.Visible = false;
                var toggle = new LinkLabel { Text = "Logo e impresora (opcional)", AutoSize = true };
                toggle.LinkClicked += (_, _) => optional.Visible = !optional.Visible;
                AccessStyle.Add(p, toggle); AccessStyle.Add(p, optional);
                Field(optional, "Ruta del logo", logoPath);
                var chooseLogo = AccessStyle.Action("Elegir imagen");
                // The file dialog is disposed by the using declaration, and the path is filled in
                // only on OK.
                chooseLogo.Click += (_,_)=>{using var dialog=new OpenFileDialog{Filter="Imágenes|*.png;*.jpg;*.jpeg;*.bmp"}; if(dialog.ShowDialog(this)==DialogResult.OK)logoPath.Text=dialog.FileName;};
                AccessStyle.Add(optional, chooseLogo);
                AccessStyle.Add(optional, AccessStyle.Copy("Impresora y ancho del ticket", 10, true));
                AccessStyle.Add(optional, printer); AccessStyle.Add(optional, paper);
            }
            AccessStyle.Add(p, AccessStyle.Copy("En el siguiente paso podrás elegir informes, recuperación de acceso y respaldo en la nube, o empezar con el respaldo local.", 10, false));
        }

        void Continue()
        {
            try
            {
                // paso advances only after validation succeeds. Step 1 also re-validates the
                // administrator fields through ValidateLocalData.
                if (paso == 0) { ValidateAdministrator(); paso = 1; }
                else { ValidateLocalData(); paso = 2; }
                Mostrar();
            }
            catch (Exception ex) { error.Text=ex.Message; }
        }

        void Back()
        {
            // Going back is refused after the local account is created, while the account form is
            // busy, or on the first step.
            if (created || account?.IsBusy == true || paso==0) return;
            paso--; Mostrar();
        }

        void ValidateAdministrator()
        {
            if (string.IsNullOrWhiteSpace(nombre.Text) || string.IsNullOrWhiteSpace(usuario.Text))
                throw new ArgumentException("Completa tu nombre y usuario.");
            RecuperacionService.ValidarPassword(clave.Text);
            // The comparison is exact, so a trailing space makes the two entries differ.
            if (clave.Text != confirmar.Text) throw new ArgumentException("Las contraseñas no coinciden.");
        }

        void ValidateLocalData()
        {
            ValidateAdministrator();
            if (string.IsNullOrWhiteSpace(negocio.Text))
                throw new ArgumentException("Escribe el nombre del negocio.");
        }

        /// <summary>
        /// Called by the account form, possibly more than once. The installation is written only on
        /// the first successful call, and later calls only reload the configuration and retry
        /// sign-in if needed.
        /// </summary>
        void EnsureLocal(EmailServicesSetupDraft choices)
        {
            if (!created)
            {
                ValidateLocalData();
                // Paper index 1 ("58 mm") maps to "58", and any other index maps to "80". The logo
                // path is trimmed, but the other fields are passed as typed.
                new FirstRunService(_app.Factory).Completar(nombre.Text, usuario.Text, clave.Text,
                    negocio.Text, direccion.Text, telefono.Text, choices, logoPath.Text.Trim(),
                    printer.SelectedItem?.ToString(), paper.SelectedIndex == 1 ? "58" : "80");
                // These are set only after Completar returns, so if Completar throws, the next
                // call attempts creation again.
                created = true; committedUser = usuario.Text.Trim(); committedPassword = clave.Text;
                backToBusiness.Visible = false;
            }
            _app.OnlineConfig.Recargar();
            if (!AutenticadoEnEstaInstalacion)
            {
                Usuario? signedIn = _app.Sesion.IniciarSesion(committedUser!, committedPassword!);
                // Sign-in uses the committed snapshot. If a user was already recorded and a
                // different id comes back, the call throws instead of switching users.
                if (signedIn is null || (createdUserId > 0 && createdUserId != signedIn.Id))
                    throw new InvalidOperationException("La cuenta local ya se guardó. Revisa tu acceso para continuar.");
                createdUserId = signedIn.Id;
                _app.BitacoraSrv.Registrar("Inicio de sesión", "usuarios", signedIn.Id, "Configuración inicial terminada");
            }
        }

        /// <summary>
        /// The committed password is handed out only after the new administrator is authenticated
        /// in this installation. Otherwise this throws.
        /// </summary>
        string FreshLocalPassword() =>
            AutenticadoEnEstaInstalacion && !string.IsNullOrEmpty(committedPassword)
                ? committedPassword!
                : throw new InvalidOperationException("Inicia sesión con el administrador recién creado para continuar.");

        void Finish(AccountServicesFinish result)
        {
            // Ignored while an operation is running, so the form cannot close mid-operation.
            if (account?.IsBusy == true) return;
            // Closing before creation leaves finishing false, so GuardClosing sets Cancel.
            if (result == AccountServicesFinish.Closed && !created) { Close(); return; }
            finishing = true;
            DialogResult = created ? DialogResult.OK : DialogResult.Cancel;
            Close();
        }

        void GuardClosing(object? sender, FormClosingEventArgs args)
        {
            // Cancels any close, including the window's own close button, while the embedded form
            // is busy.
            if (account?.IsBusy == true)
            {
                args.Cancel = true;
                error.Text = "Estamos terminando la operación. Espera unos segundos antes de cerrar.";
            }
            else if (!finishing) DialogResult = created ? DialogResult.OK : DialogResult.Cancel;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Drops the stored password and clears the password boxes before the controls are
                // disposed.
                committedPassword = null;
                if (!clave.IsDisposed) clave.Text = "";
                if (!confirmar.IsDisposed) confirmar.Text = "";
                account?.Dispose();
                account = null;
                // So may the reusable inputs of the steps not shown.
                foreach (var c in new Control[]{nombre,usuario,clave,confirmar,negocio,direccion,telefono,logoPath,printer,paper})
                    c.Dispose();
            }
            base.Dispose(disposing);
        }

        static TextBox Input(int max) => new() { MaxLength=max, Dock=DockStyle.Top, Font=AccessStyle.Font(12), Margin=new(0,0,0,18) };
        /// <summary>
        /// Uses the label text as the input's accessible name.
        /// </summary>
        static void Field(TableLayoutPanel page, string label, TextBox input)
        {
            AccessStyle.Add(page, AccessStyle.Copy(label, 10, true));
            input.AccessibleName = label;
            AccessStyle.Add(page, input);
        }
        static void Pair(TableLayoutPanel page, string firstLabel, TextBox first, string secondLabel, TextBox second)
        {
            // Two 50% columns with a fixed 20 px gap, with each field in its own stack.
            var row = new TableLayoutPanel { Dock=DockStyle.Top, AutoSize=true, ColumnCount=3,Margin=Padding.Empty };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50)); row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,20)); row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));
            var left=AccessStyle.Stack(); left.Padding=Padding.Empty; var right=AccessStyle.Stack(); right.Padding=Padding.Empty;
            Field(left,firstLabel,first); Field(right,secondLabel,second); row.Controls.Add(left,0,0); row.Controls.Add(right,2,0); AccessStyle.Add(page,row);
        }
    }
}
