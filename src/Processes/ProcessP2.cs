/*
 * Finds the units that have enabled car alerts in the MySQL database, loads those alerts, and
 * works out the time from which each unit's positions are read: the date stored in the
 * time_analysis table, or the configured start date when the unit has no row there. It then reads
 * every rotahistorico position of each unit from that time onward out of SQL Server, grouping them
 * by unit id. All MySQL work shares one connection, which is closed before the SQL Server
 * connection opens. The unit list, the alerts and the per-unit start times are finally handed to
 * innerProcess.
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

namespace WebSafetyAnalyser.Processes
{
    public static class DBConstants {
        public static int Timeout = 1200;
    }
    /// <summary>
    /// Set StartDate before calling run, because it supplies the start time for units that have no
    /// time_analysis row.
    /// </summary>
    public class ProcessP2 : Process
    {
        private DateTime startDate;
        /// <summary>
        /// Text form of startDate, kept in step by the StartDate setter and null until the setter
        /// is first called.
        /// </summary>
        private String startdate_str;

        /// <summary>
        /// Comma-separated parameter placeholders for the unit list, rebuilt on each run that finds
        /// at least one unit.
        /// </summary>
        private StringBuilder unitlist_str;
        public DateTime StartDate
        {
            set
            {
                startDate = value;
                // Produces yyyyMMdd HH:mm:ss with every field zero-padded, e.g. month 3 and day 5
                // become 03 and 05. This layout must match the '%Y%m%d %H:%i:%s' pattern passed to
                // STR_TO_DATE in run.
                startdate_str = String.Format("{0:0000}{1:00}{2:00} {3:00}:{4:00}:{5:00}",                     
                    startDate.Year, startDate.Month, startDate.Day,
                    startDate.Hour, startDate.Minute, startDate.Second);
            }
        }

        public void run()
        {
            List<Unit> unitList = new List<Unit>();
            List<CarAlert> caralerts = new List<CarAlert>();
            List<TimeAnalysis> timeanalysis = new List<TimeAnalysis>();
               
            // The SR settings from LocationManager build the SQL Server connection to the position
            // history, and the other settings build the MySQL one.
            String sql_connstr = "Server={0};Database={1};uid={2};pwd={3};";
            SqlConnection ms_sql_conn = new SqlConnection(String.Format(sql_connstr, LocationManager.SRServiceName,
                                                                                     LocationManager.SRDB,
                                                                                     LocationManager.SRUser,
                                                                                     LocationManager.SRPass));

            String mysql_connstr = "SERVER={0};DATABASE={1};UID={2};PASSWORD={3};";
            MySqlConnection mysql_conn = new MySqlConnection(String.Format(mysql_connstr, LocationManager.ServiceName,
                                                                                          LocationManager.DB,
                                                                                          LocationManager.User,
                                                                                          LocationManager.Pass));

            MySqlCommand cmd = mysql_conn.CreateCommand();

            //alertas activos
            StringBuilder strb = new StringBuilder();
            // DISTINCT keeps a unit with several enabled alerts from being listed more than once.
            strb.Append("SELECT ");
            strb.Append("DISTINCT unit.unitid ");
            strb.Append("FROM caralerts, car, unit ");
            strb.Append("WHERE caralerts.enabled =1 ");
            strb.Append(" AND caralerts.carid = car.id ");
            strb.Append(" AND car.unitid = unit.id");

            cmd.CommandText = strb.ToString();

            mysql_conn.Open();

            MySqlDataReader rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                unitList.Add(new Unit(rd.GetValue(0).ToString()));
            }

            rd.Close();

            //todos os atributos para caralerts
            cmd = mysql_conn.CreateCommand();
            strb = new StringBuilder();
            // One row per enabled alert, with the unit id as the last column. GetInt32 and
            // GetString throw on a NULL column, so every selected field must be filled.
            strb.Append("SELECT ");
            strb.Append("caralerts.carid, ");
            strb.Append("caralerts.alertid, ");
            strb.Append("caralerts.internalid, ");
            strb.Append("caralerts.emails, ");
            strb.Append("caralerts.repeats, ");
            strb.Append("caralerts.timebetwrep, ");
            strb.Append("unit.unitid ");
            strb.Append("FROM caralerts, car, unit ");
            strb.Append("WHERE caralerts.enabled =1 ");
            strb.Append(" AND caralerts.carid = car.id ");
            strb.Append(" AND car.unitid = unit.id");

            cmd.CommandText = strb.ToString();
            
            rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                caralerts.Add(new CarAlert(rd.GetInt32(0), rd.GetInt32(1), rd.GetInt32(2), rd.GetString(3), rd.GetInt32(4), rd.GetInt32(5), rd.GetString(6)));
            }

            rd.Close();

            cmd = mysql_conn.CreateCommand();
            // Creates the table read below if it is missing, so the first run on an empty database
            // finds no stored dates instead of failing.
            cmd.CommandText = "create table if not exists time_analysis ( unitid varchar(10), lastdate date )";
            cmd.ExecuteNonQuery();

            // With no units the IN list would be empty, so the lookup is skipped and timeanalysis
            // stays empty, which also means no positions are read later.
            if (unitList.Count > 0)
            {
                unitlist_str = new StringBuilder();
                int unitindex = 0;
                // Builds one placeholder per unit, e.g. three units give "@unit0, @unit1, @unit2".
                // The loop below binds each index to the matching unit id, so ids never enter the
                // SQL text.
                foreach (Unit u in unitList)
                {
                    if (unitlist_str.Length > 0)
                    {
                        unitlist_str.Append(", ");
                    }

                    unitlist_str.Append("@unit");
                    unitlist_str.Append(unitindex);
                    unitindex++;
                }

                strb = new StringBuilder();
                strb.Append("select ");
                strb.Append("unitid, ");
                // When the unit has no stored lastdate, IFNULL falls back to the start date parsed
                // from startdate_str, so units without history begin at StartDate.
                strb.Append("ifnull( ( select lastdate from time_analysis where unitid = unit.unitid), ");
                strb.Append("STR_TO_DATE(@startdate, '%Y%m%d %H:%i:%s')) as date ");
                strb.Append("from unit ");
                strb.Append(String.Format("where unitid in ({0}) ", unitlist_str.ToString()));

                cmd = mysql_conn.CreateCommand();
                cmd.CommandText = strb.ToString();
                for (int i = 0; i < unitList.Count; i++)
                {
                    cmd.Parameters.AddWithValue("@unit" + i, unitList[i].Unitid);
                }
                // An empty string is sent when StartDate was never set.
                cmd.Parameters.AddWithValue("@startdate", startdate_str ?? String.Empty);

                rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    timeanalysis.Add(new TimeAnalysis(rd.GetString(0), rd.GetDateTime(1)));
                }
                rd.Close();
            }

            mysql_conn.Close();

            StringBuilder sb = new StringBuilder();
            sb.Append("select ");
            sb.Append("unitid, ");
            sb.Append("data, ");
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
            sb.Append(" and data >= @date");

            String sql = sb.ToString();

            ms_sql_conn.Open();

            Dictionary<String, List<Position>> result = new Dictionary<string, List<Position>>();
            // Runs one query per unit on the single open connection, closing each reader before
            // the next command executes.
            foreach (TimeAnalysis ta in timeanalysis)
            {
                List<Position> lp = new List<Position>();

                SqlCommand sqlcmd = new SqlCommand(sql, ms_sql_conn);
                sqlcmd.Parameters.AddWithValue("@unitid", ta.Unitid);
                sqlcmd.Parameters.AddWithValue("@date", ta.Date);
                SqlDataReader dr = sqlcmd.ExecuteReader();

                while (dr.Read())
                {
                    // Altitude is read as a double and truncated to int. The other numeric columns
                    // must hold integers, or GetInt32 throws.
                    lp.Add(new Position(dr.GetValue(0).ToString(), dr.GetDateTime(1), dr.GetDouble(2), dr.GetDouble(3), dr.GetInt32(4), dr.GetInt32(5), (int)dr.GetDouble(6), dr.GetInt32(7), dr.GetInt32(8), dr.GetInt32(9), dr.GetInt32(10), dr.GetInt32(11), dr.GetInt32(12)));
                }

                // Dictionary.Add throws if the lookup returns the same unit id twice.
                result.Add(ta.Unitid, lp);

                dr.Close();
            }

            ms_sql_conn.Close();

            innerProcess(unitList, caralerts, timeanalysis);
        }


        private void innerProcess(List<Unit> unitList, List<CarAlert> caralerts, List<TimeAnalysis> timeanalysis)
        {
        }

    }
}
