/*
 * Hosts, as the single Border child, a UI element built for the page name in Page by the module
 * whose Id equals ModuleId. Each change to Page looks the module up among the ICalabashModule
 * services of the current application's service provider. A change to ModuleId does nothing on its
 * own, so ModuleId has to be set before Page. If PageDataContent is already non-null, the new
 * element gets it as DataContext and is shown at once. Otherwise it is kept in child_content and
 * shown when PageDataContent next changes.
 */
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Calabash.Common;
using Calabash.UI.Common;
using Microsoft.Extensions.DependencyInjection;

namespace Calabash.UI.Controls
{
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = false)]
    public class XamlPageControl : Border
    {
        [System.Reflection.Obfuscation(Exclude = true)]
        public static readonly DependencyProperty ModuleIdPropery
            = DependencyProperty.Register(nameof(ModuleId)
                , typeof(string)
                , typeof(XamlPageControl)
                , new PropertyMetadata(""
                    , new PropertyChangedCallback(OnModuleIdPropertyChanged)));

        [System.Reflection.Obfuscation(Exclude = true)]
        public static readonly DependencyProperty PageProperty
            = DependencyProperty.Register(nameof(Page)
                , typeof(string)
                , typeof(XamlPageControl)
                , new PropertyMetadata(""
                    , new PropertyChangedCallback(OnPagePropertyChanged)));

        [System.Reflection.Obfuscation(Exclude = true)]
        public static readonly DependencyProperty PageDataContentProperty
            = DependencyProperty.Register(nameof(PageDataContent)
                , typeof(object)
                , typeof(XamlPageControl)
                , new PropertyMetadata(default
                    , new PropertyChangedCallback(OnPageDataContentPropertyChanged)));
        /// <summary>
        /// Holds an element built for Page that is not yet shown because PageDataContent was null
        /// at that time.
        /// </summary>
        FrameworkElement child_content;
        static XamlPageControl()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(XamlPageControl), new FrameworkPropertyMetadata(typeof(XamlPageControl)));
        }
        private static void OnModuleIdPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }
        private static void OnPageDataContentPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var xamlPage = d as XamlPageControl;
            // Only a pending, unshown element is handled here. Once Child is set, this callback no
            // longer copies later PageDataContent changes to its DataContext.
            if (xamlPage.child_content != null && xamlPage.Child == null)
            {
                xamlPage.child_content.DataContext = e.NewValue;
                xamlPage.Child = xamlPage.child_content;
            }
        }

        private static void OnPagePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var xamlPage = d as XamlPageControl;
            if (xamlPage == null)
                return;

            // If the current application is not an ICalabashApplication, or no module has a
            // matching Id, the method returns and the previous Child stays in place.
            ICalabashApplication app = Application.Current as ICalabashApplication;
            if (app == null) return;
            app.ServiceProvider.GetServices<ICalabashModule>();

            var moduleService = app.ServiceProvider.GetServices<ICalabashModule>().Where(p => p.Id == xamlPage.ModuleId).FirstOrDefault();
            if (moduleService == null)
                return;
            // The old page is removed before the new one is built, so it disappears even when the
            // new page is held back waiting for data.
            xamlPage.Child = null;
            var content = moduleService.CreateUIElement(xamlPage.Page);

            if (xamlPage.GetValue(XamlPageControl.PageDataContentProperty) != null)
            {
                content.DataContext = xamlPage.PageDataContent;
                xamlPage.Child = content;
            }
            else
                xamlPage.child_content = content;
        }
        [System.Reflection.Obfuscation(Exclude = true)]
        public string Page
        {
            get { return (string)GetValue(PageProperty); }
            set { SetValue(PageProperty, value); }
        }

        [System.Reflection.Obfuscation(Exclude = true)]
        public string ModuleId
        {
            get { return (string)GetValue(ModuleIdPropery); }
            set { SetValue(ModuleIdPropery, value); }
        }

        [System.Reflection.Obfuscation(Exclude = true)]
        public object PageDataContent
        {
            get { return GetValue(PageDataContentProperty); }
            set { SetValue(PageDataContentProperty, value); }
        }

    }
}
