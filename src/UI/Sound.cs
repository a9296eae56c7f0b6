using System;
using System.Threading.Tasks;
using EsnafKasa.Online;

namespace EsnafKasa.UI
{
    /// <summary>
    /// Minimal kasa geri bildirimi: başarı = yüksek bip, hata = iki düşük bip.
    /// Ayarlar'daki 'sound_feedback' anahtarı 0 ise sessiz kalır.
    /// </summary>
    public static class Sound
    {
        /// <summary>
        /// Read on every call, so a setting change applies immediately. Any value other than "0",
        /// including a missing key, keeps sound on.
        /// </summary>
        private static bool Enabled =>
            AppSettings.Get("sound_feedback", "1") != "0";

        public static void Ok()
        {
            if (!Enabled) return;
            Play(() => Console.Beep(1600, 90));
        }

        public static void Error()
        {
            if (!Enabled) return;
            // Both tones play one after the other inside the same background task.
            Play(() => { Console.Beep(420, 170); Console.Beep(300, 210); });
        }

        private static void Play(System.Action beep)
        {
            // Arka planda çal: UI thread bloklanmamalı.
            Task.Run(() =>
            {
                // Console.Beep blocks for its duration, and any exception from it is swallowed so
                // a missing beeper never disturbs a sale.
                try { beep(); } catch { }
            });
        }
    }
}
