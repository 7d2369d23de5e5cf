/*
 * Holds the path and name of a file handed to the app from outside. It flags the expense view when
 * such a file arrives and deletes the file afterwards.
 */
using System;
using global::Android.Content;
using global::Android.Provider;
using ZennoRa.Interface;

namespace ZennoRa
{
    public static class IncomingFileHandler
    {
        public static string IncomingFilepath { get; set; }
        public static string IncomingFilename { get; set; }

        public static void SetIncomingFileEvent()
        {
            App.ExpensesFolder.expenseInfoPart.IncomingFileRecieved = true;
        }

        public static void DeleteIncomingFilepath()
        {
            if (!String.IsNullOrEmpty(IncomingFilepath))
            {
                FileHelper.DeleteFilepath(IncomingFilepath);
            }
            // Both values are cleared even when no path was set, so the handler always ends empty.
            IncomingFilepath = string.Empty;
            IncomingFilename = string.Empty;
        }
    }
}
