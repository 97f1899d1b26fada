/*
 * Builds the web host from Startup, binds it to two fixed localhost HTTP endpoints, and blocks in
 * Run until shutdown.
 */
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;

namespace Sign.Api
{
    public class Program
    {
        public static void Main(string[] args)
        {
            CreateWebHostBuilder(args)
                .UseUrls("http://localhost:28152;http://localhost:28154;")
                .Build()
                .Run();
        }

        public static IWebHostBuilder CreateWebHostBuilder(string[] args) =>
            WebHost.CreateDefaultBuilder(args)
                .UseStartup<Startup>();
    }
}
