using System;
using System.Windows;
using System.Windows.Controls;

namespace Bravatix.Native.Views;

internal static class GlUiExtensions
{
    /// <summary>
    /// Runs the action on value, then returns that same value so calls can be chained.
    /// </summary>
    public static T Also<T>(this T value, Action<T> action)
    {
        action(value);
        return value;
    }
}
