/*
 * When set to true on a CheckBox, this attached property slides the template's "Knob" element and
 * fades its "CheckedTrack" element to follow the checked state. Turning it on subscribes to load,
 * check and enabled events and snaps the visuals once; turning it off unsubscribes and snaps
 * again. Every handler ends in ApplyState. It animates only on a check change of a loaded, enabled
 * control, and only while the system's client-area animation setting is on.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace DranoRen.App.Services;

public static class SwitchMotion
{
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(SwitchMotion), new PropertyMetadata(false, OnEnabledChanged));

    public static bool GetEnabled(DependencyObject view) => (bool)view.GetValue(EnabledProperty);
    public static void SetEnabled(DependencyObject view, bool value) => view.SetValue(EnabledProperty, value);

    private static void OnEnabledChanged(DependencyObject view, DependencyPropertyChangedEventArgs args)
    {
        // Other element types are ignored.
        if (view is not CheckBox toggle) return;
        if ((bool)args.NewValue)
        {
            toggle.Loaded += OnLoaded;
            toggle.Unloaded += OnUnloaded;
            toggle.Checked += OnCheckedChanged;
            toggle.Unchecked += OnCheckedChanged;
            toggle.Indeterminate += OnCheckedChanged;
            toggle.IsEnabledChanged += OnControlEnabledChanged;
            SyncInitialLayout(toggle);
            ApplyState(toggle, false);
        }
        else
        {
            toggle.Loaded -= OnLoaded;
            toggle.Unloaded -= OnUnloaded;
            toggle.Checked -= OnCheckedChanged;
            toggle.Unchecked -= OnCheckedChanged;
            toggle.Indeterminate -= OnCheckedChanged;
            toggle.IsEnabledChanged -= OnControlEnabledChanged;
            ApplyState(toggle, false);
        }
    }

    private static void SyncInitialLayout(CheckBox toggle)
    {
        // The template may not be applied yet, so this retries on each layout pass until Knob
        // exists and then detaches itself. It detaches at once if the property was turned off in
        // the meantime.
        EventHandler? sync = null;
        sync = (_, _) =>
        {
            if (GetEnabled(toggle) && toggle.Template?.FindName("Knob", toggle) is not FrameworkElement)
                return;

            toggle.LayoutUpdated -= sync;
            ApplyState(toggle, animate: false);
        };
        toggle.LayoutUpdated += sync;
    }
    private static void OnLoaded(object sender, RoutedEventArgs args) => ApplyState((CheckBox)sender, false);
    private static void OnUnloaded(object sender, RoutedEventArgs args) => ApplyState((CheckBox)sender, false);
    private static void OnControlEnabledChanged(object sender, DependencyPropertyChangedEventArgs args)
    {
        // Only a switch to disabled snaps the visuals; enabling leaves them as they are.
        if (!(bool)args.NewValue) ApplyState((CheckBox)sender, false);
    }

    private static void OnCheckedChanged(object sender, RoutedEventArgs args)
    {
        var toggle = (CheckBox)sender;
        ApplyState(toggle, toggle.IsLoaded && toggle.IsEnabled && SystemParameters.ClientAreaAnimation);
    }

    // Animate a transform, not Margin. A Margin animation would remeasure the
    // enclosing strip on every frame.
    internal static void ApplyState(CheckBox toggle, bool animate)
    {
        // Without both named parts, nothing is changed.
        if (toggle.Template?.FindName("Knob", toggle) is not FrameworkElement knob ||
            toggle.Template.FindName("CheckedTrack", toggle) is not FrameworkElement checkedTrack) return;

        var movement = knob.RenderTransform as TranslateTransform;
        // A missing or frozen transform cannot be animated, so it is replaced by a new one that
        // starts at the old offset.
        if (movement is null || movement.IsFrozen)
        {
            movement = new TranslateTransform(movement?.X ?? 0, 0);
            knob.RenderTransform = movement;
        }

        bool on = toggle.IsChecked == true;
        // Read before the animations are cleared, these are the values on screen, so a toggle
        // during an animation continues from where the knob is.
        double oldX = movement.X, oldOpacity = checkedTrack.Opacity;
        double targetX = on ? 16 : 0, targetOpacity = on ? 1 : 0;
        movement.BeginAnimation(TranslateTransform.XProperty, null);
        checkedTrack.BeginAnimation(UIElement.OpacityProperty, null);
        // Base values are set to the targets first, so after the 180 ms FillBehavior.Stop
        // animation the property rests there. Checking moves X from 0 to 16 and opacity from 0 to
        // 1.
        movement.X = targetX;
        checkedTrack.Opacity = targetOpacity;
        if (!animate) return;

        movement.BeginAnimation(TranslateTransform.XProperty, Transition(oldX, targetX));
        checkedTrack.BeginAnimation(UIElement.OpacityProperty, Transition(oldOpacity, targetOpacity));
    }

    private static DoubleAnimation Transition(double from, double to) =>
        new(from, to, TimeSpan.FromMilliseconds(180))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            FillBehavior = FillBehavior.Stop
        };
}
