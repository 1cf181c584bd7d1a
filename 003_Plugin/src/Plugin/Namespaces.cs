// Namespaces that files import and that hold no type here.
namespace Plugin.Html { }
namespace Plugin.Purchase { }
namespace Plugin.UI.Pages { }
