/*
 * Posts to the dictionary_generator actions through Site and checks the JSON reply, whose success
 * flag comes with either an error message or Base64 Markdown. The mysql and mssql actions read the
 * shop schema into Markdown tables and refuse a missing connection field. When Markdown and an
 * uploaded entity .cs or saved JSON file come with an unreachable DataSource, the descriptions
 * must come from the file alone. The down action turns Markdown descriptions into a
 * DatabaseDictionary.json that a later request can upload.
 */
using Newtonsoft.Json.Linq;
using Xunit;

public class DictionaryTests
{
    /// <summary>
    /// A heading line, a header row, a separator, then one row per column whose description cell is
    /// empty.
    /// </summary>
    const string Markdown = "### `customer` \r\n|字段名|数据类型|长度|非空|主键|字段说明|\r\n|-|-|-|-|-|-|\r\n"
        + "|id|int|11|是|是||\r\n|name|varchar|50|是|||\r\n";

    [Fact]
    public void MysqlReadsTheSchema()
    {
        var result = Site.Post("/dictionary_generator/mysql?" + Site.Local, "");
        Assert.True((bool)result["success"], (string)result["data"]);
        string markdown = Site.Decode((string)result["data"]);
        Assert.Contains("### `customer`", markdown);
        // No Markdown is posted, so this description must come from the database itself.
        Assert.Contains("|id|int|11|是|是|客户编号|", markdown);
        Assert.Contains("|phone|varchar|20|||电话|", markdown);
        Assert.Contains("### `orders`", markdown);
        // Decimal columns show precision and scale, here 10,2, in the length cell.
        Assert.Contains("|amount|decimal|10,2|||金额|", markdown);
    }

    [Fact]
    public void MssqlReadsTheSchema()
    {
        var result = Site.Post("/dictionary_generator/mssql?" + Site.Local, "");
        Assert.True((bool)result["success"], (string)result["data"]);
        string markdown = Site.Decode((string)result["data"]);
        Assert.Contains("### `customer`", markdown);
        Assert.Contains("|name|varchar|50|是|||", markdown);
        Assert.Contains("### `orders`", markdown);
        Assert.Contains("|order_no|char|16|是|是||", markdown);
    }

    [Theory]
    [InlineData("mysql", "DataSource")]
    [InlineData("mysql", "UserID")]
    [InlineData("mssql", "InitialCatalog")]
    [InlineData("mssql", "Password")]
    public void MissingFieldIsRefused(string action, string field)
    {
        // Renaming the key leaves that field unset while keeping the rest, so UserID=shop becomes
        // Other=shop.
        string query = Site.Local.Replace(field + "=", "Other=");
        var result = Site.Post("/dictionary_generator/" + action + "?" + query, "");
        Assert.False((bool)result["success"]);
        Assert.Equal("请填写" + field, (string)result["data"]);
    }

    [Theory]
    [InlineData("using System;\r\n/// <summary>\r\n/// 客户信息\r\n/// </summary>\r\npublic class customer\r\n{\r\n"
        + "    /// <summary>\r\n    /// 客户名称\r\n    /// </summary>\r\n    public string name { get; set; }\r\n}\r\n")]
    [InlineData("/// <summary>\n/// 客户信息\n/// 含联系人\n/// </summary>\npublic class customer : Entity\n{\n"
        + "    /// <summary>\n    /// 客户名称\n    /// </summary>\n    public virtual string name { get; set; }\n}\n")]
    public void MarkdownWithEntityFileIsRegenerated(string entity)
    {
        // Both cases cover CRLF and LF endings, a base class and a virtual property, and in the
        // second case only the summary's first line may reach the heading.
        var result = Site.Post("/dictionary_generator/mssql?DataSource=nowhere&InitialCatalog=x&UserID=x&Password=x", Markdown, "customer.cs", entity);
        string markdown = Site.Decode((string)result["data"]);
        Assert.StartsWith("### `customer` 客户信息\n", markdown.Replace("\r", ""));
        Assert.Contains("|id|int|11|是|是||", markdown);
        Assert.Contains("|name|varchar|50|是||客户名称|", markdown);
    }

    [Fact]
    public void DownSavesDescriptionsThatFillMarkdown()
    {
        // A table description and a name description are added, and an extra id row is appended
        // after the table.
        var saved = Site.Post("/dictionary_generator/down", Markdown.Replace("` ", "` 客户").Replace("|是|||", "|是||客户名称|") + "|id|int|11|是|是||\r\n");
        Assert.Equal("DatabaseDictionary.json", (string)saved["name"]);
        // The data is a data URI, so its prefix is cut off before Base64 decoding.
        string json = Site.Decode(((string)saved["data"]).Substring("data:application/json;base64,".Length));
        // The key is the table name in upper case, where __tablename holds the table description
        // and each column name holds its own description.
        var customer = JObject.Parse(json)["CUSTOMER"];
        Assert.Equal("客户", (string)customer["__tablename"]);
        Assert.Equal("客户名称", (string)customer["name"]);

        // Uploading that JSON fills the same descriptions back in without any database.
        var result = Site.Post("/dictionary_generator/mysql?DataSource=nowhere&InitialCatalog=x&UserID=x&Password=x", Markdown, "DatabaseDictionary.json", json);
        string markdown = Site.Decode((string)result["data"]);
        Assert.Contains("### `customer` 客户", markdown);
        Assert.Contains("|name|varchar|50|是||客户名称|", markdown);
    }

    [Fact]
    public void DownWithoutMarkdownIsRefused()
    {
        var result = Site.Post("/dictionary_generator/down", "");
        Assert.False((bool)result["success"]);
        Assert.Equal("请先连接数据库生成字典内容", (string)result["data"]);
    }
}
