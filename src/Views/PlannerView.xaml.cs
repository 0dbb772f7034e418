/*
 * Keeps the planner's selected event scrolled into view by following the view model's
 * PropertyChanged, re-shows the event list once on load, and opens the schedule website, showing a
 * message if that fails.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using SelreFen.ViewModels;

namespace SelreFen.Views
{
    public partial class PlannerView : UserControl
    {
        public PlannerView()
        {
            InitializeComponent();
            // The handler is moved from the old view model to the new one so only the current one
            // drives scrolling.
            DataContextChanged += (_, e) =>
            {
                if (e.OldValue is PlannerViewModel old) old.PropertyChanged -= OnPropertyChanged;
                if (e.NewValue is PlannerViewModel vm) vm.PropertyChanged += OnPropertyChanged;
            };
            Loaded += (_, _) =>
            {
                EventList.Visibility = Visibility.Collapsed;
                EventList.Visibility = Visibility.Visible;
            };
        }

        private void OnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(PlannerViewModel.SelectedEvent) || sender is not PlannerViewModel vm || vm.SelectedEvent is null) return;
            // Background priority defers the scroll until the list has handled the new selection
            // and its layout.
            Dispatcher.BeginInvoke(() => EventList.ScrollIntoView(vm.SelectedEvent), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void ViewIracingSchedule_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute lets the shell open the address in the default browser; if it
                // throws, the message box is shown instead.
                Process.Start(new ProcessStartInfo("https://members.iracing.com/") { UseShellExecute = true });
            }
            catch
            {
                MessageBox.Show("Open the official iRacing website to browse the series schedule.");
            }
        }
    }
}
