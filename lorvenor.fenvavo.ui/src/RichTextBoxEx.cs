namespace lorvenor.fenvavo.ui
{
    using System.Collections.Generic;
    using System.Text;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;

    /// <summary>
    /// Rich text box with two suggestion popups: one for the words matching what is typed, one
    /// for the full list. Both popups and their list boxes exist from construction; a subclass
    /// places them and fills the matching list.
    /// </summary>
    public class RichTextBoxEx : RichTextBox
    {
        private List<string> _allSource = new List<string>();

        /// <summary>
        /// Characters typed since the suggestion session began, matched against
        /// AutocompleteSource.
        /// </summary>
        protected readonly StringBuilder sbLastWords = new StringBuilder();

        public ListBox AssistListBox { get; private set; }

        public Popup AssistPopup { get; private set; }

        public ListBox AllSourceListBox { get; private set; }

        public Popup AllSourcePopup { get; private set; }

        /// <summary>
        /// Words offered while typing. Starts empty, so filtering works before any source is set.
        /// </summary>
        public List<string> AutocompleteSource { get; set; }

        /// <summary>
        /// Words of the full list. Setting it also refreshes the full list box.
        /// </summary>
        public List<string> AllSource
        {
            get { return _allSource; }
            set
            {
                _allSource = value ?? new List<string>();
                AllSourceListBox.ItemsSource = _allSource;
            }
        }

        /// <summary>
        /// True while a suggestion session is open, from the first typed character until a word
        /// is inserted or the typed text is erased.
        /// </summary>
        public bool IsAssistKeyPressed { get; set; }

        /// <summary>
        /// True while text is being inserted at the caret, so tokenizing reads the whole run.
        /// </summary>
        public bool IsInserting { get; set; }

        /// <summary>
        /// When true, a picked suggestion is followed by the ";" separator.
        /// </summary>
        public bool AutoAddWhiteSpaceAfterTriggered { get; set; }

        public RichTextBoxEx()
        {
            AutocompleteSource = new List<string>();

            AssistListBox = new ListBox();
            AssistPopup = new Popup { Child = AssistListBox };

            AllSourceListBox = new ListBox { ItemsSource = _allSource };
            AllSourcePopup = new Popup { Child = AllSourceListBox };
        }
    }
}
