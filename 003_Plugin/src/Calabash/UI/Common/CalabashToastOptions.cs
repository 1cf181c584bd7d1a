using System.Windows;
using System.Windows.Media;

namespace Calabash.UI.Common
{
    /// <summary>
    /// Plain settings bag for one toast. Closed, Click and Style have internal setters, so only
    /// this assembly can assign them; no defaults are set here, so numeric fields start at zero and
    /// brushes at null.
    /// </summary>
    public class CalabashToastOptions
    {
        /// <summary>
        /// 提示框宽度
        /// </summary>
        public double Width { get; set; }
        /// <summary>
        /// 提示框高度
        /// </summary>
        public double Height { get; set; }
        /// <summary>
        /// 偏移区域
        /// </summary>
        public Thickness Margin { get; set; }
        /// <summary>
        /// 显示时长
        /// </summary>
        public int Time { get; set; }
        /// <summary>
        /// 图标
        /// </summary>
        public ToastIcons Icon { get; set; }
        /// <summary>
        /// 对齐方式
        /// </summary>
        public ToastLocation Location { get; set; }
        /// <summary>
        /// 字体颜色
        /// </summary>
        public Brush Foreground { get; set; }
        /// <summary>
        /// 字体样式
        /// </summary>
        public FontStyle FontStyle { get; set; }
        /// <summary>
        /// 字体拉伸大小
        /// </summary>
        public FontStretch FontStretch { get; set; }
        /// <summary>
        /// 字体大小
        /// </summary>
        public double FontSize { get; set; }
        /// <summary>
        /// 字体样式
        /// </summary>
        public FontFamily FontFamily { get; set; }
        /// <summary>
        /// 字体粗细
        /// </summary>
        public FontWeight FontWeight { get; set; }
        /// <summary>
        /// 图标大小
        /// </summary>
        public double IconSize { get; set; }
        /// <summary>
        /// 圆角
        /// </summary>
        public CornerRadius CornerRadius { get; set; }
        /// <summary>
        /// 边框颜色
        /// </summary>
        public Brush BorderBrush { get; set; }
        /// <summary>
        /// 边框大小
        /// </summary>
        public Thickness BorderThickness { get; set; }
        /// <summary>
        /// 背景颜色
        /// </summary>
        public Brush Background { get; set; }
        /// <summary>
        /// 内容水平位置
        /// </summary>
        public HorizontalAlignment HorizontalContentAlignment { get; set; }
        /// <summary>
        /// 内容垂直位置
        /// </summary>
        public VerticalAlignment VerticalContentAlignment { get; set; }
        /// <summary>
        /// 关闭回调
        /// </summary>
        public System.EventHandler<System.EventArgs> Closed { get; internal set; }
        /// <summary>
        /// 点击回调
        /// </summary>
        public System.EventHandler<System.EventArgs> Click { get; internal set; }
        /// <summary>
        /// 资源样式
        /// </summary>
        public string Style { get; internal set; }
        /// <summary>
        /// 竖直偏移
        /// </summary>
        public double VerticalOffset { get; set; }
        /// <summary>
        /// 水平偏移
        /// </summary>
        public double HorizontalOffset { get; set; }
        /// <summary>
        /// 手动关闭
        /// </summary>
        public bool CanManualClose { get; set; }
        /// <summary>
        /// 层叠顶部
        /// </summary>
        public bool TopMost { get; set; }
    }
}
