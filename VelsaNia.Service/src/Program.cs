/*
 * Sets the engine's string culture from a "--lang <name>" argument, then builds a host that runs
 * the backup scheduler, on Windows also the pipe host, as the "VelsaNia" service. The culture is
 * set first because the scheduler passes it on to the run-due command.
 */
using System.Globalization;
using VelsaNia.Service;

// Stopping one short of the end keeps args[i + 1] in range, so a trailing "--lang" is ignored.
for (int i = 0; i < args.Length - 1; i++)
{
    if (string.Equals(args[i], "--lang", StringComparison.OrdinalIgnoreCase))
    {
        // An unknown culture name is swallowed, leaving the previous culture in place.
        try
        {
            VelsaNia.Engine.Resources.Strings.Culture = CultureInfo.GetCultureInfo(args[i + 1]);
        }
        catch (CultureNotFoundException)
        {
        }
    }
}

HostApplicationBuilder builder = Host.CreateApplicationBuilder(args);
builder.Services.AddSingleton<ServiceLog>();
builder.Services.AddHostedService(services => new BackupScheduler(
    services.GetRequiredService<ServiceLog>(),
    new VelsaNia.Engine.Jobs.JobStore(),
    BackupScheduler.FindCommand()));

if (OperatingSystem.IsWindows())
{
    builder.Services.AddHostedService<PipeHost>();
}

builder.Services.AddWindowsService(options => options.ServiceName = "VelsaNia");

if (OperatingSystem.IsWindows() && Microsoft.Extensions.Hosting.WindowsServices.WindowsServiceHelpers.IsWindowsService())
{
    builder.Services.AddSingleton<IHostLifetime, SignInLifetime>();
}

await builder.Build().RunAsync().ConfigureAwait(false);
