/*
 * Connects to a SQL Server 2000 or 2005 instance through SMO and writes one table's definition,
 * and then each of its indexes, keys, triggers and constraints, into separate .sql files under a
 * chosen directory. Main parses the arguments, connects, picks scripting options by server version
 * and then scripts one object at a time. Every object goes through ScriptIt, which points the
 * shared Scripter at a new file name and counts the objects that succeed. File names are built as
 * schema.table[.object].kind.sql, with each part passed through Scrub. The Scripter's options
 * carry over between calls, so the order in which Main switches them on and off decides what each
 * file contains.
 */
using System;
using System.IO;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using System.Text;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Common;

namespace ScriptTable
{
    /// <summary>
    /// Holds all the logic in static members, so one run of Main scripts exactly one table.
    /// </summary>
    class ScriptTable
    {
        /// <summary>
        /// Incremented by ScriptIt only after a Script call returns without an exception, so failed
        /// objects are left out of the total printed at the end.
        /// </summary>
        private static int ObjectCnt = 0;

        static void Main(string[] args)
        {
            DateTime StartTime = System.DateTime.Now;
            string SaveDir;         // The path to create the resulting directories in.
            string ServerName;      // The name of the Server instance to connect to (including instance name if applicable)
            string DatabaseName;    // The name of the Database that the object resides in.
            string tableName;       // The name of the table to be scripted.

            // Takes exactly 4 arguments (Windows authentication) or 6 (SQL login and password);
            // any other count, including 5, prints the usage text and exits.
            if (args.Length != 4 && args.Length != 6)
            {
                PrintInstructions();
                return;
            }

            SaveDir = args[0];

            ServerName = args[1].ToUpper();
            DatabaseName = args[2];
            tableName = args[3];

            // Create a connection object to the server
            ServerConnection svrConn = new ServerConnection();
            // With 6 arguments the SQL login replaces integrated security; with 4, LoginSecure
            // keeps its default.
            if (args.Length == 6)
            {
                svrConn.LoginSecure = false;
                svrConn.Login = args[4];
                svrConn.Password = args[5];
            }
            svrConn.ServerInstance = ServerName;
            svrConn.DatabaseName = DatabaseName;

            Server SMOserver = new Server(svrConn);

            Urn[] objarray;

            Scripter scrp;

            string SqlServerVersion;

            // Initialize and the version lookup share one catch, so any failure in either,
            // whatever its cause, is reported as a connection failure.
            try
            {
                SMOserver.Initialize();
                SqlServerVersion = SMOserver.Information.VersionString;
            }
            catch
            {
                Console.WriteLine("\nERROR: Connection to Server " + ServerName +
                    ", Database " + DatabaseName + " failed\n");
                return;
            }

            Database db = SMOserver.Databases[DatabaseName];

            // Remove any trailing directory separators
            while (SaveDir.EndsWith(Path.DirectorySeparatorChar))
                SaveDir = SaveDir.Substring(0, SaveDir.Length - 1);
            // Trailing separators are trimmed and exactly one is added back. "C:\out\\" becomes
            // "C:\out\", and "out//" becomes "out/".
            SaveDir += Path.DirectorySeparatorChar;

            // Check if the output directory exists and, if not, create it.

            if (Directory.Exists(SaveDir) == false)
            {
                try
                {
                    Directory.CreateDirectory(SaveDir);
                }
                catch
                {
                    Console.WriteLine("\nERROR: the Path \"" + SaveDir + "\" does not exist\n");
                    return;
                }
            }

            // A one-element array is reused for every object, and each ScriptIt call scripts only
            // the single object whose Urn is placed in slot 0.
            objarray = new Urn[1];

            // Instantiate a scripter
            scrp = new Scripter(SMOserver);

            // Set the scripting options that will apply to all scripting operations.
            scrp.Options.AnsiFile = true;
            // With AppendToFile off, each ScriptIt call writes its file afresh instead of adding
            // to an existing one.
            scrp.Options.AppendToFile = false;
            scrp.Options.ContinueScriptingOnError = true;
            scrp.Options.ExtendedProperties = true;
            scrp.Options.IncludeHeaders = true;
            scrp.Options.PrimaryObject = true;
            scrp.Options.SchemaQualify = true;
            scrp.Options.ToFileOnly = true;
            scrp.Options.ConvertUserDefinedDataTypesToBaseType = true;

            // Set the scripting options that do not apply to all scripting operations.
            if (SqlServerVersion.StartsWith("8."))
            {
                scrp.Options.TargetServerVersion = Microsoft.SqlServer.Management.Smo.SqlServerVersion.Version80;
                scrp.Options.Permissions = false;
            }
            else if (SqlServerVersion.StartsWith("9."))
            {
                scrp.Options.TargetServerVersion = Microsoft.SqlServer.Management.Smo.SqlServerVersion.Version90;
                scrp.Options.Permissions = true;
            }
            else
            {
                Console.WriteLine("\nERROR: Only SQL Server 2000 and SQL Server 2005 databases are supported.\n");
                return;
            }

            // Use fully qualified name as the new parameter to tableName if necessary.
            string owner = "dbo";
            // The name is split only at the first dot. "sales.Orders" gives owner "sales" and
            // table "Orders", and "a.b.c" gives owner "a" and table "b.c". A leading dot (dot == 0)
            // is not treated as a separator.
            int dot = tableName.IndexOf(".", 0);

            if (dot > 0)
            {
                owner = tableName.Substring(0, dot);
                tableName = tableName.Substring(dot + 1);
            }

            // A missing table gives null here, which the next check turns into an error message.
            Table tb = SMOserver.Databases[DatabaseName].Tables[tableName, owner];

            if (tb == null)
            {
                Console.WriteLine("\nERROR: Table " + owner + "." + tableName + " does not exist\n");
                return;
            }

            objarray[0] = tb.Urn;

            // These options apply to the table script only. Keys, indexes, triggers and foreign
            // keys are left out of the table file because each of them is scripted into its own
            // file below.
            scrp.Options.DriAll = false;
            scrp.Options.Indexes = false;
            scrp.Options.Triggers = false;
            scrp.Options.NoFileGroup = false;
            scrp.Options.DriForeignKeys = false;
            scrp.Options.NoTablePartitioningSchemes = false;


            // The table file sits directly in SaveDir, for example "dbo.Orders.table.sql". The
            // permission block below appends to this same file, so it has to run after ScriptIt
            // has created it.
            string tablefilename = SaveDir + Scrub(tb.Schema) + "." + Scrub(tb.Name) + ".table.sql";
            Console.WriteLine("  Table: " + tb.Schema + "." + tb.Name);

            ScriptIt(objarray, scrp, tablefilename);

            // Get permissions
            if (SqlServerVersion.StartsWith("8."))    // table level permissions only settable via T-SQL in SQL Server 2000
            {
                // Uses the same server, database and credentials as the SMO connection, but over a
                // plain ADO.NET connection for the stored procedure call.
                string connectionString = "Data Source=" + ServerName + ";Initial Catalog=" + DatabaseName;
                if (args.Length == 6)
                    connectionString += ";Trusted_Connection=false;User ID=" + args[4] + ";Password=" + args[5];
                else
                    connectionString += ";Integrated Security=SSPI";

                SqlConnection conn = new SqlConnection(connectionString);
                conn.Open();

                SqlCommand cmd = new SqlCommand("sp_helprotect", conn);
                cmd.CommandType = CommandType.StoredProcedure;
                // The object name is bracket-quoted, and the table's schema is passed as the
                // grantor, so only rows whose grantor has that name are returned.
                cmd.Parameters.AddWithValue("@name", "[" + tb.Schema + "].[" + tb.Name + "]");
                cmd.Parameters.AddWithValue("@grantorname", tb.Schema);
                SqlDataReader reader = null;
                try
                {
                    // If the procedure call fails, the reader stays null and the permission step
                    // is skipped with no message.
                    reader = cmd.ExecuteReader();
                }
                catch
                {
                }

                String sqlOpt = "";
                StringBuilder sb = new StringBuilder(1024);

                if (reader != null && !reader.IsClosed)
                {
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            // The comparison uses the raw, untrimmed value including its trailing
                            // space. For a row with ProtectType "Grant_WGO ", Action "Select",
                            // Column ".", Owner "dbo", Object "Orders" and Grantee "app", the row
                            // becomes "GRANT SELECT ON [dbo].[Orders] TO [app] WITH GRANT OPTION".
                            if (reader["ProtectType"].ToString() == "Grant_WGO ")
                            {
                                sqlOpt = "GRANT";
                            }
                            else
                            {
                                // Other protect types are upper-cased and trimmed, so "Grant "
                                // becomes "GRANT" and "Deny " becomes "DENY".
                                sqlOpt = reader["ProtectType"].ToString().ToUpper().Trim();
                            }
                            sqlOpt = sqlOpt + " " + reader["Action"].ToString().ToUpper().Trim();
                            // A column list is added only when the row names a specific column.
                            // "(All+New)" and "." both mean the whole object.
                            if (reader["Column"].ToString().Trim() != "(All+New)" && reader["Column"].ToString().Trim() != ".")
                            {
                                sqlOpt = sqlOpt + " ( [" + reader["Column"].ToString().Trim() + "] )";
                            }
                            sqlOpt = sqlOpt + " ON [" + reader["Owner"].ToString().Trim() +
                                                    "].[" + reader["Object"].ToString().Trim() +
                                                    "] TO [" + reader["Grantee"].ToString().Trim() + "]";
                            if (reader["ProtectType"].ToString() == "Grant_WGO ")
                            {
                                sqlOpt = sqlOpt + " WITH GRANT OPTION";
                            }
                            sb.AppendLine(sqlOpt);
                            // Each statement is followed by its own GO batch separator and a blank
                            // line.
                            sb.AppendLine("GO\r\n");
                        }

                        // The leading line break keeps the first GRANT or DENY off the end of the
                        // table script's last line.
                        sqlOpt = "\r\n" + sb.ToString();

                        // Opens the table file in append mode and writes ASCII text. Nothing is
                        // written when sp_helprotect returns no rows.
                        FileStream fileStream = new FileStream(tablefilename, FileMode.Append, FileAccess.Write);
                        StreamWriter sw = new StreamWriter(fileStream, System.Text.Encoding.ASCII);
                        try
                        {
                            sw.Write(sqlOpt);
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e);
                        }
                        finally
                        {
                            sw.Flush();
                            sw.Dispose();
                            fileStream.Dispose();
                        }
                    }
                    reader.Close();
                }
                conn.Close();
            }


            // create the keys directory
            string keydir = SaveDir + Path.DirectorySeparatorChar + "Keys";
            if (Directory.Exists(keydir) == false)
            {
                Directory.CreateDirectory(keydir);
            }

            // create the indexes directory
            string idxdir = SaveDir + Path.DirectorySeparatorChar + "Indexes";
            if (Directory.Exists(idxdir) == false)
            {
                Directory.CreateDirectory(idxdir);
            }

            // Primary keys and unique keys are index objects in SMO, so this loop sends them to
            // the Keys directory and all other indexes to the Indexes directory.
            IEnumerator catalogEnumerator = tb.Indexes.GetEnumerator();
            while (catalogEnumerator.MoveNext())
            {

                Index idxproc = (Index)catalogEnumerator.Current;

                Console.WriteLine("    Index: " + idxproc.Name);
                objarray[0] = idxproc.Urn;

                string idxfilename;

                // use a different folder for the unique keys, primary keys, and indexes, and give unique indexes a different suffix

                if (idxproc.IndexKeyType.ToString() == "DriUniqueKey")
                {
                    // The suffix records the key kind, for example
                    // "Keys\dbo.Orders.UQ_Code.ukey.sql" for a unique key and ".pkey.sql" for a
                    // primary key.
                    idxfilename = keydir + Path.DirectorySeparatorChar + Scrub(tb.Schema) + "." + Scrub(tb.Name) + "." + Scrub(idxproc.Name) + ".ukey.sql";
                }
                else if (idxproc.IndexKeyType.ToString() == "DriPrimaryKey")
                {
                    idxfilename = keydir + Path.DirectorySeparatorChar + Scrub(tb.Schema) + "." + Scrub(tb.Name) + "." + Scrub(idxproc.Name) + ".pkey.sql";
                }
                else
                {
                    idxfilename = idxdir + Path.DirectorySeparatorChar + Scrub(tb.Schema) + "." + Scrub(tb.Name) + "." + Scrub(idxproc.Name) + ".index.sql";
                }

                ScriptIt(objarray, scrp, idxfilename);
            }

            // Create the triggers directory and write the triggers out
            string trigdir = SaveDir + Path.DirectorySeparatorChar + "Triggers";
            if (Directory.Exists(trigdir) == false)
            {
                Directory.CreateDirectory(trigdir);
            }

            // The table's triggers each go to their own ".trigger.sql" file under Triggers;
            // Triggers stays false, so they are not repeated in the table file.
            catalogEnumerator = tb.Triggers.GetEnumerator();
            while (catalogEnumerator.MoveNext())
            {
                Microsoft.SqlServer.Management.Smo.Trigger trigproc = (Microsoft.SqlServer.Management.Smo.Trigger)catalogEnumerator.Current;
                Console.WriteLine("    Trigger: " + trigproc.Name);
                objarray[0] = trigproc.Urn;

                string trigfilename = trigdir + Path.DirectorySeparatorChar + Scrub(tb.Schema) + "." + Scrub(tb.Name) + "." + Scrub(trigproc.Name) + ".trigger.sql";

                ScriptIt(objarray, scrp, trigfilename);

            }

            // create the Constraints directory

            string concdir = SaveDir + Path.DirectorySeparatorChar + "Constraints";
            if (Directory.Exists(concdir) == false)
            {
                Directory.CreateDirectory(concdir);
            }

            // check constraints

            scrp.Options.DriChecks = true;

            catalogEnumerator = tb.Checks.GetEnumerator();
            while (catalogEnumerator.MoveNext())
            {
                Check check = (Check)catalogEnumerator.Current;
                Console.WriteLine("    Constraint: " + check.Name);
                objarray[0] = check.Urn;

                string checkfilename = concdir + Path.DirectorySeparatorChar + Scrub(tb.Schema) + "." + Scrub(tb.Name) + "." + Scrub(check.Name) + ".chkconst.sql";
                ScriptIt(objarray, scrp, checkfilename);
            }

            // default constraints

            scrp.Options.DriChecks = false;

            // Default constraints belong to columns rather than to the table, so each column is
            // visited and those without one (a null DefaultConstraint) are skipped.
            catalogEnumerator = tb.Columns.GetEnumerator();
            while (catalogEnumerator.MoveNext())
            {
                Column colproc = (Column)catalogEnumerator.Current;
                if (colproc.DefaultConstraint != null)
                {
                    Console.WriteLine("    Constraint: " + colproc.DefaultConstraint.Name);
                    objarray[0] = colproc.DefaultConstraint.Urn;

                    string defcheckfilename = concdir + Path.DirectorySeparatorChar + Scrub(tb.Schema) + "." + Scrub(tb.Name) + "." + Scrub(colproc.DefaultConstraint.Name) + ".defconst.sql";
                    ScriptIt(objarray, scrp, defcheckfilename);
                }
            }

            // foreign key constraints

            scrp.Options.DriForeignKeys = true;
            // Turned on only now, after the table, index, trigger and constraint files are done,
            // so foreign keys appear only in their own ".fkey.sql" files in the Keys directory,
            // next to the primary and unique keys.
            scrp.Options.SchemaQualifyForeignKeysReferences = true; 

            catalogEnumerator = tb.ForeignKeys.GetEnumerator();
            while (catalogEnumerator.MoveNext())
            {
                ForeignKey fkey = (ForeignKey)catalogEnumerator.Current;
                Console.WriteLine("    Foreign Key: " + fkey.Name);
                objarray[0] = fkey.Urn;

                string fkeyfilename = keydir + Path.DirectorySeparatorChar + Scrub(tb.Schema) + "." + Scrub(tb.Name) + "." + Scrub(fkey.Name) + ".fkey.sql";
                ScriptIt(objarray, scrp, fkeyfilename);
            }

            // print out summary information as well as program run-time
            DateTime EndTime = System.DateTime.Now;

            // Only the start and end clock times are printed; no elapsed time is worked out.
            Console.WriteLine("\nBegan: " + StartTime.ToLongTimeString());
            Console.WriteLine("Ended: " + EndTime.ToLongTimeString());
            Console.WriteLine("\nNumber of objects scripted: " + ObjectCnt);
            Console.WriteLine("\nDone.\n");
        }

        /// <summary>
        /// Sets the output file on the shared Scripter before each call, so the file name always
        /// matches the object in the array. An exception is printed and leaves ObjectCnt unchanged,
        /// and the caller goes on to the next object.
        /// </summary>
        private static void ScriptIt(Urn[] urn, Scripter scrp, string filename)
        {
            scrp.Options.FileName = filename;
            try
            {
                scrp.Script(urn);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                return;
            }
            ObjectCnt++;
        }

        // Create a valid filename from string
        private static string Scrub(string name)
        {
            // Characters are replaced in three passes, for example "a/b" becomes "a_b" and
            // "Sales$2(x)" becomes "Sales-2-x-". The last pass also turns dots into dashes, so the
            // dots in a built file name only ever separate schema, table, object name and kind.
            name = Regex.Replace(name, "[<>;:*/#\\|\\?\\\\]", "_");
            name = Regex.Replace(name, "[@!%',{}=\\[\\]\\$\\(\\)\\^]", "-");
            name = Regex.Replace(name, "[~+\\.]", "-");
            return name;
        }

        // print out the directions for use.
        private static void PrintInstructions()
        {
            // The usage text lists the argument order that Main reads: path, server, database,
            // optional schema with table, then optional login and password.
            Console.WriteLine("\n  Usage:");
            Console.Write("\n  ScriptTable ");
            Console.Write("\"<Path>\" ");
            Console.Write("<Server> ");
            Console.Write("<Database> [<schema>.]<Table> ");
            Console.WriteLine("[<User> <Password>]\n");
            Console.WriteLine("  Where <Path> is the starting point for writing files.\n");
            Console.WriteLine("  If you are using the standard directory tree, <Path> will normally");
            Console.WriteLine("  be the \"Tables\" folder.\n");
            Console.WriteLine("  If <schema> is omitted, \"dbo\" will be assumed.\n");
            Console.WriteLine("  Optionally, for users who cannot connect using Windows Authentication, ");
            Console.WriteLine("  the Username and Password may be entered as the 5th and 6th parameters.\n");
            Console.WriteLine("  Note: only SQL Server 2000 & SQL Server 2005 databases are");
            Console.WriteLine("  supported by ScriptTable.exe.");
        }
    }

}
