/*
 * A three-page Windows Forms setup wizard (welcome, progress, done) that runs
 * InstallerRunner.RunInstall on a background thread and reports the outcome through ExitCode. All
 * pages are built once in the constructor and share the same bounds, and only one is made visible
 * at a time. The primary button drives the whole flow. Its first click copies the server address
 * into cfg and starts the worker. Progress callbacks and the final result are marshalled back to
 * the UI thread through SafeUi. The installing flag blocks buttons and closing while the worker
 * runs, and finishedOk turns the next primary click into the finish step, which may launch the
 * installed programs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

/// <summary>Kurumsal kurulum: platform mTLS sertifikası + sunucu URL'si gömülü exe'den otomatik kurulur.</summary>
internal sealed class SetupWizardForm : Form
{
    // Arayüz renk paleti
    private static readonly Color BgCanvas   = ColorTranslator.FromHtml("#F8F9FF");
    private static readonly Color Surface    = ColorTranslator.FromHtml("#FFFFFF");
    private static readonly Color SurfaceSoft= ColorTranslator.FromHtml("#EFF4FF");
    private static readonly Color BorderCol  = ColorTranslator.FromHtml("#DBE5F8");
    private static readonly Color Primary    = ColorTranslator.FromHtml("#0F52BA");
    private static readonly Color PrimaryDark= ColorTranslator.FromHtml("#003C90");
    /// <summary>
    /// Safe and SafeSoft mark success states (embedded-config badge, done page, finished button),
    /// while Crit is used only for the failure step label.
    /// </summary>
    private static readonly Color Safe       = ColorTranslator.FromHtml("#006544");
    private static readonly Color SafeSoft   = ColorTranslator.FromHtml("#D1FAE5");
    private static readonly Color Crit       = ColorTranslator.FromHtml("#BA1A1A");
    private static readonly Color Ink        = ColorTranslator.FromHtml("#0B1C30");
    private static readonly Color InkMuted   = ColorTranslator.FromHtml("#434653");

    /// <summary>
    /// Shared with the worker thread: OnPrimaryClick may overwrite ServerUrl before the install
    /// starts, and the done page reads it later.
    /// </summary>
    private readonly EmbeddedDeployConfig cfg;
    private readonly List<string> extraArgs;

    /// <summary>
    /// Assigned in BuildUi, which the constructor calls, so these are set before any event handler
    /// can run.
    /// </summary>
    private Panel pageWelcome = null!;
    private Panel pageProgress = null!;
    private Panel pageDone = null!;
    private TextBox txtServer = null!;
    private ProgressBar progressBar = null!;
    private Label lblStep = null!;
    private TextBox txtLog = null!;
    private CheckBox chkOpenUi = null!;
    private Button btnAction = null!;
    private Button btnCancel = null!;

    /// <summary>
    /// True only while the worker thread is running; it makes OnPrimaryClick, the Cancel button and
    /// OnFormClosing ignore user input.
    /// </summary>
    private bool installing;
    /// <summary>
    /// Set once an install returns 0, so the next primary click finishes the wizard instead of
    /// installing again.
    /// </summary>
    private bool finishedOk;
    public int ExitCode { get; private set; }

    public SetupWizardForm(EmbeddedDeployConfig cfg, List<string> extraArgs)
    {
        this.cfg = cfg;
        this.extraArgs = extraArgs;
        // Defaults to failure, so closing the wizard before a successful install reports 1.
        ExitCode = 1;

        Text = "SynoRa Antivirüs — Kurulum Sihirbazı";
        ClientSize = new Size(660, 480);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = BgCanvas;
        Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);

        try
        {
            string asmPath = Assembly.GetExecutingAssembly().Location;
            // Location can be empty, for example when the assembly is not loaded from a file,
            // hence the check before extracting the icon.
            if (!string.IsNullOrEmpty(asmPath) && File.Exists(asmPath))
                Icon = Icon.ExtractAssociatedIcon(asmPath);
        }
        catch { /* ikon opsiyonel */ }

        BuildUi();
    }

    private void BuildUi()
    {
        // ---- Header Bar with Shield Logo and Gradient ----
        var header = new Panel { Dock = DockStyle.Top, Height = 92, BackColor = Primary };
        // Paints the header every time: a diagonal gradient, a translucent shield with a check
        // mark drawn at x 22–62, then the two title lines starting at x 80 to the right of it.
        header.Paint += (s, e) => {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            
            // Gradient background
            using (var brush = new LinearGradientBrush(header.ClientRectangle, Primary, PrimaryDark, 18f))
                g.FillRectangle(brush, header.ClientRectangle);
                
            // Draw Shield Logo
            using (Pen whitePen = new Pen(Color.White, 2.4f))
            using (SolidBrush fillBrush = new SolidBrush(Color.FromArgb(38, 255, 255, 255)))
            {
                using (GraphicsPath path = new GraphicsPath())
                {
                    PointF[] pts = {
                        new PointF(42, 20), new PointF(62, 27), new PointF(62, 46),
                        new PointF(42, 68), new PointF(22, 46), new PointF(22, 27)
                    };
                    path.AddPolygon(pts);
                    g.FillPath(fillBrush, path);
                    g.DrawPath(whitePen, path);
                    // Checkmark
                    g.DrawLines(whitePen, new PointF[] { new PointF(33, 44), new PointF(40, 51), new PointF(52, 37) });
                }
            }

            using (var titleFont = new Font("Segoe UI", 15f, FontStyle.Bold))
            using (var subFont   = new Font("Segoe UI", 9.5f, FontStyle.Regular))
            using (var white = new SolidBrush(Color.White))
            using (var haze  = new SolidBrush(Color.FromArgb(220, 235, 255)))
            {
                g.DrawString("SynoRa — Kurumsal Antivirüs & EDR", titleFont, white, 80, 21);
                g.DrawString("Aegis Sentinel Gerçek Zamanlı Koruma Motoru • Sürüm v0.2.8", subFont, haze, 82, 51);
            }
        };

        // ---- Footer with buttons ----
        var footer = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = Surface };
        footer.Paint += (s, e) => {
            using (Pen borderPen = new Pen(BorderCol, 1f))
                e.Graphics.DrawLine(borderPen, 0, 0, footer.Width, 0);
        };

        btnCancel = new Button
        {
            Text = "İptal",
            Size = new Size(105, 38),
            Location = new Point(345, 13),
            FlatStyle = FlatStyle.Flat,
            BackColor = SurfaceSoft,
            ForeColor = Ink,
            Cursor = Cursors.Hand
        };
        btnCancel.FlatAppearance.BorderColor = BorderCol;
        // Closing is ignored while installing; the button is also disabled then, so this is a
        // second guard.
        btnCancel.Click += (s, e) => { if (!installing) Close(); };

        btnAction = new Button
        {
            Text = "Kurulumu Başlat  →",
            Size = new Size(185, 38),
            Location = new Point(458, 13),
            FlatStyle = FlatStyle.Flat,
            BackColor = Primary,
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 9.75f, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        btnAction.FlatAppearance.BorderSize = 0;
        btnAction.Click += OnPrimaryClick;

        footer.Controls.Add(btnCancel);
        footer.Controls.Add(btnAction);

        // ---- Page 1: Welcome ----
        pageWelcome = new Panel { Location = new Point(22, 108), Size = new Size(616, 294), BackColor = Surface };
        StyleCard(pageWelcome);
        var welcomeTitle = new Label
        {
            Text = "Bilgisayarınıza Kurumsal Antivirüs Koruması Kurulmaya Hazır",
            Font = new Font("Segoe UI", 12f, FontStyle.Bold),
            ForeColor = Ink,
            Location = new Point(20, 16),
            Size = new Size(575, 26)
        };

        string infoText;
        // With an embedded overlay config the badge names the organisation in green and the server
        // box is read-only; otherwise the box is editable under a plain blue heading.
        if (cfg.FromOverlay)
        {
            infoText = "✓ Kuruma Özel Yapılandırma ve mTLS Sertifikası Gömülü (" + cfg.OrgName + ")";
        }
        else
        {
            infoText = "Yönetim Sunucusu Bağlantı Bilgileri";
        }

        var infoLabel = new Label
        {
            Text = infoText,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            ForeColor = cfg.FromOverlay ? Safe : Primary,
            BackColor = cfg.FromOverlay ? SafeSoft : SurfaceSoft,
            Location = new Point(20, 48),
            AutoSize = true,
            Padding = new Padding(8, 4, 8, 4)
        };

        var urlLabel = new Label
        {
            Text = "Yönetim Sunucusu Adresi (Ajan mTLS Kanalı):",
            Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            ForeColor = InkMuted,
            Location = new Point(20, 84),
            Size = new Size(340, 20)
        };
        // Pre-filled from cfg; OnPrimaryClick reads it back even when it is read-only, which
        // leaves the same address after trimming.
        txtServer = new TextBox
        {
            Text = cfg.ServerUrl,
            Font = new Font("Consolas", 10f, FontStyle.Regular),
            Location = new Point(20, 106),
            Size = new Size(574, 27),
            ReadOnly = cfg.FromOverlay
        };

        var pathLabel = new Label
        {
            Text = "Kurulum Dizini:  C:\\Program Files\\SynoRa",
            Font = new Font("Segoe UI", 9f, FontStyle.Regular),
            ForeColor = InkMuted,
            Location = new Point(20, 140),
            Size = new Size(574, 20)
        };

        // Features list
        CheckBox chkRt = MakeFeatureCheck("Gerçek Zamanlı Antivirüs Motoru, Karantina ve Tamper (Durdurma) Koruması", 170);
        // Rows are 32 px apart (170, 202, 234) and 24 px tall, leaving 8 px gaps; the last row
        // ends at 258, inside the 294 px card.
        CheckBox chkDef = MakeFeatureCheck("Windows Defender Otomatik Devralma ve Ağ / Layer-2 Güvenlik Kalkanı", 202);
        CheckBox chkTray = MakeFeatureCheck("Masaüstü Kısayolu ve Sistem Tepsisi (Tray) Koruma Aracı", 234);

        pageWelcome.Controls.Add(welcomeTitle);
        pageWelcome.Controls.Add(infoLabel);
        pageWelcome.Controls.Add(urlLabel);
        pageWelcome.Controls.Add(txtServer);
        pageWelcome.Controls.Add(pathLabel);
        pageWelcome.Controls.Add(chkRt);
        pageWelcome.Controls.Add(chkDef);
        pageWelcome.Controls.Add(chkTray);

        // ---- Page 2: Progress ----
        pageProgress = new Panel { Location = new Point(22, 108), Size = new Size(616, 294), BackColor = Surface, Visible = false };
        StyleCard(pageProgress);
        
        var progHeading = new Label
        {
            Text = "SynoRa Antivirüs Kuruluyor...",
            Font = new Font("Segoe UI", 12f, FontStyle.Bold),
            ForeColor = Ink,
            Location = new Point(20, 18),
            Size = new Size(575, 26)
        };

        lblStep = new Label
        {
            Text = "Kurulum başlatılıyor...",
            Font = new Font("Segoe UI", 9.25f, FontStyle.Regular),
            ForeColor = InkMuted,
            Location = new Point(20, 48),
            Size = new Size(575, 22)
        };

        // Starts at 5 so the bar is not empty before the first progress callback arrives.
        progressBar = new ProgressBar
        {
            Location = new Point(20, 76),
            Size = new Size(575, 22),
            Minimum = 0,
            Maximum = 100,
            Value = 5,
            Style = ProgressBarStyle.Continuous
        };

        txtLog = new TextBox
        {
            Location = new Point(20, 112),
            Size = new Size(575, 162),
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BackColor = Ink,
            ForeColor = ColorTranslator.FromHtml("#DCE9FF"),
            Font = new Font("Consolas", 8.75f),
            BorderStyle = BorderStyle.FixedSingle
        };

        pageProgress.Controls.Add(progHeading);
        pageProgress.Controls.Add(lblStep);
        pageProgress.Controls.Add(progressBar);
        pageProgress.Controls.Add(txtLog);

        // ---- Page 3: Done ----
        pageDone = new Panel { Location = new Point(22, 108), Size = new Size(616, 294), BackColor = Surface, Visible = false };
        StyleCard(pageDone);

        var doneBadge = new Panel { Location = new Point(20, 20), Size = new Size(575, 68), BackColor = SafeSoft };
        var doneTitle = new Label
        {
            Text = "✓  SynoRa Antivirüs Başarıyla Kuruldu!",
            Font = new Font("Segoe UI", 12.5f, FontStyle.Bold),
            ForeColor = Safe,
            Location = new Point(16, 12),
            Size = new Size(540, 26)
        };
        var doneSub = new Label
        {
            Text = "Gerçek zamanlı uç nokta koruması ve yönetim sunucusu bağlantısı şu anda aktif.",
            Font = new Font("Segoe UI", 9.25f, FontStyle.Regular),
            ForeColor = Ink,
            Location = new Point(18, 39),
            Size = new Size(540, 22)
        };
        doneBadge.Controls.Add(doneTitle);
        doneBadge.Controls.Add(doneSub);

        // Text is left empty here and filled by the VisibleChanged handler below.
        var doneDetails = new Label
        {
            Font = new Font("Segoe UI", 9.5f, FontStyle.Regular),
            ForeColor = InkMuted,
            Location = new Point(24, 104),
            Size = new Size(565, 96)
        };
        // Filled when the page is shown, since OnPrimaryClick may replace cfg.ServerUrl before that.
        pageDone.VisibleChanged += (s, e) => doneDetails.Text =
                   "• Servis Durumu:  SynoRaAgent (SYSTEM olarak çalışıyor)\r\n" +
                   "• Yönetim Merkezi:  " + cfg.ServerUrl + "\r\n" +
                   "• Windows Defender Devralma ve Tamper Koruması:  Etkin\r\n" +
                   "• USB / IoT Cihaz Denetimi ve Karantina Kalkanı:  Etkin";

        chkOpenUi = new CheckBox
        {
            Text = "Sihirbaz kapandığında SynoRa Antivirüs arayüzünü aç",
            Checked = true,
            Font = new Font("Segoe UI", 9.75f, FontStyle.Bold),
            ForeColor = Ink,
            Location = new Point(24, 220),
            Size = new Size(560, 28)
        };

        pageDone.Controls.Add(doneBadge);
        pageDone.Controls.Add(doneDetails);
        pageDone.Controls.Add(chkOpenUi);

        // Pages sit at y 108, below the 92 px header, and end at 402, above the footer that starts
        // at 480 − 64 = 416. The header and footer dock to opposite edges, so their add order does
        // not change the layout.
        Controls.Add(pageWelcome);
        Controls.Add(pageProgress);
        Controls.Add(pageDone);
        Controls.Add(footer);
        Controls.Add(header);
    }

    // Salt okunur, işaretli özellik listesi öğesi
    private CheckBox MakeFeatureCheck(string text, int y)
    {
        // AutoCheck false means clicks never toggle the box, so each feature always shows as
        // ticked.
        return new CheckBox
        {
            Text = text,
            Checked = true,
            AutoCheck = false,
            Font = new Font("Segoe UI", 9.25f, FontStyle.Regular),
            ForeColor = Ink,
            Location = new Point(22, y),
            Size = new Size(570, 24)
        };
    }

    // Kart çerçevesi
    private static void StyleCard(Panel p)
    {
        // Width−1 and Height−1 are used because a 1 px pen rectangle covers one pixel more than
        // its size; without them the right and bottom edges would fall outside the panel.
        p.Paint += (s, e) =>
        {
            using (Pen pen = new Pen(BorderCol, 1f))
                e.Graphics.DrawRectangle(pen, 0, 0, p.Width - 1, p.Height - 1);
        };
    }

    /// <summary>
    /// Serves as both "start install" and "finish", depending on finishedOk. After a failed run it
    /// serves as "retry": the same path reads the server box again and starts a new worker, and the
    /// log keeps the earlier attempt's lines.
    /// </summary>
    private void OnPrimaryClick(object? sender, EventArgs e)
    {
        // Guards against a second worker being started while one is already running.
        if (installing) return;

        if (finishedOk)
        {
            // The checkbox is read before the form is hidden so the choice is captured first.
            bool openUi = chkOpenUi.Checked;
            ExitCode = 0;
            // Hiding the form and pumping pending messages makes the wizard disappear before the
            // launched programs start; Close then succeeds because installing is false.
            ShowInTaskbar = false;
            Hide();
            Application.DoEvents();
            if (openUi)
                TryLaunchInstalledUi();
            Close();
            return;
        }

        string server = (txtServer.Text ?? string.Empty).Trim();
        if (!string.IsNullOrEmpty(server))
            cfg.ServerUrl = server;

        // The UI is locked and switched to the progress page before the thread starts, so no click
        // can reach the welcome page during the install.
        installing = true;
        btnAction.Enabled = false;
        btnAction.Text = "Kuruluyor...";
        btnCancel.Enabled = false;
        pageWelcome.Visible = false;
        pageProgress.Visible = true;

        var worker = new Thread(() =>
        {
            string err;
            // The progress callback may be called on the worker thread, so every control update
            // inside it goes through SafeUi.
            int rc = InstallerRunner.RunInstall(cfg, extraArgs, false,
                (pct, msg) => SafeUi(() =>
                {
                    // ProgressBar.Value throws outside Minimum..Maximum, so a value such as −1 is
                    // ignored here and only the message is applied.
                    if (pct >= 0 && pct <= 100)
                        progressBar.Value = pct;

                    if (!string.IsNullOrEmpty(msg))
                    {
                        lblStep.Text = msg;
                        // Each message is also logged with a local time stamp, for example
                        // "[14:03:07] message".
                        txtLog.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + msg + "\r\n");
                    }
                }), out err);

            // Posted after RunInstall returns; installing is cleared on the UI thread, which is
            // what lets the buttons and closing work again.
            SafeUi(() =>
            {
                installing = false;
                if (rc == 0)
                {
                    finishedOk = true;
                    // Set here as well as on finish, so closing with the title-bar button after
                    // success also reports 0.
                    ExitCode = 0;
                    pageProgress.Visible = false;
                    pageDone.Visible = true;
                    // Only the finish button remains on the done page; its text says finish and
                    // open, but opening still depends on chkOpenUi.
                    btnCancel.Visible = false;
                    btnAction.Enabled = true;
                    btnAction.BackColor = Safe;
                    btnAction.Text = "Tamamla ve Aç";
                }
                else
                {
                    // A non-zero return code becomes the process exit code as is, and the error
                    // text is logged only when it is non-empty.
                    ExitCode = rc;
                    lblStep.Text = "Kurulum sırasında hata oluştu.";
                    lblStep.ForeColor = Crit;
                    if (!string.IsNullOrEmpty(err))
                        txtLog.AppendText("\r\n[HATA] " + err + "\r\n");
                    // On failure the wizard stays on the progress page; Cancel becomes a close
                    // button and the primary button starts another attempt.
                    btnCancel.Enabled = true;
                    btnCancel.Text = "Kapat";
                    btnAction.Enabled = true;
                    btnAction.Text = "Tekrar Dene";
                }
            });
        });
        // A background thread does not keep the process alive after the message loop ends.
        worker.IsBackground = true;
        worker.Start();
    }

    /// <summary>
    /// Runs an action on the UI thread. Calls from another thread are posted with BeginInvoke and
    /// not waited for, so the worker keeps going.
    /// </summary>
    private void SafeUi(Action a)
    {
        // Updates arriving after the form is disposed are dropped.
        if (IsDisposed) return;
        if (InvokeRequired)
        {
            // Any exception from BeginInvoke, such as when the window handle is already gone, is
            // swallowed so the worker thread does not fail.
            try { BeginInvoke(a); } catch { }
        }
        else
        {
            // Already on the UI thread (InvokeRequired false), so the action runs immediately.
            a();
        }
    }

    /// <summary>
    /// Starts the tray tool and the main UI from the Program Files "SynoRa" folder. Each is skipped
    /// if its executable is missing. Any exception is swallowed, so a failed launch never changes
    /// ExitCode.
    /// </summary>
    private static void TryLaunchInstalledUi()
    {
        try
        {
            string installDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "SynoRa");
            string uiExe = Path.Combine(installDir, "shs-edr.exe");
            string trayExe = Path.Combine(installDir, "shs-tray.exe");

            // The tray tool is started only when no process named "shs-tray" is running, which
            // avoids a second instance; it is started hidden without the shell.
            if (File.Exists(trayExe) && Process.GetProcessesByName("shs-tray").Length == 0)
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = trayExe,
                    WorkingDirectory = installDir,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                });
            }

            if (File.Exists(uiExe))
            {
                // The main UI is started through the shell, unlike the tray tool.
                Process.Start(new ProcessStartInfo
                {
                    FileName = uiExe,
                    WorkingDirectory = installDir,
                    UseShellExecute = true
                });
            }
        }
        catch { }
    }

    /// <summary>
    /// Refuses every close request while installing, including Alt+F4 and the title-bar button. The
    /// base call, and with it any FormClosing handlers, is skipped in that case.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (installing)
        {
            e.Cancel = true;
            return;
        }
        base.OnFormClosing(e);
    }
}
