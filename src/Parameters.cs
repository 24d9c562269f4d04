using System;
using System.Collections.Generic;

namespace AzureConsumptionDashboard
{
    public class AccessCredentials
    {
        public string access_token { get; set; }
        public int expires_in { get; set; }
        public string token_type { get; set; }
    }

    public class Parameters
    {
        /// <summary>
        /// The token endpoint takes a form-encoded client-credentials request; the identity values
        /// are filled from app settings at run time.
        /// The two URLs are read from the AccessTokenURL and DailyConsumptionURL settings when set.
        /// </summary>
        public static string URL_GET_ACCESS_TOKEN => Environment.GetEnvironmentVariable("AccessTokenURL") ?? "https://identity.prismportal.online/core/connect/token";
        public static string URL_GET_DAILY_AZURE_CONSUMPTION_BY_SUBSCRIPTION_ID => Environment.GetEnvironmentVariable("DailyConsumptionURL") ?? "https://api.prismportal.online/api/v2/microsoftcsp/azure/detailed/";
        public static string grant_type = "client_credentials";
        /// <summary>
        /// Left empty here and overwritten by Run from the ClientID and ClientSecret settings
        /// before the token request is built.
        /// </summary>
        public static string client_id = "";
        public static string client_secret = "";
        public static string scope = "rhipeapi";
        public static string access_token = "";

        public List<string> subscription_ids;

        //date time range, computed when read, so each run asks for the day before its own yesterday
        public static string start_date => $"{DateTime.Now.AddDays(-2).Year}-{DateTime.Now.AddDays(-2).Month}-{DateTime.Now.AddDays(-2).Day} 00:00:00.0000000 +00:00";
        /// <summary>
        /// Equal to start_date, so each request asks for a single day.
        /// </summary>
        public static string end_date => $"{DateTime.Now.AddDays(-2).Year}-{DateTime.Now.AddDays(-2).Month}-{DateTime.Now.AddDays(-2).Day} 00:00:00.0000000 +00:00";

        /// <summary>
        /// Sent unchanged as the PageSize form field.
        /// </summary>
        public static string page_size = "*";
    }
}
