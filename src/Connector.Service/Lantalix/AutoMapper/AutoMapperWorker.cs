/*
 * Runs user mapping on a fixed interval as a hosted background task, but only when the mapper
 * options enable it. Each run resolves the mapping service from a new DI scope, logs how many
 * mappings it made and carries on after any error. The first run happens at startup, and later
 * runs follow each timer tick until the stopping token is cancelled.
 */
using Microsoft.Extensions.Options;
using Connector.Service.config;
using Connector.Service.Services.UserMapping;

namespace Connector.Service.Lantalix.AutoMapper;

public class AutoMapperWorker(
    IOptions<MapperOptions> options,
    ILogger<AutoMapperWorker> logger,
    IServiceScopeFactory serviceScopeFactory)
    : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!options.Value.Enabled)
        {
            logger.LogInformation("AutoMapper is disabled");
            return;
        }

        logger.LogInformation("Starting AutoMapper");

        using PeriodicTimer timer = new(TimeSpan.FromSeconds(options.Value.Interval));

        // A do-while loop runs the body once before the first wait, so mapping does not wait a
        // full interval after startup.
        do
        {
            // Exceptions from a run are logged and swallowed, so one failed run does not end the
            // loop.
            try
            {
                using IServiceScope scope = serviceScopeFactory.CreateScope();
                // A scope is created per run, so scoped dependencies get fresh instances each time
                // and are disposed afterwards.
                IUserMappingService userMappingService = scope.ServiceProvider.GetRequiredService<IUserMappingService>();
                int mappingsCount = await userMappingService.RunMappingAsync(stoppingToken);
                logger.LogDebug("Periodic mapping completed with {mappingsCount} mappings", mappingsCount);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error while mapping Lantalix users to cloud users");
            }
        }
        while (!stoppingToken.IsCancellationRequested &&
               await timer.WaitForNextTickAsync(stoppingToken));

        logger.LogInformation("AutoMapper stopped");
    }
}
