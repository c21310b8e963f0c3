/*
 * The CSV rules of EndpointExport: free text that a spreadsheet would evaluate is prefixed with a
 * quote, at the start of the cell and after each ';' of the services list, and a cell holding a
 * comma, quote or line break is quoted with its quotes doubled, the guard ending up inside.
 */
using System.Net;
using PortWho.Core.Models;
using PortWho.Presentation.Export;

namespace PortWho.Presentation.Tests;

public sealed class EndpointExportTests
{
    [Theory]
    [InlineData("app", "app")]
    [InlineData("a-b", "a-b")]
    [InlineData("=1+2", "'=1+2")]
    [InlineData("+1", "'+1")]
    [InlineData("-1", "'-1")]
    [InlineData("@SUM(A1)", "'@SUM(A1)")]
    [InlineData("\t1", "'\t1")]
    [InlineData("＝1", "'＝1")]
    [InlineData("svc;=x;y", "svc;'=x;y")]
    [InlineData("say \"x\"", "\"say \"\"x\"\"\"")]
    [InlineData("a\r\nb", "\"a\r\nb\"")]
    [InlineData("=a,b", "\"'=a,b\"")]
    [InlineData("\rx", "\"'\rx\"")]
    public void Free_text_cells_are_guarded_then_quoted(string name, string cell)
    {
        var process = new ProcessInfo(42, ProcessLookupStatus.Resolved, name, null, [], SignatureInfo.NotChecked, null);
        var endpoint = new NetworkEndpoint(TransportProtocol.Tcp, IPAddress.Loopback, 80, 42);
        string header = EndpointExport.ToCsv([]);

        string row = EndpointExport.ToCsv([new InspectedEndpoint(endpoint, process)])[header.Length..];

        Assert.Equal($"tcp,ipv4,127.0.0.1,80,42,resolved,{cell},,,notChecked,,,,,,\r\n", row);
    }
}
