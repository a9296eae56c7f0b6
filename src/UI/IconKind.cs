namespace EsnafKasa.UI
{
    /// <summary>Butonlarda kullanılan ikon türleri.</summary>
    public enum IconKind
    {
        Buyutec, Kutu, Kisi, Fis, Bekle, Menu, Yazici, Iade, Iptal, Onay,
        Nakit, Kart, Terazi, Yuzde, Cop, Parcali, Kalem, Klavye
    }
}
