/*
 * Handles input and file drops for the calibration page and passes the work to the
 * CalibrationViewModel held in DataContext. Numeric boxes filter typed and pasted text through one
 * regex, which tests the text as the box would read after the edit. Dropped files follow a chain:
 * pH and CDOM calibration docx files go to template import, and JSON files are imported whole. Any
 * other file has its certificate text extracted, joined and passed to a coefficient parser,
 * generic or CDOM depending on the drop target and on whether CDOM is present. While a sensor is
 * mounted, drops on the page background are refused and the user is pointed to the CTD module.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TELROTIA.Helpers;
using TELROTIA.ViewModels;

namespace TELROTIA.Views;

public partial class CalibrationView : UserControl
{
    // WPF TextBox 无内置数字过滤:拦截含非数字(除 '.' 与开头的一个 '-')的输入/粘贴。
    private static readonly Regex FitNumberPattern = new(@"^-?[0-9]*(\.[0-9]*)?$", RegexOptions.Compiled);

    public CalibrationView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The pattern also matches "", "-", "." and "-.", so the box can be emptied or a number can be
    /// started one character at a time.
    /// </summary>
    private void NumberTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Worked case: text "3.1" plus typed "4" gives "3.14" and passes; plus "." gives "3.1."
        // and is blocked, unless the selection it replaces holds the dot.
        if (sender is not TextBox tb) return;
        // 预览状态下合成:当前文本的选区换成即将输入的字符后必须仍是合法数字串
        e.Handled = !FitNumberPattern.IsMatch(WithSelectionReplaced(tb, e.Text));
    }

    /// <summary>
    /// The built-in paste is always cancelled, and the handler writes the text itself only when it
    /// passes both checks. Clipboard text is trimmed first, so " 12 " inserts "12". Clipboard data
    /// that is not text is read as an empty string.
    /// </summary>
    private void NumberTextBox_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        if (sender is not TextBox tb) { e.CancelCommand(); return; }
        var pasted = e.DataObject.GetData(DataFormats.Text) as string ?? string.Empty;
        // Cancelling before any check means a rejected paste leaves the box untouched and never
        // falls back to the built-in paste.
        e.CancelCommand();
        var trimmed = pasted.Trim();
        if (!FitNumberPattern.IsMatch(trimmed)) return;
        // The pasted piece must match on its own and also in place of the selection, so pasting
        // ".3" into "1.2" is refused because of the second dot.
        var caret = tb.SelectionStart;
        var result = WithSelectionReplaced(tb, trimmed);
        if (!FitNumberPattern.IsMatch(result)) return;
        tb.Text = result;
        // SelectionStart is read before Text is replaced so the original position is kept. The
        // caret then lands just past the inserted piece: a selection start of 2 with "34" pasted
        // puts it at 4.
        tb.CaretIndex = caret + trimmed.Length;
    }

    /// <summary>The box's text once <paramref name="text"/> replaces its selection, as typing or pasting leaves it.</summary>
    private static string WithSelectionReplaced(TextBox tb, string text)
        => tb.Text.Remove(tb.SelectionStart, tb.SelectionLength).Insert(tb.SelectionStart, text);

    // pH 拟合卡:拖入模板文件,交由 VM 提取并应用。
    private void PhCalibCard_DragOver(object sender, DragEventArgs e)
    {
        // The Copy effect is offered for any file drop, whatever its extension. Marking the event
        // handled stops outer drag handlers that are wired without handledEventsToo from changing
        // the effect.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void PhCalibCard_Drop(object sender, DragEventArgs e)
    {
        // Only the first dropped file is used and the rest are ignored. A drop without file paths
        // stays unhandled and keeps bubbling.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
        {
            Vm?.ApplyPhFitTemplateFile(files[0]);
            e.Handled = true;
        }
    }

    /// <summary>
    /// The paste box is cleared and the generic file-name line reset only when parsing returns a
    /// non-null result. A null Vm or a null result leaves the typed text in place so it can be
    /// corrected.
    /// </summary>
    private void ParsePastedCoefficients_Click(object sender, RoutedEventArgs e)
    {
        if (Vm?.ApplyCoefficientText(CoefPasteBox.Text) is not null)
        {
            CoefPasteBox.Clear();
            if (Vm is not null) Vm.FileNamesDisplay = "";
        }
    }

    // --- 拖放处理 ---
    private CalibrationViewModel? Vm => DataContext as CalibrationViewModel;

    private void CoefDropZone_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    // 当传感器已挂载时，拒绝拖放（整体作为拖放区域）
    private void UserControl_DragOver(object sender, DragEventArgs e)
    {
        // Drags that carry no files are left unhandled, so the default effect applies.
        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
            return;
        
        // 如果CTD模块区域可见（传感器已挂载），拒绝拖放
        if (Vm?.MountedSensorVisibility == true)
        {
            // With a sensor mounted, the whole page refuses file drops. The CTD module's own
            // handler still accepts them, because it runs first on the way up and marks the event
            // handled.
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            return;
        }
        
        e.Effects = DragDropEffects.Copy;
        e.Handled = true;
    }

    private void UserControl_Drop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
            return;
        
        // 如果CTD模块区域可见（传感器已挂载），提示到模块上拖放
        if (Vm?.MountedSensorVisibility == true)
        {
            // The drop is swallowed and a hint is shown in the status line instead of an import,
            // steering the user to the CTD module.
            if (Vm is not null)
                Vm.StatusMessage = Loc.T("Dev_DropOnCtdModuleHint");
            e.Handled = true;
            return;
        }
        
        HandleDroppedFiles(e);
        e.Handled = true;
    }

    // --- 多通道协议拖放处理 ---
    // CTD 通道模块
    private void CtdModule_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// Goes straight to the generic import even while a sensor is mounted, because this module is
    /// the target the page-level hint points to.
    /// </summary>
    private void CtdModule_Drop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        HandleDroppedFiles(e);
        e.Handled = true;
    }

    // CDOM 通道模块
    private void CdomModule_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// Picks an import path from the first dropped file. A pH calibration docx goes to pH template
    /// import, and a CDOM calibration docx goes to CDOM template import, with CDOM text extraction
    /// as the fallback. Any other drop goes to the CDOM path when the view model has CDOM, and
    /// otherwise to the generic path.
    /// </summary>
    private void CdomModule_Drop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        if (e.Data.GetData(DataFormats.FileDrop) is string[] drop && drop.Length > 0)
        {
            var path = drop[0];
            // The docx test comes first, so the content probes only open .docx files.
            bool isDocx = Path.GetExtension(path).Equals(".docx", StringComparison.OrdinalIgnoreCase);
            // pH 校准单 docx:与 pH 拖入同桥
            if (isDocx && CalibrationViewModel.IsPhCalibrationDoc(path))
            {
                // Because the pH probe runs before the CDOM probe, a document that both probes
                // accept is imported as pH.
                Vm?.ApplyPhFitTemplateFile(path);
                e.Handled = true;
                return;
            }
            if (isDocx && CalibrationViewModel.IsCdomCalibrationDoc(path))
            {
                // The bool returned by the template import decides whether the drop is finished
                // here or falls back to extracting text from all dropped files.
                if (Vm is { } v && v.TryApplyCdomFitTemplateFile(path, false))
                {
                    e.Handled = true;
                    return;
                }
                HandleCdomDroppedFiles(e);
                e.Handled = true;
                return;
            }
        }
        if (Vm?.HasCdom == true)
            HandleCdomDroppedFiles(e);
        else
            HandleDroppedFiles(e);
        e.Handled = true;
    }

    private void CoefPasteBox_Drop(object sender, DragEventArgs e)
    {
        HandleDroppedFiles(e);
        e.Handled = true;
    }

    private void CoefDropZone_Drop(object sender, DragEventArgs e)
    {
        HandleDroppedFiles(e);
        e.Handled = true;
    }

    // JSON 文件直接导入校准;其余文件提取证书文本后合并解析系数。
    private void HandleDroppedFiles(DragEventArgs e)
    {
        // Unlike the card handlers, this path works through every dropped file, not just the
        // first.
        if (Vm is null || !e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files || files.Length == 0) return;

        // File names are shown before any file is read, so they still appear if every file fails.
        DisplayDroppedFileInfo(files);
        var text = new StringBuilder();
        foreach (var file in files)
        {
            try
            {
                // JSON files are imported one at a time and add nothing to the collected text. A
                // false return shows a parse-failure box naming the file, and the loop moves on.
                if (Path.GetExtension(file).ToLowerInvariant() == ".json")
                {
                    if (!Vm.ImportCalibrationFromJson(CalibrationViewModel.ReadAllTextShared(file)))
                        LocalizedMessageBox.Show(Loc.T("Dev_CalibFileParseFailed", Path.GetFileName(file)),
                            Loc.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                    continue;
                }
                // Certificate text from every non-JSON file is joined line by line, so
                // coefficients spread over several certificates are parsed in one call.
                text.AppendLine(CalibrationViewModel.ExtractCertificateText(file));
            }
            catch (IOException)
            {
                // An IOException is reported as the file being in use, and any other exception
                // shows its message. Either way the loop continues with the next file.
                LocalizedMessageBox.Show(Loc.T("Dev_FileInUse", Path.GetFileName(file)),
                    Loc.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                LocalizedMessageBox.Show(Loc.T("Dev_ReadFileFailed", Path.GetFileName(file), ex.Message),
                    Loc.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        // AppendLine always adds a line break, so parsing runs whenever at least one non-JSON file
        // was read without an exception, even if its text was empty.
        if (text.Length > 0)
            Vm.ApplyCoefficientText(text.ToString());
    }

    // CDOM 文本框:CDOM 校准单 docx 走模板导入,其余走 HandleCdomDroppedFiles
    private void CdomBox_PreviewDrop(object sender, DragEventArgs e)
    {
        // As a tunnelling preview event, this decides the drop before the box's own drop handling
        // runs. The && chain short-circuits, so the content probe and template import only happen
        // when the first file is a .docx and Vm is set.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0
            && Path.GetExtension(files[0]).Equals(".docx", StringComparison.OrdinalIgnoreCase)
            && CalibrationViewModel.IsCdomCalibrationDoc(files[0])
            && Vm is { } v
            && v.TryApplyCdomFitTemplateFile(files[0], false))
        {
            e.Handled = true;
            return;
        }
        HandleCdomDroppedFiles(e);
        e.Handled = true;
    }

    /// <summary>
    /// Mirrors HandleDroppedFiles step for step, but sends JSON to ImportCdomFromJson, joined text
    /// to ApplyCdomCoefficientText and file names to the CDOM display fields.
    /// </summary>
    private void HandleCdomDroppedFiles(DragEventArgs e)
    {
        if (Vm is null || !e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files || files.Length == 0) return;

        DisplayCdomDroppedFileInfo(files);
        var text = new StringBuilder();
        foreach (var file in files)
        {
            try
            {
                if (Path.GetExtension(file).ToLowerInvariant() == ".json")
                {
                    if (!Vm.ImportCdomFromJson(CalibrationViewModel.ReadAllTextShared(file)))
                        LocalizedMessageBox.Show(Loc.T("Dev_CdomFileParseFailed", Path.GetFileName(file)),
                            Loc.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                    continue;
                }
                text.AppendLine(CalibrationViewModel.ExtractCertificateText(file));
            }
            catch (IOException)
            {
                LocalizedMessageBox.Show(Loc.T("Dev_FileInUse", Path.GetFileName(file)),
                    Loc.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                LocalizedMessageBox.Show(Loc.T("Dev_ReadFileFailed", Path.GetFileName(file), ex.Message),
                    Loc.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        if (text.Length > 0)
            Vm.ApplyCdomCoefficientText(text.ToString());
    }

    private void DisplayDroppedFileInfo(string[] files)
    {
        if (Vm is null) return;
        if (files.Length == 0) return;
        Vm.FileNamesDisplay = FormatFileNames(files);
    }

    private void DisplayCdomDroppedFileInfo(string[] files)
    {
        if (Vm is null || files.Length == 0) return;
        // CdomFitFileName holds only the first file's name, while the display line summarises all
        // the dropped files.
        Vm.CdomFitFileName = Path.GetFileName(files[0]);
        Vm.CdomFileNamesDisplay = FormatFileNames(files);
    }

    /// <summary>
    /// Expects at least one file, and both callers return early on an empty array. With three files
    /// the result is the first file's name followed by "等 3 个文件".
    /// </summary>
    private static string FormatFileNames(string[] files)
    {
        var display = "📄 " + Path.GetFileName(files[0]);
        if (files.Length > 1)
            display += $"  等 {files.Length} 个文件";
        return display;
    }
}
