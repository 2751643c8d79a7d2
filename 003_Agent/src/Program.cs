using NorroBex.Agent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

var builder = Host.CreateApplicationBuilder(args);

builder.Services.AddWindowsService(settings =>
{
    settings.ServiceName = "NorroBex Agent";
});

builder.Services.AddSingleton(AgentOptions.Load());
builder.Services.AddHostedService<AgentWorker>();
builder.Services.AddHostedService<UpdateWorker>();

await builder.Build().RunAsync();
