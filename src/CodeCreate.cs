/*
 * Helpers that talk to a SQL Server instance through SqlConnection, and that turn generated
 * markdown back into rows. The thread-static _basename chooses the catalog that connStr puts into
 * every connection string. TablesInit and FiledInit therefore set it before they open a
 * connection, while DatabaseInit uses whatever the current thread last set. GetMarkdownToDatatable
 * builds a DataTable whose column positions match the query results that the controller passes to
 * its generator, so edited markdown can be processed again like a fresh database read.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Wlniao;

public class CodeCreate
{
    /// <summary>
    /// Each thread keeps its own copy, so one thread's catalog choice is not seen by another. A
    /// thread that never assigned it gets null, which connStr turns into an empty catalog.
    /// </summary>
    [System.ThreadStatic]
    public static string _basename;

    /// <summary>
    /// MSSQL数据库连接拼装
    /// </summary>
    public static string connStr
    {
        get
        {
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = ".",
                PersistSecurityInfo = true,
                UserID = "sa",
                Password = "your_password",
                InitialCatalog = _basename ?? string.Empty
            };
            return builder.ConnectionString;
        }
    }

    /// <summary>
    /// 字段查询sql语句（库名以参数@schema传入）
    /// </summary>
    public static string sqlStr
    {
        get
        {
            // MySQL-style column query. COLUMN_TYPE is cut at the first '(' for the type and
            // between the brackets for the length: varchar(255) gives varchar and 255,
            // decimal(10,2) gives decimal and 10,2, and a type without brackets such as datetime
            // gives datetime in both columns. Required and primary-key columns are marked 是, which
            // the generator also reads as true. Ordering by IS_NULLABLE puts NO before YES inside
            // each table.
            return @"SELECT C.TABLE_NAME,
                        C.COLUMN_NAME AS '字段名',
                        SUBSTRING_INDEX(C.COLUMN_TYPE,'(',1)  AS '数据类型',
                        SUBSTRING_INDEX(SUBSTRING_INDEX(C.COLUMN_TYPE,'(',-1),')',1)  AS '长度',
                        CASE C.IS_NULLABLE WHEN 'YES' THEN '' ELSE '是' END AS '非空',
                        CASE K.CONSTRAINT_NAME WHEN 'PRIMARY' THEN '是' ELSE '' END AS 'PK',
                        C.COLUMN_COMMENT AS '字段说明' from INFORMATION_SCHEMA.`COLUMNS` AS C
                        LEFT JOIN INFORMATION_SCHEMA.`KEY_COLUMN_USAGE` AS K ON C.COLUMN_NAME=K.COLUMN_NAME AND C.TABLE_NAME=K.TABLE_NAME AND C.TABLE_SCHEMA=K.TABLE_SCHEMA AND K.CONSTRAINT_NAME='PRIMARY'
                        WHERE LOWER(C.TABLE_NAME) != '__efmigrationshistory' AND LOWER(C.TABLE_SCHEMA)=LOWER(@schema)
                        ORDER BY C.TABLE_NAME,C.IS_NULLABLE;";
        }
    }

    /// <summary>
    /// 数据库加载初始化
    /// </summary>
    public static List<string> DatabaseInit()
    {
        List<string> databases = new List<string>();
        using (SqlConnection conn = new SqlConnection(connStr))
        {
            conn.Open();
            // dbid values 1 to 4 are the SQL Server system databases, so only user databases are
            // listed.
            SqlCommand cmd = new SqlCommand("select name from sysdatabases where dbid>4;", conn);
            cmd.CommandType = CommandType.Text;
            SqlDataReader reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                databases.Add(reader["name"].ToString());
            }
            reader.Close();
        }
        return databases;
    }

    /// <summary>
    /// 表名加载初始化
    /// </summary>
    public static List<string> TablesInit(string basename)
    {
        // Assigned before connStr is read so the connection opens on the requested catalog; it
        // stays set for later calls on this thread.
        _basename = basename;
        List<string> dBtables = new List<string>();
        using (SqlConnection conn = new SqlConnection(connStr))
        {
            conn.Open();
            // xtype 'u' limits the list to user tables, returned in alphabetical order.
            SqlCommand cmd = new SqlCommand("select name from sysobjects where xtype='u' order by name asc;", conn);
            cmd.CommandType = CommandType.Text;
            SqlDataReader reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                dBtables.Add(reader["name"].ToString());
            }
            reader.Close();
        }
        return dBtables;
    }

    /// <summary>
    /// 字段加载
    /// </summary>
    public static DataTable FiledInit(string basename, string tablename)
    {
        _basename = basename;
        DataTable dt = new DataTable();
        // Matches on table name only, so same-named tables in different schemas of the catalog all
        // contribute rows.
        string sqlstr = "select COLUMN_NAME name,DATA_TYPE type from INFORMATION_SCHEMA.COLUMNS where table_name=@tablename;";
        using (SqlConnection conn = new SqlConnection(connStr))
        {
            try
            {
                conn.Open();
                SqlCommand sqlCmd = new SqlCommand(sqlstr, conn);
                sqlCmd.CommandType = CommandType.Text;
                // A null table name is sent as an empty string, which matches no table and leaves
                // the result empty.
                sqlCmd.Parameters.AddWithValue("@tablename", tablename ?? string.Empty);
                SqlDataAdapter sda = new SqlDataAdapter(sqlCmd);
                sda.Fill(dt);
                conn.Close();
            }
            catch (System.Exception)
            {
                // The connection is closed and the exception is rethrown with throw;, which keeps
                // the original stack trace for the caller.
                conn.Close();
                throw;
            }
        }
        return dt;
    }

    /// <summary>
    /// 数据库数据类型转换
    /// </summary>
    public static string DatabaseType2cType(string bType)
    {
        // Exact, case-sensitive match on the SQL type name. For example, money maps to double, and
        // any unlisted type such as text returns the empty string.
        string cType = "";
        switch (bType)
        {
            case "varchar":
            case "nvarchar":
            case "char":
            case "nchar":
                cType = "string";
                break;
            case "int":
                cType = "int";
                break;
            case "bigint":
                cType = "long";
                break;
            case "decimal":
            case "money":
            case "float":
                cType = "double";
                break;
            case "bit":
                cType = "bool";
                break;
            case "datetime":
                cType = "DateTime";
                break;
        }
        return cType;
    }

    /// <summary>
    /// Rebuilds generator input from markdown laid out the way Generator writes it. A header such
    /// as ### `users` 用户 names the table and its description, and each |a|b|c|d|e|f| row supplies
    /// one field. Columns 1 to 6 sit at the same positions as the SQL result columns, so
    /// Generator's index-based reads work on either table. The dictionary is only read: a
    /// single-cell line equal to one of its keys is not treated as a header.
    /// </summary>
    public static DataTable GetMarkdownToDatatable(string markdown, ref Dictionary<string, string> dictionary)
    {
        DataTable body = new DataTable();
        body.Columns.Add("TABLE_NAME");
        body.Columns.Add("1");
        body.Columns.Add("2");
        body.Columns.Add("3");
        body.Columns.Add("4");
        body.Columns.Add("5");
        body.Columns.Add("6");
        body.Columns.Add("TABLE_DESC");

        string tbname = "";
        string tbdesc = "";
        string[] lines = markdown.SplitBy("\r", "\n");
        foreach (string line in lines)
        {
            string[] tds = line.Split("|");
            DataRow tr = body.NewRow();
            // A line without any '|' is a header. Splitting on spaces, '#' and backticks turns ###
            // `users` 用户 信息 into tbname users and tbdesc 用户 信息. An empty line also lands here; it
            // clears tbdesc but leaves tbname, because no words remain.
            if (tds.Length == 1 && !dictionary.ContainsKey(tds[0]))
            {
                tbdesc = "";
                string[] values = tds[0].Split(new char[] { ' ', '#', '`' }, System.StringSplitOptions.RemoveEmptyEntries);
                if (values.Length > 0)
                {
                    tbname = values[0];
                }
                if (values.Length > 1)
                {
                    foreach (string val in values.Skip(1))
                    {
                        tbdesc += val + " ";
                    }
                    tbdesc = tbdesc.Trim();
                }
            }
            else
            {
                // |name|type|...| splits into eight cells whose first and last are empty, so
                // tds[1] to tds[6] are the six fields. The 字段名 title row and the |-|-| separator
                // row are skipped by their first cell.
                if (tds.Length > 6 && tds[1] != "字段名" && tds[1] != "-")
                {
                    tr["TABLE_NAME"] = tbname;
                    tr["TABLE_DESC"] = tbdesc;
                    tr["1"] = tds[1];
                    tr["2"] = tds[2];
                    tr["3"] = tds[3];
                    tr["4"] = tds[4];
                    tr["5"] = tds[5];
                    tr["6"] = tds[6];
                    body.Rows.Add(tr);
                }
            }
        }
        return body;
    }

    /// <summary>
    /// 文件写入
    /// </summary>
    public static void FileWrite(List<string> list, string path)
    {
        // FileMode.Create overwrites any existing file at path, and each list entry is written as
        // one line.
        using (FileStream fs = new FileStream(path, FileMode.Create))
        {
            using (StreamWriter sw = new StreamWriter(fs))
            {
                foreach (var file in list)
                {
                    sw.WriteLine(file);
                }
            }
        }
    }
}
