using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace NorroBex.Agent.Tests;

/// <summary>
/// These cases show the check ignores case and tolerates repeated spaces, as in "reg  delete".
/// </summary>
public class ScriptGuardTests
{
    [Theory]
    [InlineData("Restart-Computer -Force")]
    [InlineData("stop-computer")]
    [InlineData("Format-Volume -DriveLetter D")]
    [InlineData("Get-Disk 1 | Clear-Disk -RemoveData")]
    [InlineData("Set-MpPreference -DisableRealtimeMonitoring $true")]
    [InlineData("diskpart /s wipe.txt")]
    [InlineData("bcdedit /set safeboot minimal")]
    [InlineData("reg  delete HKLM\\Software\\X /f")]
    [InlineData("format c:")]
    [InlineData("cmd /c format d: /q")]
    public void DangerousCommandsNeedApproval(string script) => Assert.True(ScriptGuard.RequiresApproval(script));

    /// <summary>
    /// Remove-Item passes only when every target is inside TEMP, Windows\Temp, the print spool or
    /// the Chrome cache. "..", a second line or statement, or an extra comma-listed path needs
    /// approval. So does del.
    /// </summary>
    [Theory]
    [InlineData("Remove-Item $env:TEMP\\* -Recurse -Force", false)]
    [InlineData("Remove-Item C:\\Windows\\Temp\\old.log; Get-Service", false)]
    [InlineData("Remove-Item C:\\Windows\\System32\\spool\\PRINTERS\\*", false)]
    [InlineData("Remove-Item $env:LOCALAPPDATA\\Google\\Chrome\\Cache\\*", false)]
    [InlineData("Remove-Item C:\\Users\\Dana\\Documents -Recurse", true)]
    [InlineData("Remove-Item $env:TEMP\\..\\Documents", true)]
    [InlineData("Remove-Item $env:TEMP\\a\nRemove-Item C:\\Data", true)]
    [InlineData("Remove-Item C:\\Data; Write-Output $env:TEMP", true)]
    [InlineData("Remove-Item -Path $env:TEMP\\a,$env:TMP\\b", false)]
    [InlineData("Remove-Item $env:TEMP\\*, C:\\Data -Recurse", true)]
    [InlineData("del C:\\Data\\*", true)]
    [InlineData("Get-Process | Sort-Object CPU", false)]
    public void RemoveItemIsAllowedOnlyInsideTheCleanupPaths(string script, bool needsApproval) =>
        Assert.Equal(needsApproval, ScriptGuard.RequiresApproval(script));
}

public class SocketPeerTests
{
    /// <summary>
    /// A binary frame is skipped and the following end frame is returned. An oversized or
    /// non-object message gives null rather than the next frame.
    /// </summary>
    public static TheoryData<string, WebSocketMessageType, string?> Frames => new()
    {
        { "a binary frame is skipped", WebSocketMessageType.Binary, """{"type":"end"}""" },
        { "a message over 64 KiB", WebSocketMessageType.Text, null },
        { "a JSON array", WebSocketMessageType.Text, null },
    };

    [Theory]
    [MemberData(nameof(Frames))]
    public async Task ReceiveReturnsOnlyJsonObjectsWithinTheLimit(string frame, WebSocketMessageType firstType, string? expected)
    {
        // 64 KiB of padding inside the JSON wrapper gives 65,546 bytes, just over the limit.
        byte[] first = frame switch
        {
            "a message over 64 KiB" => Encoding.UTF8.GetBytes("{\"pad\":\"" + new string('x', 64 * 1024) + "\"}"),
            "a JSON array" => "[1,2]"u8.ToArray(),
            _ => [1, 2, 3],
        };
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        await using var app = builder.Build();
        app.UseWebSockets();
        app.Run(async context =>
        {
            using var server = await context.WebSockets.AcceptWebSocketAsync();
            // The valid end frame always follows, so a null result proves Receive stopped at the
            // bad first message.
            await server.SendAsync(first, firstType, true, default);
            await server.SendAsync("""{"type":"end"}"""u8.ToArray(), WebSocketMessageType.Text, true, default);
            // The handler waits for the client to close, so the socket isn't torn down before the
            // test reads. The exception when the client leaves is ignored.
            try { await server.ReceiveAsync(new byte[1], default); } catch (WebSocketException) { }
        });
        await app.StartAsync();
        using var socket = new ClientWebSocket();
        await socket.ConnectAsync(new Uri(app.Urls.First().Replace("http://", "ws://")), default);

        var message = await new SocketPeer(socket).Receive(CancellationToken.None);

        Assert.Equal(expected, message?.ToJsonString());
    }
}

public class RustDeskControllerTests
{
    /// <summary>
    /// These cases are lowercase, 23 characters, 25 characters, and a non-hex "G".
    /// </summary>
    [Theory]
    [InlineData("0123456789abcdef01234567")]
    [InlineData("0123456789ABCDEF0123456")]
    [InlineData("0123456789ABCDEF012345678")]
    [InlineData("0123456789ABCDEF0123456G")]
    public async Task PrepareRefusesAPasswordThatIsNot24UppercaseHexCharacters(string password) =>
        await Assert.ThrowsAsync<InvalidDataException>(() => RustDeskController.Prepare(password, CancellationToken.None));
}
