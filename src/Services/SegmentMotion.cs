/*
 * An attached property on a ListBox drives a selection plate that slides to the selected item.
 * Turning it on creates a per-list State that listens to load, unload, selection, enable and
 * layout events. Each event funnels into State.Update, which finds the template parts
 * "SelectionPlate" and "SegmentTrack", measures the selected container relative to the track, and
 * moves the plate there, animating only when the plate was already placed. A revision counter
 * shared by Update and the animation callbacks stops stale animations from overwriting newer
 * positions.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace DranoRen.App.Services;

// Lets the snapping indicator travel between ListBox segments while keeping
// the control structure and accessibility of native WPF selection.
public static class SegmentMotion
{
    public static readonly DependencyProperty EnabledProperty = DependencyProperty.RegisterAttached(
        "Enabled", typeof(bool), typeof(SegmentMotion),
        new PropertyMetadata(false, OnEnabledChanged));

    private static readonly DependencyProperty StateProperty = DependencyProperty.RegisterAttached(
        "State", typeof(State), typeof(SegmentMotion));

    public static bool GetEnabled(DependencyObject view) => (bool)view.GetValue(EnabledProperty);

    public static void SetEnabled(DependencyObject view, bool value) => view.SetValue(EnabledProperty, value);

    /// <summary>
    /// Any existing State is detached before a replacement is stored, so toggling Enabled never
    /// stacks event handlers; setting false leaves no State behind.
    /// </summary>
    private static void OnEnabledChanged(DependencyObject view, DependencyPropertyChangedEventArgs args)
    {
        if (view is not ListBox list)
        {
            return;
        }

        (list.GetValue(StateProperty) as State)?.Detach();
        list.SetValue(StateProperty, (bool)args.NewValue ? new State(list) : null);
    }

    /// <summary>
    /// Forces a re-measure even when bounds are unchanged; does nothing if Enabled was never set.
    /// </summary>
    internal static void Sync(ListBox list, bool animate)
    {
        (list.GetValue(StateProperty) as State)?.Update(animate, true);
    }

    private sealed class State
    {
        private readonly ListBox _list;
        private readonly EventHandler _layout;
        private Border? _plate;
        /// <summary>
        /// Last bounds applied to the plate, in track coordinates, used to skip redundant layout
        /// passes.
        /// </summary>
        private Rect _target;
        /// <summary>
        /// True once the plate has been placed for the current template; animation is allowed only
        /// from a placed position.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// Incremented on every placement or hide; a completing animation compares it with its
        /// captured value to detect that it was superseded.
        /// </summary>
        private int _animationRevision;

        internal State(ListBox list)
        {
            _list = list;
            // LayoutUpdated fires often, so this path never forces and relies on the bounds
            // comparison in Update to exit early.
            _layout = (_, _) =>
            {
                Update(animate: false, force: false);
                // Once placed on a list that is no longer loaded, the handler removes itself;
                // Loaded re-adds it.
                if (_ready && !_list.IsLoaded)
                {
                    _list.LayoutUpdated -= _layout;
                }
            };
            list.Loaded += Loaded;
            list.Unloaded += Unloaded;
            list.SelectionChanged += Selected;
            list.IsEnabledChanged += EnabledChanged;
            list.LayoutUpdated += _layout;
        }

        private void Loaded(object sender, RoutedEventArgs args)
        {
            // Removing first keeps the handler subscribed exactly once if Loaded fires repeatedly.
            _list.LayoutUpdated -= _layout;
            _list.LayoutUpdated += _layout;
            Update(animate: false, force: true);
        }

        private void Unloaded(object sender, RoutedEventArgs args)
        {
            _list.LayoutUpdated -= _layout;
            Update(animate: false, force: true);
        }

        private void EnabledChanged(object sender, DependencyPropertyChangedEventArgs args)
        {
            // Disabling snaps the plate without animation, cancelling any slide in progress.
            if (!(bool)args.NewValue)
            {
                Update(animate: false, force: true);
            }
        }

        private void Selected(object sender, SelectionChangedEventArgs args)
        {
            // SelectionChanged is a routed event, so selections inside nested selectors would
            // otherwise move this plate.
            if (args.OriginalSource == _list)
            {
                Update(_list.IsLoaded && _list.IsEnabled && SystemParameters.ClientAreaAnimation, true);
            }
        }

        /// <summary>
        /// Exits without change when either template part is missing, for example before the
        /// template is applied.
        /// </summary>
        internal void Update(bool animate, bool force)
        {
            if (FindPlate() is not { } plate || FindTrack() is not { } track)
            {
                return;
            }

            // A different plate means the template was re-applied, so the first placement on it
            // must not animate.
            if (_plate != plate)
            {
                _plate = plate;
                _ready = false;
            }

            // No selection, an ungenerated container (such as a virtualized one) or a zero-size
            // container hides the plate and clears its X animation.
            if (_list.SelectedIndex < 0 ||
                _list.ItemContainerGenerator.ContainerFromIndex(_list.SelectedIndex) is not ListBoxItem selected ||
                selected.ActualWidth <= 0 || selected.ActualHeight <= 0)
            {
                plate.Visibility = Visibility.Hidden;
                _animationRevision++;
                if (plate.RenderTransform is TranslateTransform mutableCurrent &&
                    !mutableCurrent.IsFrozen)
                {
                    mutableCurrent.BeginAnimation(TranslateTransform.XProperty, null);
                }
                _ready = false;
                return;
            }

            var bounds = selected.TransformToAncestor(track)
                .TransformBounds(new Rect(0, 0, selected.ActualWidth, selected.ActualHeight));
            // Example: a layout pass that yields the same rectangle as the last placement returns
            // here when not forced.
            if (!force && _ready && bounds == _target)
            {
                return;
            }

            // A frozen transform cannot be modified or animated, so it is replaced with a fresh
            // one.
            if (plate.RenderTransform is not TranslateTransform transform || transform.IsFrozen)
            {
                transform = new TranslateTransform();
                plate.RenderTransform = transform;
            }

            var from = transform.X;
            // A change in height, or a shift of 0.01 or less, places the plate instantly instead
            // of sliding.
            var shouldAnimate = animate && _ready && bounds.Height == _target.Height;
            shouldAnimate &= Math.Abs(from - bounds.X) > 0.01;

            var revision = ++_animationRevision;
            // Clearing the animation first lets the base X value set next take effect.
            transform.BeginAnimation(TranslateTransform.XProperty, null);
            transform.X = shouldAnimate ? from : bounds.X;
            transform.Y = bounds.Y;
            plate.Width = bounds.Width;
            plate.Height = bounds.Height;
            plate.Visibility = Visibility.Visible;
            _target = bounds;
            _ready = true;

            if (!shouldAnimate)
            {
                return;
            }

            var animation = new DoubleAnimation(from, bounds.X, TimeSpan.FromMilliseconds(160))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.HoldEnd
            };
            // Only the latest animation may commit: its final X becomes the base value and the
            // held animation is removed, so later direct sets of X are not masked.
            animation.Completed += (_, _) =>
            {
                if (revision != _animationRevision)
                {
                    return;
                }

                transform.X = bounds.X;
                transform.BeginAnimation(TranslateTransform.XProperty, null);
            };
            transform.BeginAnimation(TranslateTransform.XProperty, animation, HandoffBehavior.SnapshotAndReplace);
        }

        /// <summary>
        /// After unsubscribing, one forced update leaves the plate matching the current selection.
        /// </summary>
        internal void Detach()
        {
            _list.Loaded -= Loaded;
            _list.Unloaded -= Unloaded;
            _list.SelectionChanged -= Selected;
            _list.IsEnabledChanged -= EnabledChanged;
            _list.LayoutUpdated -= _layout;
            Update(animate: false, force: true);
        }

        private Border? FindPlate()
        {
            return _list.Template?.FindName("SelectionPlate", _list) as Border;
        }

        private FrameworkElement? FindTrack()
        {
            return _list.Template?.FindName("SegmentTrack", _list) as FrameworkElement;
        }

    }
}
