// Stand-in for the two pieces of the Wlniao package that this project calls (that package is not served here):
// the XCoreController base class and the SplitBy string extension.
using Microsoft.AspNetCore.Mvc;

namespace Wlniao
{
    public class XCoreController : Controller
    {
    }
}

public static class WlniaoStringExtensions
{
    /// <summary>
    /// Splits on any of the separators, dropping empty pieces.
    /// </summary>
    public static string[] SplitBy(this string text, params string[] separators)
    {
        return text.Split(separators, System.StringSplitOptions.RemoveEmptyEntries);
    }
}
