/*
 * Sets up the dashboard control: it loads its markup, gives the anomaly list a card template built
 * in code, and passes chart sample clicks to the view model's chart scrubbing.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace BrariRo.Desktop.Views;

/// <summary>
/// DashboardView backend logic.
/// </summary>
public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
        // Both template arguments are discarded, so each anomaly item gets a card from
        // BuildAnomalyCard.
        AnomalyList.ItemTemplate = new FuncDataTemplate<ViewModels.AnomalyClipItemViewModel>((_, _) => BuildAnomalyCard());

        if (ThroughputChart is not null)
        {
            ThroughputChart.SampleClicked += idx =>
            {
                // The data context is checked on each click rather than in the constructor, so a
                // view model set later is still used; clicks with no dashboard view model do
                // nothing.
                if (DataContext is ViewModels.DashboardViewModel vm)
                    vm.Chart.ScrubToDisplayIndex(idx);
            };
        }
    }
}
