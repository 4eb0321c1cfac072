/*
 * Runs one command against a database connection and prints its result to the console as JSON.
 * Execute opens the connection, attaches it to the command, and uses the flag to choose between
 * reading rows and counting affected rows. For queries, ToJson walks the reader row by row and
 * passes each column name and value through JsonEscape so that quotes and control characters stay
 * valid inside JSON strings.
 */
using System;
using System.Text;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace sqlrunner
{
    class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: sqlrunner <connection string> <sql> [--query]");
                return;
            }
            Execute(new SqliteConnection(args[0]), new SqliteCommand(args[1]), args.Length > 2 && args[2] == "--query");
        }

        /// <summary>
        /// Every value is written as a JSON string, so numbers appear quoted and a database null
        /// becomes an empty string. With no rows, only the brackets are printed.
        /// </summary>
        public static string ToJson(DbDataReader rdr)
        {
            StringBuilder ret = new StringBuilder();
            
            int fieldCount = rdr.FieldCount;
            ret.Append("[\n");
            // i counts rows only so that a comma can go before each row after the first.
            for (int i = 0; rdr.Read(); i++) 
            {
                if (i > 0)
                {
                    ret.Append(",\n");
                }
                ret.Append("  {");
                for (int c = 0; c < fieldCount; c++)
                {
                    if (c > 0)
                    {
                        ret.Append(", ");
                    }
                    
                    ret.AppendFormat(
                        " \"{0}\": \"{1}\"",
                        JsonEscape(rdr.GetName(c)),
                        JsonEscape(Convert.ToString(rdr.GetValue(c))));
                }
                ret.Append(" }");
            }
            ret.Append("\n]");

            return ret.ToString();
        }

        private static string JsonEscape(string text)
        {
            // Empty input is returned unchanged because there is nothing to escape.
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            StringBuilder escaped = new StringBuilder(text.Length);
            foreach (char ch in text)
            {
                switch (ch)
                {
                    case '"': escaped.Append("\\\""); break;
                    case '\\': escaped.Append("\\\\"); break;
                    case '\n': escaped.Append("\\n"); break;
                    case '\r': escaped.Append("\\r"); break;
                    case '\t': escaped.Append("\\t"); break;
                    default:
                        if (ch < ' ')
                        {
                            escaped.AppendFormat("\\u{0:x4}", (int)ch);
                        }
                        else
                        {
                            escaped.Append(ch);
                        }
                        break;
                }
            }
            return escaped.ToString();
        }

        public static void Execute(DbConnection connection, DbCommand command, bool isQuery)
        {
            connection.Open();
            try
            {
                command.Connection = connection;
                // isQuery decides whether rows are read and printed or only the affected-row count is
                // printed.
                if (isQuery)
                {
                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        Console.WriteLine(Program.ToJson(reader));
                    }
                }
                else
                {
                    Console.WriteLine("{ \"rowsAffected\": " + command.ExecuteNonQuery() + "}");
                }
            }
            finally
            {
                connection.Close();
            }
        }
    }
}
