/*
 * Builds route files for every vehicle linked to a user account and can mail them to those users.
 * run reads vehicle and user pairs from MySQL, then for each pair reads from SQL Server the
 * positions of the 24 hours ending at ExportDate and, when any remain, passes them to createKml to
 * write one KML file. The resulting paths, or null for vehicles without positions, are grouped by
 * user email. When emailing is enabled, sendEmails hands each group to sendEmail, which zips the
 * files and sends the message. The log StringBuilder is created in run, appended to by createKml
 * and sendEmail, and mailed at the end as an HTML activity summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using WebSafetyAnalyser.ODL;
using MySql.Data.MySqlClient;
using System.Data.SqlClient;
using System.Data;
using System.Diagnostics;
using WebSafetyAnalyser.Utils;
using System.IO;
using System.Xml;

namespace WebSafetyAnalyser.Processes
{
    public class ProcessP3 : Process
    {
        /// <summary>
        /// Must be set before run, because it ends the 24-hour window, names the day directory of
        /// the output files and appears in the log. Left at DateTime.MinValue, subtracting 24 hours
        /// in run throws.
        /// </summary>
        private DateTime exportDate;
        /// <summary>
        /// Set only in createKml's catch, so after run it holds the message of the last KML that
        /// failed, and a later failure overwrites an earlier one.
        /// </summary>
        private String errorMessage;
        private bool isTestMode;
        private bool isToSendEmail;
        private bool isToIgnoreRepeatedPositions;
        /// <summary>
        /// In the code shown, this flag only changes the summary line written to the log.
        /// </summary>
        private bool isForce;
        /// <summary>
        /// Created afresh at the start of run. createKml and sendEmail append to it, so they must
        /// only be called while run is executing.
        /// </summary>
        private StringBuilder log;

        public DateTime ExportDate {
            set { this.exportDate = value; }
        }

        public String ErrorMessage {
            get { return errorMessage; }
        }

        public bool IsTestMode {
            get { return isTestMode; }
            set { isTestMode = value; }
        }

        public bool IsSendEmails {
            get { return isToSendEmail; }
            set { isToSendEmail = value; }
        }

        public bool IsToIgnoreRepeatedPositions {
            get { return isToIgnoreRepeatedPositions; }
            set { this.isToIgnoreRepeatedPositions = value; }
        }

        public bool IsForce {
            get { return isForce; }
            set { this.isForce = value; }
        }

        public void run() {

            log = new StringBuilder();
            // The export covers the closed interval from 24 hours before exportDate up to
            // exportDate itself, as both bounds below use >= and <=.
            DateTime startDatePast = this.exportDate.Subtract(new TimeSpan(24, 0, 0));
            
            Dictionary<String, Dictionary<String, String>> emails = new Dictionary<string, Dictionary<String, String>>();

            List<Unit> unitList = new List<Unit>();
            string mysql_connstr = "SERVER={0};DATABASE={1};UID={2};PASSWORD={3};";
            MySqlConnection conn = new MySqlConnection(String.Format(mysql_connstr, LocationManager.ServiceName, LocationManager.DB, LocationManager.User, LocationManager.Pass));
            MySqlCommand mcmd = conn.CreateCommand();
            StringBuilder strb = new StringBuilder();
            // Returns one row per car and person pair. A car linked to two people yields two Unit
            // entries, each processed separately below, and a car with no linked user is left out
            // by the inner joins.
            strb.Append("SELECT unit.internalid, ");
            strb.Append("       car.matricula, ");
            strb.Append("       fos_user_user.email "); 
            strb.Append("FROM car inner join unit on car.unitid = unit.id ");
            strb.Append("     inner join person2car on car.id = person2car.car_id ");
            strb.Append("     inner join person on person.id = person2car.person_id ");
            strb.Append("     inner join fos_user_user on fos_user_user.id = person.userid ");
            mcmd.CommandText = strb.ToString();
            conn.Open();
            MySqlDataReader rd = mcmd.ExecuteReader();
            while (rd.Read()) {
                unitList.Add(new Unit(rd.GetValue(0).ToString(), rd.GetValue(1).ToString(), rd.GetValue(2).ToString()));
            }
            rd.Close();
            conn.Close();

            string sql_connstr = @"Server={0};Database={1};uid={2};pwd={3};";

            SqlConnection ms_sql_conn = new SqlConnection(String.Format(sql_connstr, LocationManager.SRServiceName, LocationManager.SRDB, LocationManager.SRUser, LocationManager.SRPass));

            ms_sql_conn.Open();

            // Only one reader runs at a time on the single open connection, and each is closed
            // before the next unit's command executes.
            foreach (Unit u in unitList) {

                StringBuilder sb = new StringBuilder();
                sb.Append("select ");
                sb.Append("unitid, ");
                // Shifts each stored time by the server's current offset from UTC in whole hours,
                // e.g. at UTC+1 a row stored as 10:00 is returned as 11:00. The where clause below
                // still filters on the unshifted column.
                sb.Append("DATEADD(Hour, DATEDIFF(Hour, GETUTCDATE(), GETDATE()), data) data, ");
                sb.Append("latitude, ");
                sb.Append("longitude, ");
                sb.Append("velocidade, ");
                sb.Append("rumo, ");
                sb.Append("altitude, ");
                sb.Append("satelites, ");
                sb.Append("inputs, ");
                sb.Append("outputs, ");
                sb.Append("custominput_1, ");
                sb.Append("custominput_2, ");
                sb.Append("razaosmsid ");
                sb.Append("from rotahistorico ");
                sb.Append("where unitid = @unitid ");
                sb.Append(" and data >= @startdate ");
                sb.Append(" and data <= @enddate ");
                // createKml relies on ascending order, because it draws the route in row order and
                // opens a new hourly folder only as time moves forward.
                sb.Append(" order by data asc");

                string sql_query = sb.ToString();

                List<Position> listPositions = new List<Position>();
                SqlCommand sql_cmd = new SqlCommand(sql_query, ms_sql_conn);
                sql_cmd.Parameters.AddWithValue("@unitid", u.Unitid);
                sql_cmd.Parameters.AddWithValue("@startdate", startDatePast);
                sql_cmd.Parameters.AddWithValue("@enddate", exportDate);

                SqlDataReader dr = sql_cmd.ExecuteReader();
                // Starting values for the repeat filter, compared with the first row before any
                // position has been kept.
                double lastlatitude = -0.1;
                double lastlongitude = -0.1;

                while (dr.Read()) {
                    // With filtering on, a row is dropped only when both coordinates equal those
                    // of the last kept row. So only consecutive repeats are removed, and a return
                    // to an earlier spot is kept. With filtering off, every row is kept.
                    if ((isToIgnoreRepeatedPositions && !(lastlatitude == dr.GetDouble(2) && lastlongitude == dr.GetDouble(3))) || !(isToIgnoreRepeatedPositions)) {
                        lastlatitude = dr.GetDouble(2);
                        lastlongitude = dr.GetDouble(3);
                        listPositions.Add(new Position(dr.GetValue(0).ToString(), dr.GetDateTime(1), dr.GetDouble(2), dr.GetDouble(3), dr.GetInt32(4), dr.GetInt32(5), (int)dr.GetDouble(6), dr.GetInt32(7), dr.GetInt32(8), dr.GetInt32(9), dr.GetInt32(10), dr.GetInt32(11), dr.GetInt32(12)));
                    }
                }
                dr.Close();

                // Each email maps u.Matricula to a KML path, where null means no positions in the
                // window. sendEmail lists the null entries in the message body.
                if (listPositions.Count > 0) {
                    String kmlpath = createKml(u, listPositions, startDatePast);
                    // When createKml fails, the vehicle is left out of emails entirely, so its
                    // user is told neither of a file nor of missing positions, and the error
                    // appears only in the log.
                    if (kmlpath != null) {
                        if (emails.ContainsKey(u.Email))
                        {
                            // Dictionary.Add throws if the same Matricula is added twice under one
                            // email, as it would be if one car were linked twice to the same user.
                            emails[u.Email].Add(u.Matricula, kmlpath);
                        }
                        else
                        {
                            Dictionary<String, String> matkml = new Dictionary<string, string>();
                            matkml.Add(u.Matricula, kmlpath);
                            emails.Add(u.Email, matkml);
                        }
                    }
                }
                else {
                    if (emails.ContainsKey(u.Email))
                    {
                        emails[u.Email].Add(u.Matricula, null);
                    }
                    else {
                        Dictionary<String, String> matkml = new Dictionary<string, string>();
                        matkml.Add(u.Matricula, null);
                        emails.Add(u.Email, matkml);
                    }
                }
            }

            ms_sql_conn.Close();

            /*
             * log d o processo
             */

            log.Append("<h2>Resumo da actividade</h2><br/>");
            // exportDate is appended with its default ToString, so its format follows the current
            // culture.
            log.Append("<b>Data de execução: </b>");
            log.Append(this.exportDate);
            log.Append("<br/>");

            log.Append("<b>Modo force: </b>");
            if (isForce)
                log.Append("Sim");
            else
                log.Append("Não");
            log.Append("<br/>");
                        
            log.Append("<b>Modo teste: </b>");
            if (isTestMode)
                log.Append("<h1>Sim (apenas enviado para email de testes)</h1>");
            else
                log.Append("Não");
            log.Append("<br/>");

            log.Append("<b>Filtrar posições repetidas: </b>");
            if (isToIgnoreRepeatedPositions)
                log.Append("Sim");
            else
                log.Append("Não");
            log.Append("<br/>");


            log.Append("<b>Enviar emails: </b>");
            // Users are emailed only when this flag is set, while the summary below is sent either
            // way.
            if (isToSendEmail)
            {
                log.Append("Sim<br/>");
                sendEmails(emails);
            }
            else {
                log.Append("Não<br/>");
            }

            // Sent on every run to a fixed recipient after any user emails, so it also carries the
            // lines that createKml and sendEmail appended.
            Email.send("WebSafetyAnalyser Log", log.ToString(), "admin@tracking.example");

        }

        /// <summary>
        /// Writes one KML file per unit under KmlPath/yyyyMMdd named after the unit id, overwriting
        /// any earlier file from the same day. Returns the path, or null after recording the error
        /// message and adding it to the log. listPositions must not be empty.
        /// </summary>
        private String createKml(Unit unit, List<Position> listPositions, DateTime exportDatePast) {
            

            try {
                
                if (!Directory.Exists(LocationManager.KmlPath))
                {
                    Directory.CreateDirectory(LocationManager.KmlPath);
                }

                // The day folder name comes from exportDate, not from the window start, so a
                // window crossing midnight is filed under the day it ends.
                String dateAsDirectory = String.Format("{0:0000}{1:00}{2:00}", this.exportDate.Year, this.exportDate.Month, this.exportDate.Day);

                String outputpath = Path.Combine(LocationManager.KmlPath, dateAsDirectory);
                if (!Directory.Exists(outputpath))
                {
                    Directory.CreateDirectory(outputpath);
                }

                String fname = Path.Combine(outputpath, String.Format("{0}.kml", unit.Unitid));

                FileStream fs = new FileStream(fname, FileMode.Create);
                XmlTextWriter w = new XmlTextWriter(fs, Encoding.UTF8);
                w.Formatting = Formatting.Indented;
                w.WriteStartDocument();

                w.WriteStartElement("kml");

                w.WriteAttributeString(@"xmlns", @"http://www.opengis.net/kml/2.2");
                w.WriteAttributeString(@"xmlns:gx", @"http://www.google.com/kml/ext/2.2");
                w.WriteAttributeString(@"xmlns:kml", @"http://www.opengis.net/kml/2.2");
                w.WriteAttributeString(@"xmlns:atom", @"http://www.w3.org/2005/Atom");

                w.WriteComment("Generated by CynoTro v1.0!");

                w.WriteStartElement("Folder");

                w.WriteStartElement("name");
                // The folder title shows the day folder name and both window ends in their
                // default, culture-dependent text.
                w.WriteString(String.Format("{0} de {1} até {2}", dateAsDirectory, exportDatePast, exportDate));
                w.WriteEndElement();


                w.WriteStartElement("open");
                w.WriteString("1");
                w.WriteEndElement();

                // The route placemark below refers to this style through styleUrl "#rotaMain", so
                // renaming one requires renaming the other.
                w.WriteStartElement("Style");
                w.WriteAttributeString("id", "rotaMain");

                w.WriteStartElement("LineStyle");

                w.WriteStartElement("color");
                w.WriteString("ffff0000");
                w.WriteEndElement();

                w.WriteStartElement("width");
                w.WriteString("3");
                w.WriteEndElement();

                w.WriteEndElement();

                w.WriteEndElement();


                // The route is a single LineString through every kept position, in query order.
                w.WriteStartElement("Placemark");

                w.WriteStartElement("name");
                w.WriteString(String.Format("{0}({1})", unit.Matricula, unit.Unitid));

                w.WriteEndElement();

                w.WriteStartElement("styleUrl");
                w.WriteString("#rotaMain");
                w.WriteEndElement();

                w.WriteStartElement("LineString");

                w.WriteStartElement("coordinates");

                foreach (Position p in listPositions) {
                    // KML lists longitude before latitude. ToString follows the current culture,
                    // and replacing commas turns a decimal comma into the point KML needs, e.g.
                    // -8,5 becomes -8.5. Altitude is always written as 0.
                    w.WriteString(String.Format("{0},{1},{2} ", p.longitude.ToString().Replace(",", "."), p.latitude.ToString().Replace(",", "."), 0));
                }

                w.WriteEndElement();

                w.WriteEndElement();

                w.WriteEndElement();


                // marco_point holds the icon style. map_point below maps both the normal and the
                // highlight state to it, and each position placemark refers to map_point.
                w.WriteStartElement("Style");
                w.WriteAttributeString("id", "marco_point");

                w.WriteStartElement("IconStyle");

                w.WriteStartElement("scale");
                w.WriteString("0.8");
                w.WriteEndElement();

                w.WriteStartElement("Icon");

                w.WriteStartElement("href");
                w.WriteString("http://tracking.example/live/ico/100.png");
                w.WriteEndElement();


                w.WriteEndElement();


                w.WriteStartElement("hotSpot");
                w.WriteAttributeString("x", "0.5");
                w.WriteAttributeString("y", "0");
                w.WriteAttributeString("xunits", "fraction");
                w.WriteAttributeString("yunits", "fraction");
                w.WriteEndElement();


                w.WriteEndElement();

                w.WriteStartElement("ListStyle");
                w.WriteEndElement();

                w.WriteEndElement();


                w.WriteStartElement("StyleMap");
                w.WriteAttributeString("id", "map_point");

                w.WriteStartElement("Pair");

                w.WriteStartElement("key");
                w.WriteString("normal");
                w.WriteEndElement();

                w.WriteStartElement("styleUrl");
                w.WriteString("#marco_point");
                w.WriteEndElement();

                w.WriteEndElement();


                w.WriteStartElement("Pair");

                w.WriteStartElement("key");
                w.WriteString("highlight");
                w.WriteEndElement();

                w.WriteStartElement("styleUrl");
                w.WriteString("#marco_point");
                w.WriteEndElement();

                w.WriteEndElement();

                w.WriteEndElement();


                // Hidden folder with one placemark per position, grouped into sub-folders whose
                // positions fall within 60 minutes of each sub-folder's first position.
                w.WriteStartElement("Folder");

                w.WriteStartElement("name");
                w.WriteString("Detalhe de posições");
                w.WriteEndElement();

                w.WriteStartElement("visibility");
                w.WriteString("0");
                w.WriteEndElement();


                // The first position opens the first sub-folder, and selecteddatetime then tracks
                // the start time of the sub-folder currently open.
                DateTime selecteddatetime = listPositions[0].data;

                w.WriteStartElement("Folder");

                w.WriteStartElement("name");
                String name = String.Format("{0:00}:{1:00}:{2:00}", selecteddatetime.Hour, selecteddatetime.Minute, selecteddatetime.Second);
                w.WriteString(name);
                w.WriteEndElement();

                w.WriteStartElement("visibility");
                w.WriteString("0");
                w.WriteEndElement();

                foreach (Position p in listPositions) {

                    TimeSpan ts = p.data.Subtract(selecteddatetime);
                    // A position more than 60 minutes after the open sub-folder's start begins a
                    // new one. E.g. positions at 10:00, 10:50 and 11:05 put 11:05 in a new folder
                    // named 11:05:00, and a gap of exactly 60 minutes stays in the old folder.
                    if (ts.TotalMinutes > 60.0)
                    {
                        selecteddatetime = p.data;
                        // Closes the previous sub-folder before opening the next, keeping start
                        // and end elements balanced.
                        w.WriteEndElement();
                        
                        w.WriteStartElement("Folder");

                        w.WriteStartElement("name");
                        String fsname = String.Format("{0:00}:{1:00}:{2:00}", selecteddatetime.Hour, selecteddatetime.Minute, selecteddatetime.Second);
                        w.WriteString(fsname);
                        w.WriteEndElement();

                        w.WriteStartElement("visibility");
                        w.WriteString("0");
                        w.WriteEndElement();

                    }

                    w.WriteStartElement("Placemark");

                    w.WriteStartElement("name");
                    // Each placemark is named by its time and speed, e.g. 09:05:07[42km/h].
                    w.WriteString(String.Format("{0:00}:{1:00}:{2:00}[{3}km/h]", p.data.Hour, p.data.Minute, p.data.Second, p.velocidade));
                    w.WriteEndElement();

                    // LookAt centres the view on this position, and the remaining view values are
                    // the same for every placemark.
                    w.WriteStartElement("LookAt");

                    w.WriteStartElement("longitude");
                    w.WriteString(p.longitude.ToString().Replace(',', '.'));
                    w.WriteEndElement();

                    w.WriteStartElement("latitude");
                    w.WriteString(p.latitude.ToString().Replace(',', '.'));
                    w.WriteEndElement();

                    w.WriteStartElement("altitude");
                    w.WriteString("0");
                    w.WriteEndElement();

                    w.WriteStartElement("heading");
                    w.WriteString("0.02021637391647138");
                    w.WriteEndElement();

                    w.WriteStartElement("tilt");
                    w.WriteString("0");
                    w.WriteEndElement();

                    w.WriteStartElement("range");
                    w.WriteString("799.4930781525892");
                    w.WriteEndElement();

                    w.WriteStartElement("altitudeMode");
                    w.WriteString("relativeToGround");
                    w.WriteEndElement();

                    w.WriteStartElement("gx:altitudeMode");
                    w.WriteString("relativeToSeaFloor");
                    w.WriteEndElement();

                    w.WriteEndElement();

                    w.WriteStartElement("styleUrl");
                    w.WriteString("#map_point");
                    w.WriteEndElement();

                    w.WriteStartElement("Point");

                    w.WriteStartElement("coordinates");
                    w.WriteString(String.Format("{0},{1},{2} ", p.longitude.ToString().Replace(",", "."), p.latitude.ToString().Replace(",", "."), 0));
                    w.WriteEndElement();

                    w.WriteEndElement();

                    w.WriteEndElement();

                }

                // Closes the last hourly sub-folder, and the next line closes the detail folder.
                w.WriteEndElement();

                w.WriteEndElement();

                w.WriteStartElement("Folder");

                w.WriteStartElement("name");
                w.WriteString("Logótipo");
                w.WriteEndElement();

                w.WriteStartElement("ScreenOverlay");
                w.WriteStartElement("name");
                w.WriteString("CynoTro - GPS");
                w.WriteEndElement();
                w.WriteStartElement("snippet");
                w.WriteEndElement();
                w.WriteStartElement("Snippet");
                w.WriteAttributeString("maxlines", "0");
                w.WriteEndElement();
                w.WriteStartElement("description");
                // The description is HTML and is written below as CDATA, so its tags reach the
                // file unescaped.
                String buf = String.Format("<h2><a href=\"{0}\"><img src=\"{1}\" alt=\"CynoTro\" /></a></h2><p><em>GPS:</em> Lat N 00°00’00” Long W 00°00’00”</p><p><em>Contacto:</em> +000 000 000 000</p><p><em>Fax:</em> +000 000 000 001</p> <p><em>e-mail:</em> <a href=\"mailto:info@tracking.example\">info@tracking.example</a></p>", "http://tracking.example", "http://tracking.example/live/logo.bmp");

                w.WriteCData(buf);

                w.WriteEndElement();

                w.WriteStartElement("Icon");

                w.WriteStartElement("href");
                w.WriteString("http://tracking.example/live/logo.bmp");
                w.WriteEndElement();

                w.WriteEndElement();

                w.WriteStartElement("overlayXY");
                w.WriteAttributeString("x", "0");
                w.WriteAttributeString("y", "1");
                w.WriteAttributeString("xunits", "fraction");
                w.WriteAttributeString("yunits", "fraction");
                w.WriteEndElement();
                w.WriteStartElement("screenXY");
                w.WriteAttributeString("x", "0");
                w.WriteAttributeString("y", "1");
                w.WriteAttributeString("xunits", "fraction");
                w.WriteAttributeString("yunits", "fraction");
                w.WriteEndElement();
                w.WriteStartElement("rotationXY");
                w.WriteAttributeString("x", "0.5");
                w.WriteAttributeString("y", "0.5");
                w.WriteAttributeString("xunits", "fraction");
                w.WriteAttributeString("yunits", "fraction");
                w.WriteEndElement();
                w.WriteStartElement("size");
                w.WriteAttributeString("x", "0");
                w.WriteAttributeString("y", "0");
                w.WriteAttributeString("xunits", "fraction");
                w.WriteAttributeString("yunits", "fraction");
                w.WriteEndElement();

                w.WriteEndElement(); // ScreenOverlay

                w.WriteEndElement(); //Folder


                // Closes the top Folder. The kml root is still open here and is ended by Close,
                // which closes all open elements and also the file stream.
                w.WriteEndElement();

                w.Close();

                //End Create XML kml file

                return fname;
            }
            catch (Exception e) {
                // Any failure, including file access errors, lands here. The Matricula is logged
                // with the message, and null tells run to leave the vehicle out.
                this.errorMessage = e.Message;
                log.Append(String.Format("<b>Erro no KML de {0}: </b>{1}<br/>", unit.Matricula, e.Message));
                return null;
            }

        }

        /// <summary>
        /// Sends one message per user address, all sharing a subject built from the same 24-hour
        /// window that run used.
        /// </summary>
        private void sendEmails(Dictionary<String, Dictionary<String, String>> emails) {

            DateTime exportDatePast = this.exportDate.Subtract(new TimeSpan(24,0,0));

              string dateAsDirectory = String.Format("{0:0000}{1:00}{2:00}", this.exportDate.Year, this.exportDate.Month, this.exportDate.Day);
              // The subject shows the window start and end in their default, culture-dependent
              // text.
              String subject = String.Format("[Rotas] {1} até {2}", dateAsDirectory, exportDatePast, exportDate);

              foreach (String email in emails.Keys) {
                  // Each zip goes in the day folder and is named from the address, the day and the
                  // current DateTime.Now ticks, so each run produces a new name rather than
                  // reusing one from an earlier run that day.
                  String zipfilename = String.Format("{0}.zip", Path.Combine(LocationManager.KmlPath, dateAsDirectory, email + dateAsDirectory + DateTime.Now.Ticks));
                  sendEmail(email, emails[email], zipfilename, subject);
              }
             
        }

        /// <summary>
        /// list maps each Matricula to its KML path, or to null when the vehicle had no positions
        /// in the window.
        /// </summary>
        private void sendEmail(String email, Dictionary<String, String> list, String zipfilename, String subject) {

            //emails de testagem
            List<String> testEmails = new List<string>();
            testEmails.Add("tester@tracking.example");

            // Sends unless test mode is on and the address is not in testEmails. In test mode only
            // test addresses get mail, and every other user is skipped without any log entry.
            if (!(isTestMode && !testEmails.Contains(email))) {

                List<String> kmzFiles = new List<String>();
                List<String> noFiles = new List<String>();
                // Splits the vehicles into files to attach and Matricula values to list in the
                // body as having no positions.
                foreach (String matricula in list.Keys) {
                    if (list[matricula] == null) {
                        noFiles.Add(matricula);
                    }
                    else {
                        kmzFiles.Add(list[matricula]);
                    }
                }

                StringBuilder buf = new StringBuilder();
                buf.Append("Este email foi enviado automaticamente. <br/> ");
                if (noFiles.Count > 0) {
                    buf.Append("<br/>Não existem posições no período indicado para os seguintes veículos: <br/>");
                    buf.Append("<table>");

                    // The same vehicles are also listed in the shared run log.
                    log.Append("<b>Veículos sem posições: </b><br/>");

                    foreach (String m in noFiles) {
                        buf.Append("<tr><td><b>");
                        buf.Append(m);
                        buf.Append("</b></td></tr>");
                        buf.Append("");
                        log.Append(m);
                        log.Append("<br/>");
                    }
                    buf.Append("</table><br/>");
                    log.Append("<br/>");
                    log.Append("<br/>");
                }
                buf.Append("Para qualquer questão ou esclarecimento por favor contacte: <a href=\"mailto:info@tracking.example\">cynotro</a>.");


                // The && means zipping is attempted only when there is at least one file. If
                // ZipFile.zip returns false, the message is still sent, without the attachment.
                if (kmzFiles.Count > 0 && ZipFile.zip(zipfilename, kmzFiles)) {
                    Email.send(subject, buf.ToString(), zipfilename, email);
                    log.Append("Email enviado com o anexo [");
                    log.Append(zipfilename);
                    log.Append("] para o endereço [");
                    log.Append(email);
                    log.Append("];");
                }
                else {
                    // Reached both when no vehicle had positions and when zipping failed, and the
                    // body is the same in both cases.
                    Email.send(subject, buf.ToString(), email);
                    log.Append("Email enviado sem anexo ");
                    log.Append("para o endereço [");
                    log.Append(email);
                    log.Append("];");
                }
                log.Append("<br/><br/>");
            }



        }

    }
}
