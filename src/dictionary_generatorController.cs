/*
 * Web endpoints that build a markdown data dictionary for a MySQL or SQL Server database and
 * export its descriptions. mysql and mssql check the connection values from the query string. They
 * then either read column metadata from INFORMATION_SCHEMA or, when markdown is posted, parse that
 * markdown again through CodeCreate. Both hand the rows to Generator, which lays descriptions from
 * uploaded .json or C# files over them and returns the markdown as Base64. down turns posted
 * markdown into the JSON shape GetJsonString2Dic reads, so a downloaded file can be edited and
 * uploaded again.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;

public class dictionary_generatorController : Controller
{
    public IActionResult mysql()
    {
        // Connection details come from the query string and markdown from the posted form; missing
        // keys become empty strings so the checks below catch them.
        string Port = Request.Query.ContainsKey("Port") ? Request.Query["Port"].ToString() : "";
        string UserID = Request.Query.ContainsKey("UserID") ? Request.Query["UserID"].ToString() : "";
        string Password = Request.Query.ContainsKey("Password") ? Request.Query["Password"].ToString() : "";
        string DataSource = Request.Query.ContainsKey("DataSource") ? Request.Query["DataSource"].ToString() : "";
        string InitialCatalog = Request.Query.ContainsKey("InitialCatalog") ? Request.Query["InitialCatalog"].ToString() : "";
        string markdown = (Request.Form != null && Request.Form.ContainsKey("markdown")) ? Request.Form["markdown"].ToString() : "";

        // Checked in this order; the first empty value returns a failure message naming it, and
        // nothing is queried.
        if (string.IsNullOrEmpty(DataSource))
        {
            return Json(new JsonResponse<bool, string>(false, "请填写DataSource"));
        }
        if (string.IsNullOrEmpty(InitialCatalog))
        {
            return Json(new JsonResponse<bool, string>(false, "请填写InitialCatalog"));
        }
        if (string.IsNullOrEmpty(UserID))
        {
            return Json(new JsonResponse<bool, string>(false, "请填写UserID"));
        }
        if (string.IsNullOrEmpty(Password))
        {
            return Json(new JsonResponse<bool, string>(false, "请填写Password"));
        }

        // Port is the only optional value, and 3306 is the default MySQL port.
        Port = string.IsNullOrEmpty(Port) ? "3306" : Port;
        var connBuilder = new MySqlConnectionStringBuilder
        {
            Server = DataSource,
            Database = InitialCatalog,
            UserID = UserID,
            Password = Password
        };
        connBuilder["Port"] = Port;
        string connStr = connBuilder.ConnectionString;
        // Starts empty; Generator clears it and refills it with the table names it has written a
        // header for.
        var dictionary = new Dictionary<string, string>();
        DataTable body = new DataTable();
        // Without posted markdown the rows come live from the server. With it, the markdown is
        // parsed instead and the server is never contacted.
        if (string.IsNullOrEmpty(markdown))
        {
            // Same layout as CodeCreate.sqlStr except that flags are '1' instead of 是. Columns
            // come in the fixed order table, field, type, length, not-null, PK, comment, which
            // Generator reads by index. Migration-history tables are dropped, and the schema match
            // ignores case.
            string sqlStr = @"SELECT C.TABLE_NAME,
                        C.COLUMN_NAME AS '字段名',
                        SUBSTRING_INDEX(C.COLUMN_TYPE,'(',1)  AS '数据类型',
                        SUBSTRING_INDEX(SUBSTRING_INDEX(C.COLUMN_TYPE,'(',-1),')',1)  AS '长度',
                        CASE C.IS_NULLABLE WHEN 'YES' THEN '' ELSE '1' END AS '非空',
                        CASE K.CONSTRAINT_NAME WHEN 'PRIMARY' THEN '1' ELSE '' END AS 'PK',
                        C.COLUMN_COMMENT AS '字段说明' from INFORMATION_SCHEMA.`COLUMNS` AS C
                        LEFT JOIN INFORMATION_SCHEMA.`KEY_COLUMN_USAGE` AS K ON C.COLUMN_NAME=K.COLUMN_NAME AND C.TABLE_NAME=K.TABLE_NAME AND C.TABLE_SCHEMA=K.TABLE_SCHEMA AND K.CONSTRAINT_NAME='PRIMARY'
                        WHERE LOWER(C.TABLE_NAME) != '__efmigrationshistory' AND LOWER(C.TABLE_SCHEMA)=LOWER(@schema)
                        ORDER BY C.TABLE_NAME,C.IS_NULLABLE;";
            using (var conn = new MySqlConnection(connStr))
            {
                conn.Open();
                var cmd = new MySqlCommand(sqlStr, conn);
                cmd.Parameters.AddWithValue("@schema", InitialCatalog);
                using (var adapter = new MySqlDataAdapter(cmd))
                {
                    adapter.Fill(body);
                }
                conn.Close();
            }
        }
        else
        {
            body = CodeCreate.GetMarkdownToDatatable(markdown, ref dictionary);
        }
        return Json(new JsonResponse<bool, string>(true, Generator(body, dictionary)));
    }

    public IActionResult mssql()
    {
        string UserID = Request.Query.ContainsKey("UserID") ? Request.Query["UserID"].ToString() : "";
        string Password = Request.Query.ContainsKey("Password") ? Request.Query["Password"].ToString() : "";
        string DataSource = Request.Query.ContainsKey("DataSource") ? Request.Query["DataSource"].ToString() : "";
        string InitialCatalog = Request.Query.ContainsKey("InitialCatalog") ? Request.Query["InitialCatalog"].ToString() : "";
        string markdown = (Request.Form != null && Request.Form.ContainsKey("markdown")) ? Request.Form["markdown"].ToString() : "";

        if (string.IsNullOrEmpty(DataSource))
        {
            return Json(new JsonResponse<bool, string>(false, "请填写DataSource"));
        }
        if (string.IsNullOrEmpty(InitialCatalog))
        {
            return Json(new JsonResponse<bool, string>(false, "请填写InitialCatalog"));
        }
        if (string.IsNullOrEmpty(UserID))
        {
            return Json(new JsonResponse<bool, string>(false, "请填写UserID"));
        }
        if (string.IsNullOrEmpty(Password))
        {
            return Json(new JsonResponse<bool, string>(false, "请填写Password"));
        }

        var connBuilder = new SqlConnectionStringBuilder
        {
            DataSource = DataSource,
            PersistSecurityInfo = true,
            UserID = UserID,
            Password = Password,
            InitialCatalog = InitialCatalog
        };
        string connStr = connBuilder.ConnectionString;
        var dictionary = new Dictionary<string, string>();
        DataTable body = new DataTable();
        if (string.IsNullOrEmpty(markdown))
        {
            // SQL Server counterpart. Type and maximum character length come straight from
            // COLUMNS; the length is null for non-character types and prints as empty. PK is '1'
            // when the column belongs to a PRIMARY KEY constraint, and the description column is
            // filled from COLUMN_DEFAULT. Rows are limited to the requested catalog, ignoring
            // case.
            string sqlStr = @"SELECT C.TABLE_NAME,
                        C.COLUMN_NAME AS '字段名',
                        C.DATA_TYPE  AS '数据类型',
                        C.CHARACTER_MAXIMUM_LENGTH AS '长度',
                        CASE C.IS_NULLABLE WHEN 'YES' THEN '' ELSE '1' END AS '非空',
                        CASE WHEN K.CONSTRAINT_NAME IS NULL THEN '' ELSE '1' END AS 'PK',
                        C.COLUMN_DEFAULT AS '字段说明'
                        from INFORMATION_SCHEMA.COLUMNS AS C
                        LEFT JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE AS K 
                        ON C.COLUMN_NAME=K.COLUMN_NAME AND
                        C.TABLE_NAME=K.TABLE_NAME AND
                        C.TABLE_SCHEMA=K.TABLE_SCHEMA AND
                        K.CONSTRAINT_NAME IN (SELECT T.CONSTRAINT_NAME FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS AS T
                        WHERE T.TABLE_NAME=K.TABLE_NAME AND T.TABLE_SCHEMA=K.TABLE_SCHEMA AND T.CONSTRAINT_TYPE='PRIMARY KEY')
                        WHERE LOWER(C.TABLE_NAME) != '__efmigrationshistory' AND LOWER(C.TABLE_CATALOG)=LOWER(@catalog)
                        ORDER BY C.TABLE_NAME,C.IS_NULLABLE;";
            using (var conn = new SqlConnection(connStr))
            {
                conn.Open();
                var cmd = new SqlCommand(sqlStr, conn);
                cmd.Parameters.AddWithValue("@catalog", InitialCatalog);
                using (var adapter = new SqlDataAdapter(cmd))
                {
                    adapter.Fill(body);
                }
                conn.Close();
            }
        }
        else
        {
            body = CodeCreate.GetMarkdownToDatatable(markdown, ref dictionary);
        }
        return Json(new JsonResponse<bool, string>(true, Generator(body, dictionary)));
    }

    /// <summary>
    /// 下载数据字典结构
    /// </summary>
    /// <returns></returns>
    public IActionResult down()
    {
        // Expects markdown laid out the way Generator writes it; without it there is nothing to
        // export.
        string markdown = (Request.Form != null && Request.Form.ContainsKey("markdown")) ? Request.Form["markdown"].ToString() : "";
        if (string.IsNullOrEmpty(markdown))
        {
            return Json(new JsonResponse<bool, string>(false, "请先连接数据库生成字典内容"));
        }

        // data maps each upper-cased table name to a Hashtable of field name to description, plus
        // __tablename for the table text. fieldHashtable collects the table currently being read.
        var fieldHashtable = new Hashtable();
        var data = new Hashtable();

        var dictionary = new Dictionary<string, string>();
        var tbname = "";
        string[] lines = markdown.SplitBy("\r", "\n");
        foreach (string line in lines)
        {
            var newTbname = "";
            var tbdesc = "";
            string[] tds = line.Split("|");
            // A header line stores the previous table under its name and opens a new one; a table
            // name repeated in two headers makes Hashtable.Add throw. Names are upper-cased
            // because Generator looks up custom descriptions with ToUpper.
            if (tds.Length == 1 && !dictionary.ContainsKey(tds[0]))
            {
                string[] values = tds[0].Split(new char[] { ' ', '#', '`' }, System.StringSplitOptions.RemoveEmptyEntries);
                if (values.Length > 0)
                {
                    newTbname = values[0].ToUpper();
                }
                if (values.Length > 1)
                {
                    foreach (string val in values.Skip(1))
                    {
                        tbdesc += val + " ";
                    }
                    tbdesc = tbdesc.Trim();
                }
                // tbname is empty before the first header, so nothing is stored then.
                if (!string.IsNullOrEmpty(tbname))
                {
                    data.Add(tbname, fieldHashtable);
                }
                tbname = newTbname;
                fieldHashtable = new Hashtable();
                fieldHashtable.Add("__tablename", tbdesc);
            }
            else
            {
                if (tds.Length > 6 && tds[1] != "字段名" && tds[1] != "-")
                {
                    // Only the field name and the sixth cell, the description, are kept; a
                    // repeated field overwrites the earlier description.
                    fieldHashtable[tds[1]] = tds[6];
                }
            }
        }
        // No later header flushes the last table, so it is stored here.
        if (!string.IsNullOrEmpty(tbname) && !data.ContainsKey(tbname))
        {
            data.Add(tbname, fieldHashtable);
        }

        // The JSON goes out as a Base64 data URI with a fixed file name. Its shape, for example
        // USERS mapping to __tablename 用户 and id 编号, is what GetJsonString2Dic reads back.
        string base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data)));
        return Json(new FileResponse<bool, string, string>(true, "DatabaseDictionary.json", "data:application/json;base64," + base64));
    }

    /// <summary>
    /// Turns rows laid out as a table name followed by six field columns into markdown. It writes a
    /// ### header and table head the first time each table name appears, then one row per field.
    /// Rows must arrive grouped by table, as the ORDER BY and the markdown order provide; a table
    /// that shows up again later gets no new header. The markdown is returned as Base64 of its
    /// UTF-8 bytes.
    /// </summary>
    private string Generator(DataTable dt, Dictionary<string, string> dic)
    {
        Dictionary<string, Dictionary<string, string>> customDescriptions = null;
        if (Request.Form != null && Request.Form.Files != null &&
             Request.Form.Files.Count > 0)
        {
            bool hascs = false;
            List<IFormFile> csIFiles = new List<IFormFile>();
            // The first .json upload is used and the loop stops there; every file before it is
            // treated as C# source. If any such file came first, the C# result below replaces the
            // JSON one.
            foreach (IFormFile IFile in Request.Form.Files)
            {
                if (IFile.FileName.ToLower().EndsWith(".json"))
                {
                    customDescriptions = GetJsonString2Dic(IFile);
                    break;
                }
                else
                {
                    csIFiles.Add(IFile);
                    hascs = true;
                }
            }
            if (hascs)
            {
                customDescriptions = GetCsString2Dic(csIFiles);
            }
        }

        var body = new StringBuilder();
        // dic is reused as the set of tables that already have a header, so it is emptied first.
        dic.Clear();
        Dictionary<string, string> cusDics = null;
        var currtbname = "";
        foreach (DataRow dr in dt.Rows)
        {
            currtbname = dr["TABLE_NAME"].ToString();
            if (!dic.ContainsKey(currtbname))
            {
                // Custom descriptions are keyed by upper-cased table name, and cusDics stays set
                // for all following rows of the same table.
                cusDics = customDescriptions != null && customDescriptions.ContainsKey(currtbname.ToUpper()) ? customDescriptions[currtbname.ToUpper()] : null;
                String tableName = "";
                if (cusDics != null && cusDics.ContainsKey("__tablename"))
                {
                    tableName = cusDics["__tablename"];
                }
                // The table text falls back to TABLE_DESC, a column that only the table parsed
                // from markdown has.
                if (string.IsNullOrEmpty(tableName) && dt.Columns.Contains("TABLE_DESC"))
                {
                    tableName = dr["TABLE_DESC"].ToString();
                }

                body.AppendLine($"### `{currtbname}` {tableName}");
                body.AppendLine("|字段名|数据类型|长度|非空|主键|字段说明|");
                body.AppendLine("|-|-|-|-|-|-|");
                dic.Add(currtbname, "");
            }
            // Cells are read by position, so both the SQL results and the markdown table, whose
            // columns have different names, fit. The flags accept '1' from the queries and 是 from
            // markdown parsed again, so a second pass keeps them.
            var fieldName = dr[1].ToString();
            var dataType = dr[2].ToString();
            var length = dr[3].ToString();
            var notNull = dr[4].ToString() == "1" || dr[4].ToString() == "是" ? "是" : "";
            var primaryKey = dr[5].ToString() == "1" || dr[5].ToString() == "是" ? "是" : "";
            var description = dr[6].ToString();
            // A non-empty custom description replaces the one from the source.
            if (cusDics != null && cusDics.ContainsKey(fieldName) && !string.IsNullOrEmpty(cusDics[fieldName]))
            {
                description = cusDics[fieldName];
            }
            body.AppendLine("|" + fieldName + "|" + dataType + "|" + length + "|" + notNull + "|" + primaryKey + "|" + description + "|");
        }

        return Convert.ToBase64String(Encoding.UTF8.GetBytes(body.ToString()));
    }

    /// <summary>
    /// json读取
    /// </summary>
    /// <param name="IFile"></param>
    /// <returns></returns>
    private Dictionary<string, Dictionary<string, string>> GetJsonString2Dic(IFormFile IFile)
    {
        // Reads the whole upload as UTF-8 and expects an object of objects: table name to field
        // name to description, the shape down produces. Keys match exactly, so table names must be
        // upper case for Generator to find them.
        string result = string.Empty;
        using (var stream = IFile.OpenReadStream())
        {
            byte[] bytes = new byte[(int)stream.Length];
            stream.Read(bytes, 0, (int)stream.Length);
            result = System.Text.Encoding.UTF8.GetString(bytes);
        }
        return JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(result);
    }

    /// <summary>
    /// cs文件读取
    /// </summary>
    /// <param name="IFiles"></param>
    /// <returns></returns>
    private Dictionary<string, Dictionary<string, string>> GetCsString2Dic(List<IFormFile> IFiles)
    {
        // Parses C# entity classes into the same table-to-fields map as the JSON upload. In each
        // file, the first line containing class names the table. A /// word before it becomes
        // __tablename, and each property or field takes the /// lines above it as its description.
        Dictionary<string, Dictionary<string, string>> data = new Dictionary<string, Dictionary<string, string>>();
        Dictionary<string, string> dic = new Dictionary<string, string>();
        foreach (IFormFile IFile in IFiles)
        {
            string result = string.Empty;
            // Each file gets its own map. It is registered in data as soon as the class name is
            // found, and later field entries land in that same object.
            dic = new Dictionary<string, string>();
            using (var stream = IFile.OpenReadStream())
            {
                byte[] bytes = new byte[(int)stream.Length];
                stream.Read(bytes, 0, (int)stream.Length);
                result = System.Text.Encoding.UTF8.GetString(bytes);
                string[] arrStr = result.SplitBy("\r", "\n");
                string tableName = "";
                string description = "";
                foreach (string str in arrStr)
                {
                    if (tableName == "" && str.Contains("class"))
                    {
                        // Takes the text after the last class and before any ':' base list,
                        // upper-cased, so public class UserInfo : Entity gives USERINFO. Two files
                        // with the same class name make data.Add throw.
                        tableName = str.Substring(str.LastIndexOf("class") + 5).Split(':')[0].Trim().ToUpper();
                        data.Add(tableName, dic);
                    }
                    else
                    {
                        var temp = str.Trim();
                        //表格备注
                        if (string.IsNullOrEmpty(tableName) && temp.StartsWith("///") && !temp.Contains("summary>"))
                        {
                            // Only the first word of a /// line is kept, and TryAdd keeps the
                            // first such line, so /// 用户表 信息 yields 用户表.
                            string[] arrComment = temp.Split(new char[] { ' ', '/' }, System.StringSplitOptions.RemoveEmptyEntries);
                            string fieldComment = "";
                            if (arrComment.Length > 0)
                            {
                                foreach (string val in arrComment.Take(1))
                                {
                                    fieldComment += val + " ";
                                }
                            }
                            dic.TryAdd("__tablename", fieldComment.Trim());
                        }
                        //识别字段备注
                        if (!string.IsNullOrEmpty(tableName))
                        {
                            var arrStr2 = temp.Split(new char[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                            // A line such as /// <summary> splits into /// and the tag, so the
                            // second-word test skips it; other /// lines have their words added to
                            // description.
                            if (temp.StartsWith("///") && arrStr2.Length > 1 && !arrStr2[1].Contains("summary>"))
                            {
                                arrStr2 = temp.Split(new char[] { ' ', '/' }, System.StringSplitOptions.RemoveEmptyEntries);
                                string fieldComment = "";
                                if (arrStr2.Length > 0)
                                {
                                    foreach (string val in arrStr2)
                                    {
                                        fieldComment += val + " ";
                                    }
                                }
                                description += fieldComment;
                            }
                            else if (temp.StartsWith("public") || temp.StartsWith("private"))
                            {
                                // Lines containing '(' are methods or constructors and are skipped
                                // without clearing description, so their comments carry into the
                                // next field.
                                if (!temp.Contains("("))
                                {
                                    // The name is the last word before one starting with { or =,
                                    // so public string Name { get; set; } gives Name. A repeated
                                    // name makes Add throw.
                                    dic.Add(arrStr2.TakeWhile(word => !word.StartsWith("{") && !word.StartsWith("=")).Last(), description.Trim());
                                    description = "";
                                }
                            }
                        }
                    }
                }
            }
        }
        return data;
    }

}
