/*
 * Keeps a date picker's cross-platform IsFocused value and Android focus in step. The mapper turns
 * IsFocused changes into native focus requests, and the picker dialog's show and dismiss events
 * write focus back to the virtual view. The dialog is kept in a field so its event handlers can be
 * detached on disconnect.
 */
using Android.App;
using Android.Views;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Platform;

public class DatePickerWithFocusHandler : DatePickerHandler
{
    private DatePickerDialog? _dialog;

    /// <summary>
    /// Mapper is a static field, so it is initialized before this constructor runs even though it
    /// is declared below.
    /// </summary>
    public DatePickerWithFocusHandler() : base(Mapper)
    {
    }
    public static PropertyMapper<IDatePicker, DatePickerWithFocusHandler> Mapper = new PropertyMapper<IDatePicker, DatePickerWithFocusHandler>(DatePickerHandler.Mapper)
    {
        ["IsFocused"] = DatePickerIsFocused
    };

    public static void DatePickerIsFocused(DatePickerWithFocusHandler handler, IDatePicker datePicker)
    {
        // When native focus already matches the requested value, this skips a redundant
        // RequestFocus or ClearFocus.
        if (handler.PlatformView.IsFocused == datePicker.IsFocused)
        {
            return;
        }

        if (datePicker.IsFocused)
        {
            handler.PlatformView.RequestFocus();
        }
        else
        {
            handler.PlatformView.ClearFocus();
        }
    }

    protected override DatePickerDialog CreateDatePickerDialog(int year, int month, int day)
    {
        // Each new dialog gets both handlers, so opening it sets IsFocused to true and closing it
        // sets it to false.
        _dialog = base.CreateDatePickerDialog(year, month, day);
        _dialog.ShowEvent += OnDialogShown;
        _dialog.DismissEvent += OnDialogDismissed;
        return _dialog;
    }

    protected override void ConnectHandler(MauiDatePicker platformView)
    {
        base.ConnectHandler(platformView);
        // Only a dialog created before this connect gets its handlers attached here.
        if (_dialog is not null)
        {
            _dialog.ShowEvent += OnDialogShown;
            _dialog.DismissEvent += OnDialogDismissed;
        }
    }

    protected override void DisconnectHandler(MauiDatePicker platformView)
    {
        if (_dialog is not null)
        {
            _dialog.ShowEvent -= OnDialogShown;
            _dialog.DismissEvent -= OnDialogDismissed;
        }

        base.DisconnectHandler(platformView);
        // After the field is cleared, a later ConnectHandler attaches nothing until a new dialog
        // is created.
        _dialog = null;
    }

    void OnDialogShown(object? sender, EventArgs e)
    {
        VirtualView.IsFocused = true;
    }

    void OnDialogDismissed(object? sender, EventArgs e)
    {
        VirtualView.IsFocused = false;
    }
}
