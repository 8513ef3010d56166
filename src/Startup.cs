/*
 * Configures an MVC site whose Razor views recompile at runtime, lets Kestrel accept synchronous
 * I/O, and serves static files and CORS responses to any origin.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;

public class Startup
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddMvc(options =>
        {
            // UseMvc below throws while endpoint routing is enabled, so it must stay off.
            options.EnableEndpointRouting = false;
        }).AddRazorRuntimeCompilation();
        services.Configure<Microsoft.AspNetCore.Server.Kestrel.Core.KestrelServerOptions>(options =>
        {
            options.AllowSynchronousIO = true;
        });
    }

    public void Configure(IApplicationBuilder app)
    {
        app.UseStaticFiles(new StaticFileOptions()
        {
            OnPrepareResponse = (ctx) =>
            {
                try
                {
                    // Add throws if the header already exists; the empty catch ignores that so the
                    // file is still sent.
                    ctx.Context.Response.Headers.Add("Access-Control-Allow-Origin", new StringValues("*"));
                }
                catch
                {
                }
            }
        });
        app.UseCors((builder) =>
        {
            builder.AllowAnyOrigin();
            builder.AllowAnyMethod();
            builder.AllowAnyHeader();
        });
        app.UseMvc(routes =>
        {
            // With these defaults "/" and "/tools" both reach tools/home.
            routes.MapRoute("Path", "{controller}/{action}", new { controller = "tools", action = "home" });
        });
    }
}
