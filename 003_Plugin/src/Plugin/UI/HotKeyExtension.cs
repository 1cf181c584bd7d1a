/*
 * Converts a settings hotkey item into the view model's HotkeyItem, copying id and name; a missing
 * hotkey stays null.
 */
using Plugin.Abstract.Setting;
using Plugin.UI.ViewModels;

namespace Plugin.UI
{
  public static class HotKeyExtension
  {
    public static HotkeyItem Convert(this IHotKeyItem origin)
    {
      HotKey hotKey = null;
      if (origin.HotKey != null)
      {
        hotKey = new HotKey(origin.HotKey.Key, origin.HotKey.Modifiers);
      }
      return new HotkeyItem(origin.Id, origin.Name, hotKey);
    }
  }
}
