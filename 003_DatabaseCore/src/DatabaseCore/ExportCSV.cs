using System;
using System.IO;
using System.Text;
using System.Data.SQLite;
using System.Data;

namespace DatabaseCore
{
    public class ExportCSV
    {
        SQLiteConnection dbConnection;
        SQLiteCommand sqlCmd2;

        public ExportCSV(string exportdir, string dbName)
        {
            // Must be set before InitDB, which combines it with the database name.
            ExportDir = exportdir;
            InitDB(dbName);
        }

        public string ExportDir { get; set; }

        public void InitDB(string dbName)
        {
            try
            {
                // opening db 
                string destpath = Path.Combine(ExportDir, dbName);
                // Strips a URI-style prefix so SQLite gets a plain file path.
                destpath = destpath.Replace("file://", "");
                // This only builds the connection; it is opened for each export and closed
                // afterwards.
                dbConnection = new SQLiteConnection("Data Source=" + destpath + ";Version=3;");
                if (dbConnection == null)
                    throw new Exception("Cannot open database.");
                sqlCmd2 = new SQLiteCommand(dbConnection);
            }
            catch (Exception e)
            {
                var msg = e.Message;
                throw;
            }
        }

        public void ExportToCSVfile(string fileOut, string sqlQuery)
        {
            //provide the delimiter, in which to seperate the output
            string delimiter = ",";

            try
            {
                dbConnection.Open();
                sqlCmd2.CommandText = sqlQuery;

                //reading the data from the db and loading it into a datareader
                using SQLiteDataReader dr = sqlCmd2.ExecuteReader();

                //getting the table schema from the datareader, to fetch the column names, to be put in CSV file as header, if required
                DataTable dtSchemaTable = dr.GetSchemaTable();
                Encoding utf8 = Encoding.UTF8;
                // Overwrites any existing file. Encoding.UTF8 also writes a byte order mark.
                using (StreamWriter sw = new StreamWriter(fileOut, false, utf8))
                {
                    //write the column names as the first line in the CSV file
                    sw.WriteLine(columnNames(dtSchemaTable, delimiter));

                    //read the records from the database one by one, and populate the same in the CSV file
                    while (dr.Read())
                    {
                        //lineStr holds the output row string
                        string lineStr = string.Empty; 
                        // A null field is written as nothing, but the delimiter is still added, so
                        // every row has as many fields as the header.
                        for (int i = 0; i < dr.FieldCount; i++)
                        {
                            // sometimes the field is null. don't know why
                            if (!dr.IsDBNull(i))
                            {
                                string data = string.Empty;
                                try
                                {
                                    // convert all fields to strings since we are creating a CSV import file
                                    if (dr.GetFieldType(i) == typeof(Int64))
                                        data = dr.GetInt64(i).ToString();
                                    else if (dr.GetFieldType(i) == typeof(Int32))
                                        data = dr.GetInt32(i).ToString();
                                    else if (dr.GetFieldType(i) == typeof(double))
                                        data = dr.GetDouble(i).ToString();
                                    else data = dr.GetFieldAffinity(i) == TypeAffinity.Text ? dr.GetString(i) : Convert.ToString(dr.GetValue(i));
                                }
                                catch // assume it was null
                                {
                                    // A field that fails to convert becomes empty rather than
                                    // stopping the export.
                                    data = string.Empty;
                                }
                                // remove any internal double quotes
                                data = data.Replace("\"", "");
                                // remove any new lines or returns
                                data = data.Replace("\n", " ");
                                // With quotes stripped and line breaks turned into spaces, each
                                // record stays on one line and only commas need quoting. For
                                // example, a,"b" followed by a newline and c becomes "a,b c".
                                data = data.Replace("\r", " ");
                                // if there is a comma in the data, then double quote the string
                                if (data.Contains(","))
                                    lineStr = lineStr + "\"" + data + "\"";
                                else
                                    lineStr += data;
                            }
                            // if the row isn't over, add the delimiter (comma)
                            if (i < dr.FieldCount - 1) lineStr += delimiter;
                        }

                        //write the data to the file
                        sw.WriteLine(lineStr);
                    }
                }
                //close the reader
                dr.Close();
                return;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // Closing here even when the query fails lets the same instance run another
                // export.
                dbConnection.Close();
            }
        }

        private string columnNames(DataTable dtSchemaTable, string delimiter)
        {
            //Build the CSV file data as a Comma separated string.
            string columnNames = string.Empty;
            // "tab" in any case maps to a tab character. The export passes ",", so the header is
            // comma-separated.
            if (delimiter.ToLower()=="tab")
                delimiter = "\t";
            for (int i = 0; i < dtSchemaTable.Rows.Count; i++)
            {
                // The first column of the schema table holds the column name.
                columnNames += dtSchemaTable.Rows[i][0].ToString();

                //Add the delimiter
                if (i < dtSchemaTable.Rows.Count - 1)
                    columnNames += delimiter;
            }
            return columnNames;
        }
    }
}
