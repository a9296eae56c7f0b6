namespace EsnafKasa.Forms
{
    /// <summary>
    /// Numeric comes first, so an unset mode means digits only.
    /// </summary>
    public enum TouchKeyMode
    {
        /// <summary>Sadece sayı tuşları.</summary>
        Numeric,

        /// <summary>Tam klavye.</summary>
        Full,
    }
}
