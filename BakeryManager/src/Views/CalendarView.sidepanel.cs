using System.Windows;
using System.Windows.Controls;

namespace BakeryManager.Views;

public partial class CalendarView
{
    // ---- Side panel ----------------------------------------------------
    //
    // The month view shows the selected day in a side panel:
    //
    // - 1000px wide or more: 330.
    // - 900px wide or more: 270.
    // - otherwise: none, so the month keeps its room.
    private double SidePanelWidth => ActualWidth < 900 ? 0 : ActualWidth < 1000 ? 270 : 330;

    private void SizeSidePanel(bool monthMode)
    {
        // The side panel appears only in month view; the other views have no room for it.
        var width = monthMode ? SidePanelWidth : 0;
        SidePanel.Visibility = width > 0 ? Visibility.Visible : Visibility.Collapsed;
        SideColumn.Width = new GridLength(width);
    }
}
