/*
 * Simulates a scale: after Connect, a 400 ms timer builds a reading near TargetWeight with random
 * jitter, stores it as the latest reading and raises WeightChanged; ReadWeight returns that stored
 * value, and Disconnect or Dispose stop and release the timer.
 */
using System;
using EsnafKasa.Models;

namespace EsnafKasa.Scale
{
    /// <summary>
    /// Gerçek terazi olmadan UI, sepete ekleme, stok düşme, backup vb. akışları test etmek için.
    /// Simülatör hedef ağırlığa (TargetWeight) yakın bir değer + mikro dalgalanma üretir.
    /// </summary>
    public class SimulatorScaleDriver : IScaleDriver
    {
        public bool IsConnected { get; private set; }
        public event EventHandler<WeightReading> WeightChanged;

        private readonly Random _rnd = new Random();
        private WeightReading _last = new WeightReading();
        private System.Timers.Timer _timer;
        public decimal TargetWeight { get; set; } = 1.0m;

        public bool Connect()
        {
            _timer = new System.Timers.Timer(400);
            _timer.Elapsed += (s, e) =>
            {
                // NextDouble gives [0,1), so micro spans [-0.01, 0.01) kg; e.g. 0.75 gives +0.005.
                var micro = (decimal)(_rnd.NextDouble() * 0.02 - 0.01); // ±10 g
                // Clamping keeps a TargetWeight of 0 from yielding negative weights.
                var w = Math.Max(0m, TargetWeight + micro);
                // Stable only when jitter is under 3 g, so +0.005 is reported unstable.
                _last = new WeightReading { WeightKg = Math.Round(w, 3), IsStable = Math.Abs(micro) < 0.003m, Timestamp = DateTime.Now };
                WeightChanged?.Invoke(this, _last);
            };
            _timer.Start();
            IsConnected = true;
            return true;
        }

        /// <summary>
        /// Before the first tick this is the default WeightReading created with the field.
        /// </summary>
        public WeightReading ReadWeight() => _last;

        public void Disconnect()
        {
            // Null checks let Disconnect run even if Connect was never called or already
            // disconnected.
            _timer?.Stop();
            _timer?.Dispose();
            _timer = null;
            IsConnected = false;
        }

        public void Dispose() => Disconnect();
    }
}
