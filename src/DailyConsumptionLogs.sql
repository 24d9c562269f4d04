-- The table that the function's INSERT fills, in types that SQL Server and SQLite both take.
CREATE TABLE DailyConsumptionLogs (
    ResourceId NVARCHAR(1000),
    UsageDate DATETIME,
    CustomerName NVARCHAR(200),
    AdvisorMpnId NVARCHAR(50),
    BillingMpnId NVARCHAR(50),
    PrimaryDomain NVARCHAR(200),
    SubscriptionId NVARCHAR(100),
    ResourceGroup NVARCHAR(200),
    InstanceData NVARCHAR(4000),
    Tags NVARCHAR(4000),
    MeterCategory NVARCHAR(200),
    MeterSubCategory NVARCHAR(200),
    MeterName NVARCHAR(200),
    MeterRegion NVARCHAR(100),
    Quantity FLOAT,
    Unit NVARCHAR(100),
    SourceCurrency NVARCHAR(50),
    TargetCurrency NVARCHAR(50),
    RRP FLOAT,
    Cost FLOAT
);
