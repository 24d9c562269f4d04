/*
 * Runs once a day as an Azure Functions timer job that copies usage line items from a consumption
 * API into a SQL table. It reads the subscription list and client credentials from app settings,
 * posts a client-credentials form to get a bearer token, then for each subscription posts a
 * date-range request and deserializes the JSON reply into DailyCosumption. Each line item becomes
 * one parameterized INSERT on its own connection. Parameters supplies the URLs and request values,
 * and its static client fields are set here before the token request reads them. A failure for one
 * subscription is logged and the loop goes on to the next.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Azure.WebJobs;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace AzureConsumptionDashboard
{
    public static class PullDataAndStoreInDB
    {
        /// <summary>
        /// The Functions host registers the job under this name; the six-field cron expression
        /// includes seconds, so "0 0 0 * * *" fires once a day at 00:00:00.
        /// </summary>
        [FunctionName("AzureConsumptionFunction")]
        public static async Task Run([TimerTrigger("0 0 0 * * *")]TimerInfo myTimer, ILogger log)
        {
            log.LogInformation($"\n\n********************************* \n  BEGIN OF THE FUNCTION EXECUTION \n*********************************");
            
            // Shared by the token call and by every subscription call, which is why each loop pass
            // resets it before fetching.
            string response_content = "";
            AccessCredentials access_credentials = new AccessCredentials();
            DailyCosumption usage_line_items = new DailyCosumption();
            // Counts INSERT statements that completed across all subscriptions, reported once at
            // the end of the run.
            int rowCount = 0;
            string SubIds;
            SubIds = Environment.GetEnvironmentVariable("SubscriptionIDs");



            // The setting must hold a JSON array of strings such as ["sub-a","sub-b"]; each entry
            // is later appended straight onto the consumption URL.
            List<string> subscription_ids = JsonConvert.DeserializeObject<List<string>>(SubIds);

            // These static fields must be filled before body_params is built, because the form
            // values are copied from them at that point.
            Parameters.client_id = Environment.GetEnvironmentVariable("ClientID");
            Parameters.client_secret = Environment.GetEnvironmentVariable("ClientSecret");

            // API Request for fetching access token
            string request_URL_Access_Token = Parameters.URL_GET_ACCESS_TOKEN;

            // Request parameters
            var body_params = new Dictionary<string, string>();
            // Sent as a form-encoded body, e.g.
            // grant_type=client_credentials&client_id=...&client_secret=...&scope=rhipeapi.
            body_params.Add("grant_type", Parameters.grant_type);
            body_params.Add("client_id", Parameters.client_id);
            body_params.Add("client_secret", Parameters.client_secret);
            body_params.Add("scope", Parameters.scope);

            //Fetch Access Token
            using (var client = new HttpClient())
            {
                // A failure is logged and ends the run, as no request can be made without the
                // token.
                try
                {
                    client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                    // .Result blocks the thread until the call completes; the body is read
                    // whatever the HTTP status, and it is parsed as the token reply just after the
                    // using block.
                    HttpResponseMessage response = client.PostAsync(request_URL_Access_Token, new FormUrlEncodedContent(body_params)).Result;
                    response_content = response.Content.ReadAsStringAsync().Result;
                }
                catch (Exception ex)
                {
                    log.LogInformation($"!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                    log.LogInformation($"Exception in Line --- 53");
                    log.LogInformation($"Message" + ex.Message);
                    log.LogInformation($"!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                    throw;
                }

            }

            //Parse the API Response Access Token
            access_credentials = JsonConvert.DeserializeObject<AccessCredentials>(response_content);

            // Subscriptions are handled one after another, each with its own HTTP call and its own
            // set of inserts, all sharing the one token.
            foreach (var subscriptionId in subscription_ids)
            {
                response_content = "";
                //API Request for daily consumption
                string request_URL_Daily_Azure_Consumption = Parameters.URL_GET_DAILY_AZURE_CONSUMPTION_BY_SUBSCRIPTION_ID + subscriptionId;

                // Request parameters 
                var daily_consumption_body_params = new Dictionary<string, string>();
                // Start and end carry the same value, midnight two days before the run, with month
                // and day written without zero padding; the page size "*" is passed through as
                // given.
                daily_consumption_body_params.Add("StartDate", Parameters.start_date);
                daily_consumption_body_params.Add("EndDate", Parameters.end_date);
                daily_consumption_body_params.Add("PageSize", Parameters.page_size);

                //Fetch Daily consumption
                using (var client = new HttpClient())
                {
                    // response_content is cleared for each subscription, so a failed fetch, or
                    // an answer with an error status, leaves no body to parse.
                    try
                    {
                        // Only access_token from the token reply is used; expires_in is never
                        // checked, so one token serves every subscription in the run.
                        client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", access_credentials.access_token);
                        client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                        HttpResponseMessage response = client.PostAsync(request_URL_Daily_Azure_Consumption, new FormUrlEncodedContent(daily_consumption_body_params)).Result;
                        // A non-success status throws here and lands in the catch, so
                        // response_content stays empty for this subscription.
                        response.EnsureSuccessStatusCode();
                        response_content = response.Content.ReadAsStringAsync().Result;
                        // An empty body is only logged; control still falls through to the parse
                        // and insert steps below.
                        if (string.IsNullOrEmpty(response_content))
                        {
                            log.LogInformation($"*********************************");
                            log.LogInformation($"Log - Response Contains NO DATA !");
                            log.LogInformation($"*********************************");
                        }
                    }
                    catch (Exception ex)
                    {
                        log.LogInformation($"!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                        log.LogInformation($"Exception in Line --- 85");
                        log.LogInformation($"Message" + ex.Message);
                        log.LogInformation($"!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                    }

                }

                //Parse the API Response - Daily Consumption(Tenant/SubscriptionId)
                usage_line_items = JsonConvert.DeserializeObject<DailyCosumption>(response_content);

                //Pushing data into azure sql db

                try
                {
                    // If the body was empty, the parse yields null and this loop throws inside the
                    // try, so the catch logs it and the run moves to the next subscription. The
                    // try wraps the whole loop: one failed insert skips the remaining items of
                    // that subscription, while rows already inserted stay, as each INSERT commits
                    // on its own.
                    foreach (UsageLineItems item in usage_line_items.UsageLineItems)
                    {
                        // The column list, the VALUES placeholders and the AddWithValue calls
                        // below must stay aligned one to one by name.
                        string sql_command = @"INSERT INTO DailyConsumptionLogs(
                                                        ResourceId,
                                                        UsageDate,
                                                        CustomerName,
                                                        AdvisorMpnId,
                                                        BillingMpnId,
                                                        PrimaryDomain,
                                                        SubscriptionId,
                                                        ResourceGroup,
                                                        InstanceData,
                                                        Tags,
                                                        MeterCategory,
                                                        MeterSubCategory,
                                                        MeterName,
                                                        MeterRegion,
                                                        Quantity,
                                                        Unit,
                                                        SourceCurrency,
                                                        TargetCurrency,
                                                        RRP,
                                                        Cost) 
                                  VALUES (@ResourceId,@UsageDate,@CustomerName,@AdvisorMpnId,@BillingMpnId,@PrimaryDomain,@SubscriptionId,@ResourceGroup,@InstanceData,@Tags,@MeterCategory,@MeterSubCategory,@MeterName,@MeterRegion,@Quantity,@Unit,@SourceCurrency,@TargetCurrency,@RRP,@Cost)";
                        // The pattern matches runs of '{' followed by runs of '}', so every brace
                        // is removed: {"env":"prod"} becomes "env":"prod". A null Tags is
                        // stored as an empty string.
                        string tags = Regex.Replace(item.Tags ?? string.Empty, @"{*}*", "");

                        // Read for each item; each item opens and disposes its own connection, and
                        // ADO.NET connection pooling reuses the underlying physical connection.
                        string connection_string = Environment.GetEnvironmentVariable("sqldb_connection");

                        using (var conn = new SqlConnection(connection_string))
                        {
                            conn.Open();
                            using (var cmd = new SqlCommand(sql_command, conn))
                            {
                                // Most text fields turn null into an empty string, so those
                                // columns receive '' rather than NULL.
                                cmd.Parameters.AddWithValue("@ResourceId", item.ResourceId ?? string.Empty);
                                cmd.Parameters.AddWithValue("@UsageDate", item.UsageDate);
                                cmd.Parameters.AddWithValue("@CustomerName", item.CustomerName ?? string.Empty);
                                // Only the two MPN ids are stored as SQL NULL when missing; the
                                // cast to object lets ?? choose between a string and DBNull.Value.
                                cmd.Parameters.AddWithValue("@AdvisorMpnId", (object)item.AdvisorMpnId ?? DBNull.Value);
                                cmd.Parameters.AddWithValue("@BillingMpnId", (object)item.BillingMpnId ?? DBNull.Value);
                                cmd.Parameters.AddWithValue("@PrimaryDomain", item.PrimaryDomain ?? string.Empty);
                                cmd.Parameters.AddWithValue("@SubscriptionId", item.SubscriptionId ?? string.Empty);
                                cmd.Parameters.AddWithValue("@ResourceGroup", item.ResourceGroup ?? string.Empty);
                                cmd.Parameters.AddWithValue("@InstanceData", item.InstanceData ?? string.Empty);
                                cmd.Parameters.AddWithValue("@Tags", tags);
                                cmd.Parameters.AddWithValue("@MeterCategory", item.MeterCategory ?? string.Empty);
                                cmd.Parameters.AddWithValue("@MeterSubCategory", item.MeterSubCategory ?? string.Empty);
                                cmd.Parameters.AddWithValue("@MeterName", item.MeterName ?? string.Empty);
                                cmd.Parameters.AddWithValue("@MeterRegion", item.MeterRegion ?? string.Empty);
                                // AddWithValue infers the SQL type from the value, so the double
                                // fields Quantity, RRP and Cost go in as SQL float.
                                cmd.Parameters.AddWithValue("@Quantity", item.Quantity);
                                cmd.Parameters.AddWithValue("@Unit", item.Unit ?? string.Empty);
                                // SourceCurrency is untyped, so its text form from ToString is
                                // what gets stored.
                                cmd.Parameters.AddWithValue("@SourceCurrency", item.SourceCurrency?.ToString() ?? string.Empty);
                                cmd.Parameters.AddWithValue("@TargetCurrency", item.TargetCurrency ?? string.Empty);
                                cmd.Parameters.AddWithValue("@RRP", item.RRP);
                                cmd.Parameters.AddWithValue("@Cost", item.Cost);

                                // rows is the count the server reports for this INSERT; rowCount
                                // is bumped only after the await succeeds, so it counts statements
                                // rather than summing rows.
                                int rows = await cmd.ExecuteNonQueryAsync();
                                rowCount++;
                                log.LogInformation($"{rows} rows were updated");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.LogInformation($"!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                    log.LogInformation($"Exception in Line --- 165");
                    log.LogInformation(ex.Source.ToString());
                    log.LogInformation($"Message" + ex.Message);
                    log.LogInformation($"!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                }

            }
            // Total of successful INSERT statements over all subscriptions in this run.
            log.LogInformation($"({rowCount} Rows were affected)");
            log.LogInformation($"\n********************************* \n  END OF THE FUNCTION EXECUTION \n*********************************");
        }
    }
}
