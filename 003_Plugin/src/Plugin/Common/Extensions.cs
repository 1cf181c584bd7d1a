using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Input;

namespace Plugin.Common
{
    public static class StringExtensions
    {
        /// <summary>
        /// The MD5 of the UTF-8 text, as lower-case hex.
        /// </summary>
        public static string Md5(this string text)
        {
            return System.Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text ?? ""))).ToLowerInvariant();
        }
    }

    public static class HttpClientExtensions
    {
        /// <summary>
        /// A null or empty token removes the Authorization header.
        /// </summary>
        public static void SetBearerToken(this HttpClient client, string token)
        {
            client.DefaultRequestHeaders.Authorization = string.IsNullOrEmpty(token) ? null : new AuthenticationHeaderValue("Bearer", token);
        }
    }

    public static class KeyExtensions
    {
        public static string GetModifierKeysString(this ModifierKeys modifiers)
        {
            var names = new List<string>();
            if (modifiers.HasFlag(ModifierKeys.Control)) names.Add("Ctrl");
            if (modifiers.HasFlag(ModifierKeys.Shift)) names.Add("Shift");
            if (modifiers.HasFlag(ModifierKeys.Alt)) names.Add("Alt");
            if (modifiers.HasFlag(ModifierKeys.Windows)) names.Add("Win");
            return string.Join(" + ", names);
        }

        /// <summary>
        /// Digit keys read as their digit; every other key by its name.
        /// </summary>
        public static string GetKeyString(this Key key)
        {
            if (key >= Key.D0 && key <= Key.D9) return (key - Key.D0).ToString();
            if (key >= Key.NumPad0 && key <= Key.NumPad9) return "Num " + (key - Key.NumPad0);
            return key.ToString();
        }
    }
}
