/*
 * Describes one output format choice, and ToString returns DisplayName so a list control without a
 * template shows that name.
 */
using ImageMagick;

namespace RENREREL.Materials
{
    /// <summary>
    /// 輸出格式下拉選單的一項，以 DisplayName 顯示。
    /// </summary>
    internal sealed record OutputFormatOption(
        string DisplayName, MagickFormat Format, string Extension, bool SupportsQuality)
    {
        public override string ToString() => DisplayName;
    }
}
