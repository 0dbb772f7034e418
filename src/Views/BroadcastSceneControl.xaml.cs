/*
 * Hosts the broadcast scene and, only while IsEditor is true, turns thumb drags into widget moves
 * and resizes on a BroadcastViewModel DataContext. Each thumb's Tag string names the widget role
 * passed to the view model. Deltas are forwarded on every drag event, and the layout is saved once
 * a drag completes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using SelreFen.ViewModels;

namespace SelreFen.Views;

public partial class BroadcastSceneControl : UserControl
{
    /// <summary>
    /// Defaults to false, so drags do nothing unless the host sets IsEditor.
    /// </summary>
    public static readonly DependencyProperty IsEditorProperty =
        DependencyProperty.Register(nameof(IsEditor), typeof(bool), typeof(BroadcastSceneControl), new PropertyMetadata(false));

    public bool IsEditor
    {
        get => (bool)GetValue(IsEditorProperty);
        set => SetValue(IsEditorProperty, value);
    }

    public BroadcastSceneControl()
    {
        InitializeComponent();
    }

    private void MoveThumb_DragDelta(object sender, DragDeltaEventArgs e)
    {
        if (!IsEditor || DataContext is not BroadcastViewModel vm)
        {
            return;
        }

        if (sender is Thumb thumb && thumb.Tag is string role)
        {
            vm.MoveWidget(role, e.HorizontalChange, e.VerticalChange);
        }
    }

    /// <summary>
    /// Same guards as the move handler; only the view model call differs.
    /// </summary>
    private void ResizeThumb_DragDelta(object sender, DragDeltaEventArgs e)
    {
        if (!IsEditor || DataContext is not BroadcastViewModel vm)
        {
            return;
        }

        if (sender is Thumb thumb && thumb.Tag is string role)
        {
            vm.ResizeWidget(role, e.HorizontalChange, e.VerticalChange);
        }
    }

    /// <summary>
    /// Saves whenever a drag ends, with no IsEditor check.
    /// </summary>
    private void Thumb_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        if (DataContext is BroadcastViewModel vm)
        {
            vm.SaveLayout();
        }
    }
}
