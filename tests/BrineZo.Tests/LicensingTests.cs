/*
 * Exercises the licensing layer from the outside, mostly against stores that live only in fresh
 * temp directories. LicenseStore saves and loads StoreData for whatever fingerprint its delegate
 * returns, LicenseService turns the store into a Check result or writes through Activate, and
 * ActivationClient talks to a local server built to refuse every call. Only the online test
 * touches shared state: it points XDG_DATA_HOME at a temp folder for the whole process and
 * restores it in finally. The remaining tests call fingerprint matching, the offline request
 * codec, trial date limits, master-reset codes and mobile codes directly.
 */
using System.Text;
using BrineZo.Licensing;
using Xunit;

namespace BrineZo.Tests;

public class LicensingTests
{
    /// <summary>
    /// Three-part fingerprint that most stores here treat as the current computer; other
    /// fingerprints are made from it by changing one or two parts.
    /// </summary>
    private static readonly MachineFingerprint Here = new() { Mg = "machine-a", Vol = "1234ABCD", Mac = "00163E000001" };

    /// <summary>
    /// Each call creates a new, uniquely named folder under the system temp path, so stores from
    /// different tests never see each other's files.
    /// </summary>
    private static string TempDir() => Directory.CreateTempSubdirectory("lic").FullName;

    /// <summary>
    /// Builds store contents bound to the given fingerprint string, with both timestamps at the
    /// current time; Load still accepts this Sig text, while Activate refuses the same licence as
    /// Corrupt.
    /// </summary>
    private static StoreData Data(string fingerprint) => new()
    {
        License = new License { Format = 2, Serial = "941720831", Email = "a@b.in", Fingerprint = fingerprint, Sig = "made-up" },
        LastSeenUtc = DateTime.UtcNow, InstalledUtc = DateTime.UtcNow,
    };

    [Fact]
    public void No_stored_licence_is_reported_as_no_licence()
    {
        // A fresh folder holds no store files, which Check maps to NoLicense rather than Corrupt.
        var check = new LicenseService(new LicenseStore(TempDir(), () => Here)).Check();
        Assert.Equal(LicenseState.NoLicense, check.State);
        Assert.False(check.IsRunnable);
    }

    [Fact]
    public async Task Online_activation_against_the_stand_in_is_refused_and_stores_nothing()
    {
        // The old value is kept so the finally block can put it back even when an assertion fails;
        // while the test runs, the default licence directory resolves under the temp folder.
        var oldHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", TempDir());
        await using var server = LicenceServer.RefusingLicenceServer.Build(0);
        try
        {
            await server.StartAsync();
            Directory.CreateDirectory(LicenseStore.DefaultDirectory);
            // ActivationClient takes its base address from license-server.txt in the default
            // directory; the next assertion checks it read the server's first URL with any
            // trailing slash dropped.
            File.WriteAllText(Path.Combine(LicenseStore.DefaultDirectory, "license-server.txt"), server.Urls.First());

            var client = new ActivationClient();
            Assert.Equal(server.Urls.First().TrimEnd('/'), client.BaseUrl);
            var req = new ActivationRequest { Serial = "941720831", Email = "a@b.in", UnlockKey = "ABCDEFGH0",
                                              Fingerprint = Here.Canonical, ShortCode = Here.ShortCode };
            // Activate, Begin and Status each come back with the server's fixed refusal text
            // instead of throwing.
            var activated = await client.ActivateAsync(req);
            Assert.False(activated.Ok);
            Assert.Null(activated.ActivationCode);
            Assert.Equal(LicenceServer.RefusingLicenceServer.Refusal, activated.Message);
            Assert.Equal(LicenceServer.RefusingLicenceServer.Refusal, (await client.BeginAsync(req)).Message);
            var status = await client.StatusAsync(req);
            Assert.False(status.Ok);
            Assert.Equal(LicenceServer.RefusingLicenceServer.Refusal, status.Message);
            // A refused activation must leave no store in the default directory.
            Assert.False(LicenseStore.Default().Exists);
        }
        finally
        {
            await server.StopAsync();
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldHome);
        }
    }

    [Fact]
    public void Store_loads_only_on_the_computer_that_wrote_it_and_refuses_tampering()
    {
        var dir = TempDir();
        // Shares only the MAC with Here, so two of the three parts differ and it counts as another
        // computer.
        var other = new MachineFingerprint { Mg = "machine-b", Vol = "FFFF0000", Mac = "00163E000001" };
        new LicenseStore(dir, () => other).Save(Data(other.Canonical));
        var mine = new LicenseStore(dir, () => Here);
        Assert.True(mine.Exists);
        // Exists only sees that the files are there; Load rejects them and records Mismatched in
        // Problem.
        Assert.Null(mine.Load());
        Assert.Equal(StoreProblem.Mismatched, mine.Problem);
        // Check reports a mismatched store as Corrupt, not NoLicense.
        Assert.Equal(LicenseState.Corrupt, new LicenseService(mine).Check().State);

        // One changed part (a new network card) still loads.
        mine.Save(Data(Here.Canonical));
        // This depends on mine.Save having rewritten the store for Here; only the MAC differs now.
        var newCard = new LicenseStore(dir, () => new MachineFingerprint { Mg = Here.Mg, Vol = Here.Vol, Mac = "00163E0000FF" });
        Assert.NotNull(newCard.Load());

        // An older licence file put back behind the validity file.
        var older = Data(Here.Canonical);
        older.LastSeenUtc = DateTime.UtcNow.AddDays(-5);
        var lic = Path.Combine(dir, LicenseKeys.StoreFileName);
        // The good file text is kept so the next case can put it back.
        var current = File.ReadAllText(lic);
        // The JSON is written with camel-case names, the shape the store reads, so the earlier
        // LastSeenUtc is the only thing Load can object to.
        File.WriteAllText(lic, System.Text.Json.JsonSerializer.Serialize(older,
            new System.Text.Json.JsonSerializerOptions { PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase }));
        Assert.Null(mine.Load());
        Assert.Equal(StoreProblem.RolledBack, mine.Problem);

        // With the good licence file restored, deleting just the validity file leaves the pair
        // incomplete, which Load reports as HalfMissing.
        File.WriteAllText(lic, current);
        File.Delete(Path.Combine(dir, LicenseKeys.ValidityFileName));
        Assert.Null(mine.Load());
        Assert.Equal(StoreProblem.HalfMissing, mine.Problem);
    }

    [Fact]
    public void A_store_with_nulls_in_its_licence_is_refused_as_corrupt_not_thrown()
    {
        var dir = TempDir();
        var store = new LicenseStore(dir, () => Here);
        store.Save(Data(Here.Canonical));
        // Only the licence file is replaced, with a licence that lacks most fields and has a null
        // email; the validity file from Save stays. Check must still return a result rather than
        // throw.
        File.WriteAllText(Path.Combine(dir, LicenseKeys.StoreFileName), """{"license":{"format":2,"email":null}}""");

        var check = new LicenseService(store).Check();
        Assert.Equal(StoreProblem.Unreadable, store.Problem);
        Assert.Equal(LicenseState.Corrupt, check.State);
        Assert.False(check.IsRunnable);
        Assert.Equal("License data is unreadable or belongs to another computer. Please re-activate.", check.Message);
    }

    [Fact]
    public void Fingerprint_round_trips_and_matches_on_two_of_three_parts()
    {
        // Canonical is the form that store data and activation requests carry, so Parse has to
        // reproduce it exactly.
        var back = MachineFingerprint.Parse(Here.Canonical);
        Assert.Equal(Here.Canonical, back.Canonical);
        Assert.Equal(3, back.ReadableCount);
        Assert.Equal(Here.ShortCode, back.ShortCode);

        // Machine name and volume match ignoring case while the MAC differs, which makes two of
        // three. The next line has only the name matching, which is not enough.
        Assert.True(Here.MatchesTwoOfThree(new MachineFingerprint { Mg = "MACHINE-A", Vol = "1234abcd", Mac = "other" }));
        Assert.False(Here.MatchesTwoOfThree(new MachineFingerprint { Mg = "machine-a", Vol = "other", Mac = "other" }));
        // Parts that could not be read never count as equal.
        Assert.False(new MachineFingerprint { Mg = "x" }.MatchesTwoOfThree(new MachineFingerprint { Mg = "x" }));
        // Text that is not in canonical form parses to a fingerprint with no readable parts
        // instead of throwing.
        Assert.Equal(0, MachineFingerprint.Parse("not a fingerprint").ReadableCount);
    }

    [Fact]
    public void Offline_request_code_is_produced_and_a_made_up_activation_code_is_refused()
    {
        var req = new ActivationRequest { Serial = "941720831", Email = "a@b.in", ScratchKey = "K7QX-3M9P-DH2A-7WRT",
                                          Fingerprint = Here.Canonical, ShortCode = Here.ShortCode };
        // EncodeRequest and DecodeRequest are inverses for the fields checked here.
        var code = ActivationCodec.EncodeRequest(req);
        Assert.StartsWith("BGREQ2:", code);
        var back = ActivationCodec.DecodeRequest(code);
        Assert.Equal(Here.Canonical, back.Fingerprint);
        Assert.Equal("941720831", back.Serial);

        var store = new LicenseStore(TempDir(), () => Here);
        // The licence JSON is encoded as URL-safe Base64 without padding ('+' to '-', '/' to '_',
        // '=' trimmed) behind the BGACT1: prefix. Activate still answers Corrupt, just as it does
        // for text with no prefix at all.
        var madeUp = "BGACT1:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(Data(Here.Canonical).License.ToJson()))
                                        .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var check = new LicenseService(store).Activate(madeUp);
        Assert.Equal(LicenseState.Corrupt, check.State);
        Assert.Equal(LicenseState.Corrupt, new LicenseService(store).Activate("rubbish").State);
        // Neither refused activation leaves a store behind.
        Assert.False(store.Exists);
    }

    [Fact]
    public void Trial_refusal_of_a_January_entry_names_the_April_of_its_own_financial_year()
    {
        // With trial set, an entry on 15 January 2026 belongs to the financial year that began 1
        // April 2025, so the reason quotes April 2025 and not April 2026.
        var reason = LicenceGate.Reason(null, null, new DateOnly(2026, 2, 1), new DateOnly(2026, 1, 15), trial: true);
        Assert.Contains("(01-04-2025 to 30-04-2025)", reason);
        // For a trial book starting 1 April 2025, the last allowed entry date is the end of that
        // April.
        Assert.Equal(new DateOnly(2025, 4, 30), LicenceGate.LastEntryDate(null, null, true, new DateOnly(2025, 4, 1), new DateOnly(2026, 2, 1)));
    }

    [Fact]
    public void Master_reset_refuses_a_made_up_code()
    {
        // The machine code is two groups of four capitals or digits. Verify refuses a 64-byte
        // value that was never issued for it, an empty value, and any text checked against a
        // different machine code.
        var machine = MasterReset.MachineCode();
        Assert.Matches("^[0-9A-Z]{4}-[0-9A-Z]{4}$", machine);
        Assert.False(MasterReset.Verify(machine, Convert.ToBase64String(new byte[64])));
        Assert.False(MasterReset.Verify(machine, ""));
        Assert.False(MasterReset.Verify("0000-0000", "anything"));
    }

    [Fact]
    public void Mobile_code_comes_from_the_serial_digits_alone()
    {
        // Null and empty serials give empty text instead of throwing. Otherwise the result is
        // eight digits taken from the serial's digits alone, so dashes change nothing, while
        // changing the last two digits changes the code.
        Assert.Equal("", MobileCode.For(""));
        Assert.Equal("", MobileCode.For(null));
        var code = MobileCode.For("941720831");
        Assert.Matches("^[0-9]{8}$", code);
        Assert.Equal(code, MobileCode.For("941-720-831"));
        Assert.NotEqual(code, MobileCode.For("941720849"));
    }
}
