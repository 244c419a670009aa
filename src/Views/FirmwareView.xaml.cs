/*
 * Code-behind for the firmware page. On load it asks its FirmwareViewModel for a silent online
 * update check. It also accepts a file dragged onto the manual-upgrade panel or text box and
 * writes the first dropped path into the view model's NewFirmwarePath. Drops change nothing while
 * an upgrade is running. The panel shows a copy cursor only in manual-upgrade mode.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using TELROTIA.ViewModels;

namespace TELROTIA.Views;

public partial class FirmwareView : UserControl
{
    public FirmwareView()
    {
        InitializeComponent();
        Loaded += async (_, _) =>
        {
            if (DataContext is FirmwareViewModel vm)
                await vm.CheckOnlineUpdateAsync(silent: true);
        };
    }

    private void ManualPanel_DragOver(object sender, DragEventArgs e)
    {
        // Copy is offered only when files are dragged, the view model is present, manual mode is
        // on and no upgrade is running; every other case shows the no-drop cursor.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            && DataContext is FirmwareViewModel vm
            && vm.IsManualUpgradeMode
            && !vm.IsUpgradeInProgress
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void ManualPanel_Drop(object sender, DragEventArgs e)
    {
        ApplyDroppedFile(e);
    }

    private void ManualTextBox_PreviewDragOver(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            e.Effects = DragDropEffects.Copy;
            e.Handled = true;
        }
        else
        {
            e.Effects = DragDropEffects.None;
        }
    }

    private void ManualTextBox_PreviewDrop(object sender, DragEventArgs e)
    {
        ApplyDroppedFile(e);
    }

    private void ApplyDroppedFile(DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
            return;

        var files = (string[]?)e.Data.GetData(DataFormats.FileDrop);
        if (files is not { Length: > 0 })
            return;

        // Only the first dropped item is used, and a folder is ignored, leaving the event
        // unhandled.
        var path = files[0];
        if (Directory.Exists(path))
            return;

        if (DataContext is FirmwareViewModel vm)
        {
            // During an upgrade the drop is consumed without changing the path.
            if (vm.IsUpgradeInProgress)
            {
                e.Handled = true;
                return;
            }
            vm.NewFirmwarePath = path;
        }

        e.Handled = true;
    }
}
