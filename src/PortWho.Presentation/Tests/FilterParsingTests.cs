/*
 * The parsing rules of the filter's number fields and of the desktop app's command line, which
 * shares the port rules: what counts as no criterion, what parses, and what is reported as an
 * error while adding no criterion.
 */
using PortWho.Core.Services;
using PortWho.Presentation.ViewModels;

namespace PortWho.Presentation.Tests;

public sealed class FilterParsingTests
{
    /// <summary>
    /// Blank or whitespace-only text means no criterion and no error. Surrounding spaces and one
    /// leading colon are allowed, and leading zeros still parse ("065535" gives 65535). A sign, an
    /// inner space, a digit-group comma, a second colon or a bare colon each give an error.
    /// "99999999999" is too large even for an int, and it is reported as an error rather than
    /// throwing.
    /// </summary>
    [Theory]
    [InlineData("", null, false)]
    [InlineData("   ", null, false)]
    [InlineData("0", 0, false)]
    [InlineData(" :443 ", 443, false)]
    [InlineData("065535", 65535, false)]
    [InlineData("65536", null, true)]
    [InlineData("::443", null, true)]
    [InlineData(":", null, true)]
    [InlineData("-1", null, true)]
    [InlineData("+80", null, true)]
    [InlineData("8 0", null, true)]
    [InlineData("1,000", null, true)]
    [InlineData("99999999999", null, true)]
    public void ParsePort_accepts_decimal_ports_with_one_optional_colon(string text, int? port, bool error)
    {
        var (value, message) = FilterViewModel.ParsePort(text);

        Assert.Equal(port, value);
        Assert.Equal(error, message is not null);
    }

    /// <summary>
    /// Unlike a port, a process id takes no colon. "2147483648" is one more than int.MaxValue, so
    /// it has to be an error and must not overflow.
    /// </summary>
    [Theory]
    [InlineData(" 42 ", 42, false)]
    [InlineData("0", 0, false)]
    [InlineData(":42", null, true)]
    [InlineData("4-2", null, true)]
    [InlineData("2147483648", null, true)]
    public void ParseProcessId_accepts_digits_only(string text, int? processId, bool error)
    {
        var (value, message) = FilterViewModel.ParseProcessId(text);

        Assert.Equal(processId, value);
        Assert.Equal(error, message is not null);
    }

    [Fact]
    public void Invalid_field_text_reports_an_error_and_adds_no_criterion()
    {
        var filters = new FilterViewModel { PortText = "70000", ProcessIdText = "abc" };

        Assert.True(filters.HasPortError);
        Assert.True(filters.HasProcessIdError);
        // Text in a field makes the filter active even when that text adds no criterion, which is
        // why IsActive is true here while ToFilter still equals None.
        Assert.True(filters.IsActive);
        Assert.Equal(EndpointFilter.None, filters.ToFilter());

        // Correcting the port text alone clears its error and restores the port criterion, even
        // though the process-id text stays invalid.
        filters.PortText = ":8080";
        Assert.False(filters.HasPortError);
        Assert.Equal(8080, filters.ToFilter().Port);
    }

    /// <summary>
    /// "--verbose" does not parse as a port, so the ":443" after it is used. An out-of-range port,
    /// or no arguments at all, leaves the port null.
    /// </summary>
    [Theory]
    [InlineData(new string[0], null)]
    [InlineData(new[] { "8080" }, 8080)]
    [InlineData(new[] { "--verbose", ":443" }, 443)]
    [InlineData(new[] { "70000" }, null)]
    public void StartupOptions_take_the_first_argument_that_parses_as_a_port(string[] args, int? port) =>
        Assert.Equal(port, StartupOptions.Parse(args).Port);
}
