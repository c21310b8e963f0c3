/*
 * Runs PortWhoApp on the console and hands it a factory that builds the Windows services from the
 * parsed options; Ctrl+C triggers cancellation.
 */
using PortWho.Cli;
using PortWho.Windows.Services;

DllSearchPath.RestrictToSystem32();

using var cancellation = new CancellationTokenSource();
Console.CancelKeyPress += (_, eventArgs) =>
{
    // Keeps the runtime from ending the process, so the run can stop through the token.
    eventArgs.Cancel = true;
    cancellation.Cancel();
};

return await PortWhoApp.RunAsync(
    args,
    Console.Out,
    Console.Error,
    options => new InspectionServices(new WindowsNetworkEndpointProvider(), new WindowsProcessInspector(!options.SkipSignatures)),
    cancellation.Token);
