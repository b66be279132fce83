/*
 * Holds the marketing view's reload handler and the helper that marks a period's tab buttons
 * active or inactive by comparing that period with the currently selected analytics period.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Bravatix.Services;
using WpfButton = System.Windows.Controls.Button;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfColor = System.Windows.Media.Color;
using WpfDragDrop = System.Windows.DragDrop;
using WpfDragEventArgs = System.Windows.DragEventArgs;
using WpfListBox = System.Windows.Controls.ListBox;
using WpfPoint = System.Windows.Point;
using WpfTextBox = System.Windows.Controls.TextBox;

namespace Bravatix.Native.Views
{
    public partial class MarketingModuleView : System.Windows.Controls.UserControl
    {

        /// <summary>
        /// Reruns the full load; as an async void handler, whatever raised the reload does not wait
        /// for it.
        /// </summary>
        private async void ReloadRequested(object sender, RoutedEventArgs e) => await LoadAsync();



        private void ApplyPeriodTabStyle(WpfButton ringkasan, WpfButton ai, string period)
        {
            // Both buttons always receive the same style, the active one only when this period
            // matches the current selection.
            var tab = (Style?)FindResource(_analyticsPeriod == period ? "MktPlatformTabActive" : "MktPlatformTab");
            ringkasan.Style = tab;
            ai.Style = tab;
        }
    }
}
