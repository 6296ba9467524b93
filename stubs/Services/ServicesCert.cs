// Stand-in for the services' public TLS certificates. A certificate authority is made once in a
// fixed folder (/var/lib/fenreren-stubs: ca.pfx with its key, ca.crt) and added to this machine's
// system store (/usr/local/share/ca-certificates + update-ca-certificates, as root: .ci/run, the start
// script and every start do it when it is missing). Each start makes a server certificate for
// 127.0.0.1 and localhost signed by it, so the clients check it as usual; nothing in them is loosened.
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace FenreRen.Stubs.Services;

public static class ServicesCert
{
    public const string Dir = "/var/lib/fenreren-stubs";
    const string SystemCopy = "/usr/local/share/ca-certificates/fenreren-stubs.crt";
    static string CaPfx => Path.Combine(Dir, "ca.pfx");
    public static string CaCrt => Path.Combine(Dir, "ca.crt");

    /// <summary>Makes the authority when missing and adds it to the system store when it is not there.</summary>
    public static void Trust()
    {
        using var gate = Lock();
        if (!File.Exists(CaPfx))
        {
            using var key = RSA.Create(2048);
            var req = new CertificateRequest("CN=FenreRen stand-in CA", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
            using var ca = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(20));
            File.WriteAllBytes(CaPfx + ".tmp", ca.Export(X509ContentType.Pfx));
            File.SetUnixFileMode(CaPfx + ".tmp", UnixFileMode.UserRead | UnixFileMode.UserWrite); // the key stays root's
            File.WriteAllText(CaCrt, ca.ExportCertificatePem() + "\n");
            File.Move(CaPfx + ".tmp", CaPfx);
        }
        string pem = File.ReadAllText(CaCrt);
        if (File.Exists(SystemCopy) && File.ReadAllText(SystemCopy) == pem && File.Exists("/etc/ssl/certs/fenreren-stubs.pem")) return;
        Directory.CreateDirectory(Path.GetDirectoryName(SystemCopy));
        File.WriteAllText(SystemCopy, pem);
        using var p = Process.Start(new ProcessStartInfo("update-ca-certificates") { RedirectStandardOutput = true, RedirectStandardError = true });
        p.StandardOutput.ReadToEnd();
        p.WaitForExit();
    }

    /// <summary>A fresh server certificate for 127.0.0.1/localhost, signed by the authority.</summary>
    public static X509Certificate2 MakeServerCert()
    {
        using var ca = X509CertificateLoader.LoadPkcs12FromFile(CaPfx, null);
        using var key = RSA.Create(2048);
        var req = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddIpAddress(IPAddress.Loopback);
        san.AddDnsName("localhost");
        req.CertificateExtensions.Add(san.Build());
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        req.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
        var serial = RandomNumberGenerator.GetBytes(12);
        serial[0] &= 0x7F;
        using var signed = req.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30), serial);
        using var withKey = signed.CopyWithPrivateKey(key);
        return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pfx), null);
    }

    // Several test runs on this machine may start at once: one makes the authority, the others wait.
    static FileStream Lock()
    {
        Directory.CreateDirectory(Dir);
        for (int i = 0; ; i++)
        {
            try { return new FileStream(Path.Combine(Dir, "lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (i < 600) { Thread.Sleep(100); }
        }
    }
}
