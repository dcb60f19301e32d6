using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using ValsaNix.ViewModels;

namespace ValsaNix.Views
{
    /// <summary>
    /// Renders the conversation as a real document instead of a stack of rounded
    /// panels: a plain line for each message, a quiet sentence for the detail, an
    /// ordinary button for follow-up work. What the user sends has no bubble, only a
    /// quiet grey tint. The hierarchy, the details that can be opened, the prompts
    /// and the system's status lines stay clearly distinct.
    ///
    /// The owner binds once to the whole collection; this keeps one section per
    /// message and reconciles it, keeping streaming cheap and every reply selectable.
    /// </summary>
    public sealed class ConversationView : RichTextBox
    {
        public static readonly DependencyProperty MessagesProperty =
            DependencyProperty.Register(nameof(Messages), typeof(ObservableCollection<ChatItem>), typeof(ConversationView),
                new PropertyMetadata(null, SourceChanged));

        // Two quiet grey tones — text and detail. Not the system palette.
        private static readonly Brush Ink    = new SolidColorBrush(Color.FromRgb(0x1F, 0x23, 0x28));
        private static readonly Brush Sub    = new SolidColorBrush(Color.FromRgb(0x6B, 0x72, 0x80));

        private readonly Dictionary<ChatItem, MessageView> _views = [];

        public ObservableCollection<ChatItem>? Messages
        {
            get => (ObservableCollection<ChatItem>?)GetValue(MessagesProperty);
            set => SetValue(MessagesProperty, value);
        }

        // Kept behind a seam so the clipboard write is testable without a desktop.
        internal Action<string> ClipboardWriter { get; set; } = Clipboard.SetText;

        public event Action<string>? CopyFailed;

        public ConversationView()
        {
            // Read-only with IsDocumentEnabled set keeps the text selectable while the embedded
            // buttons and the link still take clicks.
            IsReadOnly = true;
            IsDocumentEnabled = true;
            IsUndoEnabled = false;
            AcceptsTab = false;
            Background = Brushes.White;
            Foreground = Ink;
            BorderThickness = new Thickness(0);
            Padding = new Thickness(12, 6, 12, 6);
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            // With horizontal scrolling disabled, long lines wrap to the viewport width.
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            Document = new FlowDocument
            {
                PagePadding = new Thickness(0),
                FontFamily = new FontFamily("Malgun Gothic, Segoe UI"),
                FontSize = 13,
                Foreground = Ink,
            };
            // Handling Copy here sends Ctrl+C and the menu item through CopySelection, so both use
            // the placeholder-stripped text and the failure event. CanExecute keeps Copy disabled
            // while nothing is selected.
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Copy,
                (_, e) => { CopySelection(); e.Handled = true; },
                (_, e) => { e.CanExecute = !Selection.IsEmpty; e.Handled = true; }));

            var menu = new ContextMenu();
            menu.Items.Add(new MenuItem { Header = "복사", Command = ApplicationCommands.Copy, CommandTarget = this });
            menu.Items.Add(new MenuItem { Header = "전체 선택", Command = ApplicationCommands.SelectAll, CommandTarget = this });
            ContextMenu = menu;
        }

        /// <summary>
        /// WPF puts U+FFFC in the selection text for each embedded element, buttons included. It is
        /// removed so copied text carries no stray placeholder characters.
        /// </summary>
        public string SelectedPlainText => Selection.Text.Replace("\uFFFC", "");

        /// <summary>Copies the selection, or nothing when there is no selection.</summary>
        public bool CopySelection()
        {
            return WriteClipboard(SelectedPlainText);
        }

        public bool CopyMessage(ChatItem item)
        {
            return WriteClipboard(item.CopyText);
        }

        private bool WriteClipboard(string text)
        {
            // An empty string never reaches the clipboard, so a copy with nothing selected leaves
            // the existing clipboard content alone and returns false.
            if (text.Length == 0)
            {
                return false;
            }

            try
            {
                ClipboardWriter(text);
                return true;
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                // Clipboard is busy or unavailable — say so instead of crashing.
                CopyFailed?.Invoke("복사하지 못했습니다. 다시 시도해 주세요.");
                return false;
            }
        }

        /// <summary>
        /// Every existing section is dropped even when the new collection holds the same items, so
        /// a rebind always rebuilds from scratch and unhooks every per-item handler through Remove.
        /// </summary>
        private static void SourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var view = (ConversationView)d;
            if (e.OldValue is ObservableCollection<ChatItem> old)
            {
                // Unsubscribing from the old collection keeps it from calling back into this view,
                // and from keeping the view alive, after it has been replaced.
                old.CollectionChanged -= view.MessagesChanged;
            }
            foreach (var item in view._views.Keys.ToArray())
            {
                view.Remove(item);
            }
            if (e.NewValue is ObservableCollection<ChatItem> added)
            {
                added.CollectionChanged += view.MessagesChanged;
            }
            view.Reconcile();
        }

        private void MessagesChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            Reconcile();
        }

        /// <summary>True when the reader is already at the end of the conversation,
        /// so it is right to keep following what arrives.</summary>
        private bool FollowingEnd =>
            Selection.IsEmpty && ExtentHeight - ViewportHeight - VerticalOffset < 32;

        private void Reconcile()
        {
            // Read before any block moves: adding or removing sections changes the extent, so
            // measuring afterwards could wrongly decide the reader had scrolled away from the end.
            var following = FollowingEnd;
            var messages = Messages?.ToList() ?? [];
            // The keys are copied with ToArray because Remove edits the dictionary being
            // enumerated. Sections whose item left the collection go first, so the index walk
            // below only meets live sections.
            foreach (var item in _views.Keys.Where(item => !messages.Contains(item)).ToArray())
            {
                Remove(item);
            }
            for (var index = 0; index < messages.Count; index++)
            {
                var item = messages[index];
                if (!_views.TryGetValue(item, out var view))
                {
                    view = Build(item);
                    _views.Add(item, view);
                    // Each item is hooked once, only when its view is first built; Remove is the
                    // only place that unhooks, so a reordered item never gets a second
                    // subscription.
                    item.PropertyChanged += view.Changed;
                    item.Actions.CollectionChanged += view.ActionsChanged;
                }
                // Blocks are compared by position, so a section already at its index stays put;
                // otherwise it is taken out and reinserted before whatever now sits at that index.
                // After the loop the first messages.Count blocks are exactly the message sections
                // in collection order.
                var at = Document.Blocks.Cast<Block>().ElementAtOrDefault(index);
                if (!ReferenceEquals(at, view.Section))
                {
                    if (view.Section.Parent != null)
                    {
                        Document.Blocks.Remove(view.Section);
                    }
                    if (at == null)
                    {
                        Document.Blocks.Add(view.Section);
                    }
                    else
                    {
                        Document.Blocks.InsertBefore(at, view.Section);
                    }
                }
            }
            if (following)
            {
                // After layout has measured the newly added runs — scrolling any
                // earlier lands before the extent has grown and stops short.
                Dispatcher.BeginInvoke(() => { if (Selection.IsEmpty) { ScrollToEnd(); } });
            }
        }

        /// <summary>
        /// The item's handlers are detached before its section goes, so an item that outlives the
        /// view no longer holds it or updates a section that is no longer shown.
        /// </summary>
        private void Remove(ChatItem item)
        {
            var view = _views[item];
            item.PropertyChanged -= view.Changed;
            item.Actions.CollectionChanged -= view.ActionsChanged;
            Document.Blocks.Remove(view.Section);
            _views.Remove(item);
        }

        private MessageView Build(ChatItem item)
        {
            var section = new Section
            {
                Margin = new Thickness(item.IsUser ? 36 : 0, 6, item.IsAssistant ? 16 : 0, 6),
                // A request is set off by a quiet grey tint, with nothing around it;
                // the assistant's reply is plain text with no tint at all.
                Padding = new Thickness(item.IsAssistant ? 0 : 12, item.IsAssistant ? 0 : 8, item.IsAssistant ? 0 : 12, item.IsAssistant ? 0 : 8),
            };
            if (item.IsUser)
            {
                section.Background = new SolidColorBrush(Color.FromRgb(0xF1, 0xF3, 0xF5));
            }
            if (item.IsNotice)
            {
                section.Background = new SolidColorBrush(Color.FromRgb(0xFC, 0xFC, 0xFD));
                section.BorderBrush = new SolidColorBrush(Color.FromRgb(0xE5, 0xE7, 0xEB));
                section.BorderThickness = new Thickness(1);
            }
            if (item.HasTitle)
            {
                section.Blocks.Add(new Paragraph(new Run(item.Title))
                {
                    FontWeight = FontWeights.SemiBold,
                    FontSize = 12.5,
                    Margin = new Thickness(0, 0, 0, 4),
                });
            }
            var body = new Run(item.Text);
            section.Blocks.Add(new Paragraph(body) { Margin = new Thickness(0), LineHeight = 21 });
            var detailText = new Run(item.Detail);
            var detail = new Paragraph(detailText)
            {
                Foreground = Sub,
                FontSize = 11.5,
                Margin = new Thickness(0, 4, 0, 0),
            };
            // Buttons are real buttons laid out as a wrapping row, not a send bar:
            // they stay where the reply ends instead of floating to the window edge.
            var buttons = new WrapPanel();
            var actions = new BlockUIContainer(buttons) { Margin = new Thickness(0, 6, 0, 0) };
            var footer = new Paragraph
            {
                Margin = new Thickness(0, 3, 0, 0),
                TextAlignment = TextAlignment.Right,
                LineHeight = 18,
            };
            // Copies the whole reply; the button is a copy glyph so the footer is
            // not a cluster of text.
            var copy = new Button
            {
                ToolTip = "메시지 복사", Width = 25, Height = 23, Padding = new Thickness(4),
                Focusable = false, Style = TryFindResource("Ghost") as Style, Content = CopyIcon(),
            };
            AutomationProperties.SetName(copy, "메시지 복사");
            copy.Click += (_, _) =>
            {
                // The check mark appears only after a successful write; when the copy fails,
                // CopyFailed has already fired and the icon stays as it was.
                if (!CopyMessage(item))
                {
                    return;
                }
                copy.Content = new TextBlock { Text = "✓", Foreground = Sub };
                copy.ToolTip = "복사했습니다";
                // A new one-shot timer starts on every successful click. Two quick clicks each
                // restore the icon, and the earlier timer's restore can land before the later
                // one's 1.5 s is up.
                var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
                timer.Tick += (_, _) =>
                {
                    timer.Stop();
                    copy.Content = CopyIcon();
                    copy.ToolTip = "메시지 복사";
                };
                timer.Start();
            };
            footer.Inlines.Add(new InlineUIContainer(copy) { BaselineAlignment = BaselineAlignment.Center });
            section.Blocks.Add(footer);
            // Assigned in the same statement that builds the handlers; they only run
            // after construction, so they always see the complete record.
            MessageView? view = null;
            view = new MessageView
            {
                Section = section,
                Body = body,
                Detail = detail,
                DetailText = detailText,
                Footer = footer,
                Buttons = buttons,
                Actions = actions,
                Changed = (_, ev) =>
                {
                    // Decide before the run is replaced: inserting the first character
                    // resets the scroll, and the screen would be read as moving by itself.
                    var following = FollowingEnd;
                    // Only Text and Detail are applied here; changes to any other property, Title
                    // or More for example, keep what was drawn when the section was built.
                    if (ev.PropertyName == nameof(ChatItem.Text))
                    {
                        body.Text = item.Text;
                    }
                    if (ev.PropertyName == nameof(ChatItem.Detail))
                    {
                        UpdateDetail(item, view);
                    }
                    if (following)
                    {
                        Dispatcher.BeginInvoke(() => { if (Selection.IsEmpty) { ScrollToEnd(); } });
                    }
                },
                ActionsChanged = (_, _) => UpdateActions(item, view),
            };
            UpdateDetail(item, view);
            UpdateActions(item, view);
            if (item.More.Length > 0)
            {
                // The extra detail stays one click away instead of crowding the reply.
                var more = new Paragraph(new Run(item.More))
                {
                    FontSize = 11.5,
                    Foreground = Sub,
                    Margin = new Thickness(0, 4, 0, 0),
                };
                var link = new System.Windows.Documents.Hyperlink(new Run("자세히")) { Foreground = Sub };
                link.Click += (_, _) =>
                {
                    // The toggle state is read from whether the paragraph is attached, so it needs
                    // no flag of its own; the link text always names the action the next click
                    // will take.
                    var open = more.Parent != null;
                    if (open)
                    {
                        section.Blocks.Remove(more);
                    }
                    else
                    {
                        // Opened detail goes before the footer, so the copy button stays the last
                        // line of the section.
                        section.Blocks.InsertBefore(footer, more);
                    }
                    link.Inlines.Clear();
                    link.Inlines.Add(new Run(open ? "자세히" : "접기"));
                };
                var toggle = new Paragraph(link) { FontSize = 11.5, Margin = new Thickness(0, 4, 0, 0) };
                // The toggle is added after UpdateDetail and UpdateActions and before the footer,
                // so it lands below any detail and actions present at build time; detail or
                // actions added later go in just above the footer, which puts them below the
                // toggle.
                section.Blocks.InsertBefore(footer, toggle);
            }
            return view;
        }

        private static System.Windows.Shapes.Path CopyIcon()
        {
            var icon = new System.Windows.Shapes.Path
            {
                Width = 13, Height = 14, Stretch = Stretch.Uniform, Stroke = Sub, StrokeThickness = 1.3,
            };
            icon.Data = Geometry.Parse("M4,3 L13,3 L13,14 L4,14 Z M1,11 L1,0 L10,0");
            return icon;
        }

        private static void UpdateDetail(ChatItem item, MessageView view)
        {
            view.DetailText.Text = item.Detail;
            // The detail paragraph is kept even while it is hidden and moves in and out before the
            // footer, so the order stays body, detail, footer however often HasDetail flips.
            if (item.HasDetail && ReferenceEquals(view.Detail.Parent, null))
            {
                view.Section.Blocks.InsertBefore(view.Footer, view.Detail);
            }
            else if (!item.HasDetail && view.Detail.Parent != null)
            {
                view.Section.Blocks.Remove(view.Detail);
            }
        }

        private void UpdateActions(ChatItem item, MessageView view)
        {
            // Every button is rebuilt on any change to the action list, whatever kind of change it
            // was, so a button always matches its action's current label and Default flag.
            view.Buttons.Children.Clear();
            foreach (var action in item.Actions)
            {
                var button = new Button
                {
                    Content = action.Label,
                    Style = TryFindResource(action.Default ? "Primary" : "Ghost") as Style,
                    Margin = new Thickness(0, 0, 6, 4),
                    Command = (DataContext as AssistantViewModel)?.CardActionCommand,
                    CommandParameter = action,
                };
                view.Buttons.Children.Add(button);
            }
            // The actions block is placed before the footer only when there is at least one action
            // and it is not already in the section; with zero actions it is taken out, so no empty
            // row is left behind.
            if (item.Actions.Count > 0 && view.Actions.Parent == null)
            {
                view.Section.Blocks.InsertBefore(view.Footer, view.Actions);
            }
            else if (item.Actions.Count == 0 && view.Actions.Parent != null)
            {
                view.Section.Blocks.Remove(view.Actions);
            }
        }

        private sealed class MessageView
        {
            public required Section Section;
            public required Run Body;
            public required Paragraph Detail;
            public required Run DetailText;
            public required Paragraph Footer;
            public required BlockUIContainer Actions;
            public required WrapPanel Buttons;
            public required PropertyChangedEventHandler Changed;
            public required NotifyCollectionChangedEventHandler ActionsChanged;
        }
    }
}
