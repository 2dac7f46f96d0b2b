using System;
using System.IO;
using System.Text;
using Xunit;

public sealed class EmbeddedDeployConfigTests
{
    internal static string BuiltExe => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "shs-setup.exe");

    // A copy of the built exe with an organisation's lines appended, as the README makes one.
    internal static string WithOverlay(string dir, byte[] cert)
    {
        string exe = Path.Combine(dir, "acme-setup.exe");
        byte[] overlay = Encoding.UTF8.GetBytes(
            "org=Acme A.Ş.\nserver=https://mgmt.acme.test:8443\ncert=" + Convert.ToBase64String(cert) + "\n");
        using (var output = File.Create(exe))
        {
            byte[] image = File.ReadAllBytes(BuiltExe);
            output.Write(image, 0, image.Length);
            output.Write(overlay, 0, overlay.Length);
        }
        return exe;
    }

    [Fact]
    public void AppendedLinesAreRead()
    {
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        try
        {
            byte[] cert = { 0x30, 0x82, 0x01, 0x0A, 0xFF, 0x00, 0x7F };
            var cfg = EmbeddedDeployConfig.Load(WithOverlay(dir, cert));
            Assert.True(cfg.FromOverlay);
            Assert.Equal("Acme A.Ş.", cfg.OrgName);
            Assert.Equal("https://mgmt.acme.test:8443", cfg.ServerUrl);
            Assert.Equal(cert, cfg.ClientCertificate);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void PlainExeHasNoConfiguration()
    {
        var cfg = EmbeddedDeployConfig.Load(BuiltExe);
        Assert.False(cfg.FromOverlay);
        Assert.Equal("", cfg.ServerUrl);
        Assert.Null(cfg.ClientCertificate);
    }
}
