/*
 * Animates a ComboBox's drop-down state when the attached Enabled property is set to true: the
 * chevron in the template rotates between 0° and 180° and the popup surface fades in from 0.65
 * opacity when it opens. Turning Enabled on attaches a per-combo State object, which listens to
 * load, unload, drop-down and IsEnabled events. Turning it off detaches that object. Every update
 * goes through State.Update, which also serves Sync for outside callers. A revision counter keeps
 * a finished older animation from overwriting the result of a newer update.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace DranoRen.App.Services;

public static class DropdownMotion
{
    /// <summary>
    /// Defaults to false, so nothing is attached until a combo explicitly opts in.
    /// </summary>
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(DropdownMotion),
            new PropertyMetadata(false, OnEnabledChanged));

    /// <summary>
    /// Holds the live State for a combo so it can be found again for Sync and detached when Enabled
    /// changes.
    /// </summary>
    private static readonly DependencyProperty StateProperty =
        DependencyProperty.RegisterAttached("State", typeof(State), typeof(DropdownMotion));

    public static bool GetEnabled(DependencyObject view) =>
        (bool)view.GetValue(EnabledProperty);

    public static void SetEnabled(DependencyObject view, bool value) =>
        view.SetValue(EnabledProperty, value);

    private static void OnEnabledChanged(
        DependencyObject view,
        DependencyPropertyChangedEventArgs args)
    {
        // Elements other than ComboBox are ignored, so setting Enabled on them has no effect.
        if (view is not ComboBox combo)
            return;

        (combo.GetValue(StateProperty) as State)?.Detach();
        // Any previous State is detached first so its handlers do not stay subscribed next to the
        // new one. Setting false stores null, and Sync then does nothing.
        combo.SetValue(StateProperty, (bool)args.NewValue ? new State(combo) : null);
    }

    /// <summary>
    /// Does nothing if motion was never enabled on this combo.
    /// </summary>
    internal static void Sync(ComboBox combo, bool animate) =>
        (combo.GetValue(StateProperty) as State)?.Update(animate);

    private sealed class State
    {
        private readonly ComboBox _combo;
        /// <summary>
        /// Incremented on each Update. Completion handlers compare their captured value against it
        /// and stop if a newer update has run since.
        /// </summary>
        private int _revision;

        internal State(ComboBox combo)
        {
            _combo = combo;
            combo.Loaded += Loaded;
            combo.Unloaded += Unloaded;
            combo.DropDownOpened += Changed;
            combo.DropDownClosed += Changed;
            combo.IsEnabledChanged += EnabledChanged;
        }

        private void Loaded(object sender, RoutedEventArgs args) => Update(false);
        private void Unloaded(object sender, RoutedEventArgs args) => Update(false);

        private void EnabledChanged(object sender, DependencyPropertyChangedEventArgs args)
        {
            // Only disabling snaps to the resting state; enabling waits for the next open or
            // close.
            if (!(bool)args.NewValue)
                Update(false);
        }

        /// <summary>
        /// Animates only when the combo is loaded, enabled and the system's client-area animation
        /// setting is on; otherwise the state is applied instantly.
        /// </summary>
        private void Changed(object sender, EventArgs args) =>
            Update(_combo.IsLoaded && _combo.IsEnabled &&
                   SystemParameters.ClientAreaAnimation);

        internal void Update(bool animate)
        {
            // If the template has not been applied or lacks either named part, the update is
            // skipped without touching the revision.
            if (_combo.Template?.FindName("Chevron", _combo) is not FrameworkElement chevron ||
                _combo.Template.FindName("PopupSurface", _combo) is not FrameworkElement surface)
                return;

            var revision = ++_revision;
            var rotation = chevron.RenderTransform as RotateTransform;
            // A frozen transform, for example one shared from a template resource, cannot be
            // animated, so it is replaced with a new one that keeps the same angle.
            if (rotation == null || rotation.IsFrozen)
                chevron.RenderTransform = rotation = new RotateTransform(rotation?.Angle ?? 0);

            // Read before the animations are cleared, so an interrupted rotation continues from
            // the angle it currently shows. For example, reopening at 90° mid-close animates
            // 90→180 rather than jumping.
            var current = rotation.Angle;
            var target = _combo.IsDropDownOpen ? 180.0 : 0.0;
            rotation.BeginAnimation(RotateTransform.AngleProperty, null);
            surface.BeginAnimation(UIElement.OpacityProperty, null);
            rotation.Angle = animate ? current : target;
            // The surface starts dimmed only for an animated open; a close or an instant update
            // leaves it fully opaque.
            surface.Opacity = animate && _combo.IsDropDownOpen ? .65 : 1;
            if (!animate)
                return;

            var angle = Transition(current, target, 140);
            // On completion the target is written as the local value and the HoldEnd animation is
            // removed, so later code can set Angle directly.
            angle.Completed += (_, _) =>
            {
                if (revision != _revision)
                    return;
                rotation.Angle = target;
                rotation.BeginAnimation(RotateTransform.AngleProperty, null);
            };
            rotation.BeginAnimation(RotateTransform.AngleProperty, angle,
                HandoffBehavior.SnapshotAndReplace);

            // Closing only rotates the chevron; there is no fade-out.
            if (!_combo.IsDropDownOpen)
                return;

            var fade = Transition(.65, 1, 120);
            fade.Completed += (_, _) =>
            {
                if (revision != _revision)
                    return;
                surface.Opacity = 1;
                surface.BeginAnimation(UIElement.OpacityProperty, null);
            };
            surface.BeginAnimation(UIElement.OpacityProperty, fade,
                HandoffBehavior.SnapshotAndReplace);
        }

        private static DoubleAnimation Transition(
            double from,
            double to,
            int milliseconds) =>
            new()
            {
                From = from,
                To = to,
                Duration = TimeSpan.FromMilliseconds(milliseconds),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.HoldEnd
            };

        /// <summary>
        /// After unsubscribing, the chevron and surface are snapped to their resting state without
        /// animation.
        /// </summary>
        internal void Detach()
        {
            _combo.Loaded -= Loaded;
            _combo.Unloaded -= Unloaded;
            _combo.DropDownOpened -= Changed;
            _combo.DropDownClosed -= Changed;
            _combo.IsEnabledChanged -= EnabledChanged;
            Update(false);
        }
    }
}
