namespace EsnafKasa.Models
{
    /// <summary>Kasa kullanıcısı (kasiyer / yönetici) — users tablosu.</summary>
    public class User
    {
        public long Id { get; set; }
        public string Ad { get; set; }
        /// <summary>PBKDF2 hash (eski kurulumlarda düz metin olabilir).</summary>
        public string Pin { get; set; }
        /// <summary>"admin" | "kasiyer".</summary>
        public string Rol { get; set; } = "kasiyer";
        public bool Aktif { get; set; } = true;
        public bool CanIade { get; set; }
        public bool CanIskonto { get; set; }
        public bool CanAyarlar { get; set; }
        public bool CanUrun { get; set; }
        public bool CanIptal { get; set; }

        public bool IsAdmin => Rol == "admin";

        // Yönetici her yetkiye sahiptir.
        public bool EffectiveIade => IsAdmin || CanIade;
        public bool EffectiveIskonto => IsAdmin || CanIskonto;
        public bool EffectiveAyarlar => IsAdmin || CanAyarlar;
        public bool EffectiveUrun => IsAdmin || CanUrun;
        public bool EffectiveIptal => IsAdmin || CanIptal;
    }
}
