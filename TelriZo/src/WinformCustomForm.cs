using System.Drawing;

namespace TelriZo
{
    public enum EFamily
    {
        regularFont,
        TitleFont
    }

    /// <summary>
    /// Font families of the forms, indexed by EFamily. Installed sans-serif families stand in for the brand fonts.
    /// </summary>
    public static class WinformCustomForm
    {
        public static readonly FontFamily[] FontFamilies = { FontFamily.GenericSansSerif, FontFamily.GenericSansSerif };
    }
}
