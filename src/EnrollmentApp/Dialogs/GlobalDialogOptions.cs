/*
 * One shared MudBlazor dialog options object under which clicking the backdrop does not close a
 * dialog.
 */
using MudBlazor;

namespace EnrollmentApp.Dialogs;

public static class GlobalDialogOptions
{
    public static readonly DialogOptions Modal = new()
    {
        BackdropClick = false,
    };
}
