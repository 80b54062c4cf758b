/*
 * Runs Worker as a hosted, optionally Windows, service with AppSettings bound from configuration.
 */
using ObreTia.Draravo.SQLReplicationService;

IHost host = Host.CreateDefaultBuilder(args)
    .UseWindowsService()
    .ConfigureServices((context, services) =>
    {
        services.Configure<AppSettings>(context.Configuration.GetSection("AppSettings"));
        services.AddHostedService<Worker>();
    })
    .Build();

host.Run();
