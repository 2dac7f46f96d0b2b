using System;
using System.IO;
using System.Text;

/// <summary>Kuruma özel yapılandırma: setup exe'sinin sonuna eklenen org, server ve cert satırları.</summary>
internal sealed class EmbeddedDeployConfig
{
    public bool FromOverlay { get; private set; }
    public string OrgName { get; private set; } = string.Empty;
    public string ServerUrl { get; set; } = string.Empty;
    // The mTLS client certificate as a PKCS#12 (PFX) file, or null when none is embedded.
    public byte[]? ClientCertificate { get; private set; }

    /// <summary>
    /// Reads the overlay of the PE file at exePath: the bytes after its last section, as UTF-8
    /// key=value lines. An exe with nothing appended gives an empty configuration.
    /// </summary>
    public static EmbeddedDeployConfig Load(string exePath)
    {
        byte[] data = File.ReadAllBytes(exePath);
        var cfg = new EmbeddedDeployConfig();
        int end = ImageEnd(data);
        if (end >= data.Length)
            return cfg;

        cfg.FromOverlay = true;
        foreach (string line in Encoding.UTF8.GetString(data, end, data.Length - end).Split('\n'))
        {
            int eq = line.IndexOf('=');
            if (eq < 0) continue;
            string value = line.Substring(eq + 1).Trim();
            switch (line.Substring(0, eq).Trim())
            {
                case "org": cfg.OrgName = value; break;
                case "server": cfg.ServerUrl = value; break;
                case "cert": cfg.ClientCertificate = Convert.FromBase64String(value); break;
            }
        }
        return cfg;
    }

    // The end of the image: the largest PointerToRawData + SizeOfRawData in the section table.
    private static int ImageEnd(byte[] pe)
    {
        int coff = BitConverter.ToInt32(pe, 0x3C) + 4;
        int sections = BitConverter.ToUInt16(pe, coff + 2);
        int table = coff + 20 + BitConverter.ToUInt16(pe, coff + 16);
        int end = 0;
        for (int i = 0; i < sections; i++)
        {
            int entry = table + i * 40;
            end = Math.Max(end, BitConverter.ToInt32(pe, entry + 20) + BitConverter.ToInt32(pe, entry + 16));
        }
        return end;
    }
}
