/*
 * Fetches two pages through Site and checks each shows its expected link or input and the title
 * text.
 */
using Xunit;

public class PageTests
{
    [Theory]
    [InlineData("/", "href=\"/dictionary_generator\"")]
    [InlineData("/dictionary_generator", "id=\"InitialCatalog\"")]
    public void PageRenders(string url, string expected)
    {
        string html = Site.Get(url);
        Assert.Contains(expected, html);
        Assert.Contains("数据字典生成器", html);
    }
}
