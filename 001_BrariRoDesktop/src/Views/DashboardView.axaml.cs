using Avalonia.Controls;

namespace BrariRo.Desktop.Views;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();

        if (ThroughputChart is not null)
        {
            ThroughputChart.SampleClicked += idx =>
            {
                // DataContext is read on each click, not captured here, since it may be assigned
                // or replaced later.
                if (DataContext is ViewModels.DashboardViewModel vm)
                    vm.Chart.ScrubToDisplayIndex(idx);
            };
        }
    }
}
