using System.Linq;
using System.Windows.Controls;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

internal static class TextBoxPlaceholder
{
    public static void SetPlaceholder(TextBox box, string placeholder)
    {
        if (string.IsNullOrWhiteSpace(box.Text))
            box.Tag = placeholder;
    }
}

internal static class SpkEditCardExt
{
    public static bool UsesPrintingFlatOnly(this SpkEditLayoutCard card, SpkDetail spk) =>
        card.LogoJobs.Count > 0
        && card.LogoJobs.All(l =>
            spk.Jobs.FirstOrDefault(j => j.Id == l.JobId)?.UsesPrintingFlat == true);
}
