/*
 * Declares attached WPF dependency properties that styles and templates can read per control
 * state: icons, brushes, text, corner radius, layout, padding and image size. Each property has a
 * static Get/Set pair so XAML can set it with attached syntax. Most of them only store a value;
 * three act on the element directly. Icon fills in HoverIcon on buttons, HorizontalOffset scrolls
 * a ScrollViewer, and IsBlur adds or removes a blur effect. The Behavior base class adds nothing
 * here, because the class overrides none of its members.
 */
using Microsoft.Xaml.Behaviors;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Plugin.UI.Behaviors
{
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class AttacheProperties : Behavior<FrameworkElement>
    {
        /// <summary>
        /// Changes go through IconChangeHandler, so on a ButtonBase the first Icon also becomes the
        /// hover image when no HoverIcon is set.
        /// </summary>
        public static readonly DependencyProperty IconProperty = DependencyProperty.RegisterAttached("Icon", typeof(ImageSource), typeof(AttacheProperties), new PropertyMetadata(null, IconChangeHandler));

        /// <summary>
        /// Has no callback; IconChangeHandler fills it from Icon only while it is still null.
        /// </summary>
        public static readonly DependencyProperty HoverIconProperty = DependencyProperty.RegisterAttached("HoverIcon", typeof(ImageSource), typeof(AttacheProperties), new PropertyMetadata(null));

        /// <summary>
        /// Defaults to true, so any reader of this flag sees hover icons turned on unless a style
        /// or element sets false.
        /// </summary>
        public static readonly DependencyProperty IconHoverEnableProperty = DependencyProperty.Register("IconHoverEnable", typeof(bool), typeof(AttacheProperties), new PropertyMetadata(true));

        /// <summary>
        /// Null metadata gives the type's default, so an unset CheckedIcon reads null.
        /// </summary>
        public static readonly DependencyProperty CheckedIconProperty = DependencyProperty.Register("CheckedIcon", typeof(ImageSource), typeof(AttacheProperties), null);

        public static readonly DependencyProperty CheckedHoverIconProperty = DependencyProperty.Register("CheckedHoverIcon", typeof(ImageSource), typeof(AttacheProperties), null);

        /// <summary>
        /// 按钮按压时的图片
        /// </summary>
        public static readonly DependencyProperty PressedImageProperty = DependencyProperty.RegisterAttached("PressedImage", typeof(ImageSource), typeof(AttacheProperties), null);

        /// <summary>
        /// DisabledIcon
        /// </summary>
        public static readonly DependencyProperty DisabledIconProperty = DependencyProperty.RegisterAttached("DisabledIcon", typeof(ImageSource), typeof(AttacheProperties), null);

        /// <summary>
        /// Empty PropertyMetadata leaves the default at null, so a template reading an unset
        /// MouseOver brush gets no brush.
        /// </summary>
        public static readonly DependencyProperty MouseOverForegroundProperty = DependencyProperty.RegisterAttached("MouseOverForeground", typeof(Brush), typeof(AttacheProperties), new PropertyMetadata());

        public static readonly DependencyProperty MouseOverBackgroundProperty = DependencyProperty.RegisterAttached("MouseOverBackground", typeof(Brush), typeof(AttacheProperties), new PropertyMetadata());

        public static readonly DependencyProperty MouseOverBorderbrushProperty = DependencyProperty.RegisterAttached("MouseOverBorderbrush", typeof(Brush), typeof(AttacheProperties), new PropertyMetadata());

        public static readonly DependencyProperty MousePressedForegroundProperty = DependencyProperty.RegisterAttached("MousePressedForeground", typeof(Brush), typeof(AttacheProperties), new PropertyMetadata());

        public static readonly DependencyProperty MousePressedBackgroundProperty = DependencyProperty.RegisterAttached("MousePressedBackground", typeof(Brush), typeof(AttacheProperties), new PropertyMetadata());

        public static readonly DependencyProperty CheckedBackgroundProperty = DependencyProperty.Register("CheckedBackground", typeof(Brush), typeof(AttacheProperties), null);

        public static readonly DependencyProperty CheckedForegroundProperty = DependencyProperty.Register("CheckedForeground", typeof(Brush), typeof(AttacheProperties), null);

        public static readonly DependencyProperty HeaderPannelBackgroundProperty = DependencyProperty.Register("HeaderPannelBackground", typeof(Brush), typeof(AttacheProperties), null);

        /// <summary>
        /// Defaults to an empty string, so GetText returns "" rather than null when nothing is set.
        /// </summary>
        public static readonly DependencyProperty TextProperty = DependencyProperty.RegisterAttached("Text", typeof(string), typeof(AttacheProperties), new PropertyMetadata(""));

        public static readonly DependencyProperty AttachTextProperty = DependencyProperty.RegisterAttached("AttachText", typeof(string), typeof(AttacheProperties), new PropertyMetadata(""));

        public static readonly DependencyProperty HeaderTextProperty = DependencyProperty.RegisterAttached("HeaderText", typeof(string), typeof(AttacheProperties), new PropertyMetadata(""));

        /// <summary>
        /// The default CornerRadius is zero on all four corners, giving square corners until a
        /// value is set.
        /// </summary>
        public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.RegisterAttached("CornerRadius", typeof(CornerRadius), typeof(AttacheProperties), new PropertyMetadata(new CornerRadius()));

        /// <summary>
        /// With null metadata the default is Orientation.Horizontal, the enum's zero value.
        /// </summary>
        public static readonly DependencyProperty LayoutProperty = DependencyProperty.RegisterAttached("Layout", typeof(Orientation), typeof(AttacheProperties), null);

        /// <summary>
        /// Defaults to PlacementMode.Bottom, so an unset value places a drop-down below its target.
        /// </summary>
        public static readonly DependencyProperty DropDownPositionProperty = DependencyProperty.RegisterAttached("DropDownPosition", typeof(PlacementMode), typeof(AttacheProperties), new PropertyMetadata(PlacementMode.Bottom));

        /// <summary>
        /// Defaults to a Thickness of zero on every side.
        /// </summary>
        public static readonly DependencyProperty TextPaddingProperty = DependencyProperty.RegisterAttached("TextPadding", typeof(Thickness), typeof(AttacheProperties), new PropertyMetadata(new Thickness()));

        /// <summary>
        /// With null metadata an unset width reads 0.0, and GetImageWidth unboxes that as a double.
        /// </summary>
        public static readonly DependencyProperty ImageWidthProperty = DependencyProperty.RegisterAttached("ImageWidth", typeof(double), typeof(AttacheProperties), null);

        public static readonly DependencyProperty ImageHeightProperty = DependencyProperty.RegisterAttached("ImageHeight", typeof(double), typeof(AttacheProperties), null);

        public static readonly DependencyProperty WaterMarkProperty = DependencyProperty.Register("WaterMark", typeof(string), typeof(AttacheProperties), null);

        public static readonly DependencyProperty ShowSplitLineProperty = DependencyProperty.Register("ShowSplitLine", typeof(bool), typeof(AttacheProperties), null);

        /// <summary>
        /// A change to this value scrolls a ScrollViewer to it, which lets a binding drive the
        /// horizontal scroll position.
        /// </summary>
        public static readonly DependencyProperty HorizontalOffsetProperty = DependencyProperty.RegisterAttached("HorizontalOffset",
            typeof(double), typeof(AttacheProperties),
            new UIPropertyMetadata(0.0d, new PropertyChangedCallback(OnHorizontalOffsetChanged)));

        public static readonly DependencyProperty ExtendBackgroundOneProperty = DependencyProperty.RegisterAttached("ExtendBackgroundOne", typeof(Brush), typeof(AttacheProperties), new PropertyMetadata(null));

        public static readonly DependencyProperty ExtendBackgroundTwoProperty = DependencyProperty.RegisterAttached("ExtendBackgroundTwo", typeof(Brush), typeof(AttacheProperties), new PropertyMetadata(null));

        /// <summary>
        /// Defaults to false, so the blur callback runs only once a value other than false is set.
        /// </summary>
        public static readonly DependencyProperty IsBlurProperty = DependencyProperty.RegisterAttached("IsBlur", typeof(bool), typeof(AttacheProperties), new PropertyMetadata(false, OnIsBlurChanged));

        /// <summary>
        /// 设置宽度与父级相同
        /// </summary>
        public static readonly DependencyProperty SameAsParentProperty = DependencyProperty.RegisterAttached("SameAsParent", typeof(bool), typeof(AttacheProperties), new PropertyMetadata(false));

        /// <summary>
        /// Runs whenever Icon changes on any element, but acts only on buttons.
        /// </summary>
        private static void IconChangeHandler(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Other element types keep Icon as a plain stored value with no side effects.
            if (d is ButtonBase b)
            {
                // HoverIcon counts as empty only while it reads null. Once it has been filled, a
                // later Icon change leaves it alone. For example, setting Icon to image A and then
                // image B leaves HoverIcon at A.
                if (b.GetValue(HoverIconProperty) == null)
                {
                    // SetValue stores A as a local value, so it takes precedence over a HoverIcon
                    // supplied by a style setter.
                    b.SetValue(HoverIconProperty, e.NewValue);
                }
                // Writes the new value back as the current value, which keeps a style or binding
                // that supplied Icon in place, so its later changes still arrive.
                d.SetCurrentValue(e.Property, e.NewValue);
            }
        }

        public static ImageSource GetIcon(DependencyObject obj)
        {
            return (ImageSource)obj.GetValue(IconProperty);
        }

        public static void SetIcon(DependencyObject obj, ImageSource value)
        {
            obj.SetValue(IconProperty, value);
        }

        public static ImageSource GetHoverIcon(DependencyObject obj)
        {
            return (ImageSource)obj.GetValue(HoverIconProperty);
        }

        public static void SetHoverIcon(DependencyObject obj, ImageSource value)
        {
            obj.SetValue(HoverIconProperty, value);
        }

        public static bool GetIconHoverEnable(DependencyObject obj)
        {
            return (bool)obj.GetValue(IconHoverEnableProperty);
        }

        public static void SetIconHoverEnable(DependencyObject obj, bool value)
        {
            obj.SetValue(IconHoverEnableProperty, value);
        }

        /// <summary>
        /// AttachedPropertyBrowsableForType only limits which types designers list the property
        /// for; XAML can still set the property on any DependencyObject.
        /// </summary>
        [AttachedPropertyBrowsableForType(typeof(ToggleButton))]
        public static ImageSource GetCheckedIcon(DependencyObject obj)
        {
            return (ImageSource)obj.GetValue(CheckedIconProperty);
        }

        [AttachedPropertyBrowsableForType(typeof(ToggleButton))]
        public static void SetCheckedIcon(DependencyObject obj, ImageSource value)
        {
            obj.SetValue(CheckedIconProperty, value);
        }

        /// <summary>
        /// Both attributes apply, so designers list CheckedHoverIcon on CheckBox and on
        /// RadioButton.
        /// </summary>
        [AttachedPropertyBrowsableForType(typeof(CheckBox))]
        [AttachedPropertyBrowsableForType(typeof(RadioButton))]
        public static ImageSource GetCheckedHoverIcon(DependencyObject obj)
        {
            return (ImageSource)obj.GetValue(CheckedHoverIconProperty);
        }

        [AttachedPropertyBrowsableForType(typeof(CheckBox))]
        [AttachedPropertyBrowsableForType(typeof(RadioButton))]
        public static void SetCheckedHoverIcon(DependencyObject obj, ImageSource value)
        {
            obj.SetValue(CheckedHoverIconProperty, value);
        }

        public static ImageSource GetPressedImage(DependencyObject obj)
        {
            return (ImageSource)obj.GetValue(PressedImageProperty);
        }

        public static void SetPressedImage(DependencyObject obj, ImageSource value)
        {
            obj.SetValue(PressedImageProperty, value);
        }

        public static ImageSource GetDisabledIcon(DependencyObject obj)
        {
            return (ImageSource)obj.GetValue(DisabledIconProperty);
        }

        public static void SetDisabledIcon(DependencyObject obj, ImageSource value)
        {
            obj.SetValue(DisabledIconProperty, value);
        }

        public static Brush GetMouseOverForeground(DependencyObject obj)
        {
            return (Brush)obj.GetValue(MouseOverForegroundProperty);
        }

        public static void SetMouseOverForeground(DependencyObject obj, Brush value)
        {
            obj.SetValue(MouseOverForegroundProperty, value);
        }

        public static Brush GetMouseOverBackground(DependencyObject obj)
        {
            return (Brush)obj.GetValue(MouseOverBackgroundProperty);
        }

        public static void SetMouseOverBackground(DependencyObject obj, Brush value)
        {
            obj.SetValue(MouseOverBackgroundProperty, value);
        }

        public static Brush GetMouseOverBorderbrush(DependencyObject obj)
        {
            return (Brush)obj.GetValue(MouseOverBorderbrushProperty);
        }

        public static void SetMouseOverBorderbrush(DependencyObject obj, Brush value)
        {
            obj.SetValue(MouseOverBorderbrushProperty, value);
        }

        public static Brush GetMousePressedForeground(DependencyObject obj)
        {
            return (Brush)obj.GetValue(MousePressedForegroundProperty);
        }

        public static void SetMousePressedForeground(DependencyObject obj, Brush value)
        {
            obj.SetValue(MousePressedForegroundProperty, value);
        }

        public static Brush GetMousePressedBackground(DependencyObject obj)
        {
            return (Brush)obj.GetValue(MousePressedBackgroundProperty);
        }

        public static void SetMousePressedBackground(DependencyObject obj, Brush value)
        {
            obj.SetValue(MousePressedBackgroundProperty, value);
        }

        [AttachedPropertyBrowsableForType(typeof(ToggleButton))]
        public static Brush GetCheckedBackground(DependencyObject obj)
        {
            return (Brush)obj.GetValue(CheckedBackgroundProperty);
        }

        [AttachedPropertyBrowsableForType(typeof(ToggleButton))]
        public static void SetCheckedBackground(DependencyObject obj, Brush value)
        {
            obj.SetValue(CheckedBackgroundProperty, value);
        }

        [AttachedPropertyBrowsableForType(typeof(ToggleButton))]
        public static Brush GetCheckedForeground(DependencyObject obj)
        {
            return (Brush)obj.GetValue(CheckedForegroundProperty);
        }

        [AttachedPropertyBrowsableForType(typeof(ToggleButton))]
        public static void SetCheckedForeground(DependencyObject obj, Brush value)
        {
            obj.SetValue(CheckedForegroundProperty, value);
        }

        [AttachedPropertyBrowsableForType(typeof(ToggleButton))]
        public static Brush GetHeaderPannelBackground(DependencyObject obj)
        {
            return (Brush)obj.GetValue(HeaderPannelBackgroundProperty);
        }

        [AttachedPropertyBrowsableForType(typeof(ToggleButton))]
        public static void SetHeaderPannelBackground(DependencyObject obj, Brush value)
        {
            obj.SetValue(HeaderPannelBackgroundProperty, value);
        }

        /// <summary>
        /// Unset, this returns the registered default of "".
        /// </summary>
        public static string GetText(DependencyObject obj)
        {
            return (string)obj.GetValue(TextProperty);
        }

        public static void SetText(DependencyObject obj, string value)
        {
            obj.SetValue(TextProperty, value);
        }

        public static string GetAttachText(DependencyObject obj)
        {
            return (string)obj.GetValue(AttachTextProperty);
        }

        public static void SetAttachText(DependencyObject obj, string value)
        {
            obj.SetValue(AttachTextProperty, value);
        }

        public static string GetHeaderText(DependencyObject obj)
        {
            return (string)obj.GetValue(HeaderTextProperty);
        }

        public static void SetHeaderText(DependencyObject obj, string value)
        {
            obj.SetValue(HeaderTextProperty, value);
        }

        public static CornerRadius GetCornerRadius(DependencyObject obj)
        {
            return (CornerRadius)obj.GetValue(CornerRadiusProperty);
        }

        public static void SetCornerRadius(DependencyObject obj, CornerRadius value)
        {
            obj.SetValue(CornerRadiusProperty, value);
        }

        public static Orientation GetLayout(DependencyObject obj)
        {
            return (Orientation)obj.GetValue(LayoutProperty);
        }

        public static void SetLayout(DependencyObject obj, Orientation value)
        {
            obj.SetValue(LayoutProperty, value);
        }

        public static PlacementMode GetDropDownPosition(DependencyObject obj)
        {
            return (PlacementMode)obj.GetValue(DropDownPositionProperty);
        }

        public static void SetDropDownPosition(DependencyObject obj, PlacementMode value)
        {
            obj.SetValue(DropDownPositionProperty, value);
        }

        public static Thickness GetTextPadding(DependencyObject obj)
        {
            return (Thickness)obj.GetValue(TextPaddingProperty);
        }

        public static void SetTextPadding(DependencyObject obj, Thickness value)
        {
            obj.SetValue(TextPaddingProperty, value);
        }

        public static double GetImageWidth(DependencyObject obj)
        {
            return (double)obj.GetValue(ImageWidthProperty);
        }

        public static void SetImageWidth(DependencyObject obj, double value)
        {
            obj.SetValue(ImageWidthProperty, value);
        }

        public static double GetImageHeight(DependencyObject obj)
        {
            return (double)obj.GetValue(ImageHeightProperty);
        }

        public static void SetImageHeight(DependencyObject obj, double value)
        {
            obj.SetValue(ImageHeightProperty, value);
        }

        [AttachedPropertyBrowsableForType(typeof(TextBoxBase))]
        public static string GetWaterMark(DependencyObject obj)
        {
            return (string)obj.GetValue(WaterMarkProperty);
        }

        [AttachedPropertyBrowsableForType(typeof(TextBoxBase))]
        public static void SetWaterMark(DependencyObject obj, string value)
        {
            obj.SetValue(WaterMarkProperty, value);
        }

        [AttachedPropertyBrowsableForType(typeof(TextBoxBase))]
        public static bool GetShowSplitLine(DependencyObject obj)
        {
            return (bool)obj.GetValue(ShowSplitLineProperty);
        }

        [AttachedPropertyBrowsableForType(typeof(TextBoxBase))]
        public static void SetShowSplitLine(DependencyObject obj, bool value)
        {
            obj.SetValue(ShowSplitLineProperty, value);
        }

        /// <summary>
        /// Setting the value here is how a caller or binding moves the scroll position;
        /// OnHorizontalOffsetChanged does the scrolling.
        /// </summary>
        [AttachedPropertyBrowsableForType(typeof(ScrollViewer))]
        public static void SetHorizontalOffset(DependencyObject d, double value)
        {
            d.SetValue(HorizontalOffsetProperty, value);
        }

        [AttachedPropertyBrowsableForType(typeof(ScrollViewer))]
        public static double GetHorizontalOffset(DependencyObject d)
        {
            return (double)d.GetValue(HorizontalOffsetProperty);
        }

        /// <summary>
        /// Runs only when the stored value actually changes. Setting 120 scrolls to 120, but
        /// setting 120 again after the user has scrolled away does not scroll back.
        /// </summary>
        private static void OnHorizontalOffsetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // On any other element the offset is only stored.
            if (d is ScrollViewer scrollViewer)
            {
                // NewValue is always a double here, because the property is registered with that
                // type.
                scrollViewer.ScrollToHorizontalOffset((double)e.NewValue);
            }
        }

        [AttachedPropertyBrowsableForType(typeof(RepeatButton))]
        public static Brush GetExtendBackgroundOne(DependencyObject obj)
        {
            return (Brush)obj.GetValue(ExtendBackgroundOneProperty);
        }

        [AttachedPropertyBrowsableForType(typeof(RepeatButton))]
        public static void SetExtendBackgroundOne(DependencyObject obj, Brush value)
        {
            obj.SetValue(ExtendBackgroundOneProperty, value);
        }

        [AttachedPropertyBrowsableForType(typeof(RepeatButton))]
        public static Brush GetExtendBackgroundTwo(DependencyObject obj)
        {
            return (Brush)obj.GetValue(ExtendBackgroundTwoProperty);
        }

        [AttachedPropertyBrowsableForType(typeof(RepeatButton))]
        public static void SetExtendBackgroundTwo(DependencyObject obj, Brush value)
        {
            obj.SetValue(ExtendBackgroundTwoProperty, value);
        }

        public static bool GetIsBlur(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsBlurProperty);
        }

        public static void SetIsBlur(DependencyObject obj, bool value)
        {
            obj.SetValue(IsBlurProperty, value);
        }

        /// <summary>
        /// Turns the IsBlur flag into the element's Effect.
        /// </summary>
        private static void OnIsBlurChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Effect lives on UIElement, so any other DependencyObject only stores the flag.
            if (d is UIElement element)
            {
                // A cleared value arrives as the boxed default false, so the pattern matches in
                // both directions.
                if (e.NewValue is bool b)
                {
                    // True creates a new BlurEffect that favours speed over quality and replaces
                    // any Effect already on the element. False sets Effect to null, which removes
                    // whatever effect was there, including one this class did not set.
                    element.Effect = b ? new BlurEffect() { RenderingBias = RenderingBias.Performance } : null;
                }
            }
        }

        public static bool GetSameAsParent(DependencyObject obj)
        {
            return (bool)obj.GetValue(SameAsParentProperty);
        }

        public static void SetSameAsParent(DependencyObject obj, bool value)
        {
            obj.SetValue(SameAsParentProperty, value);
        }
    }
}
