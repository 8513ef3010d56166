/*
 * Checks CodeCreate's static helpers against the shop sample database: listing databases, tables
 * and column types, mapping database type names to C# type names, and writing lines to a file.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>
/// CodeCreate's helpers against the local SQL Server (the stand-in, with the PostgreSQL sample shop).
/// </summary>
public class CodeCreateTests
{
    [Fact]
    public void ListsDatabasesTablesAndFields()
    {
        Assert.Contains("shop", CodeCreate.DatabaseInit());
        Assert.Equal(new[] { "customer", "orders" }, CodeCreate.TablesInit("shop"));
        DataTable fields = CodeCreate.FiledInit("shop", "customer");
        var types = fields.Rows.Cast<DataRow>().ToDictionary(r => r["name"].ToString(), r => r["type"].ToString());
        // Types come back as database names such as int and varchar, not C# names.
        Assert.Equal(new Dictionary<string, string> { ["id"] = "int", ["name"] = "varchar", ["phone"] = "varchar" }, types);
    }

    /// <summary>
    /// A type with no mapping, such as text, is expected to give an empty string rather than an
    /// exception.
    /// </summary>
    [Theory]
    [InlineData("nchar", "string")]
    [InlineData("bigint", "long")]
    [InlineData("text", "")]
    public void MapsDatabaseTypes(string databaseType, string cType)
    {
        Assert.Equal(cType, CodeCreate.DatabaseType2cType(databaseType));
    }

    [Fact]
    public void WritesLines()
    {
        string path = Path.GetTempFileName();
        CodeCreate.FileWrite(new List<string> { "a", "字段" }, path);
        // Reading the file back checks that the Chinese text survives FileWrite's encoding.
        Assert.Equal(new[] { "a", "字段" }, File.ReadAllLines(path));
        File.Delete(path);
    }
}
