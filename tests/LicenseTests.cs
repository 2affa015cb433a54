using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using SELTERO.Addin.Services;
using Xunit;

namespace SELTERO.Addin.Tests;

/// <summary>The trial and licence gate through TrialService and LicenseClient against the refusing stand-in.</summary>
public class LicenseTests
{
    [Fact]
    public void AFreshInstallStartsTheTrialAndPasses()
    {
        new TestEnv();
        Assert.Null(TrialService.CheckTrial());
        Assert.True(TrialService.IsTrialMode());
        // The pattern accepts both "1 day" and a plural count of days.
        Assert.Matches(@"^Trial: \d+ days? remaining$", TrialService.StatusText());
    }

    [Fact]
    public void AnExpiredTrialRecordIsRefused()
    {
        var env = new TestEnv();
        // A trial record is made by hand, with a start date 20 days back, past the 15-day limit.
        // The date is stored as Base64 of its round-trip text. The record ends with the first 16
        // Base64 characters of a SHA-256 hash of the payload and this machine's id, so the service
        // accepts it as its own.
        string date = Convert.ToBase64String(Encoding.UTF8.GetBytes(DateTime.Now.AddDays(-20).ToString("O")));
        string payload = $"TRIAL|{date}|0|{TrialService.GetMachineIdPublic()}";
        string hash = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(payload)))[..16];
        File.WriteAllText(Path.Combine(Config.AppDataDir, ".license"), payload + "|" + hash);

        Assert.Contains("15-day trial has expired", TrialService.CheckTrial());
        Assert.Equal("Trial expired — activate to continue", TrialService.StatusText());
        Assert.Equal(0, TrialService.RemainingDays());
    }

    [Fact]
    public void AConfiguredKeyIsCheckedAndRefusedAsInvalid()
    {
        new TestEnv(new JsonObject { ["license_key"] = "SELTERO-TEST0001" });
        Assert.StartsWith("Invalid license key.", TrialService.CheckTrial());
        // The configured key must actually be sent to the server's check path, not judged only by
        // its format.
        Assert.Contains("/license/check", TestEnv.License.Paths);
        Assert.True(TrialService.IsTrialMode());
    }

    [Fact]
    public void WithTheServerDownTheCheckFallsBackToTheLocalTrial()
    {
        new TestEnv(new JsonObject { ["license_key"] = "SELTERO-TEST0001", ["license_server_url"] = TestEnv.Closed });
        // With the server unreachable, the configured key neither passes nor fails, so the
        // still-running local trial decides and gives null.
        Assert.Null(TrialService.CheckTrial());
    }

    [Fact]
    public void ActivateRefusesBadKeysWithoutARequestAndAWellFormedOneWithTheServersMessage()
    {
        new TestEnv();
        int before = TestEnv.License.Paths.Count(p => p == "/license/activate");
        Assert.Equal("Enter an activation key.", TrialService.Activate("  "));
        Assert.StartsWith("Invalid key format.", TrialService.Activate("ABC-123"));
        Assert.Equal(before, TestEnv.License.Paths.Count(p => p == "/license/activate"));

        // A lowercase key in the right format gets past the local checks, so exactly one request
        // reaches the server and its refusal text is returned.
        Assert.Equal("Activation refused: this server issues no licenses.", TrialService.Activate("seltero-abcd1234"));
        Assert.Equal(before + 1, TestEnv.License.Paths.Count(p => p == "/license/activate"));
        // A refused key must not be written into the config file.
        Assert.DoesNotContain("license_key", File.ReadAllText(Config.ConfigPath));
    }

    [Fact]
    public void CancelSubscriptionReportsTheRefusalAndANetworkError()
    {
        new TestEnv();
        Assert.Equal((false, "No subscription was found for this key."),
            TrialService.CancelSubscription("SELTERO-TEST0001", TrialService.GetMachineIdPublic()));

        // A second TestEnv with a closed server URL shows the network-error branch, which is
        // reported as a failed result instead of thrown.
        new TestEnv(new JsonObject { ["license_server_url"] = TestEnv.Closed });
        var (success, message) = TrialService.CancelSubscription("SELTERO-TEST0001", "m");
        Assert.False(success);
        Assert.StartsWith("Network error:", message);
    }
}
