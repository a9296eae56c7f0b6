using System;
using System.IO;
using EsnafKasa.Data;
using EsnafKasa.Online;
using EsnafKasa.Services.Touch;
using Xunit;

namespace EsnafKasa.Tests
{
    // Dokunmatik surucu: afin cozumu, paket cerceveleme, kalibrasyonun kaydi (panel yerine dogrudan Feed).
    [Collection("db")]
    public class TouchDriverTests
    {
        /// <summary>
        /// Nine raw points on a rough 3x3 grid, not all on one line, so the affine fit has a unique
        /// solution.
        /// </summary>
        private static readonly double[] Rx = { 900, 8200, 15400, 1000, 8100, 15300, 950, 8150, 15350 };
        private static readonly double[] Ry = { 1100, 1000, 1050, 8000, 8300, 8100, 15200, 15400, 15300 };

        [Fact]
        public void SolveAffine_RecoversKnownAffine_AndRefusesCollinear()
        {
            // Targets are built exactly from known coefficients, for example x = 0.0625·rx +
            // 0.002·ry − 12.5, so the solve must recover them to 6 decimals.
            double[] ex = { 0.0625, 0.002, -12.5 }, ey = { -0.001, 0.047, 30.25 };
            var reqX = new double[9];
            var reqY = new double[9];
            for (int i = 0; i < 9; i++)
            {
                reqX[i] = ex[0] * Rx[i] + ex[1] * Ry[i] + ex[2];
                reqY[i] = ey[0] * Rx[i] + ey[1] * Ry[i] + ey[2];
            }
            Assert.True(TouchDriver.SolveAffine(Rx, Ry, reqX, reqY, out double[] cx, out double[] cy));
            for (int k = 0; k < 3; k++)
            {
                Assert.Equal(ex[k], cx[k], 6);
                Assert.Equal(ey[k], cy[k], 6);
            }

            var lx = new double[9];
            var ly = new double[9];
            // Every point lies on ly = 2·lx − 700, so the system is singular; the solve fails and
            // leaves the outputs null.
            for (int i = 0; i < 9; i++) { lx[i] = 1000 + 1500 * i; ly[i] = 2 * lx[i] - 700; }
            Assert.False(TouchDriver.SolveAffine(lx, ly, reqX, reqY, out cx, out cy));
            Assert.Null(cx);
        }

        [Fact]
        public void Feed_SplitPacketsAndStrayBytes_GiveRawXY()
        {
            TouchDriver.Calibrating = true;     // imlec oynatilmasin
            try
            {
                // stray veri bayti, sonra X=0x40*128+0x01=8193, Y=0x20*128+0x03=4099 uc parcada
                TouchDriver.Feed(new byte[] { 0x05, 0xC0, 0x40 }, 3);
                TouchDriver.Feed(new byte[] { 0x01, 0x20 }, 2);
                TouchDriver.Feed(new byte[] { 0x03, 0x7F }, 1);    // count: sondaki bayt islenmez
                Assert.Equal(8193, TouchDriver.LastRawX);
                Assert.Equal(4099, TouchDriver.LastRawY);
                Assert.Equal(0x40, TouchDriver.LastB1);
                Assert.Equal(0x03, TouchDriver.LastB4);

                // yarim kalan paket yeni bas baytiyla atilir: X=1*128+2=130, Y=3*128+4=388
                TouchDriver.Feed(new byte[] { 0xC0, 0x10, 0x11, 0x80, 0x01, 0x02, 0x03 }, 7);
                // Only three of the four data bytes have arrived after the new head, so the
                // previous coordinates stay.
                Assert.Equal(8193, TouchDriver.LastRawX);
                TouchDriver.Feed(new byte[] { 0x04, 0x7E }, 2);    // 0x7E: paket basi beklenirken atlanir
                Assert.Equal(130, TouchDriver.LastRawX);
                Assert.Equal(388, TouchDriver.LastRawY);
            }
            finally { TouchDriver.Calibrating = false; }
        }

        [Fact]
        public void SaveCalibAffine_IsReadBackByLoadCalib()
        {
            // Uses its own database file, and afterwards deletes it with SQLite's -wal and -shm
            // side files.
            string db = Path.Combine(Path.GetTempPath(), "touch-" + Guid.NewGuid().ToString("N") + ".db");
            Database.Initialize(db);
            try
            {
                TouchDriver.SaveCalibAffine(0.0625, 0, -10, 0, 0.05, 20);
                // An empty setting makes LoadCalib report no calibration, and Map then refuses to
                // map.
                AppSettings.Set("touch_calib", "");
                Assert.False(TouchDriver.LoadCalib());
                Assert.False(TouchDriver.Map(100, 200, out _, out _));

                TouchDriver.SaveCalibAffine(0.0625, 0.001, -10, -0.002, 0.05, 20);
                Assert.True(TouchDriver.LoadCalib());
                // Arguments are x = 0.0625·rx + 0.001·ry − 10 and y = −0.002·rx + 0.05·ry + 20;
                // Map rounds to the nearest integer.
                Assert.True(TouchDriver.Map(1600, 2000, out int x, out int y));
                Assert.Equal(92, x);     // 100 + 2 - 10
                Assert.Equal(117, y);    // -3.2 + 100 + 20 = 116.8
            }
            finally
            {
                // Reloads an empty calibration so later tests do not inherit this mapping.
                AppSettings.Set("touch_calib", "");
                TouchDriver.LoadCalib();
                foreach (var f in new[] { db, db + "-wal", db + "-shm" })
                    try { File.Delete(f); } catch { }
            }
        }
    }
}
