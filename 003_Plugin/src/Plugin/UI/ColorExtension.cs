/*
 * String helpers for hex color strings: a format check, plus conversions that return strings
 * failing the check unchanged.
 */
using System.Text.RegularExpressions;
using System.Windows.Media;

namespace Plugin.UI
{
  public static class ColorExtension
  {
    public static bool IsColor(this string color)
    {
      if (string.IsNullOrEmpty(color)) return false;
      // Accepts # followed by 3, 6 or 8 hex digits, such as #fff, #ffffff or #80ffffff; #ffff is
      // rejected.
      var regex = new Regex(@"^#([0-9a-fA-F]{6}|[0-9a-fA-F]{8}|[0-9a-fA-F]{3})$", RegexOptions.IgnoreCase);
      return regex.IsMatch(color);
    }
    public static string ToRgba(this string colorStr)
    {
      if (!colorStr.IsColor()) return colorStr;
      var color = colorStr.ConvertToColor();
      return Color.FromArgb(color.R, color.G, color.B, color.A).ToString();
    }
    public static string ToArgb(this string colorStr)
    {
      if (!colorStr.IsColor()) return colorStr;
      var color = colorStr.ConvertToColor();
      return Color.FromArgb(color.B, color.A, color.R, color.G).ToString();
    }
    public static Color ConvertToColor(this string colorString)
    {
      var convert = ColorConverter.ConvertFromString(colorString);
      return convert == null ? Colors.White : (Color)convert;
    }
  }
}
