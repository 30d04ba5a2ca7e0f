/*
 * Shows a fixed-size licensing dialog in one of two layouts, chosen once by the constructor's
 * trial flag. The trial layout reports the remaining trial count from the status and offers to
 * continue or to buy. The other layout adds e-mail and key fields with activate and buy buttons.
 * The constructor stores the manager, status and flag before InitializeForm runs, because layout
 * reads all three. Activation passes the trimmed inputs to LicenseManager.ActivateOnline, then
 * either closes with DialogResult.OK or shows the returned message inside the form.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace LorsaTro {
    public class ActivationForm : Form {
        /// <summary>
        /// Used only by BtnActivate_Click to run activation.
        /// </summary>
        private readonly LicenseManager manager;
        /// <summary>
        /// Read only in trial mode, where its DaysLeft value is shown in the panel heading.
        /// </summary>
        private readonly LicenseStatus status;
        /// <summary>
        /// Fixed at construction; it picks the layout and the window height, so it cannot change
        /// while the form exists.
        /// </summary>
        private readonly bool isTrialMode;

        /// <summary>
        /// The input fields, message label and activate button are created only in the non-trial
        /// layout and stay null in trial mode. That is consistent, since BtnActivate_Click is
        /// attached only in that layout.
        /// </summary>
        private TextBox txtEmail;
        private TextBox txtKey;
        private Label lblMsg;
        private Button btnActivate;
        /// <summary>
        /// btnContinue exists only in trial mode, while btnBuy is created in both layouts.
        /// </summary>
        private Button btnContinue;
        private Button btnBuy;

        public ActivationForm(LicenseManager licManager, LicenseStatus licStatus, bool trialMode) {
            manager = licManager;
            status = licStatus;
            isTrialMode = trialMode;

            InitializeForm();
        }

        private void InitializeForm() {
            Text = "SolviNix - Licenciamento Oficial";
            // The non-trial layout stacks the form fields, so it needs the taller window. Its
            // buttons end at y 321 + 42 = 363, which fits in 440 but not in 360.
            Size = new Size(520, isTrialMode ? 360 : 440);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Color.FromArgb(18, 24, 38);
            ForeColor = Color.White;

            var lblTitle = new Label() {
                Text = "SolviNix",
                Font = new Font("Segoe UI", 16, FontStyle.Bold),
                ForeColor = Color.FromArgb(56, 189, 248),
                Location = new Point(24, 20),
                AutoSize = true
            };
            Controls.Add(lblTitle);

            var lblSubtitle = new Label() {
                Text = "Estação de Inteligência de Mídia, Cursos Fechados & Whisper IA",
                Font = new Font("Segoe UI", 9.5f, FontStyle.Regular),
                ForeColor = Color.FromArgb(148, 163, 184),
                Location = new Point(26, 52),
                AutoSize = true
            };
            Controls.Add(lblSubtitle);

            // A running vertical cursor: each block is placed at y, then y moves past the block's
            // height plus a gap.
            int y = 90;

            if (isTrialMode) {
                var panelTrial = new Panel() {
                    BackColor = Color.FromArgb(30, 41, 59),
                    Location = new Point(24, y),
                    Size = new Size(456, 110)
                };

                var lblTrialInfo = new Label() {
                    Text = $"✨ Modo Demonstração: Restam {status.DaysLeft} downloads de teste",
                    Font = new Font("Segoe UI", 12, FontStyle.Bold),
                    ForeColor = Color.FromArgb(52, 211, 153),
                    Location = new Point(16, 14),
                    AutoSize = true
                };
                panelTrial.Controls.Add(lblTrialInfo);

                var lblTrialDesc = new Label() {
                    Text = "Você pode baixar até 3 vídeos completos com Whisper IA e Dual-Áudio.\r\nAproveite a oferta para os primeiros usuários: apenas R$ 97,00/ano.",
                    Font = new Font("Segoe UI", 9.5f, FontStyle.Regular),
                    ForeColor = Color.FromArgb(203, 213, 225),
                    Location = new Point(16, 44),
                    Size = new Size(420, 50)
                };
                panelTrial.Controls.Add(lblTrialDesc);
                Controls.Add(panelTrial);

                // 90 + 130 = 220 puts the buttons 20 px below the 110-high panel.
                y += 130;

                btnContinue = new Button() {
                    Text = "Continuar Usando no Teste Gratuito ➔",
                    Font = new Font("Segoe UI", 10, FontStyle.Bold),
                    BackColor = Color.FromArgb(16, 185, 129),
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat,
                    FlatAppearance = { BorderSize = 0 },
                    Location = new Point(24, y),
                    Size = new Size(270, 42),
                    Cursor = Cursors.Hand
                };
                // Setting DialogResult before Close lets a caller using ShowDialog read OK.
                // Closing from the title bar leaves the WinForms default of Cancel instead.
                btnContinue.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };
                Controls.Add(btnContinue);

                btnBuy = new Button() {
                    Text = "Garantir por R$ 97/ano",
                    Font = new Font("Segoe UI", 9.5f, FontStyle.Regular),
                    BackColor = Color.FromArgb(30, 41, 59),
                    ForeColor = Color.FromArgb(56, 189, 248),
                    FlatStyle = FlatStyle.Flat,
                    FlatAppearance = { BorderColor = Color.FromArgb(56, 189, 248) },
                    Location = new Point(306, y),
                    Size = new Size(174, 42),
                    Cursor = Cursors.Hand
                };
                // Buying does not close the dialog, so the user can still continue the trial
                // afterwards.
                btnBuy.Click += (s, e) => OpenCheckout();
                Controls.Add(btnBuy);
            } else {
                var panelExpired = new Panel() {
                    BackColor = Color.FromArgb(45, 26, 36),
                    Location = new Point(24, y),
                    Size = new Size(456, 80)
                };

                var lblExpired = new Label() {
                    Text = "🔒 Você concluiu seus 3 downloads gratuitos de teste.",
                    Font = new Font("Segoe UI", 11, FontStyle.Bold),
                    ForeColor = Color.FromArgb(248, 113, 113),
                    Location = new Point(14, 12),
                    AutoSize = true
                };
                panelExpired.Controls.Add(lblExpired);

                var lblDesc = new Label() {
                    Text = "Ative sua licença Pro para continuar com downloads ilimitados. Apenas R$ 97,00/ano.",
                    Font = new Font("Segoe UI", 9.5f, FontStyle.Regular),
                    ForeColor = Color.FromArgb(226, 232, 240),
                    Location = new Point(14, 38),
                    Size = new Size(420, 30)
                };
                panelExpired.Controls.Add(lblDesc);
                Controls.Add(panelExpired);

                // 90 + 95 = 185, leaving 15 px below the 80-high panel. The cursor then goes to
                // 205, 239, 259, 295 and finally 321 for the button row.
                y += 95;

                var lblEmail = new Label() {
                    Text = "E-mail de Compra:",
                    Font = new Font("Segoe UI", 9, FontStyle.Regular),
                    ForeColor = Color.FromArgb(148, 163, 184),
                    Location = new Point(24, y),
                    AutoSize = true
                };
                Controls.Add(lblEmail);
                y += 20;

                txtEmail = new TextBox() {
                    Font = new Font("Segoe UI", 10, FontStyle.Regular),
                    Location = new Point(24, y),
                    Size = new Size(456, 26)
                };
                Controls.Add(txtEmail);
                y += 34;

                var lblKey = new Label() {
                    Text = "Chave de Licença (ex: NORVALIO-XXXX-YYYY-ZZZZ-WWWW):",
                    Font = new Font("Segoe UI", 9, FontStyle.Regular),
                    ForeColor = Color.FromArgb(148, 163, 184),
                    Location = new Point(24, y),
                    AutoSize = true
                };
                Controls.Add(lblKey);
                y += 20;

                txtKey = new TextBox() {
                    Font = new Font("Segoe UI", 10, FontStyle.Regular),
                    Location = new Point(24, y),
                    Size = new Size(456, 26)
                };
                Controls.Add(txtKey);
                y += 36;

                // Starts empty and is red, so it shows only the failure text that
                // BtnActivate_Click writes into it.
                lblMsg = new Label() {
                    Font = new Font("Segoe UI", 9, FontStyle.Regular),
                    ForeColor = Color.FromArgb(248, 113, 113),
                    Location = new Point(24, y),
                    Size = new Size(456, 22)
                };
                Controls.Add(lblMsg);
                y += 26;

                btnActivate = new Button() {
                    Text = "Ativar Licença Anual",
                    Font = new Font("Segoe UI", 10, FontStyle.Bold),
                    BackColor = Color.FromArgb(16, 185, 129),
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat,
                    FlatAppearance = { BorderSize = 0 },
                    Location = new Point(24, y),
                    Size = new Size(230, 42),
                    Cursor = Cursors.Hand
                };
                btnActivate.Click += BtnActivate_Click;
                Controls.Add(btnActivate);

                btnBuy = new Button() {
                    Text = "Comprar por R$ 97/ano",
                    Font = new Font("Segoe UI", 9.5f, FontStyle.Regular),
                    BackColor = Color.FromArgb(30, 41, 59),
                    ForeColor = Color.FromArgb(56, 189, 248),
                    FlatStyle = FlatStyle.Flat,
                    FlatAppearance = { BorderColor = Color.FromArgb(56, 189, 248) },
                    Location = new Point(266, y),
                    Size = new Size(214, 42),
                    Cursor = Cursors.Hand
                };
                btnBuy.Click += (s, e) => OpenCheckout();
                Controls.Add(btnBuy);
            }
        }

        /// <summary>
        /// Opens the checkout address with the system's default handler.
        /// </summary>
        private void OpenCheckout() {
            try {
                // UseShellExecute must be true to open an address rather than an executable,
                // because .NET Core defaults it to false. Any exception from launching is caught
                // and dropped, so the dialog stays as it was.
                Process.Start(new ProcessStartInfo(Program.CheckoutUrl) { UseShellExecute = true });
            } catch { }
        }

        /// <summary>
        /// Relies on the non-trial layout having created the text boxes, label and button.
        /// </summary>
        private void BtnActivate_Click(object sender, EventArgs e) {
            // The button is disabled and relabelled before the call, and the old message is
            // cleared, so a previous error does not stay visible during a new attempt.
            btnActivate.Enabled = false;
            btnActivate.Text = "Validando Criptografia...";
            lblMsg.Text = "";

            // Surrounding whitespace is trimmed, so pasted keys with trailing spaces or newlines
            // reach the manager clean. Empty input is passed on as empty strings.
            string email = txtEmail.Text.Trim();
            string key = txtKey.Text.Trim();

            // The same msg serves both results: a message box on success, or the inline label on
            // failure.
            bool ok = manager.ActivateOnline(email, key, out string msg);

            if (ok) {
                // The message box is modal, so the dialog closes only after the user dismisses it.
                MessageBox.Show(msg, Program.AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.OK;
                Close();
            } else {
                // On failure the form stays open with the button re-enabled and its original text
                // restored, so the user can correct the input and retry.
                lblMsg.Text = msg;
                btnActivate.Enabled = true;
                btnActivate.Text = "Ativar Licença Anual";
            }
        }
    }
}
