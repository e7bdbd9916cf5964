/*
 * Builds a fixed-width, borderless, themed window on each call, with a heading, a wrapping body
 * and a right-aligned button row. The result flows through a TaskCompletionSource: each button
 * sets it and then closes the window, while the Closed handler sets null. Because every path uses
 * TrySetResult, the first value wins. Ask counts only true as confirmation, so Cancel and closing
 * the window otherwise both give false. Info discards the result.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using MuLauncher.Core;

namespace MuLauncher.App.Views;

/// <summary>Small themed modal dialogs, replacing the classic MessageBox.</summary>
public static class Dialog
{
    /// <summary>An informational dialog with a single OK button.</summary>
    public static Task Info(Window owner, string title, string text)
        => Show(owner, title, text, null, Lang.T("ok").ToUpperInvariant());

    /// <summary>An OK / Cancel dialog; true if the user confirmed.</summary>
    public static async Task<bool> Ask(Window owner, string title, string text)
        => (await Show(owner, title, text, Lang.T("cancel").ToUpperInvariant(), Lang.T("ok").ToUpperInvariant())) == true;

    /// <summary>
    /// A null or empty no hides the cancel button; the yes button always appears.
    /// </summary>
    private static async Task<bool?> Show(Window owner, string title, string text, string no, string yes)
    {
        var result = new TaskCompletionSource<bool?>();

        // The width is fixed at 460 while SizeToContent grows the height to fit the wrapped body
        // text.
        var win = new Window
        {
            Title = title,
            Width = 460,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            WindowDecorations = WindowDecorations.BorderOnly,
            Background = Skin.B(255, 38, 42, 56),
        };

        var heading = new TextBlock
        {
            Text = title,
            FontSize = 12.5,
            FontWeight = FontWeight.SemiBold,
            Foreground = Skin.B(255, 232, 236, 246),
            Margin = new Thickness(0, 0, 0, 12),
        };
        var body = new TextBlock
        {
            Text = text,
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Skin.B(255, 205, 212, 228),
        };

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 10,
            Margin = new Thickness(0, 20, 0, 0),
        };
        if (!string.IsNullOrEmpty(no))
        {
            var b = new Button { Content = no, MinWidth = 100, Height = 34 };
            b.Classes.Add("ghost");
            // The result is set before Close, so the Closed handler's later null is ignored.
            b.Click += (_, _) => { result.TrySetResult(false); win.Close(); };
            buttons.Children.Add(b);
        }
        var ok = new Button { Content = yes, MinWidth = 100, Height = 34 };
        ok.Classes.Add("play");
        ok.Click += (_, _) => { result.TrySetResult(true); win.Close(); };
        buttons.Children.Add(ok);

        win.Content = new StackPanel
        {
            Margin = new Thickness(26, 22, 26, 20),
            Children = { heading, body, buttons },
        };
        // Closing the window without a button leaves the result null.
        win.Closed += (_, _) => result.TrySetResult(null);

        // With an owner the dialog is modal and awaited until it closes. Without one, Show returns
        // at once and the method waits on the result task alone.
        if (owner != null)
            await win.ShowDialog(owner);
        else
            win.Show();
        return await result.Task;
    }
}
