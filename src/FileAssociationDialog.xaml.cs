/*
 * Shows one check box per supported extension and closes with one of three choices. A box starts
 * checked when its extension appears in the existing list, ignoring case. The heading, description
 * and skip button text change on first run. Every button sets DialogResult to true, including
 * skip, so callers tell the outcomes apart by Choice, then read SelectedExtensions.
 */
using System.Windows;
using System.Windows.Controls;
using Luma.Services;

namespace Luma;

public enum AssociationChoice { Skip, Register, RegisterAndChooseDefaults }

public partial class FileAssociationDialog : Window
{
    private readonly List<CheckBox> boxes;
    public AssociationChoice Choice { get; private set; } = AssociationChoice.Skip;
    /// <summary>
    /// Computed from the boxes' current state on each access, in SupportedExtensions order, so it
    /// reflects what was checked when the dialog closed.
    /// </summary>
    public IReadOnlyList<string> SelectedExtensions => boxes.Where(box => box.IsChecked == true).Select(box => (string)box.Content).ToList();

    public FileAssociationDialog(Window owner, IReadOnlyList<string> existing, bool firstRun)
    {
        InitializeComponent();
        Owner = owner;
        Heading.Text = firstRun ? "Luma로 사진을 바로 열까요?" : "연결할 이미지 형식을 선택하세요.";
        Description.Text = firstRun
            ? "처음 실행할 때 한 번만 묻습니다. 선택한 형식의 ‘연결 프로그램’에 Luma를 등록하며, 나중에 왼쪽 ‘파일 연결 설정’에서 언제든 바꿀 수 있습니다."
            : "선택한 형식의 ‘연결 프로그램’에 Luma를 등록합니다. 선택을 해제한 형식은 등록에서 빠집니다.";
        SkipButton.Content = firstRun ? "나중에" : "취소";
        // The boxes are built in code and kept in a list so SelectedExtensions can read their
        // checked state back; FindResource throws if the Text brush resource is missing.
        boxes = FileAssociationService.SupportedExtensions.Select(extension => new CheckBox
        {
            Content = extension,
            Width = 90,
            Margin = new(4),
            Foreground = (System.Windows.Media.Brush)FindResource("Text"),
            IsChecked = existing.Contains(extension, StringComparer.OrdinalIgnoreCase),
        }).ToList();
        ExtensionList.ItemsSource = boxes;
    }

    /// <summary>
    /// Shared by all three buttons: records the choice before closing the dialog.
    /// </summary>
    void Choose(AssociationChoice choice) { Choice = choice; DialogResult = true; }
    void Skip_Click(object sender, RoutedEventArgs e) => Choose(AssociationChoice.Skip);
    void Register_Click(object sender, RoutedEventArgs e) => Choose(AssociationChoice.Register);
    void RegisterAndChooseDefaults_Click(object sender, RoutedEventArgs e) => Choose(AssociationChoice.RegisterAndChooseDefaults);
}
