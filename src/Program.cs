/*
 * Starts a Kestrel web host rooted at the working directory, configured by Startup, listening on
 * port 5000 of every IPv6 address.
 */
using Microsoft.AspNetCore.Hosting;
using System.IO;

public class Program
{
    public static void Main(string[] args)
    {
        var host = new WebHostBuilder().UseContentRoot(Directory.GetCurrentDirectory()).UseStartup<Startup>().UseKestrel(o =>
        {
            o.Listen(System.Net.IPAddress.IPv6Any, 5000);
        }).Build();
        host.Run();
    }
}
