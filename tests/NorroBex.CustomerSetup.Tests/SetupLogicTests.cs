/*
 * Tests the customer setup logic one piece at a time. It covers SetupRequest validation and phone
 * normalization, how SetupError.From turns exceptions into codes and guidance, the engine install
 * plan and parsing of the service command line, ProcessRunner's output and exit handling, the 418
 * block check on HTTP responses, and the JSON-lines setup log. The ProcessRunner test starts
 * /bin/sh, and the log test writes a real file and then deletes it.
 */
using System.ComponentModel;
using System.Net;
using System.Text.Json;

namespace NorroBex.CustomerSetup.Tests;

public class SetupRequestTests
{
    /// <summary>
    /// Validate must return these exact texts, because the tests compare them by equality.
    /// </summary>
    private const string NameError = "יש להזין שם באורך של עד 100 תווים, בשורה אחת.";
    private const string PhoneError = "יש להזין מספר טלפון ישראלי תקין.";
    private const string PinError = "יש להזין קוד אישי בן 6 ספרות.";

    /// <summary>
    /// Each row breaks at most one field, so the order in which Validate runs its checks is never
    /// exercised. The rejected rows are an 01 prefix, one extra digit, a seven-digit number, a
    /// five-digit PIN, six non-ASCII digits and a name that contains a line break.
    /// </summary>
    [Theory]
    [InlineData("Dana", "050-123-4567", "123456", null)]
    [InlineData("Dana", "+972 50 123 4567", "123456", null)]
    [InlineData("Dana", "02-123-4567", "123456", null)]
    [InlineData("Dana", "077-123-4567", "123456", null)]
    [InlineData("Dana", "01-123-4567", "123456", PhoneError)]
    [InlineData("Dana", "050-123-45678", "123456", PhoneError)]
    [InlineData("Dana", "0212345", "123456", PhoneError)]
    [InlineData("Dana", "0501234567", "12345", PinError)]
    [InlineData("Dana", "0501234567", "١٢٣٤٥٦", PinError)]
    [InlineData("Dana\nCohen", "0501234567", "123456", NameError)]
    public void ValidateReturnsTheFirstProblem(string name, string phone, string pin, string? problem) =>
        Assert.Equal(problem, SetupRequest.Validate(new SetupRequest(phone, pin, "", false, false, name)));

    [Fact]
    public void NameIsLimitedTo100Characters()
    {
        // 100 characters pass and 101 fail, so the limit includes 100.
        Assert.Null(SetupRequest.Validate(new SetupRequest("0501234567", "123456", "", false, false, new string('א', 100))));
        Assert.Equal(NameError, SetupRequest.Validate(new SetupRequest("0501234567", "123456", "", false, false, new string('א', 101))));
    }

    /// <summary>
    /// For example, "+972-50-123-4567" loses its separators and has 972 replaced by a leading 0,
    /// giving "0501234567".
    /// </summary>
    [Theory]
    [InlineData("+972-50-123-4567", "0501234567")]
    [InlineData("050 123 4567", "0501234567")]
    public void NormalizedPhoneTurnsTheCountryPrefixIntoZero(string phone, string normalized) =>
        Assert.Equal(normalized, new SetupRequest(phone, "123456", "", false, false).NormalizedPhone);
}

public class SetupErrorTests
{
    /// <summary>
    /// The first value in each row is only a label, used as the assertion message. The rows show
    /// that From looks through InnerException, builds PROCESS_ and NETWORK_ codes from the exit
    /// code or HTTP status, treats a cancelled task as a timeout, and sorts IOException by its
    /// HResult.
    /// </summary>
    public static TheoryData<string, Exception, string> Cases => new()
    {
        { "antivirus code in an inner exception", new InvalidOperationException("wrapped", new Win32Exception(225)), "ANTIVIRUS_BLOCK" },
        { "a wrapped SetupFault", new InvalidOperationException("wrapped", new SetupFault("SETUP_BUSY", "t", "g")), "SETUP_BUSY" },
        { "a process exit", new SetupProcessException("sc.exe", 1060), "PROCESS_1060" },
        { "access denied", new UnauthorizedAccessException(), "ACCESS_DENIED" },
        { "HTTP with a status", new HttpRequestException("bad gateway", null, HttpStatusCode.BadGateway), "NETWORK_502" },
        { "HTTP without a status", new HttpRequestException("no route"), "NETWORK" },
        { "a timeout", new TimeoutException(), "TIMEOUT" },
        { "a cancellation", new TaskCanceledException(), "TIMEOUT" },
        { "a locked file", new IOException("locked", unchecked((int)0x80070021)), "FILE_IN_USE" },
        { "another IO error", new IOException("disk"), "INSTALL_FAILED" },
        { "the NetFree message", new InvalidOperationException("נטפרי חסמה את החיבור"), "NETFREE_BLOCK" },
        { "anything else", new FormatException(), "INSTALL_FAILED" },
    };

    [Theory]
    [MemberData(nameof(Cases))]
    public void FromMapsEachFailureToItsCode(string failure, Exception exception, string code) =>
        Assert.True(code == SetupError.From(exception).Code, failure);

    [Fact]
    public void ProcessExit1072AsksForARestartAndOthersNameTheComponent()
    {
        // Exit code 1072 gets restart guidance; any other exit code puts the executable name and
        // the code into the guidance instead.
        Assert.Contains("הפעילו מחדש את המחשב", SetupError.From(new SetupProcessException("sc.exe", 1072)).Guidance);
        Assert.Contains("רכיב: icacls.exe, קוד Windows: 5", SetupError.From(new SetupProcessException("icacls.exe", 5)).Guidance);
    }
}

public class ScreenEngineInstallerTests
{
    /// <summary>
    /// The plan is Fresh when nothing exists. When the engine exists, serviceOwned false or
    /// unapproved-and-unbranded gives ForeignConflict, unapproved but branded gives Replace, and
    /// approved but unbranded gives Reuse.
    /// </summary>
    [Theory]
    [InlineData(false, false, false, true, EngineInstallPlan.Fresh)]
    [InlineData(true, true, true, false, EngineInstallPlan.ForeignConflict)]
    [InlineData(true, false, false, true, EngineInstallPlan.ForeignConflict)]
    [InlineData(true, false, true, true, EngineInstallPlan.Replace)]
    [InlineData(true, true, false, true, EngineInstallPlan.Reuse)]
    public void PlanFollowsTheRulesInOrder(bool exists, bool approved, bool branded, bool serviceOwned, EngineInstallPlan plan) =>
        Assert.Equal(plan, ScreenEngineInstaller.Plan(exists, approved, branded, serviceOwned));

    /// <summary>
    /// A quoted path is taken whole, spaces included. An unquoted path is cut at the first space
    /// after leading spaces are trimmed. The path must end exactly in .exe, in any case; empty
    /// quotes or null give null.
    /// </summary>
    [Theory]
    [InlineData("\"C:\\Program Files\\NorroBex\\NorroBex.exe\" --service", "C:\\Program Files\\NorroBex\\NorroBex.exe")]
    [InlineData("\"\" --service", null)]
    [InlineData("  C:\\a.exe -x", "C:\\a.exe")]
    [InlineData("C:\\A.EXE", "C:\\A.EXE")]
    [InlineData("C:\\a.exeb", null)]
    [InlineData("C:\\a.bat", null)]
    [InlineData(null, null)]
    public void ServiceExecutableReadsThePathFromTheCommandLine(string? command, string? executable) =>
        Assert.Equal(executable, ScreenEngineInstaller.ServiceExecutable(command));
}

public class ProcessRunnerTests
{
    [Fact]
    public async Task RunReturnsBothStreamsAndThrowsWithTheExitCode()
    {
        // Standard output is expected before standard error in the returned text.
        Assert.Equal("out\nerr\n", await ProcessRunner.Run("/bin/sh", CancellationToken.None, "-c", "echo out; echo err >&2"));

        // A nonzero exit throws instead of returning, and the exception keeps both the exit code
        // and the executable.
        var failure = await Assert.ThrowsAsync<SetupProcessException>(() => ProcessRunner.Run("/bin/sh", CancellationToken.None, "-c", "exit 3"));

        Assert.Equal((3, "/bin/sh"), (failure.ExitCode, failure.Executable));
    }
}

public class SetupNetworkErrorsTests
{
    [Fact]
    public void A418FromNetFreeThrowsWithoutTheQueryString()
    {
        using var response = new HttpResponseMessage((HttpStatusCode)418) { ReasonPhrase = "Blocked by NetFree" };

        var blocked = Assert.Throws<InvalidOperationException>(() =>
            SetupNetworkErrors.ThrowIfNetFreeBlocked(response, new Uri("https://remote-care.example/v3/api/device/register?ticket=secret")));

        // Only the query string is removed; the host and path stay in the message.
        Assert.Contains("https://remote-care.example/v3/api/device/register", blocked.Message);
        Assert.DoesNotContain("secret", blocked.Message);
        Assert.Equal("NETFREE_BLOCK", SetupError.From(blocked).Code);
    }

    /// <summary>
    /// Neither status 418 alone nor the reason phrase alone throws, so the check needs both.
    /// </summary>
    [Theory]
    [InlineData(418, "I'm a teapot")]
    [InlineData(403, "NetFree")]
    [InlineData(200, "OK")]
    public void AnyOtherResponsePasses(int status, string reason)
    {
        using var response = new HttpResponseMessage((HttpStatusCode)status) { ReasonPhrase = reason };

        SetupNetworkErrors.ThrowIfNetFreeBlocked(response, new Uri("https://remote-care.example/v3/"));
    }
}

public class SetupLogTests
{
    [Fact]
    public void EachEntryIsAJsonLineAndFailuresCarryNoGuidance()
    {
        // SetupLog chooses its own file, so the finally block deletes log.Path even when an
        // assertion fails.
        var log = new SetupLog();
        try
        {
            log.Write(new SetupProgress(2, "בודק", false));
            log.Failure(3, new SetupError("PIN_REJECTED", "הקוד לא התקבל", "secret guidance"));

            var lines = File.ReadAllLines(log.Path).Select(line => JsonDocument.Parse(line).RootElement).ToArray();

            Assert.Equal(2, lines.Length);
            Assert.Equal((2, "בודק"), (lines[0].GetProperty("Stage").GetInt32(), lines[0].GetProperty("Message").GetString()));
            Assert.Equal((3, "PIN_REJECTED"), (lines[1].GetProperty("stage").GetInt32(), lines[1].GetProperty("Code").GetString()));
            Assert.DoesNotContain("secret guidance", File.ReadAllText(log.Path));
        }
        finally { File.Delete(log.Path); }
    }
}
