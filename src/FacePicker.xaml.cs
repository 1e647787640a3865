/*
 * Lists the detected faces and hands back the chosen one. The first face is preselected, and
 * Selected stays null unless OK is clicked while a face is selected.
 */
using System.Windows;
using Luma.Services;

namespace Luma;

public partial class FacePicker : Window
{
    public FaceFeature? Selected { get; private set; }

    public FacePicker(Window owner, List<FaceFeature> faces)
    {
        InitializeComponent();
        Owner = owner;
        FaceList.ItemsSource = faces;
        FaceList.SelectedIndex = 0;
    }

    void Ok_Click(object sender, RoutedEventArgs e)
    {
        // With nothing selected, OK does nothing and the dialog stays open.
        if (FaceList.SelectedItem is not FaceFeature face) return;
        Selected = face;
        DialogResult = true;
    }
}
