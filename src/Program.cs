using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Azure.WebJobs;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace AzureConsumptionDashboard
{
    /// <summary>
    /// Hosts the function in the WebJobs SDK, whose timer fires it every day. With --now the
    /// function runs once through the host, as a timer function is run by hand, and the host stops.
    /// </summary>
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            using var host = new HostBuilder()
                .ConfigureWebJobs(b => b.AddTimers())
                .ConfigureLogging(b => b.AddConsole())
                .Build();
            if (!args.Contains("--now"))
            {
                await host.RunAsync();
                return;
            }
            await host.StartAsync();
            await host.Services.GetRequiredService<IJobHost>().CallAsync("AzureConsumptionFunction", new Dictionary<string, object> { ["myTimer"] = null });
            await host.StopAsync();
        }
    }
}
