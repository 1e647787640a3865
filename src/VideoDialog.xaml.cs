/*
 * Asks for the seconds per slide and the frame size of an MP4 slideshow of the given number of
 * pictures, and exposes them after OK.
 */
using System.Windows;
using System.Windows.Controls;

namespace Luma;

public partial class VideoDialog : Window
{
    public int Seconds { get; private set; }
    public int VideoWidth { get; private set; }
    public int VideoHeight { get; private set; }

    public VideoDialog(Window owner, int count)
    {
        InitializeComponent();
        Owner = owner;
        Heading.Text = $"사진 {count:N0}장으로 MP4 슬라이드쇼 동영상을 만듭니다.";
    }

    void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Each size is "width,height" in the item's Tag.
        var size = ((string)((ComboBoxItem)SizeBox.SelectedItem).Tag).Split(',');
        // The slider value is truncated toward zero, so 2.7 becomes 2 seconds.
        Seconds = (int)SecondsSlider.Value;
        // int.Parse throws if the Tag is not two integers separated by a comma, as in "1280,720".
        VideoWidth = int.Parse(size[0]);
        VideoHeight = int.Parse(size[1]);
        DialogResult = true;
    }
}
