namespace Bravatix.Native.Views
{
    public sealed partial class LogisticsAdminView
    {
    }
}
