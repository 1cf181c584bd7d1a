/*
 * Shows dialogs inside a WPF window: a half-transparent Grid is laid over the window's content and
 * holds a bordered box with the caller's element, or with a message and OK/Cancel buttons built by
 * ShowDialog. Open dialogs are tracked in one static dictionary that maps each id to a stack of
 * DialogState records, so several dialogs can share an id and the newest is on top. Closing takes
 * two steps: CloseDialog or the auto-close timer marks a state as closing and starts a short fade,
 * then ActuallyRemoveDialog detaches the overlay, takes the state out of its stack and drops the
 * id once that stack is empty. The CloseAll methods and the host window's Closed event skip the
 * fade and remove states at once. Every call touches WPF elements and the shared dictionary, so
 * calls must come from the UI thread that owns the host window.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Linq;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Effects;

namespace Plugin.UI
{
    /// <summary>
    /// 内部对话框管理器，用于在应用程序中显示覆盖对话框
    /// </summary>
    public class InnerDialogManager
    {
        // 用于跟踪每个对话框ID的对话框堆栈
        private static readonly Dictionary<string, Stack<DialogState>> _dialogStacks = new Dictionary<string, Stack<DialogState>>();

        /// <summary>
        /// 创建并显示一个内部对话框
        /// </summary>
        /// <param name="hostWindow">承载对话框的窗口</param>
        /// <param name="dialogId">对话框的唯一标识符</param>
        /// <param name="content">显示在对话框中的内容</param>
        /// <param name="options">对话框的配置选项</param>
        public static void CreateDialog(Window hostWindow, string dialogId, FrameworkElement content,
            DialogOptions? options = null)
        {
            // A null host throws here, while ShowDialog returns silently on a null host before it
            // reaches this method.
            if (hostWindow == null)
                throw new ArgumentNullException(nameof(hostWindow));

            // A null or empty id also throws ArgumentNullException, since the id keys the stack
            // dictionary and every later CloseDialog call.
            if (string.IsNullOrEmpty(dialogId))
                throw new ArgumentNullException(nameof(dialogId));

            // With no options given, the dialog is 300 wide with automatic height and centered,
            // over a black overlay with alpha 128 of 255. Animation is on, and there is no shadow,
            // no Escape or outside-click closing and no auto-close.
            options ??= new DialogOptions();

            // 确保此dialogId的对话框堆栈存在
            if (!_dialogStacks.TryGetValue(dialogId, out var dialogStack))
            {
                // The stack is created on first use of an id and removed by ActuallyRemoveDialog
                // or CloseAllDialogs once it empties, so the push below is what makes the id count
                // as open.
                dialogStack = new Stack<DialogState>();
                _dialogStacks[dialogId] = dialogStack;
            }

            // 创建覆盖层
            var overlayGrid = new Grid
            {
                Background = new SolidColorBrush(options.OverlayColor),
                Visibility = Visibility.Visible
            };

            // 创建对话框容器
            var dialogContainer = new Grid()
            {
                Width = options.Width ?? Double.NaN,
                Height = options.Height ?? Double.NaN,
                HorizontalAlignment = options.HorizontalAlignment,
                VerticalAlignment = options.VerticalAlignment,
                Margin = options.Margin ?? new Thickness(20)
            };

            // 如果需要，添加阴影效果
            if (options.HasDropShadow)
            {
                // The shadow sits on the container, so it follows the fade and scale animations
                // applied to that same element.
                dialogContainer.Effect = new DropShadowEffect()
                {
                    Color = Colors.Black,
                    ShadowDepth = 5,
                    Opacity = 0.3,
                    BlurRadius = 10
                };
            }

            // 创建边框/背景
            var border = new Border()
            {
                BorderBrush = options.BorderBrush ?? Brushes.Gray,
                BorderThickness = options.BorderThickness ?? new Thickness(1),
                CornerRadius = options.CornerRadius ?? new CornerRadius(5),
                Padding = options.Padding ?? new Thickness(10),
                Background = options.Background ?? Brushes.White,
                Child = content
            };

            // Null option values fall back to NaN width or height (size to content), a margin of
            // 20, a gray 1-pixel border with corner radius 5, padding 10 and a white background.
            // RemoveDialog later looks for this container as the overlay's first child.
            dialogContainer.Children.Add(border);
            overlayGrid.Children.Add(dialogContainer);

            // 将覆盖层添加到宿主窗口
            AttachToHost(hostWindow, overlayGrid);

            // 如果支持Esc键和点击外部关闭对话框
            ConfigureCloseBehavior(overlayGrid, dialogId, options);

            // 应用打开动画
            if (options.UseAnimation) ApplyOpenAnimation(dialogContainer);

            // The Escape and click handlers wired above look the dialog up by id when the event
            // fires, so they act on whatever is on top of the id's stack at that moment.
            var state = new DialogState
            {
                DialogId = dialogId,
                OverlayGrid = overlayGrid,
                IsClosing = false
            };

            // A second call with the same id pushes above this state, and CloseDialog then reaches
            // only the newer dialog. Each call also adds one more Closed handler to the host. If
            // the host has not loaded yet, it is opened with Window.ShowDialog, which blocks this
            // call until that window closes.
            dialogStack.Push(state);

            // 设置超时自动关闭
            if (options.AutoCloseTimeout > 0) SetupAutoClose(state, dialogId, options);

            // 监听宿主窗口关闭事件
            hostWindow.Closed += (sender, e) =>
            {
                // 清理所有相关对话框
                CloseAllDialogsForWindow(hostWindow);
            };

            // 如果窗口尚未显示，则显示它
            if (!hostWindow.IsLoaded) hostWindow.ShowDialog();
        }

        /// <summary>
        /// 显示一个带有标题和按钮的消息对话框
        /// </summary>
        public static void ShowDialog(Window hostWindow, string dialogId, string message,
            InnerDialogButton innerDialogButton, Action<bool?>? callback = null,
            DialogOptions? options = null)
        {
            // A null host makes the whole call a no-op: no dialog is built and the callback never
            // runs.
            if (hostWindow == null)
                return;

            options ??= new DialogOptions();

            // The panel stacks the wrapped message above the button row and becomes the content
            // passed to CreateDialog.
            var contentPanel = new StackPanel();

            // 添加消息文本
            var messageText = new TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(10),
                FontSize = 14
            };
            contentPanel.Children.Add(messageText);

            // 添加按钮
            var buttonsPanel = new StackPanel()
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = options.ButtonAlignment,
                Margin = new Thickness(10)
            };

            // 确定按钮
            if (innerDialogButton == InnerDialogButton.Ok || innerDialogButton == InnerDialogButton.OkCancel)
            {
                // IsDefault lets the Enter key activate this button, which runs the same Click
                // handler as a mouse press.
                var okButton = new Button
                {
                    Content = options.ConfirmButtonText ?? "确定",
                    Width = options.ButtonWidth,
                    Margin = new Thickness(5),
                    IsDefault = true
                };
                // A null ButtonStyle leaves the implicit button style in place.
                if (options.ButtonStyle != null) okButton.Style = options.ButtonStyle;

                // The callback gets true from this button and false from Cancel; a dialog closed
                // by an outside click or by the auto-close timer never calls it.
                okButton.Click += (s, e) =>
                {
                    // The close starts before the callback runs, while this dialog is still on top
                    // of its stack, so a follow-up dialog that the callback opens with the same id
                    // stays open.
                    CloseDialog(dialogId);
                    callback?.Invoke(true);
                };

                buttonsPanel.Children.Add(okButton);
            }


            // 取消按钮
            if (innerDialogButton == InnerDialogButton.OkCancel)
            {
                var cancelButton = new Button
                {
                    Content = options.CancelButtonText ?? "取消",
                    Width = options.ButtonWidth,
                    Margin = new Thickness(5),
                    IsCancel = true
                };
                if (options.ButtonStyle != null) cancelButton.Style = options.ButtonStyle;

                cancelButton.Click += (s, e) =>
                {
                    CloseDialog(dialogId);
                    callback?.Invoke(false);
                };

                // Cancel goes to index 0 when ReverseButtonOrder is set, giving Cancel then OK;
                // otherwise it is appended after OK. With only the Ok choice, this button and the
                // reordering are not created.
                buttonsPanel.Children.Insert(options.ReverseButtonOrder ? 0 : buttonsPanel.Children.Count, cancelButton);
            }


            contentPanel.Children.Add(buttonsPanel);

            // 创建并显示对话框
            CreateDialog(hostWindow, dialogId, contentPanel, options);
        }

        /// <summary>
        /// 关闭当前对话框
        /// </summary>
        public static void CloseDialog(string dialogId)
        {
            // Only the top state of the id's stack is closed; an unknown id or an empty stack does
            // nothing.
            if (_dialogStacks.TryGetValue(dialogId, out var stack) && stack.Count > 0)
            {
                // If the top state is already fading out, the call returns without reaching older
                // dialogs beneath it. Repeated clicks or key presses during the 100 ms fade
                // therefore close one dialog, not several.
                var state = stack.Peek();

                // 防止重复关闭
                if (state.IsClosing)
                    return;

                // Stopping the timer first keeps its Tick from starting a second RemoveDialog for
                // a state that is already closing.
                state.AutoCloseTimer?.Stop();
                state.IsClosing = true;

                // The state stays in its stack until the fade completes; meanwhile IsClosing is
                // what hides it from IsDialogOpen.
                RemoveDialog(state);
            }
        }

        /// <summary>
        /// 移除指定的对话框状态
        /// </summary>
        private static void RemoveDialog(DialogState state)
        {
            var overlayGrid = state.OverlayGrid;

            // 创建关闭动画
            var fadeOut = new DoubleAnimation(0, TimeSpan.FromMilliseconds(100));
            // The Completed handler finishes the removal. If CloseAllDialogs already took the
            // state out, ActuallyRemoveDialog no longer finds it in the stack and does nothing.
            fadeOut.Completed += (s, e) => { ActuallyRemoveDialog(state); };

            // The fade runs whether or not UseAnimation was set, over 100 ms from the container's
            // current opacity down to 0. An overlay without a container child is removed at once.
            if (overlayGrid.Children.Count > 0 && overlayGrid.Children[0] is FrameworkElement dialogContainer)
            {
                dialogContainer.BeginAnimation(UIElement.OpacityProperty, fadeOut);
            }
            else
            {
                ActuallyRemoveDialog(state);
            }
        }

        /// <summary>
        /// 实际移除对话框及清理资源
        /// </summary>
        private static void ActuallyRemoveDialog(DialogState state)
        {
            var overlayGrid = state.OverlayGrid;
            var dialogId = state.DialogId;

            // 从对话框堆栈中移除此对话框
            if (_dialogStacks.TryGetValue(dialogId, out var stack) && stack.Count > 0)
            {
                // A state is removed wherever it is in its stack, so one that was still fading out
                // when another dialog with the same id was pushed goes too.
                if (stack.Contains(state))
                {
                    overlayGrid.Children.Clear();

                    // 从其父容器中移除覆盖层
                    if (overlayGrid.Parent is Panel parent)
                    {
                        // The parent is the window's Grid, either its original content or the
                        // wrapper AttachToHost created; that wrapper stays in place after the last
                        // overlay leaves.
                        parent.Children.Remove(overlayGrid);
                    }

                    // 弹出当前对话框
                    var rest = stack.Where(s => s != state).Reverse().ToList();
                    // Stack<T> enumerates from top to bottom, so the filtered list is reversed and
                    // pushed back bottom first to keep the order. Example: top C, B, A with B
                    // removed enumerates C, A, reverses to A, C, pushes A then C, and C is on top
                    // again.
                    stack.Clear();
                    rest.ForEach(stack.Push);

                    // 如果堆栈为空，则完全清理它
                    if (stack.Count == 0)
                    {
                        // Dropping the empty stack makes IsDialogOpen return false for the id and
                        // lets the next CreateDialog start a fresh stack.
                        _dialogStacks.Remove(dialogId);
                    }
                }
            }
        }

        /// <summary>
        /// 清理元素及其子元素 - 打破数据绑定引用
        /// </summary>
        private static void ClearElement(FrameworkElement element)
        {
            // The walk cuts a subtree's links to data. DataContext is always cleared and buttons
            // lose Command and CommandParameter. Panels recurse into their children, item controls
            // other than ComboBox lose ItemsSource, and content controls give up element content.
            if (element == null) return;

            // 首先清除数据上下文
            element.DataContext = null;

            // 如果是按钮，清除命令
            if (element is ButtonBase button)
            {
                button.Command = null;
                button.CommandParameter = null;
            }

            // 处理容器
            if (element is Panel panel)
            {
                var children = panel.Children.OfType<FrameworkElement>().ToList();
                foreach (var child in children)
                {
                    ClearElement(child);
                }

                panel.Children.Clear();
            }
            else if (element is ItemsControl itemsControl && !(element is ComboBox))
            {
                // A ComboBox keeps its ItemsSource and only loses its DataContext, since it is
                // neither a Panel nor a ContentControl.
                itemsControl.ItemsSource = null;
            }
            else if (element is ContentControl contentControl)
            {
                if (contentControl.Content is FrameworkElement child)
                {
                    // Content is set to null before recursing, so the child is already detached
                    // from this control while its own subtree is cleared. Buttons pass through
                    // this branch too, after their command was cleared above.
                    contentControl.Content = null;
                    ClearElement(child);
                }
            }
        }


        /// <summary>
        /// 关闭所有对话框
        /// </summary>
        public static void CloseAllDialogs()
        {
            // Keys are copied with ToArray because each inner call removes its id from the
            // dictionary, which would break a live enumeration of Keys.
            foreach (var dialogId in _dialogStacks.Keys.ToArray())
            {
                CloseAllDialogs(dialogId);
            }
        }

        /// <summary>
        /// 关闭指定ID的所有对话框
        /// </summary>
        public static void CloseAllDialogs(string dialogId)
        {
            if (_dialogStacks.TryGetValue(dialogId, out var stack))
            {
                // 关闭并处理栈中的所有对话框
                while (stack.Count > 0)
                {
                    // 移除所有对话框而不进行动画
                    var state = stack.Peek();
                    // Each pass removes the current top at once, without the fade, so the stack
                    // shrinks by one per pass until it is empty.
                    state.IsClosing = true;
                    state.AutoCloseTimer?.Stop();
                    // ActuallyRemoveDialog drops the dictionary entry when the last state goes, so
                    // the Remove after the loop is then a no-op.
                    ActuallyRemoveDialog(state);
                }

                // 移除整个字典条目
                _dialogStacks.Remove(dialogId);
            }
        }

        /// <summary>
        /// 检查对话框是否打开
        /// </summary>
        public static bool IsDialogOpen(string dialogId)
        {
            if (_dialogStacks.TryGetValue(dialogId, out var stack))
            {
                // A dialog that is fading out is marked IsClosing and no longer counts, even
                // though its overlay stays visible for up to 100 ms.
                return stack.Count > 0 && stack.Any(s => !s.IsClosing);
            }

            return false;
        }

        /// <summary>
        /// 为对话框设置超时自动关闭
        /// </summary>
        private static void SetupAutoClose(DialogState state, string dialogId, DialogOptions options)
        {
            // The interval is AutoCloseTimeout in seconds, so 2.5 gives 2500 ms; CreateDialog
            // calls this only for values above 0.
            state.AutoCloseTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(options.AutoCloseTimeout)
            };

            state.AutoCloseTimer.Tick += (s, e) =>
            {
                // Stopping on the first tick makes the timer fire only once.
                state.AutoCloseTimer.Stop();
                // Closes this state's own dialog, even when a later dialog with the same id was
                // pushed on top of it.
                if (state.IsClosing)
                    return;
                state.IsClosing = true;
                // DispatcherTimer ticks on the dispatcher of the thread that created it, so this
                // fade starts on the same UI thread as the button handlers.
                RemoveDialog(state);
            };

            state.AutoCloseTimer.Start();
        }

        /// <summary>
        /// 将覆盖层附加到宿主窗口
        /// </summary>
        private static void AttachToHost(Window hostWindow, Grid overlayGrid)
        {
            // 存储宿主窗口的原始内容
            var originalContent = hostWindow.Content as UIElement;

            // The overlay is appended last so it draws above the panel's earlier children. Only a
            // Grid lays it over them; other panels would stack or dock it beside them, so they are
            // wrapped like any other content.
            if (hostWindow.Content is Grid panel)
            {
                // 如果宿主已经是面板，直接添加
                panel.Children.Add(overlayGrid);
            }
            else
            {
                // 创建一个新面板
                var container = new Grid();

                // 如果原始内容存在，将其移到容器中
                if (originalContent != null)
                {
                    // The window's existing content becomes the first child of the new Grid, and
                    // the overlay added next covers it in the same single cell. The window's
                    // content is then a Grid, so later dialogs on this window take the first
                    // branch and share this wrapper.
                    container.Children.Add(originalContent);
                }

                // 添加覆盖层
                container.Children.Add(overlayGrid);

                // 设置新面板为宿主内容
                hostWindow.Content = container;
            }
        }

        /// <summary>
        /// 配置对话框的关闭行为（ESC键和点击外部）
        /// </summary>
        private static void ConfigureCloseBehavior(Grid overlayGrid, string dialogId, DialogOptions options)
        {
            if (options.CloseOnEscape)
            {
                // PreviewKeyDown tunnels toward the focused element, so this handler sees Escape
                // only while keyboard focus is inside this overlay.
                overlayGrid.PreviewKeyDown += (s, e) =>
                {
                    if (e.Key == Key.Escape)
                    {
                        // CloseDialog closes the top dialog with this id, which is not necessarily
                        // the one that owns this overlay when several dialogs share the id.
                        CloseDialog(dialogId);
                        // Marking the key handled keeps later handlers on the route from reacting
                        // to the same Escape press.
                        e.Handled = true;
                    }
                };
            }

            if (options.CloseOnClickOutside)
            {
                overlayGrid.MouseDown += (s, e) =>
                {
                    // OriginalSource equals the overlay only when the press lands on its own
                    // background; presses inside the dialog box come from the container or its
                    // content and leave the dialog open.
                    if (e.OriginalSource == overlayGrid)
                    {
                        CloseDialog(dialogId);
                    }
                };
            }
        }

        /// <summary>
        /// 应用对话框打开动画
        /// </summary>
        private static void ApplyOpenAnimation(Grid dialogContainer)
        {
            // 初始状态
            var scaleTransform = new ScaleTransform(0.8, 0.8);
            // The container starts at 80% size and fully transparent, scaled about its center. It
            // then grows to full size over 200 ms with a cubic ease-out while fading in over 150
            // ms.
            dialogContainer.RenderTransform = scaleTransform;
            dialogContainer.RenderTransformOrigin = new Point(0.5, 0.5);
            dialogContainer.Opacity = 0;

            // 淡入动画
            dialogContainer.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(1, TimeSpan.FromMilliseconds(150)));

            // 缩放动画
            scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty,
                new DoubleAnimation(1, TimeSpan.FromMilliseconds(200))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                });

            // X and Y get separate but equal animations, so the box scales uniformly.
            scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty,
                new DoubleAnimation(1, TimeSpan.FromMilliseconds(200))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                });
        }

        /// <summary>
        /// 关闭特定窗口上的所有对话框
        /// </summary>
        private static void CloseAllDialogsForWindow(Window hostWindow)
        {
            var dialogIdsToRemove = new List<string>();

            foreach (var dialogId in _dialogStacks.Keys)
            {
                var stack = _dialogStacks[dialogId];
                // Matching states are collected first because ActuallyRemoveDialog clears and
                // refills the stack, which would break an enumeration over it.
                var statesToRemove = new List<DialogState>();

                // 查找属于此窗口的所有对话框
                foreach (var state in stack)
                {
                    // Overlays already detached are skipped, and the window test walks up from
                    // each overlay, so dialogs with the same id on other windows stay open.
                    if (state.OverlayGrid.Parent != null && GetParentWindow(state.OverlayGrid) == hostWindow)
                    {
                        statesToRemove.Add(state);
                    }
                }

                // 移除所有属于此窗口的对话框
                foreach (var state in statesToRemove)
                {
                    state.IsClosing = true;
                    state.AutoCloseTimer?.Stop();
                    // Removal here is immediate, with no fade, because the host window has already
                    // closed.
                    ActuallyRemoveDialog(state);
                }

                // 如果堆栈现在为空，标记此dialogId以便从字典中移除
                if (stack.Count == 0)
                {
                    dialogIdsToRemove.Add(dialogId);
                }
            }

            // 移除空的对话框堆栈
            foreach (var dialogId in dialogIdsToRemove)
            {
                _dialogStacks.Remove(dialogId);
            }
        }

        /// <summary>
        /// 获取DependencyObject的父窗口
        /// </summary>
        private static Window? GetParentWindow(DependencyObject child)
        {
            DependencyObject? parent = null;

            while (child != null && !(child is Window))
            {
                // The visual parent is tried first, and the logical parent is used when an element
                // has no visual parent. The Window is the top of the visual tree, so the walk ends
                // there or at null.
                parent = VisualTreeHelper.GetParent(child) ?? LogicalTreeHelper.GetParent(child);

                child = parent;
            }

            // A detached element yields null, which never equals a host window.
            return child as Window;
        }

        /// <summary>
        /// 跟踪对话框堆栈中各个对话框状态的内部类
        /// </summary>
        private class DialogState
        {
            /// <summary>
            /// The id is stored on the state so ActuallyRemoveDialog can find the right stack from
            /// the state alone.
            /// </summary>
            public string DialogId { get; set; } = default!;

            /// <summary>
            /// The overlay is the root element added to the host's Grid; removing it from its
            /// parent is what makes the dialog disappear.
            /// </summary>
            public Grid OverlayGrid { get; set; }

            /// <summary>
            /// Set once a close has begun and never reset; it blocks a second close and hides the
            /// state from IsDialogOpen.
            /// </summary>
            public bool IsClosing { get; set; }

            /// <summary>
            /// Null unless AutoCloseTimeout was positive, which is why every caller stops it
            /// through the null-conditional operator.
            /// </summary>
            public System.Windows.Threading.DispatcherTimer AutoCloseTimer { get; set; }
        }
    }

    /// <summary>
    /// 对话框的配置选项
    /// </summary>
    public class DialogOptions
    {
        /// <summary>
        /// 对话框宽度
        /// </summary>
        public double? Width { get; set; } = 300;

        /// <summary>
        /// 对话框高度
        /// </summary>
        public double? Height { get; set; } = Double.NaN;

        /// <summary>
        /// 对话框水平对齐方式
        /// </summary>
        public HorizontalAlignment HorizontalAlignment { get; set; } = HorizontalAlignment.Center;

        /// <summary>
        /// 对话框垂直对齐方式
        /// </summary>
        public VerticalAlignment VerticalAlignment { get; set; } = VerticalAlignment.Center;

        /// <summary>
        /// 对话框容器外边距
        /// </summary>
        public Thickness? Margin { get; set; }

        /// <summary>
        /// 覆盖层颜色（背景色和透明度）
        /// </summary>
        public Color OverlayColor { get; set; } = Color.FromArgb(128, 0, 0, 0);

        /// <summary>
        /// 对话框背景画刷
        /// </summary>
        public Brush? Background { get; set; }

        /// <summary>
        /// 对话框边框画刷
        /// </summary>
        public Brush? BorderBrush { get; set; }

        /// <summary>
        /// 对话框边框厚度
        /// </summary>
        public Thickness? BorderThickness { get; set; }

        /// <summary>
        /// 对话框圆角
        /// </summary>
        public CornerRadius? CornerRadius { get; set; }

        /// <summary>
        /// 对话框内部填充
        /// </summary>
        public Thickness? Padding { get; set; }

        /// <summary>
        /// 是否显示对话框阴影效果
        /// </summary>
        public bool HasDropShadow { get; set; } = false;

        /// <summary>
        /// 是否使用平滑的打开/关闭动画
        /// </summary>
        public bool UseAnimation { get; set; } = true;

        /// <summary>
        /// 对话框标题
        /// </summary>
        public string? Title { get; set; }

        /// <summary>
        /// 确定按钮文本
        /// </summary>
        public string ConfirmButtonText { get; set; }

        /// <summary>
        /// 取消按钮文本
        /// </summary>
        public string CancelButtonText { get; set; }

        /// <summary>
        /// 逆转确定/取消按钮顺序
        /// </summary>
        public bool ReverseButtonOrder { get; set; } = false;

        /// <summary>
        /// 按钮样式
        /// </summary>
        public Style? ButtonStyle { get; set; }

        /// <summary>
        /// 按钮宽度
        /// </summary>
        public double ButtonWidth { get; set; } = 80;

        /// <summary>
        /// 按钮水平对齐方式
        /// </summary>
        public HorizontalAlignment ButtonAlignment { get; set; } = HorizontalAlignment.Right;

        /// <summary>
        /// 是否允许通过ESC键关闭对话框
        /// </summary>
        public bool CloseOnEscape { get; set; } = false;

        /// <summary>
        /// 是否允许通过点击背景关闭对话框
        /// </summary>
        public bool CloseOnClickOutside { get; set; } = false;

        /// <summary>
        /// 自动关闭超时时间（秒），0表示不自动关闭
        /// </summary>
        public double AutoCloseTimeout { get; set; } = 0;
    }

    /// <summary>
    /// 对话框按钮组合
    /// </summary>
    public enum InnerDialogButton
    {
        /// <summary>
        /// 仅确定按钮
        /// </summary>
        Ok,

        /// <summary>
        /// 确定和取消按钮
        /// </summary>
        OkCancel
    }
}
