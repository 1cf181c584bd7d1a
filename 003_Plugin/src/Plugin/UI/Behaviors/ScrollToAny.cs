/*
 * Keeps a Selector scrolled to its end or its top whenever its Items view changes. OnAttached
 * subscribes to Items.CollectionChanged. The handler finds the first ScrollViewer in the visual
 * tree once, then calls ScrollToEnd or ScrollToTop according to PlacementMode. Dispose, which
 * detaching calls, removes the subscription.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Xaml.Behaviors;

namespace Plugin.UI.Behaviors
{
    /// <summary>
    /// 列表过多时，listbox滚动到指定的位置（必须绑定到内部元素，并且元素集合不能有ObservableCollection自动管理，必须列表自己定义添加到集合中，ObservableCollection会控制listbox的滚动）
    /// </summary>
    [Obfuscation(Exclude = true, ApplyToMembers = false)]
    public class ScrollToAny : Behavior<Selector>, IDisposable
    {
        Selector selector;
        ScrollViewer scrollViewer;

        /// <summary>
        /// Subscribed in OnAttached and unsubscribed in Dispose.
        /// </summary>
        ICollectionView collectionView = null;

        #region 方法
        public void Dispose()
        {
            if (collectionView != null)
                collectionView.CollectionChanged -= Views_CollectionChanged;
        }

        protected override void OnDetaching()
        {
            Dispose();
            base.OnDetaching();
        }

        protected override void OnAttached()
        {
            base.OnAttached();
            selector = AssociatedObject;
            collectionView = AssociatedObject.Items;
            if (collectionView != null)
            {
                // Removing first keeps a repeated attach from subscribing the handler twice.
                collectionView.CollectionChanged -= Views_CollectionChanged;
                collectionView.CollectionChanged += Views_CollectionChanged;
            }
        }

        /// <summary>
        /// 集合改变后，自动滚动到最后
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void Views_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Looked up on the first change, since the template may not be applied at attach time.
            // A found viewer is kept, and a failed lookup is retried on the next change.
            if (scrollViewer == null)
            {
                scrollViewer = GetControl<ScrollViewer>(AssociatedObject);
            }
            // Any PlacementMode other than Bottom or Top leaves the scroll position unchanged.
            if (PlacementMode == PlacementMode.Bottom)
            {
                scrollViewer?.ScrollToEnd();
            }
            else if (PlacementMode == PlacementMode.Top)
            {
                scrollViewer?.ScrollToTop();
            }

        }
        #endregion

        #region 参数
        /// <summary>
        /// 停靠的方位：Bottom 底部，Top 顶部
        /// </summary>
        [Obfuscation(Exclude = true)]
        public PlacementMode PlacementMode { get; set; } = PlacementMode.Bottom;
        #endregion

        /// <summary>
        /// 查找一个DependencyObject下的T类型控件
        /// </summary>
        /// <param name="source">查找的根元素</param>
        /// <typeparam name="T">要查找的控件类型</typeparam>
        /// <returns>找到的控件，未找到时返回 null</returns>
        internal static T GetControl<T>(DependencyObject source) where T : DependencyObject
        {
            // Checks all direct children before searching deeper, then searches each child's
            // subtree in order with the same rule. Returns the first match, or null when none is
            // found.
            T t = default(T);

            //获取容器内子控件的数量
            int childrenNum = VisualTreeHelper.GetChildrenCount(source);
            for (int i = 0; i < childrenNum; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(source, i);
                if (child is T)
                {
                    return child as T;
                }
            }

            for (int i = 0; i < childrenNum; i++)
            {
                t = GetControl<T>(VisualTreeHelper.GetChild(source, i));
                if (t != null)
                    return t;
            }

            return t;
        }
    }
}
