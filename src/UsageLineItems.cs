/*
 * Data classes that Json.NET fills from the consumption API reply, matching JSON properties to
 * these property names. DailyCosumption wraps the array of line items, and each UsageLineItems
 * instance becomes one row of DailyConsumptionLogs.
 */
using System;

namespace AzureConsumptionDashboard
{
    public class DailyCosumption
    {
        /// <summary>
        /// Left null when the reply has no such property; an empty array leads to zero inserts for
        /// that subscription.
        /// </summary>
        public UsageLineItems[] UsageLineItems { get; set; }
        public object Token { get; set; }
    }

    public class UsageLineItems
    {
        public string ResourceId { get; set; }
        public DateTime UsageDate { get; set; }
        public string CustomerName { get; set; }
        public string AdvisorMpnId { get; set; }
        public string BillingMpnId { get; set; }
        public string PrimaryDomain { get; set; }
        public string SubscriptionId { get; set; }
        public string ResourceGroup { get; set; }
        public string InstanceData { get; set; }
        public string Tags { get; set; }
        public string MeterCategory { get; set; }
        public string MeterSubCategory { get; set; }
        public string MeterName { get; set; }
        public string MeterRegion { get; set; }
        public double Quantity { get; set; }
        public string Unit { get; set; }
        /// <summary>
        /// Typed as object, so whatever JSON value arrives is kept and later stored through
        /// ToString.
        /// </summary>
        public object SourceCurrency { get; set; }
        public string TargetCurrency { get; set; }
        public double RRP { get; set; }
        public double Cost { get; set; }
    }

    public class subs
    {
        public string[] SubscriptionIDs { get; set; }

    }
}
