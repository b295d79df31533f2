using System;
using CY.Arayuz;    // Baslat
using CY.Veri;      // Sektor tabanı

namespace YurtPusula
{
    /// <summary>
    /// Static program giriş: Arayuz.Baslat çağırır.
    /// </summary>
    public static class Giris
    {
        /// <summary>
        /// WPF requires a single-threaded apartment main thread; without STAThread window creation
        /// throws.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // The process exit code is whatever Calistir returns.
            return Baslat.Calistir(new YurtPusulaSektoru(), args);
        }
    }
}
