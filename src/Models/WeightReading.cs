using System;

namespace EsnafKasa.Models
{
    /// <summary>Teraziden okunan ağırlık.</summary>
    public class WeightReading
    {
        public decimal WeightKg { get; set; }
        public bool IsStable { get; set; }
        public DateTime Timestamp { get; set; }
    }
}
