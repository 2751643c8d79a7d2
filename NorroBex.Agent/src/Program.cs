/*
 * Builds a host that can run as a Windows service, registers one installed agent configuration and
 * two hosted workers, then runs until shutdown.
 */
using NorroBex.Agent;
using NorroBex.Shared;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

var builder = Host.CreateApplicationBuilder(args);

builder.Services.AddWindowsService(settings =>
{
    settings.ServiceName = "NorroBex Agent";
});

// The configuration is loaded once, before the host is built, and every service that requests it
// receives that same instance.
builder.Services.AddSingleton(InstalledAgentConfig.Load(InstalledAgentConfig.DefaultPath));
builder.Services.AddHostedService<AgentWorker>();
builder.Services.AddHostedService<UpdateWorker>();

await builder.Build().RunAsync();
