/*
 * Singleton that forwards toast requests to CalabashToast, either with or without an owner window.
 */
using Calabash.Common;
using Calabash.UI.Common;
using Calabash.UI.Controls;
using System.Windows;

namespace Plugin.UI
{
  [Inject(LifetimeType.Singleton)]
  class CalabashToastHelper : ICalabashToastHelper
  {
    public void ShowToast(string msg, CalabashToastOptions options = null)
    {
      CalabashToast.Show(msg, options);
    }

    public void ShowToast(Window owner, string msg, CalabashToastOptions options = null)
    {
      CalabashToast.Show(owner, msg, options);
    }
  }
}
