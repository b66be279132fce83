/*
 * Wraps the WPF MessageBox in a yes/no confirmation and a warning message, using the owner-taking
 * overload only when a window is given.
 */
using System.Windows;

namespace Bravatix.Services;

/// <summary>Dialog konfirmasi / galat sederhana dengan pemilik jendela.</summary>
public static class StyledDialogService
{
    public static Task<bool> ConfirmAsync(Window? owner, string title, string message, string confirmText = "Ya", string cancelText = "Batal")
    {
        var text = $"{message}\n\n{confirmText}?";
        // No is passed as the default result, so pressing Enter without choosing cancels.
        var result = owner is null
            ? MessageBox.Show(text, title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)
            : MessageBox.Show(owner, text, title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        // MessageBox.Show is modal and has already returned here, so the task is handed back
        // already completed.
        return Task.FromResult(result == MessageBoxResult.Yes);
    }

    public static void ShowErrorSync(Window? owner, string title, string message)
    {
        if (owner is null)
            MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
        else
            MessageBox.Show(owner, message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
