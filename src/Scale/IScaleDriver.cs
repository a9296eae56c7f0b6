/*
 * Contract for a scale that can connect, disconnect, give a WeightReading on demand or through
 * WeightChanged, and be disposed.
 */
using System;
using EsnafKasa.Models;

namespace EsnafKasa.Scale
{
    public interface IScaleDriver : IDisposable
    {
        bool IsConnected { get; }
        bool Connect();
        void Disconnect();
        WeightReading ReadWeight();

        /// <summary>Terazi ağırlığı değiştiğinde tetiklenir.</summary>
        event EventHandler<WeightReading> WeightChanged;
    }
}
