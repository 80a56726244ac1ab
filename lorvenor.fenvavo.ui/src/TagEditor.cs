/*
 * A WPF rich-text tag editor that turns typed words into token elements in its first paragraph,
 * reads those tokens back as the tag list, and shows a gray watermark while no tags exist.
 * Autocomplete suggestions come from two lists loaded from the data service. Typed characters
 * build up in the sbLastWords buffer, which filters the assist list; a chosen suggestion is
 * inserted as text and then converted into a token by HandleTokenTextChanged through TokenMatcher.
 * TagsChanged is raised from several paths: document range changes, token replacement, Enter on an
 * empty run, and after Delete or Back once the sorted tag set differs from a snapshot.
 */
namespace lorvenor.fenvavo.ui
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Input;
    using System.Windows.Media;

    public class TagEditor : RichTextBoxEx
    {
        public DataTemplate TokenTemplate
        {
            get { return (DataTemplate)GetValue(TokenTemplateProperty); }
            set { SetValue(TokenTemplateProperty, value); }
        }

        public event Action TagsChanged;

        /// <summary>
        /// Collects only InlineUIContainers in the first paragraph whose child is a
        /// ContentPresenter holding a string, then drops blank ones. Typed text that is not yet
        /// tokenized is not counted. The watermark is not counted either, because its child is a
        /// Label. A TokenMatcher that returns non-string content would produce tokens this getter
        /// skips.
        /// </summary>
        private List<string> Tags
        {
            get
            {
                var myDocument = this.Document;
                TextRange textRange = new TextRange(myDocument.ContentStart, myDocument.ContentEnd);
                if (textRange.Start.Paragraph != null)
                {
                    var tags = textRange.Start.Paragraph.Inlines.OfType<InlineUIContainer>()
                                         .Select(c => c.Child)
                                         .OfType<ContentPresenter>()
                                         .Select(c => c.Content)
                                         .OfType<string>().ToList();

                    return tags.Where(tag => !String.IsNullOrWhiteSpace(tag)).ToList();
                }
                else
                {
                    //empty start paragraph
                    return new List<string>();
                }
            }
            // Each item is placed on the system clipboard and pasted at the caret as plain text.
            // HandleTokenTextChanged then tokenizes the text before the caret, so every item
            // becomes a token before the next one is pasted.
            set
            {
                foreach (string item in value)
                {
                    Clipboard.SetText(item);
                    this.Paste();

                    //made for triggering authocomplete suggestion
                    HandleTokenTextChanged();
                }
            }
        }

        /// <summary>
        /// Tokenizing first means a word that was typed but not yet confirmed with Enter is
        /// returned too. With the default matcher, blank text stays untokenized and is left out.
        /// </summary>
        public List<string> GetTags()
        {
            //do not move this code, it must be placed before tags are retrived using Tags property
            HandleTokenTextChanged();

            return Tags;
        }

        /// <summary>
        /// The tags go through the Tags setter, so they are added after whatever the editor already
        /// holds and nothing is cleared.
        /// </summary>
        public void SetTags(IEnumerable<string> tags)
        {
            Tags = tags.ToList();
        }

        /// <summary>
        /// Armed by Delete or Back in TagEditor_PreviewKeyDown, and cleared in
        /// TagEditor_TextChanged only once the tag set has actually changed.
        /// </summary>
        public bool TriggerTagsChanged { get; set; }

        /// <summary>
        /// Maps run text to token content, or to null to leave the text as it is; a null matcher
        /// disables tokenizing entirely.
        /// </summary>
        public Func<string, object> TokenMatcher { get; set; }

        // Using a DependencyProperty as the backing store for TokenTemplate.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty TokenTemplateProperty =
            DependencyProperty.Register("TokenTemplate", typeof(DataTemplate), typeof(TagEditor));

        /// <summary>
        /// The constructor calls RefreshTagsSource while this is still null, so RefreshTagsSource
        /// has to be called again after setting it to load that patient's suggestions.
        /// </summary>
        public string PatientId { get; set; }

        public TagEditor()
        {
            this.PreviewKeyDown += TagEditor_PreviewKeyDown; 
            this.TextChanged += TagEditor_TextChanged;

            // The default matcher turns any non-blank text into a token whose content is that same
            // string, which is what the Tags getter reads back.
            TokenMatcher = text => string.IsNullOrWhiteSpace(text) ? null : text;

            RefreshTagsSource();

            // This range spans the document as it stands at construction, and it raises
            // TagsChanged on every change it reports.
            var tr = new TextRange(Document.ContentStart, Document.ContentEnd);
            tr.Changed += (obj, e) =>
            {
                if (TagsChanged != null)
                {
                    TagsChanged();
                }
            };

            this.GotFocus += TagEditor_GotFocus;
            this.Loaded += TagEditor_Loaded;
            this.LostFocus += TagEditor_LostFocus;

            // The watermark is an inline inside the caret's paragraph, so it sits among the
            // tokens; it is only ever shown or hidden, never removed.
            Watermark = new Label();
            Watermark.Foreground = Brushes.Gray;
            Watermark.FontSize = 12;
            Watermark.VerticalAlignment = VerticalAlignment.Center;
            Watermark.HorizontalAlignment = HorizontalAlignment.Left;
            Watermark.Height = 20;
            Watermark.Padding = new System.Windows.Thickness(0);
            Watermark.Margin = new System.Windows.Thickness(5, 0, 0, 0);
            Watermark.Content = Properties.Resources.FilterByTags;

            WatermarkInline = new InlineUIContainer(Watermark);
            CaretPosition.Paragraph.Inlines.Add(WatermarkInline);
            // Second Loaded handler; it configures the popups and list boxes, while
            // TagEditor_Loaded only sets the watermark.
            this.Loaded += RichTextBoxEx_Loaded;
        }

        public Inline WatermarkInline { get; set; }

        public Label Watermark { get; set; }

        /// <summary>
        /// Snapshot of the tags taken on Delete or Back; the Tags getter builds a new list each
        /// time, so later edits do not alter it.
        /// </summary>
        public List<string> TagsBeforeChange = new List<String>();

        /// <summary>
        /// Sorting both lists makes order irrelevant, while duplicates still count. Example: before
        /// [b, a], after [a] gives [a, b] against [a], so the event fires. Deleting a character of
        /// plain text leaves the tags equal, and the flag stays armed for a later edit.
        /// </summary>
        void TagEditor_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (TriggerTagsChanged)
            {
                bool tagsChanged = !TagsBeforeChange.OrderBy(tag => tag).SequenceEqual(Tags.OrderBy(tag => tag));

                if (tagsChanged)
                {
                    if (TagsChanged != null)
                    {
                        TagsChanged();
                    }

                    TriggerTagsChanged = false;
                }
            }
        }

        void TagEditor_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                HandleTokenTextChanged(); // prevent new line insertation and trigger auto-tokenizing on Enter
                e.Handled = true;
            }

            // record tags on Delete or Back Key press in order to trigger tags changed AFTER tags are deleted
            if (e.Key == Key.Delete || e.Key == Key.Back)
            {
                TriggerTagsChanged = true;
                // PreviewKeyDown runs before the key edits the document, so this snapshot holds
                // the tags from before the deletion.
                TagsBeforeChange = Tags;
            }
        }

        /// <summary>
        /// On leaving focus, the watermark reappears only if no tags remain.
        /// </summary>
        void TagEditor_LostFocus(object sender, RoutedEventArgs e)
        {
            ToggleWatermark();
        }

        /// <summary>
        /// Hidden unconditionally on focus so the caret can be placed without the hint in the way.
        /// </summary>
        void TagEditor_GotFocus(object sender, RoutedEventArgs e)
        {
            Watermark.Visibility = Visibility.Hidden;
        }

        void TagEditor_Loaded(object sender, RoutedEventArgs e)
        {
            ToggleWatermark();
        }

        private void ToggleWatermark()
        {
            if (!Tags.Any())
            {
                Watermark.Visibility = Visibility.Visible;
            }
            else
            {
                Watermark.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// In the designer the method returns before the service is called. AutocompleteSource
        /// always comes from the tags for PatientId, which may be null. AllSource holds the global
        /// tags (service called with null) when a patient is set, and otherwise reuses that same
        /// list.
        /// </summary>
        public void RefreshTagsSource()
        {
            if (DesignerProperties.GetIsInDesignMode(this))
            {
                return;
            }

            var tags = data.access.FenvavoService.GetTags(PatientId);
            AutocompleteSource = tags.Select(tag => tag.Name).ToList();

            if (!String.IsNullOrWhiteSpace(PatientId))
            {
                var globalTags = data.access.FenvavoService.GetTags(null);
                AllSource = globalTags.Select(tag => tag.Name).ToList();
            }  
            else
            {
                AllSource = tags.Select(tag => tag.Name).ToList();
            }
        }

        /// <summary>
        /// Reads the text of the caret's run on each side of the caret. When both sides are blank,
        /// TagsChanged is raised, for example on Enter with nothing typed. While IsInserting is
        /// set, the whole run around the caret is matched; otherwise only the part before it is.
        /// Example: run "cardio" with the caret after "car" matches "car" when not inserting.
        /// </summary>
        private void HandleTokenTextChanged(bool onLeave = false)
        {
            var textBeforeCarret = CaretPosition.GetTextInRun(LogicalDirection.Backward);
            var textAfterCarret = CaretPosition.GetTextInRun(LogicalDirection.Forward);

            // With onLeave set, pending text before the caret is left untokenized.
            if (onLeave && !String.IsNullOrWhiteSpace(textBeforeCarret))
            {
                return;
            }

            if (String.IsNullOrWhiteSpace(textBeforeCarret) && String.IsNullOrWhiteSpace(textAfterCarret))
            {
                if (this.TagsChanged != null)
                {
                    TagsChanged();
                }
            }

            if (TokenMatcher != null)
            {
                var matchedText = IsInserting ? textBeforeCarret + textAfterCarret : textBeforeCarret;
                var token = TokenMatcher(matchedText);
                if (token != null)
                {
                    ReplaceTextWithToken(matchedText, token);
                }
            }
        }

        /// <summary>
        /// Takes the first Run in the caret's paragraph whose text ends with the input, which need
        /// not be the run at the caret, and puts the token before it. If the run is exactly the
        /// input, the run is removed. Otherwise it is replaced by a new Run holding the text after
        /// the input's first occurrence. TagsChanged is raised even when no run matched.
        /// </summary>
        private void ReplaceTextWithToken(string inputText, object token)
        {
            var paragraph = CaretPosition.Paragraph;
            var currentInline = paragraph.Inlines.FirstOrDefault(inline => inline is Run && ((Run)inline).Text.EndsWith(inputText)) as Run;
            if (currentInline != null)
            {
                var tokenContainer = CreateTokenContainer(inputText, token);
                paragraph.Inlines.InsertBefore(currentInline, tokenContainer);

                if (currentInline.Text == inputText)
                {
                    paragraph.Inlines.Remove(currentInline);
                }
                else
                {
                    int index = currentInline.Text.IndexOf(inputText) + inputText.Length;
                    var remainingInline = new Run(currentInline.Text.Substring(index));
                    paragraph.Inlines.InsertAfter(currentInline, remainingInline);
                    paragraph.Inlines.Remove(currentInline);
                }
            }
            if (this.TagsChanged != null)
            {
                TagsChanged();
            }
        }

        private InlineUIContainer CreateTokenContainer(string inputText, object token)
        {
            // The token object becomes the presenter's Content, rendered with TokenTemplate; the
            // Tags getter later reads this Content back.
            var container = new InlineUIContainer(new ContentPresenter { Content = token, ContentTemplate = TokenTemplate  });
            // Aligning to the text top keeps tokens level with the surrounding text line.
            container.BaselineAlignment = BaselineAlignment.TextTop;
            return container;
        }

        private void RichTextBoxEx_Loaded(object sender, RoutedEventArgs e)
        {

            //custom:
            AutoAddWhiteSpaceAfterTriggered = false;

            #region Assist List Box

            AssistListBox.MaxHeight = 100;
            AssistListBox.Margin = new Thickness(0);
            AssistListBox.MinWidth = 100;
            // Loaded runs each time the control is attached, so the handlers are removed first
            // and each stays subscribed once.
            // Inserts on a single left-button release, not a double click.
            AssistListBox.MouseLeftButtonUp -= AssistListBox_MouseLeftButtonUp;
            AssistListBox.MouseLeftButtonUp += AssistListBox_MouseLeftButtonUp;
            AssistListBox.PreviewKeyDown -= AssistListBox_PreviewKeyDown;
            AssistListBox.PreviewKeyDown += AssistListBox_PreviewKeyDown;
            AssistPopup.Child = AssistListBox;
            AssistPopup.PlacementTarget = this;
            // Both popups open below the editor, and StaysOpen false lets them close when focus or
            // a click goes elsewhere.
            AssistPopup.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            AssistPopup.StaysOpen = false;

            #endregion

            #region All Source ListBox

            // The list box gets the AllSource list as it stands when the control loads.
            AllSourceListBox.ItemsSource = AllSource;
            AllSourceListBox.MaxHeight = 100;
            AllSourceListBox.Margin = new Thickness(0);
            AllSourceListBox.MinWidth = 100;
            AllSourceListBox.MouseLeftButtonUp -= AllSourceListBox_MouseLeftButtonUp;
            AllSourceListBox.MouseLeftButtonUp += AllSourceListBox_MouseLeftButtonUp;
            AllSourceListBox.PreviewKeyDown -= AllSourceListBox_PreviewKeyDown;
            AllSourceListBox.PreviewKeyDown += AllSourceListBox_PreviewKeyDown;
            AllSourcePopup.Child = AllSourceListBox;
            AllSourcePopup.PlacementTarget = this;
            AllSourcePopup.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            AllSourcePopup.StaysOpen = false;

            #endregion

        }

        #region Assist List Box

        /// <summary>
        /// Enter, Tab or Space inserts the selection and swallows the key. Back trims the last
        /// buffered character and sends focus back to the editor.
        /// </summary>
        private void AssistListBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Tab || e.Key == Key.Space)
            {
                //custom:
                InsertAssistWord();
                e.Handled = true;
            }
            else if (e.Key == Key.Back)
            {
                //custom:
                if (sbLastWords.Length >= 1) sbLastWords.Remove(sbLastWords.Length - 1, 1);
                this.Focus();
            }
        }

        private void AssistListBox_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            //custom:
            InsertAssistWord();
        }

        /// <summary>
        /// This reuses the click handler and passes null event args, which that handler never
        /// reads.
        /// </summary>
        private void AllSourceListBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Tab || e.Key == Key.Space)
            {
                //custom:
                AllSourceListBox_MouseLeftButtonUp(sender, null);
                e.Handled = true;
            }
            else if (e.Key == Key.Back)
            {
                //custom:
                if (sbLastWords.Length >= 1) sbLastWords.Remove(sbLastWords.Length - 1, 1);
                this.Focus();
            }
        }

        private void AllSourceListBox_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (AllSourceListBox.SelectedIndex != -1)
            {
                // When the item starts with the typed text (case ignored, as the filter compares),
                // only the rest is inserted: typing "car" and picking "cardio" inserts "dio".
                // Otherwise the typed text is erased and the whole item is inserted.
                var text = AllSourceListBox.SelectedItem.ToString();
                if (text.ToUpper().StartsWith(sbLastWords.ToString().ToUpper(), StringComparison.Ordinal)) text = text.Remove(0, sbLastWords.Length);
                else CaretPosition.DeleteTextInRun(-sbLastWords.Length);
                if (AutoAddWhiteSpaceAfterTriggered) text = text + ";";
                InsertText(text);
                // After the text goes in, the typed word is turned into a token straight away.
                HandleTokenTextChanged();
            }

            // Popups close and assist mode resets even when nothing was selected.
            HidePopups();

            //custom:
            sbLastWords.Clear();
            IsAssistKeyPressed = false;
        }

        /// <summary>
        /// The return value tells OnPreviewKeyDown whether to swallow the key that triggered the
        /// insert.
        /// </summary>
        private bool InsertAssistWord()
        {
            bool inserted = false;

            if (AssistListBox.SelectedIndex != -1)
            {
                // Same trimming as the all-source list: the typed text is cut from the selected
                // item when it starts with it, else the typed text is replaced by the item.
                var text = AssistListBox.SelectedItem.ToString();
                if (text.ToUpper().StartsWith(sbLastWords.ToString().ToUpper(), StringComparison.Ordinal)) text = text.Remove(0, sbLastWords.Length);
                else CaretPosition.DeleteTextInRun(-sbLastWords.Length);
                if (AutoAddWhiteSpaceAfterTriggered) text = text + ";";
                InsertText(text);
                HandleTokenTextChanged();
                inserted = true;
            }

            HidePopups();
            sbLastWords.Clear();
            IsAssistKeyPressed = false;
            return inserted;
        }

        private void ShowAutocompletePopup()
        {
            AssistPopup.IsOpen = true;
        }

        /// <summary>
        /// Public so outside code can open the full tag list on demand.
        /// </summary>
        public void ShowAllsourcePopup()
        {
            AllSourcePopup.IsOpen = true;
        }

        private void HidePopups()
        {
            AssistPopup.IsOpen = false;
            AllSourcePopup.IsOpen = false;
        }
        #endregion

        /// <summary>
        /// Ensures there is a document with at least one block, because the editor works through
        /// CaretPosition.Paragraph.
        /// </summary>
        private void CheckMyDocumentAvailable()
        {
            //check if document is not null
            if (Document == null) Document = new FlowDocument();
            //check if document has atleast 1 block (paragraph)
            if (Document.Blocks.Count == 0)
            {
                var mNewParagraph = new Paragraph();
                Document.Blocks.Add(mNewParagraph);
            }
        }

        /// <summary>
        /// Focusing first places the caret in this editor. IsInserting is set only while the text
        /// goes in. The caret is then moved past the inserted text; if that offset falls outside
        /// the document, GetPositionAtOffset returns null and the caret stays where it is.
        /// </summary>
        public void InsertText(string text)
        {
            Focus();
            IsInserting = true;
            CaretPosition.InsertTextInRun(text);
            IsInserting = false;
            var cp = CaretPosition.GetPositionAtOffset(text.Length);
            if (cp != null) CaretPosition = cp;
        }

        /// <summary>
        /// Outside assist mode, keys go straight to the base handling. In assist mode, Back
        /// shortens the buffer and refilters the list, or leaves assist mode when the buffer is
        /// already empty. Enter, Space or Tab inserts the top suggestion and swallows the key only
        /// if something was inserted. Down moves focus into the list so the arrow keys browse it.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (IsAssistKeyPressed == false)
            {
                base.OnPreviewKeyDown(e);
                return;
            }
            ResetAssistListBoxLocation();

            //custom:
            if (e.Key == Key.Back)
            {
                if (sbLastWords.Length > 0)
                {
                    sbLastWords.Remove(sbLastWords.Length - 1, 1);
                    FilterAssistBoxItemsSource();
                }
                else
                {
                    IsAssistKeyPressed = false;
                    sbLastWords.Clear();
                    HidePopups();
                }
            }
            if (e.Key == Key.Enter || e.Key == Key.Space || e.Key == Key.Tab)
            {
                AssistListBox.SelectedIndex = 0; //custom:
                if (InsertAssistWord()) e.Handled = true;
            }
            if (e.Key == Key.Down)
            {
                AssistListBox.Focus();
            }
            base.OnPreviewKeyDown(e);
        }

        private void FilterAssistBoxItemsSource()
        {
            // Case-insensitive substring match on the buffered text, so "AR" matches "Cardio".
            var filtered = AutocompleteSource.Where(s => s.ToUpper().Contains(sbLastWords.ToString().ToUpper()));
            AssistListBox.ItemsSource = filtered;
            // Preselecting the first item lets Enter, Space or Tab insert the top match without
            // first browsing the list.
            AssistListBox.SelectedIndex = 0;
            if (filtered.Count() == 0)
                HidePopups();
            else
                ShowAutocompletePopup();
        }

        /// <summary>
        /// The base call runs first so the character is already in the document when it is added to
        /// the buffer. A single character typed outside assist mode starts assist mode and opens
        /// the filtered list. Multi-character input outside assist mode is buffered but does not
        /// open the list.
        /// </summary>
        protected override void OnTextInput(TextCompositionEventArgs e)
        {
            base.OnTextInput(e);
            sbLastWords.Append(e.Text);

            if (IsAssistKeyPressed == false && e.Text.Length == 1)
            {
                //show the lists
                ResetAssistListBoxLocation();
                IsAssistKeyPressed = true;
                FilterAssistBoxItemsSource();
            }
            if (IsAssistKeyPressed == true)
            {
                FilterAssistBoxItemsSource();
            }
        }

        private void ResetAssistListBoxLocation()
        {
        }
    }
}
