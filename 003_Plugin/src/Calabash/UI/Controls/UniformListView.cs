/*
 * Shows each ItemsSource item as a fresh instance of ItemTemplate inside the UniformGrid named
 * PART_Body from the control template, followed by the extra elements in AttachItems. Presenter
 * rebuilds the grid from scratch when the template is applied, when the source is replaced, when
 * its items change, or when AttachItems is replaced. Before a template is applied it does nothing,
 * and OnApplyTemplate then catches up. Template content that is not a UIElement goes through the
 * UIElement type converter and is dropped when that yields nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Calabash.UI.Controls
{
    [TemplatePart(Name = "PART_Body", Type = typeof(UniformGrid))]
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = false)]
    public class UniformListView : ItemsControl
    {
        [System.Reflection.Obfuscation(Exclude = true)]
        public static readonly DependencyProperty AttachItemsProperty =
            DependencyProperty.Register(nameof(AttachItems), typeof(List<UIElement>), typeof(UniformListView)
                , new PropertyMetadata(new List<UIElement>(), OnAttachItemsChanged));
        private UniformGrid grid;
        /// <summary>
        /// This runs only when a new list is assigned, so adding to or removing from the current
        /// list does not rebuild the grid.
        /// </summary>
        private static void OnAttachItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as UniformListView).Presenter();
        }
        [System.Reflection.Obfuscation(Exclude = true)]
        public List<UIElement> AttachItems
        {
            get { return (List<UIElement>)GetValue(AttachItemsProperty); }
            set { SetValue(AttachItemsProperty, value); }
        }

        /// <summary>
        /// Each control gets its own list; the metadata default would be one list shared by all.
        /// </summary>
        public UniformListView()
        {
            SetValue(AttachItemsProperty, new List<UIElement>());
        }

        protected override void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            base.OnItemsSourceChanged(oldValue, newValue);
            Presenter();
        }

        /// <summary>
        /// Items added to or removed from an observable ItemsSource rebuild the grid too.
        /// </summary>
        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);
            Presenter();
        }
        private void Presenter()
        {
            // grid stays null until OnApplyTemplate finds PART_Body, so earlier calls, or a
            // template without that part, change nothing.
            if (grid == null) return;
            // Clearing detaches the previous template instances and the attached elements, so the
            // same AttachItems instances can be added again below while having no parent.
            grid.Children.Clear();
            if (this.ItemsSource != null)
            {
                foreach (var item in this.ItemsSource)
                {
                    // LoadContent creates a new element tree for each item, and setting
                    // DataContext makes that tree's bindings resolve against its own item.
                    var content = ItemTemplate.LoadContent();

                    if (content is FrameworkElement element)
                        element.DataContext = item;
                    if (content is UIElement uiElement)
                        grid.Children.Add(uiElement);
                    else
                    {
                        var convertElement = ConvertToUIElement(content);
                        if (convertElement != null) grid.Children.Add(convertElement);
                    }
                }
            }

            //添加附加项目
            if (AttachItems.Any())
                AttachItems.ForEach(element =>
                {
                    grid.Children.Add(element);
                });
        }

        private UIElement ConvertToUIElement(object value)
        {
            if (value == null)
                return null;

            UIElement result = null;

            // A failure at any step, including an exception from the converter, leaves result null
            // so the caller skips the content. Values with no direct conversion are tried through
            // their ToString text.
            TypeConverter tc = TypeDescriptor.GetConverter(typeof(UIElement));
            if (tc != null)
            {
                try
                {
                    if (tc.CanConvertFrom(value.GetType()))
                    {
                        result = tc.ConvertFrom(value) as UIElement;
                    }
                    else
                    {
                        result = tc.ConvertFrom(value.ToString()) as UIElement;
                    }
                }
                catch (Exception)
                {
                }
            }

            return result;
        }
        #region 重写部分

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            grid = GetTemplateChild("PART_Body") as UniformGrid;

            Presenter();
        }
        static UniformListView()
        {
            // Makes the control look up its default style by its own type, so a style keyed to
            // UniformListView in the theme resources supplies the template.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(UniformListView), new FrameworkPropertyMetadata(typeof(UniformListView)));
        }
        #endregion


    }
}
