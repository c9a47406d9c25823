/*
 * Shows recent FileLogger lines and appends new ones live through the LineLogged event. The
 * unfiltered lines are kept in _all, and the ListBox shows only those containing the current
 * filter text, ignoring case. Every filter change rebuilds the ListBox from _all. Both the buffer
 * and the visible list are capped at MaxLines for new lines. The buttons copy the matching lines
 * or open the log directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using ELTATOR.App.ViewModels;
using ELTATOR.Core.Helpers;

namespace ELTATOR.App.Views
{
    /// <summary>
    /// Просмотр логов + live-tail через LineLogged.
    /// Ограничение 3000 строк: ListBox на тысячах строк быстро тормозит.
    /// </summary>
    public partial class LogViewerWindow : Window
    {
        private const int MaxLines = 3000;
        /// <summary>
        /// Unfiltered buffer with the oldest line first, so clearing the filter brings back every
        /// kept line.
        /// </summary>
        private readonly List<string> _all = new();
        private string _filter = string.Empty;

        public LogViewerWindow(SettingsViewModel settingsVm)
        {
            InitializeComponent();
            DataContext = settingsVm;

            _all.AddRange(FileLogger.GetRecentLines());
            RebuildList();

            FileLogger.LineLogged += OnLineLogged;
            Closed += (_, _) => FileLogger.LineLogged -= OnLineLogged;
        }

        /// <summary>
        /// Log lines can arrive from any thread, and _all and the ListBox are changed only inside
        /// this dispatcher call.
        /// </summary>
        private void OnLineLogged(string line) => Dispatcher.InvokeAsync(() =>
        {
            _all.Add(line);
            if (_all.Count > MaxLines) _all.RemoveAt(0);
            if (!Matches(line)) return;

            var item = new ListBoxItem { Content = line };
            LogList.Items.Add(item);
            // The visible list has its own cap because it can hold fewer items than _all when a
            // filter is set.
            if (LogList.Items.Count > MaxLines) LogList.Items.RemoveAt(0);
            if (AutoScrollBox.IsChecked == true) LogList.ScrollIntoView(item);
        });

        private bool Matches(string line)
            => string.IsNullOrEmpty(_filter) ||
               line.Contains(_filter, StringComparison.OrdinalIgnoreCase);

        private void RebuildList()
        {
            LogList.Items.Clear();
            foreach (var line in _all)
                if (Matches(line)) LogList.Items.Add(new ListBoxItem { Content = line });
            // After a rebuild the view always jumps to the newest match, whatever the auto-scroll
            // box says.
            if (LogList.Items.Count > 0) LogList.ScrollIntoView(LogList.Items[^1]);
        }

        private void OnFilterChanged(object sender, TextChangedEventArgs e)
        {
            // Trimming keeps stray spaces from narrowing the match.
            _filter = FilterBox.Text?.Trim() ?? string.Empty;
            RebuildList();
        }

        private void OnCopyAll(object sender, RoutedEventArgs e)
        {
            try
            {
                var lines = _all.FindAll(Matches);
                // Clipboard access can throw when another process holds the clipboard, and in that
                // case the copy is dropped silently.
                Clipboard.SetText(string.Join(Environment.NewLine, lines));
            }
            catch { }
        }

        private void OnOpenFolder(object sender, RoutedEventArgs e)
        {
            try { Process.Start(new ProcessStartInfo { FileName = FileLogger.LogDirectory, UseShellExecute = true }); }
            catch { }
        }
    }
}
