namespace WebSafetyAnalyser.Processes
{
    using System;
    using System.Collections.Specialized;
    using System.Data.SqlClient;
    using System.IO;
    using System.Net;
    using System.Text;
    using MySql.Data.MySqlClient;

    /// <summary>
    /// Description of ProcessP1.
    /// </summary>
    public class ProcessP1 : Process
    {
        /// <summary>
        /// Roda o processo P1
        /// </summary>
        public void run()
        {
            // Connection Strings Webservices
            string conString = "Server={0};Database={1};uid={2};pwd={3};";

            // Conexão SQL Server Webservices
            SqlConnection con = new SqlConnection(string.Format(conString, LocationManager.SRServiceName,
                                                                           LocationManager.SRDB,
                                                                           LocationManager.SRUser,
                                                                           LocationManager.SRPass));
            // The SQL Server connection stays open for the whole run: the per-unit route queries
            // and the closing ProcP1 call both use it.
            con.Open();

            // A failure in the MySQL lookup is reported and swallowed here, so the summary
            // procedure below still runs. A failure midway leaves the MySQL reader and connection
            // unclosed.
            try
            {
                //Descobrindo eventos de gcm
                string mySqlConnectionStringGcm = "SERVER={0};DATABASE={1};UID={2};PASSWORD={3};";
                MySqlConnection conGcm = new MySqlConnection(string.Format(mySqlConnectionStringGcm,
                                                                              LocationManager.ServiceName,
                                                                              LocationManager.DBGCM,
                                                                              LocationManager.User,
                                                                              LocationManager.Pass));
                conGcm.Open();

                //Buscar clientes que tem radar ativo
                MySqlCommand SelectRadarConfig = new MySqlCommand(@"select gcm_radar_config.unitID, gcm_config.velocidadeRadar from gcm_radar_config inner join gcm_config on gcm_config.userID = gcm_radar_config.userID where radar = 1", conGcm);
                // This reader stays open while the inner loop runs SQL Server queries; the inner
                // reader is on a different connection, so the two do not conflict.
                MySqlDataReader resultReadercli = SelectRadarConfig.ExecuteReader();

                //Processa cada cliente que tem radar ativo na lista
                while (resultReadercli.Read())
                {
                    // A failure for one unit, in its radar settings, its positions or a post, is
                    // reported and the next unit goes on.
                    try
                    {
                        long unitId = resultReadercli.GetInt64(0);
                        // Positions at or above this value count as speeding; the comparison is
                        // inclusive.
                        int velocidadeRadar = resultReadercli.GetInt32(1);

                        // There is no date filter, so every stored position over the limit is sent on
                        // every run, and the same event goes out again each cycle.
                        SqlCommand SelectPosicoes = new SqlCommand("Select velocidade from dbo.rota where UnitID = @UnitID and velocidade >= @vel", con);

                        SelectPosicoes.Parameters.AddWithValue("UnitID", unitId);
                        SelectPosicoes.Parameters.AddWithValue("vel", velocidadeRadar);

                        // The reader is closed also when a post throws, or the next unit's
                        // ExecuteReader and ProcP1 on the same connection would fail.
                        using (SqlDataReader resultReaderpos = SelectPosicoes.ExecuteReader())
                        {
                            while (resultReaderpos.Read())
                            {
                                //Envia evento
                                NameValueCollection data = new NameValueCollection();
                                data.Add("reasonID", "20");
                                // Only the date of the run is sent, not the position's own time, so all
                                // events from one run carry the same day.
                                data.Add("dthora", DateTime.Now.ToShortDateString());
                                data.Add("unit", unitId.ToString());
                                data.Add("velo", resultReaderpos.GetInt32(0).ToString());

                                const string method = "POST";
                                string url = LocationManager.URL;
                                HttpStatusCode httpStatusCode;
                                // The response body and status are discarded; a non-OK status that does
                                // not throw is not detected.
                                SendHTTPRequest(data, method, url, out httpStatusCode);
                            }

                            resultReaderpos.Close();
                        }
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine(String.Format("P1: erro na unidade {0}: {1}", resultReadercli.GetValue(0), e.Message));
                    }
                }

                // Fecha leitor e conexão gcm.
                resultReadercli.Close();
                conGcm.Close();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("P1: " + e.Message);
            }

            //Processa tabelas de resumo
            SqlCommand com = new SqlCommand("ProcP1", con);
            com.CommandTimeout = DBConstants.Timeout;
            com.CommandType = System.Data.CommandType.StoredProcedure;
            // This runs even when the speed check failed, but an exception here is not caught and
            // leaves con open.
            com.ExecuteNonQuery();

            con.Close();
        }

        /// <summary>
        /// Monta o protocolo para enviar a ocorrência via HTTP
        /// </summary>
        /// <param name="data">Dados a serem enviados</param>
        /// <param name="method">Método de transmissão (GET ou POST)</param>
        /// <param name="url">URL que receberá os dados</param>
        /// <param name="httpStatusCode">Retorna o status da requisição</param>
        /// <returns>Devolve a resposta do servidor</returns>
        private string SendHTTPRequest(NameValueCollection data, string method, string url, out HttpStatusCode httpStatusCode)
        {
            StringBuilder stringData = new StringBuilder();
            foreach (string key in data)
            {
                // Keys and values are joined without URL encoding, so an '&' or '=' inside a value
                // would split it into extra fields. A trailing '&' is always left at the end.
                stringData.Append(key + "=" + data[key] + "&");
            }

            // For GET the fields go in the query string and no body is written.
            if (method == "GET" && data.Count > 0)
            {
                url += "?" + stringData;
            }

            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
            httpWebRequest.Method = method;
            httpWebRequest.Accept = "*/*";
            httpWebRequest.ContentType = "application/x-www-form-urlencoded";
            if (method == "POST")
            {
                using (Stream requestStreamOut = httpWebRequest.GetRequestStream())
                {
                    using (MemoryStream lMemoryStream = new MemoryStream())
                    {
                        using (BinaryWriter lBinaryWriter = new BinaryWriter(lMemoryStream))
                        {
                            // The body is encoded as Windows-1252, so characters outside that code
                            // page are sent as substitutes.
                            lBinaryWriter.Write(Encoding.GetEncoding(1252).GetBytes(stringData.ToString()));
                            lMemoryStream.WriteTo(requestStreamOut);
                        }
                    }
                }
            }

            return GetWebResponse(httpWebRequest, out httpStatusCode);
        }

        /// <summary>
        /// Recebe a resposta do servidor remoto
        /// </summary>
        /// <param name="httpWebRequest">Requisição em andamento</param>
        /// <param name="httpStatusCode">Código de status</param>
        /// <returns></returns>
        private string GetWebResponse(HttpWebRequest httpWebRequest, out HttpStatusCode httpStatusCode)
        {
            // GetResponse throws WebException for 4xx and 5xx statuses, so the null return only
            // covers other non-OK statuses.
            using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
            {
                httpStatusCode = httpWebResponse.StatusCode;
                if (httpStatusCode == HttpStatusCode.OK)
                {
                    using (Stream streamResponse = httpWebResponse.GetResponseStream())
                    {
                        using (StreamReader streamRead = new StreamReader(streamResponse))
                        {
                            StringBuilder sb = new StringBuilder();
                            Char[] read = new Char[256];

                            int count = streamRead.Read(read, 0, 256);
                            while (count > 0)
                            {
                                sb.Append(read, 0, count);
                                count = streamRead.Read(read, 0, 256);
                            }

                            streamRead.Close();
                            return sb.ToString();
                        }
                    }
                }

                return null;
            }
        }
    }
}
