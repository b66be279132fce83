/*
 * Wraps a queue group item as a card view model, deriving display values: a blank preview link
 * hides the preview, and a blank progress summary falls back to design and machine summaries, with
 * a dash for each missing part.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views
{
    public sealed class BordirCardVm
    {
        /// <summary>
        /// Properties read this item on every access rather than copying its values.
        /// </summary>
        private readonly QueueGroupItem _source;

        public BordirCardVm(QueueGroupItem source)
        {
            _source = source;
        }

        public int? SpkId => _source.SpkId;
        public string DisplayTitle => _source.DisplayTitle;
        public string Customer => _source.Customer;
        public string Services => _source.Services;
        public string WorkButtonLabel => _source.WorkButtonLabel;
        /// <summary>
        /// A null link becomes an empty string, while a whitespace-only link also collapses the
        /// preview.
        /// </summary>
        public string PreviewUrl => _source.PreviewUrl ?? string.Empty;
        public Visibility PreviewVisibility => string.IsNullOrWhiteSpace(_source.PreviewUrl) ? Visibility.Collapsed : Visibility.Visible;

        // Progress summary
        public string ProgressLine => string.IsNullOrWhiteSpace(_source.ProgressSummary)
            ? $"Desain: {_source.DesainSummary ?? "—"}, Mesin: {_source.MesinSummary ?? "—"}"
            : _source.ProgressSummary;
    }
}
