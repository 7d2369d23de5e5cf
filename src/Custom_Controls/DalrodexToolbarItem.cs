/*
 * Turns an Image into a tappable toolbar button. The three constructors differ only in the command
 * the tap runs: an ICommand, an Action wrapped in a Command, or a no-op. SetupToolbarItem must run
 * before the command is assigned, because it creates the recognizer.
 */
using ZennoRa.Resx;
using Microsoft.Maui.Controls;
using System;
using System.Windows.Input;

namespace ZennoRa.Custom_Controls
{
    public class DalrodexToolbarItem : Image
    {
        private TapGestureRecognizer actionItemImageRecognizer;
        private int actionOrder;

        public DalrodexToolbarItem(ICommand toolbarCommand, bool smallButton = false, int order = 0)
        {
            this.actionOrder = order;
            // Must be set before SetupToolbarItem, which reads it for sizing. Changing it later
            // does not resize the button.
            ButtonSmallSize = smallButton;
            SetupToolbarItem();
            actionItemImageRecognizer.Command = toolbarCommand;
        }

        public DalrodexToolbarItem(System.Action action, bool smallButton = false, int order = 0)
        {
            this.actionOrder = order;
            ButtonSmallSize = smallButton;
            SetupToolbarItem();
            actionItemImageRecognizer.Command = new Command(action);
        }

        public DalrodexToolbarItem(bool smallButton = false, int order = 0)
        {
            this.actionOrder = order;
            ButtonSmallSize = smallButton;
            SetupToolbarItem();
            actionItemImageRecognizer.Command = new Command(execute: () =>
            {
                //Currently do nothing
            });
        }

        private void SetupToolbarItem()
        {
            // Default alignment stored as the enum's int value. This class does not read it.
            ButtonAllignment = (int)ToolbarItemButtonAllignmentValue.ButtonAllignmentToLeft;
            actionItemImageRecognizer = new TapGestureRecognizer();
            actionItemImageRecognizer.NumberOfTapsRequired = 1;
            GestureRecognizers.Add(actionItemImageRecognizer);


            HorizontalOptions = LayoutOptions.Start;
            VerticalOptions = LayoutOptions.Center;
            Opacity = 0.8;
            // A square size: small buttons are 30 on iOS and 40 elsewhere, large ones 65 on iOS
            // and 60 elsewhere.
            HeightRequest = ButtonSmallSize ? (Device.RuntimePlatform == Device.iOS? 30: 40): (Device.RuntimePlatform == Device.iOS? 65: 60);
            WidthRequest = ButtonSmallSize ? (Device.RuntimePlatform == Device.iOS ? 30 : 40) : (Device.RuntimePlatform == Device.iOS ? 65 : 60);
        }

        public ImageSource ActionImage
        {
            set
            {
                Source = value;
            }
        }

        public ICommand ToolbarCommand
        {
            set
            {
                // Replaces the command chosen by the constructor.
                actionItemImageRecognizer.Command = value;
            }
        }

        public bool ButtonSmallSize { set; get; }

        /// <summary>
        /// Only stored here.
        /// </summary>
        public int ActionOrder
        {
            get
            {
                return actionOrder;
            }
            set
            {
                actionOrder = value;
            }
        }

        public int ButtonAllignment { set; get; }
    }
}
