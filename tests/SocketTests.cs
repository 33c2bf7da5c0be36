/*
 * Runs the browser-extension socket plugin inside a TestHost and sends it websocket messages as an
 * extension would. The host then answers window queries with the document and private status it
 * derives from those messages. The listening port comes from an environment variable that must be
 * set before the host starts, and a separate class shows that without the variable the plugin is
 * skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Plugins.Tests;

public class SocketTests : IDisposable
{
    private readonly int port;
    private readonly TestHost host;
    private readonly List<ClientWebSocket> clients = new();

    public SocketTests()
    {
        // Binding to port 0 lets the system pick a free port, which is then released so the plugin
        // can claim it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Environment.SetEnvironmentVariable("browser_extension_port", port.ToString());
        // The host is created only after the variable is set, because the plugin reads its port at
        // startup.
        host = new TestHost();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("browser_extension_port", null);
        clients.ForEach(c => c.Dispose());
        host.Dispose();
    }

    /// <summary>
    /// Sends as a browser extension does, keeping the connection open: the served websocket library
    /// drops a message that arrives while it is still opening the session or that a close follows at once.
    /// </summary>
    private void Send(string message)
    {
        var client = new ClientWebSocket();
        clients.Add(client);
        client.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/Document"), CancellationToken.None).Wait();
        Thread.Sleep(200);
        client.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
    }

    private string Window(string window, string expected)
    {
        var answer = host.Run("window " + window);
        // Messages are handled asynchronously, so the query is retried up to twenty times, about
        // two seconds, until it matches.
        for (var i = 0; i < 20 && answer != expected; i++)
        {
            Thread.Sleep(100);
            answer = host.Run("window " + window);
        }
        return answer;
    }

    private static string Answer(string document, string status) => "document: " + document + Environment.NewLine + "status: " + status;

    [Fact]
    public void UrlMessageGivesTheWebsiteDocumentAndItsPrivateStatus()
    {
        // The site's host name becomes the group, the URL the name and the title the last field.
        // IsPrivate true gives the status Private.
        Send("{\"ProcessName\":\"chrome.exe\",\"ProcessId\":4242,\"Title\":\"Docs\",\"Url\":\"https://example.org/a/b?x=1\",\"IsPrivate\":true}");
        var expected = Answer("example.org | https://example.org/a/b?x=1 | Website | Docs", "Private");

        Assert.Equal(expected, Window("chrome.exe 4242 - Docs", expected));
        // A window from another process with the same title gets nothing, so matching uses process
        // name and id.
        Assert.Equal(Answer("none", "none"), host.Run("window notepad.exe 4243 - Docs"));
    }

    [Fact]
    public void TypedMessagesGiveTheirOwnDocument()
    {
        Send("{\"ProcessName\":\"app.exe\",\"ProcessId\":1,\"DocumentType\":\"Book\",\"DocumentName\":\"Name\",\"DocumentGroup\":\"Group\",\"IsPrivate\":false}");
        Send("{\"ProcessName\":\"tool.exe\",\"ProcessId\":2,\"DocumentType\":\"Software\",\"DocumentName\":\"/opt/tool/run.bin\"}");
        // The Book message sets IsPrivate false and prints None. The Software message omits it and
        // prints none. The Software group is the file name taken from the path.
        var book = Answer("Group | Name | Book | ", "None");
        var software = Answer("run.bin | /opt/tool/run.bin | Software | ", "none");

        Assert.Equal(book, Window("app.exe 1 - x", book));
        Assert.Equal(software, Window("tool.exe 2 - x", software));
    }

    [Fact]
    public void MessageWithoutProcessIdIsFoundByProcessName()
    {
        Send("{\"ProcessName\":\"Brave.exe\",\"Url\":\"https://brave.example/\"}");
        var expected = Answer("brave.example | https://brave.example/ | Website | ", "none");

        // A message without a process id matches a differently cased name, and also answers for
        // msedge.exe and WebViewHost.exe windows.
        Assert.Equal(expected, Window("brave.exe - - x", expected));
        Assert.Equal(expected, Window("msedge.exe 9 - x", expected));
        Assert.Equal(expected, Window("WebViewHost.exe 9 - x", expected));
    }

    [Fact]
    public void OnlyThisMachinesExtensionsMayConnect()
    {
        // The test needs a non-loopback IPv4 address on this machine; without one, First throws.
        var otherAddress = NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .First(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address)).Address;
        using var fromNetwork = new ClientWebSocket();
        using var fromWebPage = new ClientWebSocket();
        fromWebPage.Options.SetRequestHeader("Origin", "https://example.org");

        // A connection through a network address and one carrying a web page's Origin header are
        // both refused. A later local send still works.
        Assert.ThrowsAny<Exception>(() => fromNetwork.ConnectAsync(new Uri($"ws://{otherAddress}:{port}/Document"), CancellationToken.None).Wait());
        Assert.ThrowsAny<Exception>(() => fromWebPage.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/Document"), CancellationToken.None).Wait());
        Send("{\"ProcessName\":\"chrome.exe\",\"ProcessId\":5,\"Url\":\"https://example.org/\"}");
        var expected = Answer("example.org | https://example.org/ | Website | ", "none");
        Assert.Equal(expected, Window("chrome.exe 5 - x", expected));
    }
}

public class SocketWithoutPortTests
{
    [Fact]
    public void PluginIsSkippedAndTheOthersStillLoad()
    {
        using var host = new TestHost();

        // Without the port variable, window queries still answer none, and nothing from the
        // Plugins.Socket namespace is registered.
        Assert.Equal(Answer("none"), host.Run("window chrome.exe 1 - x"));
        Assert.DoesNotContain(host.Host.Container.ComponentRegistry.Registrations, r => r.Activator.LimitType.Namespace == "Plugins.Socket");
    }

    private static string Answer(string document) => "document: " + document + Environment.NewLine + "status: none";
}
