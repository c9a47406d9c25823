using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ELTATOR.Core.Models;
using ELTATOR.Core.Services;

namespace ELTATOR.App.Views
{
    /// <summary>
    /// Личный кабинет: «Входящие» — локальное хранилище сообщений.
    ///
    /// Список не кешируется — каждый раз перечитывается из MessageService,
    /// так что подтверждения из любого источника сразу видны.
    /// </summary>
    public partial class InboxWindow : Window
    {
        private readonly MessageService _messages;

        public InboxWindow(MessageService messages)
        {
            InitializeComponent();
            _messages = messages;
            Rebuild();
            _messages.UnreadChanged += OnUnreadChanged;
            // Unsubscribing on close stops the service from holding this window and rebuilding it
            // after it is gone.
            Closed += (_, _) => _messages.UnreadChanged -= OnUnreadChanged;
        }

        /// <summary>
        /// InvokeAsync runs the rebuild on the UI thread and queues it instead of blocking whoever
        /// raised the event.
        /// </summary>
        private void OnUnreadChanged() => Dispatcher.InvokeAsync(Rebuild);

        private void Rebuild()
        {
            // The Id is captured first because Rebuild creates new InboxItem objects, so the old
            // reference would never match.
            long? selectedId = (List.SelectedItem as InboxItem)?.Message.Id;
            var items = _messages.GetMessagesSnapshot().Select(m => new InboxItem
            {
                Message = m,
                // Дата приходит в UTC — в окне показываем в локальном поясе пользователя.
                DateText = m.CreatedAt?.ToLocalTime().ToString("dd.MM.yyyy HH:mm") ?? string.Empty,
                UrlLabel = string.IsNullOrWhiteSpace(m.UrlLabel) ? "Подробнее" : m.UrlLabel,
                LinkVisibility = string.IsNullOrWhiteSpace(m.Url) ? Visibility.Collapsed : Visibility.Visible
            }).ToList();
            List.ItemsSource = items;
            EmptyHint.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            int unread = items.Count(i => i.IsUnread);
            // For example, 5 messages with 2 unread show "Непрочитанных: 2". With none unread they
            // show "Всего: 5".
            CounterText.Text = unread > 0 ? $"Непрочитанных: {unread}" : $"Всего: {items.Count}";

            // Восстанавливаем выделение после перечитывания.
            if (selectedId != null)
            {
                var again = items.FirstOrDefault(i => i.Message.Id == selectedId);
                // Selecting an item here raises OnSelectionChanged, so a reselected message that
                // is still unread is acknowledged again.
                if (again != null) List.SelectedItem = again;
            }
        }

        /// <summary>Карточка списка + презентация (Visibility/текст кнопок) для биндинга.</summary>
        public sealed class InboxItem
        {
            /// <summary>
            /// `null!` only satisfies the compiler, because every instance is created with Message
            /// set and the derived properties below dereference it.
            /// </summary>
            public AppMessage Message { get; init; } = null!;
            public string DateText { get; init; } = string.Empty;
            public string UrlLabel { get; init; } = string.Empty;
            public Visibility LinkVisibility { get; init; } = Visibility.Collapsed;

            public string Title => Message.Title;
            public string Body => Message.Body;
            public string Severity => Message.Severity;
            public bool IsUnread => Message.IsUnread;
            public Visibility UnreadDotVisibility => IsUnread ? Visibility.Visible : Visibility.Collapsed;
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only single clicks start a drag, so double-clicks on the title bar are left alone.
            if (e.ClickCount == 1)
            {
                // DragMove throws when the left button is no longer pressed, and that exception is
                // swallowed.
                try { DragMove(); }
                catch { }
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>Открытие карточки = прочитано.</summary>
        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The acknowledgement is fire-and-forget, so its result and any failure are not
            // observed here.
            if (List.SelectedItem is InboxItem item && item.Message.IsUnread)
                _ = _messages.AckAsync(item.Message.Id, "read");
        }

        private async void OnMarkAllRead(object sender, RoutedEventArgs e)
        {
            // ToList freezes the list of unread messages first, and the acknowledgements are then
            // awaited one after another.
            foreach (var m in _messages.GetMessagesSnapshot().Where(m => m.IsUnread).ToList())
                await _messages.AckAsync(m.Id, "read");
        }

        /// <summary>
        /// Ссылка из сообщения — только https/http: схемы вида file:// или exec:
        /// от сообщения не раскрываем.
        /// </summary>
        private void OnOpenLink(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.Tag is not InboxItem item) return;
            string url = item.Message.Url ?? "";
            if (string.IsNullOrWhiteSpace(url)) return;
            if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) &&
                !url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                return;
            try
            {
                // UseShellExecute = true lets the URL open in the default handler instead of being
                // started as an executable.
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // A failure is only written to the log, and the user sees nothing.
                ELTATOR.Core.Helpers.FileLogger.Warning($"[MSG] Не открылась ссылка: {ex.Message}");
            }
        }
    }
}
