/*
 * Moves old position rows between the rotahistorico table and per-unit, per-day XML files. run
 * turns ExportDate and DaysBehind into a midnight cutoff, streams every row at or before it,
 * ordered by unit and time, into files under LocationManager.XmlPath, and then deletes those rows
 * from the table. When it rewrites a day file it keeps the rows already filed there that come
 * before the first new row. runImport reads one such file back and inserts each position into
 * RotaHistorico. Both methods take their connection settings from the LocationManager loaded by
 * the base constructor.
 */
using System;
using System.Data.SqlClient;
using System.Text;
using System.Xml;
using System.IO;
using System.Collections.Generic;

namespace WebSafetyAnalyser.Processes
{
    public class ProcessP4 : Process
    {
        private DateTime exportDate;
        private Boolean isForce;
        private int daysBehind;
        private StringBuilder log;

        /// <summary>
        /// There is no getter. run reads the field directly, and its default DateTime.MinValue
        /// makes the cutoff subtraction throw for any positive DaysBehind, so set it before calling
        /// run.
        /// </summary>
        public DateTime ExportDate
        {
            set { this.exportDate = value; }
        }

        public Boolean IsForce
        {
            set { this.isForce = value; }
            get { return this.isForce; }
        }

        public int DaysBehind
        {
            set { this.daysBehind = value; }
            get { return this.daysBehind; }
        }

        public void run()
        {
            this.log = new StringBuilder();
            // Example: an ExportDate at 15:30 on day D with DaysBehind 7 gives 15:30 on D-7, and
            // the next line truncates that to midnight of D-7. DaysBehind 0 gives midnight of the
            // export day itself.
            DateTime deleteDate = this.exportDate.Subtract(new TimeSpan(24 * this.daysBehind, 0, 0));
            deleteDate = new DateTime(deleteDate.Year, deleteDate.Month, deleteDate.Day, 0, 0, 0);
            // The connection uses SQL Server login credentials from the LocationManager settings.
            String connectionString = String.Format("Server={0};Database={1};uid={2};pwd={3};", LocationManager.SRServiceName, LocationManager.SRDB, LocationManager.SRUser, LocationManager.SRPass);
            SqlConnection conn = new SqlConnection(connectionString);
            conn.Open();

            StringBuilder selectSQL = new StringBuilder();
            selectSQL.Append("select ");
            selectSQL.Append("unitid, ");
            selectSQL.Append("data, ");
            selectSQL.Append("latitude, ");
            selectSQL.Append("longitude, ");
            selectSQL.Append("velocidade, ");
            selectSQL.Append("rumo, ");
            selectSQL.Append("altitude, ");
            selectSQL.Append("satelites, ");
            selectSQL.Append("inputs, ");
            selectSQL.Append("outputs, ");
            selectSQL.Append("custominput_1, ");
            selectSQL.Append("custominput_2, ");
            selectSQL.Append("razaosmsid ");
            selectSQL.Append("from rotahistorico ");
            // The bound is inclusive, so a row stamped exactly at the cutoff midnight is exported
            // and deleted in this run.
            selectSQL.Append("where data <= @deleteDate ");
            // Ordering by unit and then time makes each (unit, day) pair one contiguous run of
            // rows. The loop therefore switches files only at those boundaries, and the first row
            // of each run is its earliest, which the XPath filter below relies on.
            selectSQL.Append(" order by unitid asc, data asc");

            StringBuilder deleteSQL = new StringBuilder();
            deleteSQL.Append("delete from rotahistorico ");
            deleteSQL.Append("where data <= @deleteDate ");

            String select = selectSQL.ToString();
            String delete = deleteSQL.ToString();
                              
            SqlCommand Command = new SqlCommand(select, conn);
            Command.Parameters.AddWithValue("@deleteDate", deleteDate);
            SqlDataReader Reader = Command.ExecuteReader();
            String lastUnitId = "";
            XmlTextWriter textWriter = null;
            String lastRawDate = null;
            while (Reader.Read())
            {
                DateTime currentData = Reader.GetDateTime(1);
                if (Reader.GetValue(0).ToString() != lastUnitId)
                {
                    lastUnitId = Reader.GetValue(0).ToString();
                    createPath(lastUnitId);
                    // For unit 17 the path is XmlPath/17/yyyyMMdd.xml, with month and day
                    // zero-padded to two digits.
                    String filename = Path.Combine(LocationManager.XmlPath, lastUnitId, String.Format("{0}.xml", String.Format("{0:0000}{1:00}{2:00}", currentData.Year, currentData.Month, currentData.Day)));
                    // The previous file is finished before the next is opened. Closing the ps root
                    // keeps the file well-formed so that a later run can Load it and runImport can
                    // parse it.
                    if (textWriter != null)
                    {
                        textWriter.WriteEndElement();  
                        textWriter.WriteEndDocument();
                        textWriter.Close();
                    }
                    // FileMode.Create replaces any file already at this path. Its rows from before
                    // this run's first row of the day, such as a row at an earlier run's midnight
                    // cutoff, are already deleted from the table, so they are written again first.
                    XmlDocument earlier = new XmlDocument();
                    // If no file exists, the document stays empty and SelectNodes below finds
                    // nothing.
                    if (File.Exists(filename)) earlier.Load(filename);
                    FileStream fs = new FileStream(filename, FileMode.Create);         
                    textWriter = new XmlTextWriter(fs, Encoding.UTF8);
                    textWriter.Formatting = Formatting.Indented;
                    textWriter.WriteStartDocument();
                    textWriter.WriteStartElement("ps");
                    // XPath's < converts both sides to numbers, so the 14-digit yyyyMMddHHmmss
                    // stamps compare in time order. Only rows strictly earlier than the current
                    // row are copied into the new file.
                    foreach (XmlNode earlierRow in earlier.SelectNodes(String.Format("/ps/p[@d < {0:yyyyMMddHHmmss}]", currentData))) earlierRow.WriteTo(textWriter);
                }
                // A day change within one unit enters only this block. A unit change whose first
                // day matches the previous row's day skips it, and the row goes to the file the
                // unit block just opened. The first row always enters here as well, because
                // lastRawDate starts null, so its file is opened twice: the second pass reloads
                // what the first wrote and keeps the same earlier rows.
                if (String.Format("{0:0000}{1:00}{2:00}", currentData.Year, currentData.Month, currentData.Day) != lastRawDate)
                {
                    lastRawDate = String.Format("{0:0000}{1:00}{2:00}", currentData.Year, currentData.Month, currentData.Day);
                    String filename = Path.Combine(LocationManager.XmlPath, lastUnitId, String.Format("{0}.xml", String.Format("{0:0000}{1:00}{2:00}", currentData.Year, currentData.Month, currentData.Day)));
                    if (textWriter != null)
                    {
                        textWriter.WriteEndElement();  
                        textWriter.WriteEndDocument();
                        textWriter.Close();
                    }
                    XmlDocument earlier = new XmlDocument();
                    if (File.Exists(filename)) earlier.Load(filename);
                    FileStream fs = new FileStream(filename, FileMode.Create);
                    textWriter = new XmlTextWriter(fs, Encoding.UTF8);
                    textWriter.Formatting = Formatting.Indented;
                    textWriter.WriteStartDocument();
                    textWriter.WriteStartElement("ps");
                    foreach (XmlNode earlierRow in earlier.SelectNodes(String.Format("/ps/p[@d < {0:yyyyMMddHHmmss}]", currentData))) earlierRow.WriteTo(textWriter);

                }
                // Each row becomes one p element, and these short attribute names are the keys
                // runImport reads back.
                textWriter.WriteStartElement("p");
                textWriter.WriteAttributeString("u",Reader.GetValue(0).ToString());
                // The stamp is yyyyMMddHHmmss, e.g. a time of 13:45:02 ends it in 134502.
                // runImport splits it at offsets 0, 4, 6, 8, 10 and 12.
                textWriter.WriteAttributeString("d", String.Format("{0:0000}{1:00}{2:00}{3:00}{4:00}{5:00}", Reader.GetDateTime(1).Year, Reader.GetDateTime(1).Month, Reader.GetDateTime(1).Day, Reader.GetDateTime(1).Hour, Reader.GetDateTime(1).Minute, Reader.GetDateTime(1).Second));
                // Doubles are written in the current culture's number format and runImport parses
                // them the same way, so export and import must run under matching culture
                // settings.
                textWriter.WriteAttributeString("la",Reader.GetDouble(2).ToString());
                textWriter.WriteAttributeString("lo",Reader.GetDouble(3).ToString());
                // The typed getters throw on NULL or on a mismatched column type, so each selected
                // column must hold a non-null value of the read type.
                textWriter.WriteAttributeString("v",Reader.GetInt32(4).ToString());
                textWriter.WriteAttributeString("r",Reader.GetInt32(5).ToString());
                textWriter.WriteAttributeString("a", Reader.GetDouble(6).ToString());
                textWriter.WriteAttributeString("s",Reader.GetInt32(7).ToString());
                textWriter.WriteAttributeString("i",Reader.GetInt32(8).ToString());
                textWriter.WriteAttributeString("o",Reader.GetInt32(9).ToString());
                textWriter.WriteAttributeString("c1", Reader.GetInt32(10).ToString());
                textWriter.WriteAttributeString("c2",Reader.GetInt32(11).ToString());
                textWriter.WriteAttributeString("rid",Reader.GetInt32(12).ToString());
                textWriter.WriteEndElement();
            }
            // If the select returned no rows, textWriter is still null and no file was created or
            // touched.
            if (textWriter != null)
            {
                textWriter.WriteEndElement();
                textWriter.WriteEndDocument();
                textWriter.Close();
            }
            // The reader must be closed before the delete, because the connection cannot run
            // another command while a reader is open on it.
            Reader.Close();
            SqlCommand Command2 = new SqlCommand(delete, conn);
            // The delete uses the same cutoff value as the select, so it targets the rows just
            // written to the files.
            Command2.Parameters.AddWithValue("@deleteDate", deleteDate);
            Command2.ExecuteNonQuery();            
            conn.Close();
        }

        public void runImport(String p)
        {
            FileStream fsIn = new FileStream(p, FileMode.Open);
            XmlTextReader textReader = new XmlTextReader(fsIn);
            // With a null resolver, the reader does not fetch external DTDs or entities named in
            // the file.
            textReader.XmlResolver = null;
            List<ODL.Position> p4Data = new List<ODL.Position>();
            while (textReader.Read())
            {
                // In run's output only p elements carry attributes, so the ps root and the
                // declaration are passed over. Any other element with attributes is treated as a
                // row and throws on its missing attributes.
                if (textReader.NodeType == System.Xml.XmlNodeType.Element && textReader.AttributeCount > 0)
                {
                    String unitId = textReader.GetAttribute("u");
                    String data = textReader.GetAttribute("d");
                    DateTime date = new DateTime(Int32.Parse(data.Substring(0,4)), Int32.Parse(data.Substring(4, 2)), Int32.Parse(data.Substring(6, 2)), Int32.Parse(data.Substring(8, 2)), Int32.Parse(data.Substring(10, 2)), Int32.Parse(data.Substring(12, 2)));
                    double latitude = Double.Parse(textReader.GetAttribute("la"));
                    double longitude = Double.Parse(textReader.GetAttribute("lo"));
                    int velocidade = Int32.Parse(textReader.GetAttribute("v"));
                    int rumo = Int32.Parse(textReader.GetAttribute("r"));
                    // The altitude was written as a double and is truncated toward zero here, e.g.
                    // "123.7" becomes 123.
                    int altitude = (int)Double.Parse(textReader.GetAttribute("a"));
                    int satelites = Int32.Parse(textReader.GetAttribute("s"));
                    int inputs = Int32.Parse(textReader.GetAttribute("i"));
                    int outputs = Int32.Parse(textReader.GetAttribute("o"));
                    int customInput_1 = Int32.Parse(textReader.GetAttribute("c1"));
                    int customInput_2 = Int32.Parse(textReader.GetAttribute("c2"));
                    int razaoSMSID = Int32.Parse(textReader.GetAttribute("rid"));
                    // All rows are parsed before the database is opened, so a bad value anywhere
                    // in the file throws before anything is inserted.
                    p4Data.Add(new ODL.Position(unitId, date, latitude, longitude, velocidade, rumo, altitude, satelites, inputs, outputs, customInput_1, customInput_2, razaoSMSID));
                }
            }
            textReader.Close();
            // An empty file opens no connection.
            if (p4Data.Count > 0)
            {
                String connectionString = String.Format("Server={0};Database={1};uid={2};pwd={3};", LocationManager.SRServiceName, LocationManager.SRDB, LocationManager.SRUser, LocationManager.SRPass);
                SqlConnection conn = new SqlConnection(connectionString);
                conn.Open();
                StringBuilder sb = new StringBuilder();
                // The insert names its database explicitly, so it targets srgprs whatever
                // LocationManager.SRDB holds.
                sb.Append("INSERT INTO [srgprs].[dbo].[RotaHistorico]( ");
                sb.Append("[UnitID],[data],[latitude],[longitude],[velocidade],[rumo],[altitude],[satelites],[inputs],[outputs],[customInput_1],[customInput_2],[razaoSMSID] ");
                sb.Append(") VALUES ( ");
                sb.Append("@UnitID, @data, @latitude,@longitude, @velocidade,@rumo,@altitude,@satelites,@inputs,@outputs,@customInput_1,@customInput_2,@razaoSMSID ");
                sb.Append(")");
                String query = sb.ToString();
                // Each row is inserted by its own command with no enclosing transaction, so an
                // error partway leaves the earlier rows in the table.
                foreach (ODL.Position p4 in p4Data)
                {
                    SqlCommand Command = new SqlCommand(query, conn);
                    Command.Parameters.AddWithValue("@UnitID", p4.unitid);
                    Command.Parameters.AddWithValue("@data", p4.data);
                    Command.Parameters.AddWithValue("@latitude", p4.latitude);
                    Command.Parameters.AddWithValue("@longitude", p4.longitude);
                    Command.Parameters.AddWithValue("@velocidade", p4.velocidade);
                    Command.Parameters.AddWithValue("@rumo", p4.rumo);
                    Command.Parameters.AddWithValue("@altitude", p4.altitude);
                    Command.Parameters.AddWithValue("@satelites", p4.satelites);
                    Command.Parameters.AddWithValue("@inputs", p4.inputs);
                    Command.Parameters.AddWithValue("@outputs", p4.outputs);
                    Command.Parameters.AddWithValue("@customInput_1", p4.custominput_1);
                    Command.Parameters.AddWithValue("@customInput_2", p4.custominput_2);
                    Command.Parameters.AddWithValue("@razaoSMSID", p4.razaosmsid);
                    Command.ExecuteNonQuery();
                }
                conn.Close();
            }
        }

        /// <summary>
        /// This runs only when the unit changes, and later day files of the same unit reuse the
        /// directory it makes.
        /// </summary>
        private void createPath(String unitid)
        { 
            if (!Directory.Exists(LocationManager.XmlPath))
            {
                Directory.CreateDirectory(LocationManager.XmlPath);
            }
            string strTargetDirectoryPath = Path.Combine(LocationManager.XmlPath, unitid);
            if (!Directory.Exists(strTargetDirectoryPath))
            {
                Directory.CreateDirectory(strTargetDirectoryPath);
            }
        }
    }
}
