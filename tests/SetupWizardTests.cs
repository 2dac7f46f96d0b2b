using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The installer stand-in works in the current directory, so each test runs in a folder of its own.
public sealed class SetupWizardTests : IDisposable
{
    private readonly string oldDir = Directory.GetCurrentDirectory();
    private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    public SetupWizardTests()
    {
        Directory.CreateDirectory(dir);
        Directory.SetCurrentDirectory(dir);
    }

    public void Dispose()
    {
        Directory.SetCurrentDirectory(oldDir);
        Directory.Delete(dir, true);
    }

    private static SetupWizardForm ShowPlainWizard(params string[] extraArgs)
    {
        var form = new SetupWizardForm(EmbeddedDeployConfig.Load(EmbeddedDeployConfigTests.BuiltExe), new List<string>(extraArgs));
        form.Show();
        return form;
    }

    private static T? Find<T>(Control root, Func<T, bool> match) where T : Control
    {
        foreach (Control c in root.Controls)
        {
            if (c is T t && match(t))
                return t;
            T? found = Find(c, match);
            if (found != null)
                return found;
        }
        return null;
    }

    private static Button? ButtonWithText(Control root, string text) => Find<Button>(root, b => b.Text == text);

    private static void PumpUntil(Func<bool> reached)
    {
        var clock = Stopwatch.StartNew();
        while (!reached())
        {
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(30), "the wizard did not get there in time");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    [Fact]
    public void InstallsWithTypedAddressThenStartsInstalledPrograms()
    {
        var form = ShowPlainWizard("--lang=tr");
        Find<TextBox>(form, t => !t.Multiline)!.Text = "https://mgmt.example.test:8443";
        ButtonWithText(form, "Kurulumu Başlat  →")!.PerformClick();
        PumpUntil(() => ButtonWithText(form, "Tamamla ve Aç") != null);

        Assert.Equal(0, form.ExitCode);
        Assert.Contains("--server https://mgmt.example.test:8443 --lang=tr", Find<TextBox>(form, t => t.Multiline)!.Text);
        Assert.NotNull(Find<Label>(form, l => l.Text.Contains("Yönetim Merkezi:  https://mgmt.example.test:8443")));

        ButtonWithText(form, "Tamamla ve Aç")!.PerformClick();
        string started = Path.Combine("SynoRa", "started.log");
        PumpUntil(() => File.Exists(started) && File.ReadAllLines(started).Length == 2);
        Assert.True(form.IsDisposed);
        Assert.Equal(0, form.ExitCode);
        Assert.Contains("shs-edr.exe", File.ReadAllText(started));
        Assert.Contains("shs-tray.exe", File.ReadAllText(started));
    }

    [Fact]
    public void BlankAddressShowsInstallerErrorAndRetry()
    {
        using (var form = ShowPlainWizard())
        {
            ButtonWithText(form, "Kurulumu Başlat  →")!.PerformClick();
            PumpUntil(() => ButtonWithText(form, "Tekrar Dene") != null);

            Assert.Equal(3, form.ExitCode);
            Assert.Contains("[HATA] Yönetim sunucusu adresi verilmedi", Find<TextBox>(form, t => t.Multiline)!.Text);
        }
    }

    [Fact]
    public void CancelOnWelcomePageClosesWithOne()
    {
        var form = ShowPlainWizard();
        ButtonWithText(form, "İptal")!.PerformClick();
        Assert.True(form.IsDisposed);
        Assert.Equal(1, form.ExitCode);
    }

    [Fact]
    public void RunInstallHandsOverCertificateAndReportsProgress()
    {
        byte[] cert = { 0x30, 0x82, 0x01, 0x0A, 0xFF, 0x00, 0x7F };
        var cfg = EmbeddedDeployConfig.Load(EmbeddedDeployConfigTests.WithOverlay(dir, cert));
        var seen = new List<(int Percent, string Message)>();

        int rc = InstallerRunner.RunInstall(cfg, new List<string>(), false, (pct, msg) => seen.Add((pct, msg)), out string err);

        Assert.Equal(0, rc);
        Assert.Equal("", err);
        Assert.Equal(cert, File.ReadAllBytes(Path.Combine("SynoRa", "client.pfx")));
        string certFile = Regex.Match(seen[0].Message, @"--cert (\S+)").Groups[1].Value;
        Assert.NotEqual("", certFile);
        Assert.False(File.Exists(certFile));
        Assert.Contains((100, ""), seen);
        Assert.Contains(seen, s => s.Percent == -1 && s.Message.StartsWith("Yönetim sunucusu yazılıyor"));
    }

    [Fact]
    public void RunInstallReportsAnInstallerThatCannotStart()
    {
        string installer = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "shs-installer.exe");
        File.Move(installer, installer + ".away");
        try
        {
            int rc = InstallerRunner.RunInstall(new EmbeddedDeployConfig(), new List<string>(), false, (pct, msg) => { }, out string err);
            Assert.NotEqual(0, rc);
            Assert.NotEqual("", err);
        }
        finally
        {
            File.Move(installer + ".away", installer);
        }
    }
}
