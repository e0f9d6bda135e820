/*
 * Runs the licence and update services as a separate dotnet process, once for the test class, and
 * drives the program's real UpdateService and LicenceManager against it. The StandInServices
 * constructor writes a random installer for the server to offer, starts the server, waits for it
 * to write its service configuration, trusts its certificate with cert-sync under a temporary
 * home, and only then loads the configuration the tests share. HOME and XDG_CONFIG_HOME stay
 * pointed at that home until Dispose kills the server and restores them. Tests that change the
 * served installer write the original back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

/// <summary>
/// The stand-in licence API and update feed (stubs/services), built on first use and started once for the class in a
/// temporary folder; its certificate is trusted through cert-sync in a temporary HOME, which is given back at the end.
/// </summary>
public sealed class StandInServices : IDisposable
{
    /// <summary>
    /// A GUID makes this folder unique per fixture. The server is given it as --out, and the
    /// constructor then reads the configuration file and localhost.crt from it.
    /// </summary>
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "obtavo-services-" + Guid.NewGuid().ToString("N"));
    internal readonly ServiceConfiguration Configuration;
    readonly Process server;
    /// <summary>
    /// Field initialisers run before the constructor body, so these are the values from before the
    /// fixture changed them. Dispose puts them back, and a null here unsets the variable again.
    /// </summary>
    readonly string[] saved = { Environment.GetEnvironmentVariable("HOME"), Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") };

    public StandInServices()
    {
        string stubs = TestSupport.Stubs(), home = Path.Combine(Folder, "home");
        Directory.CreateDirectory(home);
        byte[] installer = new byte[4096];
        // Random content makes the installer, and so its hash, differ on each run. The first two
        // bytes are set to M and Z.
        new Random().NextBytes(installer); installer[0] = (byte)'M'; installer[1] = (byte)'Z';
        File.WriteAllBytes(Installer, installer);
        string program = Path.Combine(stubs, "services", "bin", "Debug", "net10.0", "services.dll");
        // The server project is built only when its output is missing. WaitForExit keeps the start
        // below from racing the build.
        if (!File.Exists(program)) Process.Start("dotnet", "build \"" + Path.Combine(stubs, "services") + "\"").WaitForExit();
        server = Process.Start(new ProcessStartInfo("dotnet", "\"" + program + "\" --installer \"" + Installer + "\" --out \"" + Folder + "\"") { UseShellExecute = false });
        string services = Path.Combine(Folder, "ObtaVo.services.xml");
        // The configuration file appearing is taken as the server being ready. The poll gives up
        // after 300 × 100 ms, which is 30 s, and construction goes on either way.
        for (int i = 0; i < 300 && !File.Exists(services); i++) Thread.Sleep(100);
        // These are set for the whole test process, not only for cert-sync, so the certificate
        // store under the temporary home stays in effect for the program's own calls during the
        // tests.
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
        var trust = new ProcessStartInfo("cert-sync", "--quiet --user \"" + Path.Combine(Folder, "localhost.crt") + "\"") { UseShellExecute = false };
        trust.EnvironmentVariables["HOME"] = home; trust.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, ".config");
        Process.Start(trust).WaitForExit();
        // The configuration is loaded last, after the certificate is trusted.
        Configuration = ServiceConfiguration.Load(services);
    }

    public string Installer { get { return Path.Combine(Folder, "ObtaVoSetup.exe"); } }

    public void Dispose()
    {
        // WaitForExit makes sure the server is gone before the environment is restored.
        server.Kill(); server.WaitForExit();
        Environment.SetEnvironmentVariable("HOME", saved[0]); Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", saved[1]);
    }
}

/// <summary>Activation and updates through the program's own licence and update code against the stand-in servers.</summary>
public class OnlineServicesTests : IClassFixture<StandInServices>
{
    readonly StandInServices services;
    readonly string updates;
    public OnlineServicesTests(StandInServices services)
    {
        this.services = services;
        updates = Path.Combine(TestSupport.DataRoot(), "updates");
        // Each test fails here first if the configuration the server wrote carries a warning.
        Assert.Equal("", services.Configuration.Warning);
    }

    [Fact]
    public void ACheckedUpdateDownloadsVerifiesAndIsStagedForTheNextStart()
    {
        var service = new UpdateService(services.Configuration, updates);
        Assert.StartsWith("Update available · ", service.Check("beta"));
        var progress = new List<int>();
        // Check above filled Offer. Download reports percentages through the callback, and the
        // last one must be 100.
        service.Download(service.Offer, progress.Add);
        Assert.Equal(100, progress[progress.Count - 1]);
        Assert.Equal(File.ReadAllBytes(services.Installer), File.ReadAllBytes(service.StagedFile));
        Assert.Equal("Update ready · restart to install " + service.Offer.Version, service.State);

        // A fresh instance knows of the staged file only through what the first one left in the
        // updates folder.
        var next = new UpdateService(services.Configuration, updates);
        next.RestoreReady("beta");
        Assert.Equal(service.State, next.State);
        Assert.Equal(service.StagedFile, next.Ready("beta"));
    }

    [Fact]
    public void AnInstallerThatNoLongerMatchesItsOfferOrAnOfferUnderAnotherKeyIsRefused()
    {
        // The installer changes on the server after the offer was signed: one byte, then ten bytes more.
        byte[] original = File.ReadAllBytes(services.Installer);
        // Changed flips byte 100 and keeps the length, while Longer keeps every byte and appends
        // ten zeros. Check runs first, so the offer describes the original file.
        foreach (byte[] changed in new[] { Changed(original), Longer(original) })
        {
            var service = new UpdateService(services.Configuration, updates);
            service.Check("beta");
            File.WriteAllBytes(services.Installer, changed);
            Assert.Throws<InvalidDataException>(() => service.Download(service.Offer, delegate { }));
            // The original is written back before the state checks, so the next pass and later
            // tests are served it.
            File.WriteAllBytes(services.Installer, original);
            Assert.Equal("Update download failed; installed files were not changed", service.State);
            Assert.Empty(Directory.GetFiles(updates));
        }

        // This uses the same feed but a newly made public key, which the feed's signature cannot
        // match. The check reports the service as unavailable and keeps no offer.
        var stranger = new ServiceConfiguration { UpdateUrl = services.Configuration.UpdateUrl, UpdatePublicKey = new RSACryptoServiceProvider(2048).ToXmlString(false) };
        var refused = new UpdateService(stranger, updates);
        Assert.Equal("Update check unavailable; ObtaVo can still be used", refused.Check("beta"));
        Assert.Null(refused.Offer);
    }

    static byte[] Changed(byte[] bytes) { byte[] copy = (byte[])bytes.Clone(); copy[100] ^= 0xFF; return copy; }
    static byte[] Longer(byte[] bytes) { byte[] copy = new byte[bytes.Length + 10]; bytes.CopyTo(copy, 0); return copy; }

    [Fact]
    public void ActivationWithAMadeUpKeyIsRefusedByTheServerAndThePreviewPolicyStays()
    {
        // This uses the real HTTP provider, the file-backed cache and this machine's device
        // identity.
        var manager = new LicenceManager(services.Configuration, new ProtectedLicenceStore(AppPaths.In("licence-cache.bin")), new HttpLicenceProvider(services.Configuration), DeviceIdentity.Get());
        Assert.Equal("Invalid licence key or activation.", manager.Activate("scout@example.invalid", "MADE-UP-KEY-0000", DateTime.UtcNow));
        Assert.Null(manager.Grant);
        Assert.False(File.Exists(AppPaths.In("licence-cache.bin")));
        Assert.StartsWith("Public beta preview", manager.Policy);
        Assert.True(manager.Allows("squad"));
    }
}
