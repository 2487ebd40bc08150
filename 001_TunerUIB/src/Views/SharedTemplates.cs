/*
 * Builds three WPF control templates in code with FrameworkElementFactory: a sliding on/off
 * switch, a phase toggle and a flat button. Each is built on first use through Lazy, sealed, and
 * then shared by every control that receives it. Their looks change through IsChecked and
 * IsMouseOver triggers, and the two brand brushes are read from application resources only when a
 * template is first built.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Tuner.UI.B.Views
{
    /// <summary>
    /// Program B 共享的按钮 / 切换 控件 ControlTemplate。懒初始化并封存，跨页面共享同一实例，
    /// 每种样式全局只创建一次。
    ///
    /// 触发器：
    ///   - 切换开关与相位按钮的开启状态走 <see cref="ToggleButton.IsCheckedProperty"/>；
    ///   - 相位按钮与普通按钮在 <c>IsMouseOver</c> 时提亮背景。
    /// </summary>
    internal static class SharedTemplates
    {
        // ========== 懒初始化的模板单例 ==========

        private static readonly Lazy<ControlTemplate> _toggleTemplate = new Lazy<ControlTemplate>(BuildToggleTemplate);
        /// <summary>
        /// Lazy's default mode runs each builder at most once, even when several threads ask at the
        /// same moment.
        /// </summary>
        private static readonly Lazy<ControlTemplate> _phaseTemplate = new Lazy<ControlTemplate>(BuildPhaseTemplate);
        private static readonly Lazy<ControlTemplate> _buttonTemplate = new Lazy<ControlTemplate>(BuildButtonTemplate);

        /// <summary>
        /// The first read of each property builds its template; later reads return the same sealed
        /// instance.
        /// </summary>
        public static ControlTemplate ToggleTemplate => _toggleTemplate.Value;
        public static ControlTemplate PhaseTemplate => _phaseTemplate.Value;
        public static ControlTemplate ButtonTemplate => _buttonTemplate.Value;

        /// <summary>安全的按钮样式应用：保留按钮自带的 Content / 尺寸 / ToolTip 等属性。</summary>
        public static void ApplyButtonTemplate(Button btn) => btn.Template = ButtonTemplate;

        // ========== 公共资源（App.xaml 的 BrandAccent / ControlBorder） ==========

        /// <summary>BrandAccent (#099EFC) — 从应用资源查找品牌色，找不到时使用默认值。</summary>
        private static SolidColorBrush BrandAccent =>
            Application.Current?.TryFindResource("BrandAccent") as SolidColorBrush
            ?? new SolidColorBrush(Color.FromRgb(9, 158, 252));

        /// <summary>ControlBorder (#3A4550) — 按钮默认描边色，从应用资源查找，找不到时使用默认值。</summary>
        private static SolidColorBrush ControlBorder =>
            Application.Current?.TryFindResource("ControlBorder") as SolidColorBrush
            ?? new SolidColorBrush(Color.FromRgb(58, 69, 80));

        // ========== 模板构建 ==========

        private static ControlTemplate BuildToggleTemplate()
        {
            // "Track" and "Thumb" are the TargetName values the trigger setters below rely on;
            // renaming only one side breaks the trigger.
            var track = new FrameworkElementFactory(typeof(Border), "Track");
            track.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
            track.SetValue(Border.WidthProperty, 42.0);
            track.SetValue(Border.HeightProperty, 18.0);
            // Replaced by BrandAccent while checked.
            track.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromRgb(19, 20, 22)));  // #131416 关闭背景

            var thumb = new FrameworkElementFactory(typeof(Ellipse), "Thumb");
            thumb.SetValue(Ellipse.WidthProperty, 14.0);
            thumb.SetValue(Ellipse.HeightProperty, 14.0);
            thumb.SetValue(Ellipse.VerticalAlignmentProperty, VerticalAlignment.Center);
            thumb.SetValue(Ellipse.FillProperty, Brushes.White);
            // The thumb starts on the left with a 3-pixel gap, mirrored on the right when checked;
            // with a 42-wide track and 14-wide thumb it travels 42 − 14 − 6 = 22 pixels.
            thumb.SetValue(Border.MarginProperty, new Thickness(3, 0, 0, 0));
            thumb.SetValue(Border.HorizontalAlignmentProperty, HorizontalAlignment.Left);
            track.AppendChild(thumb);

            var t = new ControlTemplate(typeof(ToggleButton)) { VisualTree = track };

            // 开启状态：BrandAccent 背景 + thumb 滑到右侧
            var on = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
            // BrandAccent is resolved now, once; replacing the application resource later does not
            // reach the built template.
            on.Setters.Add(new Setter(Border.BackgroundProperty, BrandAccent, "Track"));
            on.Setters.Add(new Setter(Border.HorizontalAlignmentProperty, HorizontalAlignment.Right, "Thumb"));
            on.Setters.Add(new Setter(Border.MarginProperty, new Thickness(0, 0, 3, 0), "Thumb"));
            t.Triggers.Add(on);

            // Sealing makes the template immutable so one instance can serve many controls; any
            // later change to it throws.
            t.Seal();
            return t;
        }

        private static ControlTemplate BuildPhaseTemplate()
        {
            var bd = new FrameworkElementFactory(typeof(Border), "Bd");
            bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(2));
            bd.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            bd.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromRgb(43, 48, 56)));   // #2B3038 默认底色
            // Looked up once, at build time, like BrandAccent.
            bd.SetValue(Border.BorderBrushProperty, ControlBorder);

            var cp = new FrameworkElementFactory(typeof(ContentPresenter));
            cp.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            cp.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            bd.AppendChild(cp);

            var t = new ControlTemplate(typeof(ToggleButton)) { VisualTree = bd };

            // 开启 = 反相
            var on = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
            on.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Color.FromRgb(0, 100, 120)), "Bd")); // #006478 反相
            on.Setters.Add(new Setter(Border.BorderBrushProperty, BrandAccent, "Bd"));
            t.Triggers.Add(on);

            // Added after the checked trigger; when both set Bd's Background, WPF applies the
            // later trigger, so a checked button under the mouse shows the hover color while
            // keeping the BrandAccent border.
            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Color.FromRgb(58, 69, 80)), "Bd"));
            t.Triggers.Add(hover);

            t.Seal();
            return t;
        }

        /// <summary>保留按钮自身的 <see cref="Control.Padding"/> 与文字样式（Button.FontSize 等）；
        /// 仅替换视觉模板，CornerRadius 归零。Border.Background / Border.BorderBrush / Border.BorderThickness
        /// 通过 TemplateBinding 把按钮自身的属性 forward 给模板 Border。</summary>
        private static ControlTemplate BuildButtonTemplate()
        {
            var bd = new FrameworkElementFactory(typeof(Border));
            bd.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Border.BackgroundProperty));
            bd.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Border.BorderBrushProperty));
            bd.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Border.BorderThicknessProperty));
            // Fixed at 0, not bound to the button.
            bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(0));

            var cp = new FrameworkElementFactory(typeof(ContentPresenter));
            cp.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
            cp.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            // The button's Padding becomes the presenter's margin, spacing its content.
            cp.SetValue(ContentPresenter.MarginProperty, new TemplateBindingExtension(Control.PaddingProperty));
            cp.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(ContentControl.ContentProperty));
            bd.AppendChild(cp);

            var t = new ControlTemplate(typeof(Button)) { VisualTree = bd };

            // hover：提亮按钮背景
            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            // With no TargetName this sets the Button's own Background, which reaches the Border
            // through the template binding. A Background set locally on a button outranks template
            // triggers, so such a button shows no hover change.
            hover.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Color.FromRgb(58, 69, 80))));
            t.Triggers.Add(hover);

            t.Seal();
            return t;
        }
    }
}
