/*
 * Builds a page-wide row, 150 high, that holds a centred caption, a text entry and an underline,
 * with a one-pixel separator along its bottom edge. The constructor stores the caption, the
 * starting value and an optional text-changed callback. InitializeEditorFieldElement then creates
 * the entry and wires its TextChanged event, and only after that does CreateNameFieldElement place
 * the entry in the layout. Each edit is passed on to the callback, and a single tap anywhere on
 * the row enables and focuses the entry. Whether the field counts as filled is read live from the
 * entry's text, not from the stored value.
 */
using System;
using Microsoft.Maui.Controls;
using static Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific.VisualElement;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui;
using System.Linq;
using System.Threading.Tasks;

/*****************************************************/
namespace ZennoRa.Custom_Controls.DocumentFields
{
    public class EntryNameFieldElement : AbsoluteLayout
    {
        //gestures
        TapGestureRecognizer focusFieldRecognizer;

        //elements
        private LabelDocumentCaption elementcaptionLabel;
        /// <summary>
        /// The entry the user types into; FieldValue, IsAssigned and UnFocusField all go through it
        /// via EditorValue.
        /// </summary>
        private EntryHeaderValue editorValue;
        /// <summary>
        /// Only seeds the entry's text at construction and is overwritten by the FieldValue setter;
        /// reads of FieldValue come from the entry instead.
        /// </summary>
        private string fieldValue;
        private string fieldCaption;
        private DalrodexUnderline seperatorLine;

        //field events
        private Func<object, TextChangedEventArgs, Task<bool>> textChangedFunc;

        /*****************************************************/
        public EntryNameFieldElement(string fieldcaption, string fieldvalue, Func<object, TextChangedEventArgs, Task<bool>> f = null)
        {
            textChangedFunc = f;
            fieldCaption = fieldcaption;
            fieldValue = fieldvalue;

            // Order matters: CreateNameFieldElement adds EditorValue and seperatorLine as
            // children, and both are only created here.
            InitializeEditorFieldElement();
            CreateNameFieldElement();
        }

        /*****************************************************/
        ~EntryNameFieldElement()
        {
            // Detaches the handler added in InitializeEditorFieldElement; the guard covers
            // EditorValue having been set to null.
            if (EditorValue != null)
            {
                EditorValue.TextChanged -= EditorValue_TextChanged;
            }
        }


        /*****************************************************/
        private void InitializeEditorFieldElement()
        {
            seperatorLine = new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine);

            elementcaptionLabel = new LabelDocumentCaption(fieldCaption);
            // Here editorValue has not been created yet, so FieldValue returns an empty string and
            // IsAssigned is false. The caption therefore starts "Large" whatever value was passed
            // in.
            elementcaptionLabel.CaptionSize = (IsAssigned ? "Small" : "Large");

            this.HeightRequest = 150;
            this.BackgroundColor = HelperConstants.ColorBackgroundColor;
            this.WidthRequest = App.PageWidth;

            editorValue = new EntryHeaderValue
            {
                Text = fieldValue,
                WidthRequest = App.PageWidth - 100,
                IsNumericKeyboard = false
            };

            // The subscription is made once, on the entry that exists at construction.
            this.EditorValue.TextChanged += EditorValue_TextChanged;
        }

        /*****************************************************/
        private void EditorValue_TextChanged(object sender, TextChangedEventArgs e)
        {
            // With no callback nothing happens. The returned task is neither awaited nor
            // inspected, so this handler returns at once.
            textChangedFunc?.Invoke(sender, e);
        }

        /*****************************************************/
        public void UnFocusField()
        {
            EditorValue.Unfocus();
        }

        /*****************************************************/
        private void ClearTabGesture()
        {
            // Removes every recognizer on the row, not just the one this class added.
            if (GestureRecognizers.Any())
            {
                GestureRecognizers.Clear();
            }
        }

        /*****************************************************/
        private void SetupTabGesture(System.Action action, bool isAmountField = false)
        {
            // first, remove any gesture recognizers that may currently exist.
            ClearTabGesture();

            // Each call builds a fresh recognizer that runs the action on a single tap.
            focusFieldRecognizer = new TapGestureRecognizer();
            focusFieldRecognizer.NumberOfTapsRequired = 1;
            focusFieldRecognizer.Command = new Command(action);

            GestureRecognizers.Add(focusFieldRecognizer);
        }

        /*****************************************************/
        private void CreateNameFieldElement()
        {
            // Shows the caption text above the entry; it does not show the value.
            Label elementValueLabel = new Label()
            {
                Text = fieldCaption,
                TextColor = HelperConstants.ColorTextBoxBig,
                FontSize = 20,
                HorizontalOptions = LayoutOptions.Center
            };

            // Same width as the entry (PageWidth - 100); the 40-pixel side margins of its stack
            // centre it beneath the entry.
            DalrodexUnderline valueLine =
                new DalrodexUnderline(2, App.PageWidth - 100, HelperConstants.ColorUnderlineTextBoxBig);

            valueLine.Opacity = 0.6;

            StackLayout valueLineStack =
                new StackLayout
                {
                    Margin = new Thickness(40, 0, 40, 20),
                    Children = { valueLine }
                };

            StackLayout valueStack =
                new StackLayout
                {
                    Margin = new Thickness(0, 20, 0, 0),
                    HorizontalOptions = LayoutOptions.Center,
                    WidthRequest = App.PageWidth,
                    Spacing = 10,
                    Children = { elementValueLabel, EditorValue, valueLineStack }
                };

            Children.Add(valueStack);
            // With HeightRequest 150 the separator sits at y = 149, the bottom pixel row. This
            // depends on HeightRequest having been set during initialisation.
            AbsoluteLayout.SetLayoutBounds(seperatorLine,
                new Rect(0, HeightRequest - 1, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            Children.Add(seperatorLine);

            SetupTabGesture(
                () =>
                {
                    // IsAssigned is evaluated at tap time from the entry's current text. Only a
                    // blank entry gets made visible and has its caption switched to the small
                    // size.
                    if (!IsAssigned)
                    {
                        // show entry box 
                        EditorValue.IsVisible = true;

                        // show caption label
                        this.elementcaptionLabel.CaptionSize = "Small";
                        AbsoluteLayout.SetLayoutBounds(elementcaptionLabel, new Rect(20, 10, 100, 15));
                    }

                    // switch to editing mode
                    EditorValue.IsEnabled = true;
                    // The entry is enabled before Focus is called.
                    EditorValue.Focus();
                }, false);
        }

        /*****************************************************/
        public Color FieldColor
        {
            set { this.BackgroundColor = value; }
        }

        /*****************************************************/
        public bool IsAssigned
        {
            // Whitespace-only text counts as unassigned; for example "  " gives false.
            get { return !string.IsNullOrWhiteSpace(FieldValue); }
        }

        /*****************************************************/
        public string FieldValue
        {
            get
            {
                // Before the entry exists, this returns an empty string rather than null.
                if (EditorValue == null)
                {
                    return string.Empty;
                }

                return EditorValue.Text;
            }

            set
            {
                fieldValue = value;
                // Writes both the stored value and the entry. It needs EditorValue to be non-null,
                // which the constructor ensures.
                EditorValue.Text = value;
            }
        }

        /*****************************************************/
        public EntryHeaderValue EditorValue
        {
            get { return editorValue; }
            // Assigning a new entry only swaps the reference. The displayed child and the
            // TextChanged subscription stay with the entry created at construction, while
            // FieldValue and UnFocusField use the new one.
            set { editorValue = value; }
        }
    }
}
