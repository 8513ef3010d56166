/*
 * Hosts the program's Startup in an in-memory TestServer with helpers that block on Result. Get
 * checks the status and returns the page's HTML. Post sends a multipart form with a markdown field
 * and optional files, then parses any reply as JSON. Decode turns Base64 into UTF-8 text.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Newtonsoft.Json.Linq;

/// <summary>
/// The program's own Startup in a TestServer, called as the page calls it.
/// </summary>
public static class Site
{
    /// <summary>
    /// From tests/bin/Debug/net8.0/, four levels up reach the repository root, then src.
    /// </summary>
    public static readonly TestServer Server = new TestServer(new WebHostBuilder()
        .UseContentRoot(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src")))
        .UseStartup<Startup>());

    public const string Local = "DataSource=127.0.0.1&InitialCatalog=shop&UserID=shop&Password=shop";

    public static string Get(string url)
    {
        var response = Server.CreateClient().GetAsync(url).Result;
        response.EnsureSuccessStatusCode();
        return response.Content.ReadAsStringAsync().Result;
    }

    public static JObject Post(string url, string markdown, params string[] files)
    {
        var form = new MultipartFormDataContent();
        form.Add(new StringContent(markdown), "markdown");
        // The files array alternates name and content, and each pair is sent as a part named
        // files.
        for (int i = 0; i < files.Length; i += 2)
        {
            form.Add(new StringContent(files[i + 1]), "files", files[i]);
        }
        var response = Server.CreateClient().PostAsync(url, form).Result;
        return JObject.Parse(response.Content.ReadAsStringAsync().Result);
    }

    public static string Decode(string base64)
    {
        return Encoding.UTF8.GetString(Convert.FromBase64String(base64));
    }
}
