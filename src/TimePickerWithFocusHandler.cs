/*
 * Mirrors the date picker handler for time pickers. IsFocused changes on the virtual view move
 * Android focus onto or off the native view. Showing or dismissing the time dialog sets IsFocused
 * back on the virtual view.
 */
using Android.App;
using Microsoft.Maui.Handlers;

using Android.Views;
using Microsoft.Maui.Platform;

public class TimePickerWithFocusHandler : TimePickerHandler
{
    private TimePickerDialog? _dialog;
    /// <summary>
    /// Built from TimePickerHandler.Mapper, so every base mapping is kept and only the IsFocused
    /// entry is added.
    /// </summary>
    public static PropertyMapper<ITimePicker, TimePickerWithFocusHandler> Mapper = new PropertyMapper<ITimePicker, TimePickerWithFocusHandler>(TimePickerHandler.Mapper)
    {
        ["IsFocused"] = TimePickerIsFocused
    };

    public static void TimePickerIsFocused(TimePickerWithFocusHandler handler, ITimePicker timePicker)
    {
        // Returns early when the native view is already focused or unfocused as asked.
        if (handler.PlatformView.IsFocused == timePicker.IsFocused)
        {
            return;
        }

        if (timePicker.IsFocused)
        {
            handler.PlatformView.RequestFocus();
        }
        else
        {
            handler.PlatformView.ClearFocus();
        }
    }
    protected override TimePickerDialog CreateTimePickerDialog(int hour, int minute)
    {
        // The dialog is stored so its handlers can be removed when the handler disconnects.
        _dialog = base.CreateTimePickerDialog(hour, minute);
        _dialog.ShowEvent += OnDialogShown;
        _dialog.DismissEvent += OnDialogDismissed;
        return _dialog;
    }

    protected override void ConnectHandler(MauiTimePicker platformView)
    {
        base.ConnectHandler(platformView);
        if (_dialog is not null)
        {
            _dialog.ShowEvent += OnDialogShown;
            _dialog.DismissEvent += OnDialogDismissed;
        }
    }

    protected override void DisconnectHandler(MauiTimePicker platformView)
    {
        if (_dialog is not null)
        {
            _dialog.ShowEvent -= OnDialogShown;
            _dialog.DismissEvent -= OnDialogDismissed;
        }

        base.DisconnectHandler(platformView);
        // Dropping the reference stops a later connect from reattaching handlers to this dialog.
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

    /// <summary>
    /// Passing the extended Mapper makes the base handler run TimePickerIsFocused whenever
    /// IsFocused is mapped.
    /// </summary>
    public TimePickerWithFocusHandler() : base(Mapper)
    {
    }
}
