using System;

namespace EsnafKasa.Models
{
    /// <summary>Vardiya — shifts tablosu (kapanış kırılımı v15 ile).</summary>
    public class Shift
    {
        public long Id { get; set; }
        public long UserId { get; set; }
        public DateTime OpenedAt { get; set; }
        public decimal OpenCash { get; set; }
        public DateTime? ClosedAt { get; set; }
        public decimal? CountedCash { get; set; }
        public decimal? ExpectedCash { get; set; }
        public decimal? Diff { get; set; }
        /// <summary>"acik" | "kapali".</summary>
        public string Status { get; set; } = "acik";
        public long? ClosedByUserId { get; set; }
        public decimal TotalSales { get; set; }
        public decimal CashSales { get; set; }
        public decimal CardSales { get; set; }
        public decimal SplitSales { get; set; }
        public decimal CreditSales { get; set; }
        public decimal DiscountTotal { get; set; }
        public string OpenedByName { get; set; }
        public string ClosedByName { get; set; }

        public bool IsOpen => Status == "acik";
    }

    /// <summary>Rapor ekranındaki vardiya listesi satırı.</summary>
    public class ShiftRow
    {
        public long Id { get; set; }
        public string Ad { get; set; }
        public DateTime OpenedAt { get; set; }
        public decimal OpenCash { get; set; }
        public DateTime? ClosedAt { get; set; }
        public decimal? CountedCash { get; set; }
        public decimal? ExpectedCash { get; set; }
        public decimal? Diff { get; set; }
        public string Status { get; set; }
    }
}
