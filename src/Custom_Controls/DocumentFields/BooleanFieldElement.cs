/*
 * Builds a fixed-height white row with a caption on the left, a toggle switch near the right edge
 * and a one-pixel separator along the bottom, all placed absolutely against the page width. The
 * constructor stores the initial value, creates the children, then positions and adds them.
 * FieldValue reads and writes the switch's toggled state.
 */
using ZennoRa.Custom_Controls.DocumentFields;

namespace ZennoRa.Custom_Controls.DocumentFields
{
    public class BooleanFieldElement : AbsoluteLayout
    {
        private LabelDocumentCaption elementcaptionLabel;
        private RoundedSwitch booleanField2;
        private bool selected;
        private DalrodexUnderline seperatorLine;

        public bool FieldValue
        {
            // Reads the switch, not the stored flag, so a toggle made by the user is returned;
            // gives false if the switch has not been created.
            get { return booleanField2 != null ? booleanField2.IsToggled : false; }
            set
            {
                // The flag is otherwise read only when the switch is built, so the switch itself
                // is what carries the new value.
                selected = value;
                booleanField2.IsToggled = value;
            }
        }

        public string FieldName { get; set; }

        public BooleanFieldElement(string fieldCaption, bool fieldValue)
        {
            // Must be set before initialization, because the switch is constructed and toggled
            // from this flag.
            this.selected = fieldValue;
            InitializeBooleanFieldElement(fieldCaption);
            CreateBooleanFieldElement();
        }

        private void InitializeBooleanFieldElement(string fieldCaption)
        {
            this.seperatorLine = new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine);
            HeightRequest = HelperConstants.DocumentElementHeight;
            WidthRequest = App.PageWidth;
            BackgroundColor = Colors.White;
            this.elementcaptionLabel = new LabelDocumentCaption(fieldCaption)
            {
                CaptionSize = "Large",
                HeightRequest = HelperConstants.DocumentElementHeight
            };
            this.booleanField2 = new RoundedSwitch(selected)
            {
                HeightRequest = 35,
                IsToggled = selected
            };
        }

        private void CreateBooleanFieldElement()
        {
            AbsoluteLayout.SetLayoutBounds(elementcaptionLabel, new Rect(33, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            // The switch sits 80 units in from the right edge of the page and 10 down from the
            // top.
            AbsoluteLayout.SetLayoutBounds(booleanField2, new Rect(App.PageWidth - 80, 10, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            // Uses HeightRequest set during initialization, so the line lands on the last pixel
            // row only if initialization ran first.
            AbsoluteLayout.SetLayoutBounds(seperatorLine, new Rect(0, HeightRequest - 1, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

            Children.Add(elementcaptionLabel);
            Children.Add(booleanField2);
            Children.Add(seperatorLine);
        }
    }
}
