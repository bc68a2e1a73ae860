namespace Garmevan.StoragePlatform.AccountServer.DataAccess.Enums
{
    /// <summary>How a report is shown (Reports.TypeId): a table, a line chart or a bar chart.</summary>
    public enum Report
    {
        /// <summary>A table.</summary>
        Table = 0,

        /// <summary>A line chart.</summary>
        LineChart = 1,

        /// <summary>A bar chart.</summary>
        BarChart = 2
    }
}
