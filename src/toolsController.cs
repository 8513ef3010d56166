/*
 * Renders two Razor views by absolute path: home through the conventional route, the dictionary
 * generator at "/dictionary_generator".
 */
using Microsoft.AspNetCore.Mvc;
using Wlniao;
using Microsoft.AspNetCore.Http;
using System.Data.SqlClient;
using Newtonsoft.Json;
using Microsoft.AspNetCore.Hosting;

public class toolsController : XCoreController
{
    public IActionResult home()
    {
        return View("~/Views/home.cshtml");
    }

    /// <summary>
    /// 数据字典生成器
    /// </summary>
    [Microsoft.AspNetCore.Mvc.Route("dictionary_generator")]
    public IActionResult dictionary_generator()
    {
        return View("~/Views/dictionary_generator.cshtml");
    }
}
