/*
 * Exercises licence handling with a key pair made for these tests. Sign writes a JSON payload and
 * its RSA SHA-256 signature as two Base64 parts joined by a dot, and Manager builds a
 * LicenseManager over the public half, a temporary folder, an injectable machine id, an optional
 * transport and the _now clock. Tests set _now to move time and write licence files straight into
 * the folder that the manager reads. Dispose removes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Obbeto.Civil.Licensing;
using PrilaRel.Shared.Licensing;
using Xunit;

namespace Obbeto.Tests;

public sealed class LicensingTests : IDisposable
{
    // The tests' own issuer: licences signed here verify only with the managers built below.
    static readonly RSACryptoServiceProvider Issuer = new RSACryptoServiceProvider(2048);
    static readonly DateTime Start = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// A machine id is composed from four named parts. The Import test shows that a licence still
    /// matches when one part differs, but not when three parts differ.
    /// </summary>
    static readonly string Here = Machine("U1", "B1", "D1", "W1");

    readonly string _dir = Path.Combine(Path.GetTempPath(), "obbeto-lic-" + Guid.NewGuid().ToString("N"));
    DateTime _now = Start;

    public void Dispose()
    {
        if (Directory.Exists(_dir))
            Directory.Delete(_dir, true);
    }

    static string Machine(string u, string b, string d, string w) =>
        MachineId.Compose(new Dictionary<string, string> { ["u"] = u, ["b"] = b, ["d"] = d, ["w"] = w });

    LicenseManager Manager(ILicenseTransport transport = null, Func<string> machine = null) =>
        new LicenseManager("obbeto", Issuer.ExportCspBlob(false), "1.0.0", _dir, machine ?? (() => Here), transport, () => _now);

    static string Sign(LicenseKind kind, DateTime issued, string product = "obbeto", string machine = null, string keyHint = "0A34F")
    {
        // The date is written in the DataContract JSON form of milliseconds since 1970, and
        // KeyHint is the tail that the status message shows.
        var payload = Encoding.UTF8.GetBytes(string.Format(
            "{{\"Format\":1,\"Id\":\"1\",\"Product\":\"{0}\",\"Kind\":{1},\"Machine\":\"{2}\",\"IssuedUtc\":\"\\/Date({3})\\/\",\"KeyHint\":\"{4}\"}}",
            product, (int)kind, machine ?? Here, (long)(issued - new DateTime(1970, 1, 1)).TotalMilliseconds, keyHint));
        var signature = Issuer.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return Convert.ToBase64String(payload) + "." + Convert.ToBase64String(signature);
    }

    void SaveLicense(string text)
    {
        Directory.CreateDirectory(_dir);
        File.WriteAllText(Path.Combine(_dir, "obbeto.lic"), text);
    }

    [Fact]
    public void StatusWithoutFileIsNotActivatedAndDamagedOrTamperedFileIsInvalid()
    {
        var m = Manager();
        Assert.Equal(LicenseState.NotActivated, m.GetStatus().State);

        SaveLicense("не лицензия");
        Assert.Equal(LicenseState.Invalid, m.GetStatus().State);

        // A trial's signature under a full licence's payload: the payload must not be trusted.
        var trial = Sign(LicenseKind.Trial, Start).Split('.');
        // Pairs a full licence's payload with the signature made for a trial payload. The
        // signature does not match the payload, so the file reads as damaged.
        SaveLicense(Sign(LicenseKind.Full, Start).Split('.')[0] + "." + trial[1]);
        var st = m.GetStatus();
        Assert.Equal(LicenseState.Invalid, st.State);
        Assert.Equal("Файл лицензии повреждён", st.Message);
        Assert.False(st.CanUse);
    }

    [Fact]
    public async Task MalformedKeyOrUnknownMachineIsRefusedBeforeAnyRequest()
    {
        // No transport: reaching the network would throw NullReferenceException, not LicenseException.
        var m = Manager();
        // A key with four groups, and one with a character outside the key alphabet, are both
        // refused before any transport is used.
        var e = await Assert.ThrowsAsync<LicenseException>(() => m.ActivateAsync("ABCDE-FGHIJ-KLMNO-PQRST"));
        Assert.StartsWith("Ключ введён с ошибкой", e.Message);
        Assert.Throws<LicenseException>(() => m.CreateOfflineRequest("ABCDE-FGHIJ-KLMNO-PQRST-UVWX!"));

        // Compose returns null when the parts are blank, a firmware placeholder or null. Trial
        // then fails with the hardware message instead of sending a request.
        var none = MachineId.Compose(new Dictionary<string, string> { ["u"] = " ", ["b"] = "To be filled by O.E.M.", ["d"] = null });
        Assert.Null(none);
        e = await Assert.ThrowsAsync<LicenseException>(() => Manager(machine: () => none).StartTrialAsync());
        Assert.StartsWith("Не удалось определить оборудование", e.Message);
    }

    [Fact]
    public async Task StandInServerRefusalReachesCallerAsDescribedText()
    {
        // Binding to port 0 lets the OS pick a free port. The listener is stopped so that the
        // local licence server can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var server = LicenseServer.Program.Start(port);
        try
        {
            var m = Manager(new HttpLicenseTransport("http://127.0.0.1:" + port));
            var e = await Assert.ThrowsAsync<LicenseException>(() => m.StartTrialAsync());
            // Server refusal codes reach the caller as the text LicenseErrors.Describe gives them.
            Assert.Equal(LicenseErrors.Describe("trial_unavailable", null), e.Message);
            e = await Assert.ThrowsAsync<LicenseException>(() => m.ActivateAsync("abcde-fghij-klmno-pqrst-uvw12"));
            Assert.StartsWith("Ключ не найден", e.Message);
            // A failed activation leaves no licence file behind.
            Assert.Equal(LicenseState.NotActivated, m.GetStatus().State);
        }
        finally
        {
            server.Close();
        }
    }

    [Fact]
    public void OfflineRequestCarriesNormalizedKeyAndMachine()
    {
        // The key is trimmed and upper-cased, and its inner space becomes a dash, giving
        // ABCDE-FGHIJ-KLMNO-PQRST-UVW12.
        var text = Manager().CreateOfflineRequest(" abcde fghij-klmno-pqrst-uvw12 ");
        using var ms = new MemoryStream(Encoding.UTF8.GetBytes(text));
        var req = (ActivationRequest)new DataContractJsonSerializer(typeof(ActivationRequest)).ReadObject(ms);
        Assert.Equal(("obbeto", "ABCDE-FGHIJ-KLMNO-PQRST-UVW12", Here, "1.0.0"), (req.Product, req.Key, req.Machine, req.ClientVersion));
    }

    [Fact]
    public void ImportRefusesDamagedFileAndForeignLicencesAndKeepsFullOverTrial()
    {
        var m = Manager();
        Assert.StartsWith("Это не файл лицензии", Assert.Throws<LicenseException>(() => m.Import("{}")).Message);
        var other = Assert.Throws<LicenseException>(() => m.Import(Sign(LicenseKind.Full, Start, product: "other")));
        Assert.Equal("Лицензия выдана для другого продукта.", other.Message);
        other = Assert.Throws<LicenseException>(() => m.Import(Sign(LicenseKind.Full, Start, machine: Machine("U2", "B2", "D2", "W1"))));
        Assert.Equal("Лицензия выдана для другого компьютера.", other.Message);
        Assert.Equal(LicenseState.NotActivated, m.GetStatus().State);

        // A changed disk alone still reads as this computer.
        var full = m.Import(Sign(LicenseKind.Full, Start, machine: Machine("U1", "B1", "D9", "W1")));
        Assert.Equal((LicenseState.Licensed, "0A34F", "Лицензия активирована (ключ …0A34F)"), (full.State, full.KeyHint, full.Message));
        // Importing a trial after a full licence leaves the full licence in place.
        Assert.Equal(LicenseState.Licensed, m.Import(Sign(LicenseKind.Trial, Start)).State);
        Assert.Equal(LicenseState.Licensed, m.GetStatus().State);
    }

    [Fact]
    public void TrialEndsAfterThreeDaysOrWhenClockIsRolledBackPastTolerance()
    {
        var m = Manager();
        SaveLicense(Sign(LicenseKind.Trial, Start));
        // The trial lasts three days from issue. At 2 d 1 h after issue, 23 h remain.
        _now = Start.AddDays(2).AddHours(1);
        var st = m.GetStatus();
        Assert.Equal((LicenseState.Trial, Start.AddDays(3), "Пробный период: осталось 23 ч"), (st.State, st.TrialEndsUtc, st.Message));

        // Set against the first reading at 2 d 1 h, moving the clock 1.9 h back still reads as
        // trial, and moving it 2.1 h back ends the trial.
        _now = Start.AddDays(2).AddHours(-0.9);
        Assert.Equal(LicenseState.Trial, m.GetStatus().State);
        _now = Start.AddDays(2).AddHours(-1.1);
        Assert.Equal(LicenseState.TrialExpired, m.GetStatus().State);

        _now = Start.AddDays(3);
        Assert.Equal(LicenseState.TrialExpired, m.GetStatus().State);
    }

    [Theory]
    [InlineData(nameof(LicenseState.NotActivated), "Плагин не активирован. Начните пробный период")]
    [InlineData(nameof(LicenseState.TrialExpired), "Пробный период закончился. Построенные картограммы остаются")]
    [InlineData(nameof(LicenseState.Invalid), "Лицензия выдана для другого компьютера. Введите ключ в палитре «Картограмма» (команда KG).")]
    public void DenyReasonTellsWhatToDo(string state, string expected)
    {
        // Only the state varies. The message is read only in the Invalid case, where it opens the
        // reason before the hint about entering a key.
        var st = new LicenseStatus { State = (LicenseState)Enum.Parse(typeof(LicenseState), state), Message = "Лицензия выдана для другого компьютера" };
        Assert.False(st.CanUse);
        Assert.StartsWith(expected, LicenseService.DenyReason(st));
    }
}
