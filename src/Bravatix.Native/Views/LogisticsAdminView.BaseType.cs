using System.Windows.Controls;

namespace Bravatix.Native.Views
{
    public sealed partial class LogisticsAdminView : UserControl
    {
    }
}
