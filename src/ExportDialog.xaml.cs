/*
 * Collects export settings in a modal dialog owned by the calling window, with a heading that
 * differs between saving a single edited copy and converting a batch. Options is set only when OK
 * passes validation, so callers should read it only after a true DialogResult.
 */
using System.Windows;
using System.Windows.Controls;
using Luma.Models;

namespace Luma;

public partial class ExportDialog : Window
{
    public ExportOptions Options { get; private set; } = null!;

    public ExportDialog(Window owner, int count, bool single)
    {
        InitializeComponent();
        Owner = owner;
        Heading.Text = single ? "보정한 사진을 사본으로 저장합니다." : $"사진 {count:N0}장을 일괄 변환합니다.";
    }

    void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Both limits must parse as unsigned integers after trimming, so a blank, negative or
        // non-numeric entry keeps the dialog open with a message, while 0 is accepted.
        if (!uint.TryParse(MaxWidthBox.Text.Trim(), out var width) || !uint.TryParse(MaxHeightBox.Text.Trim(), out var height))
        {
            MessageBox.Show(this, "최대 크기는 0 이상의 정수로 입력해 주세요.", "Luma · 내보내기");
            return;
        }
        // The format name comes from the selected combo item's text, and the quality slider value
        // is truncated to an int.
        Options = new(((ComboBoxItem)FormatBox.SelectedItem).Content.ToString()!, width, height, (int)QualitySlider.Value, StripBox.IsChecked == true);
        DialogResult = true;
    }
}
