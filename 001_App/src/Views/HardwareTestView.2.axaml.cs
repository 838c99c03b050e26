using Avalonia.Controls;

namespace App.Views;

public partial class HardwareTestView : UserControl
{
}
